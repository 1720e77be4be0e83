/*
 * Runs MainForm in process against local Site servers and checks that the window takes the page's
 * title, that requests carry the desktop user agent, that a data folder is created, which links
 * stay in the window and which go to the system browser, and that a failed connection asks a
 * question that can be answered No.
 */
using System.Reflection;
using VoiceApp.Desktop;

namespace GoyGoy.Tests;

public class MainWindowTests
{
    [Fact]
    public void OpensTheChatPageTitledByThePageWithTheDesktopUserAgent()
    {
        using var sandbox = new Sandbox();
        using var site = new Site(new() { ["/Home/App"] = "<html><head><title>Chat &amp; Voice</title></head></html>" });
        var form = Ui.Show(() => new MainForm(new AppConfig { ServerUrl = site.Url }, null));

        Sandbox.Eventually(() => Ui.On(form, () => form.Text) == "Chat & Voice", "the window takes the page's title");
        // Only the suffix of the user agent is checked; whatever comes before it may vary.
        Assert.EndsWith(" GoyGoyDesktop/1.0", site.Requests.Single(r => r.StartsWith("/Home/App ")));
        Assert.True(Directory.Exists(sandbox.Data("GoyGoy", "WebView2")));
    }

    [Fact]
    public void OpensOwnNewWindowsInPlaceAndHandsOtherAddressesToTheSystemBrowser()
    {
        using var sandbox = new Sandbox();
        using var outside = new Site(new());
        // The chat page holds a _blank link to an invite on the same server, a file: link, and a
        // plain link and a _blank link to the outside site.
        using var site = new Site(new()
        {
            ["/Home/App"] = "<title>Chat</title><a href=\"/invite/abc\" target=\"_blank\">invite</a><a href=\"file:///etc/hostname\">file</a>"
                + $"<a href=\"{outside.Url}/page\">page</a><a href='{outside.Url}/window' target='_blank'>window</a>",
            ["/invite/abc"] = "<p>An invite with no title</p>",
        });
        var opened = Path.Combine(sandbox.Dir, "opened");
        var xdgOpen = Path.Combine(sandbox.Dir, "bin", "xdg-open");
        // The fake xdg-open sits first on PATH and appends each address it gets to the opened
        // file, so no real browser starts.
        File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + xdgOpen)!.WaitForExit();
        var form = Ui.Show(() => new MainForm(new AppConfig { ServerUrl = site.Url }, null));
        Sandbox.Eventually(() => Ui.On(form, () => form.Text) == "Chat", "the chat page is shown");

        Click(form, "file");
        Click(form, "page");
        Click(form, "window");
        Sandbox.Eventually(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, "both web links are handed on");
        // Only the two http links reach xdg-open, in the order they were clicked; the file: link
        // is neither handed on nor opened, since the title stays Chat.
        Assert.Equal(new[] { outside.Url + "/page", outside.Url + "/window" }, File.ReadAllLines(opened));
        // The outside site saw no request, so neither link was loaded inside the window.
        Assert.Empty(outside.Requests);
        Assert.Equal("Chat", Ui.On(form, () => form.Text));

        Click(form, "invite");
        // The invite page has no title, and the window then shows GoyGoy, which also proves that
        // the _blank link on the app's own server opened in place.
        Sandbox.Eventually(() => Ui.On(form, () => form.Text) == "GoyGoy", "the untitled invite opens in place");
        Assert.True(site.Saw("/invite/abc"));
    }

    [Fact]
    public void AnUnreachableServerAsksWhetherToChangeTheAddressAndNoKeepsTheWindow()
    {
        using var sandbox = new Sandbox();
        // The port was just found free, so nothing listens there and the connection fails.
        var form = Ui.Show(() => new MainForm(new AppConfig { ServerUrl = "http://127.0.0.1:" + Site.FreePort() }, null));

        Form? question = null;
        Sandbox.Eventually(() => (question = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null,
            "the app asks whether to change the address");
        // Setting DialogResult on a modal form closes it with that answer, as a click on No would.
        question!.Invoke(new Action(() => question.DialogResult = DialogResult.No));
        Sandbox.Eventually(() => Application.OpenForms.OfType<Form>().SequenceEqual(new Form[] { form }), "the question is answered");
        Assert.False(Ui.On(form, () => form.IsDisposed));
    }

    private static void Click(Control form, string text) => Ui.On(form, () =>
    {
        var link = Find(form).OfType<LinkLabel>().Single(l => l.Text == text);
        // OnLinkClicked is protected, so reflection is used to raise LinkClicked with the label's
        // first link, as a real click would.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        return 0;
    });

    /// <summary>
    /// Lists every nested control depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> Find(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Find(c)));
}
