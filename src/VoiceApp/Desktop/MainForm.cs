/*
 * Hosts the configured server's chat page in a WebView2 control that fills the window. The
 * constructor fixes the server origin from the config. The Load handler runs InitAsync, which
 * creates a WebView2 environment under the app data folder, wires the permission, navigation and
 * new-window handlers, and then navigates to the start path. Pages stay on the server's own
 * scheme, host and port, and other http or https links go to the system browser. A connection
 * failure asks for a new address, saves it and restarts the process.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VoiceApp.Desktop;

/// <summary>
/// Sunucunun sohbet arayüzünü gömülü WebView2 içinde gösteren ana pencere.
/// Sunucunun dışındaki bağlantılar varsayılan tarayıcıda açılır.
/// </summary>
public class MainForm : Form
{
    private readonly AppConfig _config;
    private readonly string? _startPath;
    /// <summary>
    /// Parsed in the constructor; an empty or malformed ServerUrl makes new Uri throw there, so
    /// callers must pass a normalized address.
    /// </summary>
    private Uri _serverUri;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    public MainForm(AppConfig config, string? startPath)
    {
        _config = config;
        _startPath = startPath;
        _serverUri = new Uri(config.ServerUrl);
        Text = "GoyGoy";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new Size(420, 560);
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(49, 51, 56);
        Controls.Add(_web);
        // Initialization waits for Load so the control has a window handle, and the async handler
        // lets the window appear while WebView2 starts.
        Load += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // Düz http sunucularda kamera/mikrofon için kökeni güvenli say.
            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = _serverUri.Scheme == "http"
                    ? "--unsafely-treat-insecure-origin-as-secure=" + _serverUri.GetLeftPart(UriPartial.Authority)
                    : null,
            };
            // A null browser folder uses the installed WebView2 Runtime, and user data goes to
            // DataDir\WebView2 so cookies and storage persist between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppConfig.DataDir, "WebView2"), options);
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show("Microsoft Edge WebView2 Runtime bulunamadı. İndirme sayfası açılsın mı?", "GoyGoy",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
            // With no runtime the main form closes, which ends Application.Run and the process.
            Close();
            return;
        }

        var core = _web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.UserAgent += " GoyGoyDesktop/1.0";
        core.Settings.AreDevToolsEnabled = Debugger.IsAttached;

        core.DocumentTitleChanged += (_, _) =>
            Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "GoyGoy" : core.DocumentTitle;

        // Camera, microphone and other permission requests from the server origin are granted
        // without a prompt, while others keep their default state.
        core.PermissionRequested += (_, e) =>
        {
            if (IsOwnOrigin(e.Uri))
                e.State = CoreWebView2PermissionState.Allow;
        };

        core.NewWindowRequested += (_, e) =>
        {
            // Marking the event handled stops WebView2 from opening its own popup window, so
            // same-origin targets load in this view instead.
            e.Handled = true;
            if (IsOwnOrigin(e.Uri))
            {
                core.Navigate(e.Uri);
                return;
            }
            OpenExternal(e.Uri);
        };

        core.NavigationStarting += (_, e) =>
        {
            // about: URLs such as about:blank pass through, and any other foreign origin is
            // cancelled here and handed to the browser.
            if (!IsOwnOrigin(e.Uri) && !e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };

        core.NavigationCompleted += (_, e) =>
        {
            // Only these network-level failures trigger the prompt, and BeginInvoke shows it after
            // this event handler returns.
            if (!e.IsSuccess && e.WebErrorStatus is CoreWebView2WebErrorStatus.Timeout
                    or CoreWebView2WebErrorStatus.ConnectionAborted
                    or CoreWebView2WebErrorStatus.CannotConnect
                    or CoreWebView2WebErrorStatus.HostNameNotResolved)
                BeginInvoke(new Action(AskForNewServer));
        };

        core.Navigate(new Uri(_serverUri, _startPath ?? "/Home/App").ToString());
    }

    /// <summary>Sunucuya ulaşılamazsa yeni adres sorar, kaydeder ve uygulamayı yeniden başlatır.</summary>
    private void AskForNewServer()
    {
        if (MessageBox.Show($"{_serverUri} adresindeki sunucuya bağlanılamadı.\n\nSunucu adresini değiştirmek ister misiniz?",
                "GoyGoy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        using var form = new ServerUrlForm(_config.ServerUrl);
        if (form.ShowDialog(this) != DialogResult.OK || form.ServerUrl is null)
            return;
        _config.ServerUrl = form.ServerUrl;
        _config.Save();
        // A fresh process rebuilds the WebView2 environment with browser arguments for the new
        // origin, and Close ends this one.
        Process.Start(Application.ExecutablePath);
        Close();
    }

    /// <summary>
    /// Only scheme, host and port are compared, case-insensitively, and a relative or unparsable
    /// URL never counts as own origin.
    /// </summary>
    private bool IsOwnOrigin(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && string.Equals(uri.GetLeftPart(UriPartial.Authority), _serverUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);

    private static void OpenExternal(string url)
    {
        // Yalnızca web adresleri tarayıcıya gider; dosya yolları ve özel protokoller kabuğa verilmez.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        // UseShellExecute hands the URL to the default browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch
        {
            // Mono 6.8 finds xdg-open for a URL but never starts it.
            try { Process.Start("xdg-open", "\"" + url + "\""); } catch { }
        }
    }
}
