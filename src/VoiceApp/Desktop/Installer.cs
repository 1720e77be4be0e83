using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Discord.Services;
using Microsoft.Win32;

namespace VoiceApp.Desktop;

/// <summary>
/// GoyGoy normal bir sohbet uygulaması gibi kendi kendini Windows'a kurar: exe,
/// LocalAppData altındaki kalıcı konuma kopyalanır ve oradan başlatılır.
/// Kısayol ve kayıt defteri adımları başarısız olursa sessizce atlanır
/// (config.json ve WebView2 veri klasörü her durumda aynı yerdedir).
/// </summary>
public static class Installer
{
    /// <summary>
    /// This is also the process name used by CloseRunningInstances, so it must match the exe file
    /// name without extension.
    /// </summary>
    private const string AppName = "GoyGoy";
    /// <summary>
    /// The key is under HKCU, so registration needs no admin rights. Uninstall deletes this same
    /// key.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GoyGoy";

    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    public static string InstalledExe => Path.Combine(InstallDir, "GoyGoy.exe");

    private static string DesktopShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GoyGoy.lnk");

    // Kullanıcıya özel Başlat menüsü; yönetici izni gerekmez.
    private static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GoyGoy.lnk");

    /// <summary>
    /// Full paths are compared case-insensitively, as Windows paths are. The relaunched copy sees
    /// true here and never installs again.
    /// </summary>
    public static bool IsRunningInstalled =>
        string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Kurulu değilse kendini kopyalayıp kurulu kopyadan yeniden başlatır ve true döner.</summary>
    public static bool InstallIfNeeded(string[] args)
    {
        // Returning false lets Main carry on in this process.
        if (IsRunningInstalled)
            return false;

        var source = Application.ExecutablePath;
        // An older installed copy is closed first so its exe is not locked while being
        // overwritten.
        CloseRunningInstances();
        Directory.CreateDirectory(InstallDir);
        // Dosya kilitliyse (ör. virüs taraması) yarım saniye arayla 10 kez yeniden dene.
        for (var attempt = 0; ; attempt++)
        {
            // Attempts 0 to 9 swallow IOException and wait 500 ms. The eleventh failure propagates
            // after about 5 seconds of waiting.
            try { File.Copy(source, InstalledExe, overwrite: true); break; }
            catch (IOException) when (attempt < 10) { System.Threading.Thread.Sleep(500); }
        }

        // Each of these steps swallows its own errors, so installation still succeeds if they
        // fail.
        CreateShortcut(DesktopShortcut);
        CreateShortcut(StartMenuShortcut);
        RegisterUninstall();

        // Yalnızca davet bağlantıları iletilir; kurulu kopya kendini kurulu olarak tanır.
        Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, Arguments = string.Join(" ", args.Select(a => "\"" + a + "\"")) });
        // True tells Main to exit, and the installed copy takes over.
        return true;
    }

    /// <summary>
    /// Windows'un "Programları kaldır" tarafından çağrılır: kısayolları ve kayıt defteri izini
    /// siler, kurulum klasörünü hemen silemeyeceğimiz için (şu an çalışan süreç klasörün içinde)
    /// timeout + rmdir ile arkadan temizletir. Yerel oturumlar/ayarlar (%LocalAppData%\GoyGoy)
    /// kasıtlı olarak silinmiyor.
    /// </summary>
    public static void Uninstall()
    {
        // Önce kullanıcıya sor.
        var answer = MessageBox.Show(
            "GoyGoy bu bilgisayardan kaldırılsın mı?\nOturum bilgilerin silinmez.",
            AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes leaves everything in place.
        if (answer != DialogResult.Yes) return;

        foreach (var shortcut in new[] { DesktopShortcut, StartMenuShortcut })
            try { if (File.Exists(shortcut)) File.Delete(shortcut); } catch { }
        // With false, a missing key is not an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }

        MessageBox.Show("GoyGoy kaldırıldı.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Mesaj kapatıldıktan sonra başlatılır: iki saniye içinde bu süreç biter ve exe klasörü kilitlemez.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{InstallDir}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        });
    }

    /// <summary>Kendimiz hariç kurulu exe'den çalışan GoyGoy süreçlerini kapatır (güncelleme).</summary>
    private static void CloseRunningInstances()
    {
        foreach (var process in Process.GetProcessesByName(AppName))
        {
            try
            {
                // The current process has the same name and is skipped.
                if (process.Id == Process.GetCurrentProcess().Id) continue;
                // Only copies running from the install path are closed, and a portable copy
                // elsewhere keeps running. Processes whose MainModule cannot be read throw and are
                // skipped by the catch.
                if (string.Equals(process.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase))
                {
                    // The process is asked to close first and is killed only after 3 seconds.
                    process.CloseMainWindow();
                    if (!process.WaitForExit(3000))
                        process.Kill();
                }
            }
            catch { }
        }
    }

    /// <summary>WScript.Shell COM otomasyonu ile .lnk oluşturur; statik derlemede IWshRuntimeLibrary referansına gerek bırakmaz.</summary>
    private static void CreateShortcut(string path)
    {
        try
        {
            // Null when the ProgID is not registered, and then no shortcut is made.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(path);
            shortcut.TargetPath = InstalledExe;
            shortcut.WorkingDirectory = InstallDir;
            // ",0" selects the first icon resource in the exe.
            shortcut.IconLocation = InstalledExe + ",0";
            shortcut.Description = "GoyGoy - sesli sohbet";
            shortcut.Save();
        }
        catch { }
    }

    private static void RegisterUninstall()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            // The version is written as Major.Minor.Build.
            var version = typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", AppName);
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("InstallLocation", InstallDir);
            // Windows runs this command to uninstall. Main checks --uninstall before anything
            // else.
            key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes, so a 70 MB exe gives 71680.
            key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
        }
        catch { }
    }
}
