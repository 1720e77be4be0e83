using System.Collections.Generic;
using System.Windows.Forms;
using Discord.Services;

namespace VoiceApp.Desktop;

/// <summary>
/// Tek dosyalı masaüstü istemcisi. İlk açılışta kendini Windows'a GoyGoy olarak kurar
/// (Installer.cs), sonrasında sunucunun /Home/App sayfasını gömülü WebView2 içinde açar.
/// Bağlanılacak sunucu: ya bu exe'ye gömülü olarak geliyor, ya ilk açılışta elle
/// giriliyor ya --server argümanıyla geliyor.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // This is handled before config and install, so uninstalling never triggers a reinstall.
        if (args.Contains("--uninstall"))
        {
            Installer.Uninstall();
            return;
        }

        var config = AppConfig.Load();

        // Taşınan / indirilen exe'lere arkasına gömülü URL → bağlantı otomatik, soru sorulmaz.
        string? bundledUrl = DesktopTrailer.ReadFromFile(Application.ExecutablePath);
        var normalizedBundled = AppConfig.NormalizeUrl(bundledUrl);
        if (normalizedBundled != null)
        {
            // Kurulu kopya, kayıtlı geçerli bir adres varsa onu gömülü adresle değiştirmez.
            if (!Installer.IsRunningInstalled || AppConfig.NormalizeUrl(config.ServerUrl) == null)
            {
                config.ServerUrl = normalizedBundled;
                config.Save();
            }
        }
        // --server veya davet bağlantısı > AppData'daki kayıtlı adres (elle girilmiş olabilir).
        string? startPath = null;
        var forwardedArgs = new List<string>();
        // Arguments apply in order, so a later --server or invite overrides an earlier one and the
        // embedded address.
        for (var i = 0; i < args.Length; i++)
        {
            // --server with no following value is ignored, and an invalid value leaves config
            // unchanged.
            if ((args[i] == "--server" || args[i] == "-s") && i + 1 < args.Length)
            {
                if (AppConfig.NormalizeUrl(args[++i]) is { } url)
                {
                    config.ServerUrl = url;
                    config.Save();
                }
            }
            else if (args[i] != "--no-install"
                     && Uri.TryCreate(args[i], UriKind.Absolute, out var uri)
                     && uri.AbsolutePath.StartsWith("/invite/"))
            {
                // Kurulum bittikten sonra istemciyi doğrudan doğru sunucudaki davete at
                config.ServerUrl = uri.GetLeftPart(UriPartial.Authority);
                config.Save();
                startPath = uri.PathAndQuery;
                forwardedArgs.Add(args[i]);
            }
        }

        // --no-install or an attached debugger runs from the current location without installing.
        if (!(args.Contains("--no-install") || System.Diagnostics.Debugger.IsAttached)
            && Installer.InstallIfNeeded(forwardedArgs.ToArray()))
            return;

        // Reached when no source supplied a valid address.
        if (AppConfig.NormalizeUrl(config.ServerUrl) == null)
        {
            using var form = new ServerUrlForm("http://localhost:5000");
            // Cancelling exits without saving anything.
            if (form.ShowDialog() != DialogResult.OK || form.ServerUrl is null)
                return;
            config.ServerUrl = form.ServerUrl;
            config.Save();
        }

        Application.Run(new MainForm(config, startPath));
    }
}
