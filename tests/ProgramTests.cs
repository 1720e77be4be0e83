/*
 * Starts copies of the app as separate processes inside a Sandbox and checks what they leave
 * behind: the server address taken from an argument or from a trailer appended to the exe, a
 * self-installation that opens the invite, and an uninstall that removes the program but keeps the
 * settings. UninstallEntry is the folder in which Mono keeps the registry key under the sandbox
 * home.
 */
using System.Diagnostics;
using Discord.Services;
using VoiceApp.Desktop;

namespace GoyGoy.Tests;

public class ProgramTests
{
    private const string UninstallEntry = "home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/goygoy";

    [Fact]
    public void ServerArgumentIsNormalizedAndSavedAndAnInvalidOneIgnored()
    {
        using var sandbox = new Sandbox();
        using var site = new Site(new() { ["/Home/App"] = "<title>Chat</title>" });
        sandbox.Run(sandbox.CopyApp("app"), $"--no-install --server {site.Url.Substring(7)}/Home/App/ -s ftp://bad");

        Sandbox.Eventually(() => site.Saw("/Home/App"), "the main window opens the chat page");
        // The saved address keeps only the scheme, host and port.
        Assert.Equal(site.Url, AppConfig.Load().ServerUrl);
    }

    [Fact]
    public void AnExeCarryingAnAddressConnectsThereWithoutAsking()
    {
        using var sandbox = new Sandbox();
        using var site = new Site(new() { ["/Home/App"] = "<title>Chat</title>" });
        // The trailer carries a trailing slash, yet the saved address has none.
        sandbox.Run(sandbox.CopyApp("Downloads", DesktopTrailer.Build(site.Url + "/")), "--no-install");

        Sandbox.Eventually(() => site.Saw("/Home/App"), "the main window opens the chat page");
        Assert.Equal(site.Url, AppConfig.Load().ServerUrl);
    }

    [Fact]
    public void InstallsItselfAndTheInstalledCopyOpensTheInvite()
    {
        using var sandbox = new Sandbox();
        using var site = new Site(new() { ["/invite/abc"] = "<title>Invite</title>" });
        // Without --no-install the copy in Downloads installs itself and exits, and the installed
        // copy is the one that opens the invite.
        var installer = sandbox.Run(sandbox.CopyApp("Downloads"), site.Url + "/invite/abc");

        Assert.True(installer.WaitForExit(30000), "the installer ends");
        Sandbox.Eventually(() => site.Saw("/invite/abc"), "the installed copy opens the invite");
        Assert.True(File.Exists(sandbox.Data("Programs", "GoyGoy", "GoyGoy.exe")));
        Assert.Contains("--uninstall", File.ReadAllText(Path.Combine(sandbox.Dir, UninstallEntry, "values.xml")));
        Assert.Equal(site.Url, AppConfig.Load().ServerUrl);
    }

    [Fact]
    public void UninstallAnsweredYesRemovesTheAppAndKeepsTheSettings()
    {
        using var sandbox = new Sandbox();
        Assert.True(sandbox.Run(sandbox.CopyApp("Downloads"), string.Empty).WaitForExit(30000), "the installer ends");
        var installed = sandbox.Data("Programs", "GoyGoy", "GoyGoy.exe");
        // The copy that the installer started is stopped, so the uninstall run is the only app
        // process left.
        Process.Start("pkill", "-f " + installed)!.WaitForExit();
        new AppConfig { ServerUrl = "http://chat.example:5000" }.Save();

        sandbox.Run(installed, "--uninstall");
        var entry = Path.Combine(sandbox.Dir, UninstallEntry);
        // If the entry is already gone, no key is sent; otherwise Enter answers the question and
        // the entry is checked again.
        Sandbox.Eventually(() => !Directory.Exists(entry) || PressEnter() && !Directory.Exists(entry), "Yes is answered and the uninstall entry deleted");
        Thread.Sleep(4000);
        // The 4 s wait shows that the folder stays in place while the final message is still open.
        Assert.True(Directory.Exists(Path.GetDirectoryName(installed)), "the install folder waits until the app has closed its last message");
        Sandbox.Eventually(() => PressEnter() && !Directory.Exists(Path.GetDirectoryName(installed)), "the message is closed and the install folder removed");
        Assert.Equal("http://chat.example:5000", AppConfig.Load().ServerUrl);
    }

    /// <summary>
    /// Sends Return to the first window titled exactly GoyGoy; the result is true whenever xdotool
    /// exits within 5 s, whatever its exit code.
    /// </summary>
    private static bool PressEnter() => Process.Start("xdotool", "search --name ^GoyGoy$ key --window %1 Return")!.WaitForExit(5000);
}
