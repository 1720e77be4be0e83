/*
 * Modal dialog that asks for a server address, pre-filled with the current one. Clicking the
 * button or pressing Enter runs the text through AppConfig.NormalizeUrl. A valid result is stored
 * in ServerUrl and closes the dialog with OK, while an invalid one shows an error line and keeps
 * the dialog open. Callers read ServerUrl only after an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VoiceApp.Desktop;

/// <summary>İlk açılışta ve sunucu değiştirilmek istendiğinde gösterilen adres ekranı.</summary>
public class ServerUrlForm : Form
{
    private readonly TextBox _input;
    private readonly Label _error;

    /// <summary>
    /// Stays null until a valid address is accepted, so cancelling or closing the window leaves it
    /// null.
    /// </summary>
    public string? ServerUrl { get; private set; }

    public ServerUrlForm(string current)
    {
        Text = "GoyGoy - Sunucu Adresi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 170);
        BackColor = Color.FromArgb(49, 51, 56);
        ForeColor = Color.FromArgb(219, 222, 225);
        Font = new Font("Segoe UI", 10);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var label = new Label { Text = "GoyGoy sunucusunun adresi (ör. http://192.168.1.10:5000):", Location = new Point(16, 16), AutoSize = true };
        _input = new TextBox { Text = current, Location = new Point(16, 44), Width = 408, BackColor = Color.FromArgb(30, 31, 34), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        _error = new Label { ForeColor = Color.FromArgb(250, 119, 124), Location = new Point(16, 76), AutoSize = true };
        var connect = new Button { Text = "Bağlan", Location = new Point(324, 118), Size = new Size(100, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(88, 101, 242), ForeColor = Color.White };
        connect.FlatAppearance.BorderSize = 0;
        connect.Click += (_, _) =>
        {
            if (AppConfig.NormalizeUrl(_input.Text) is { } url)
            {
                ServerUrl = url;
                // Setting DialogResult on a modal form closes it and becomes the return value of
                // ShowDialog.
                DialogResult = DialogResult.OK;
            }
            else
            {
                _error.Text = "Geçerli bir adres girin (http:// veya https://).";
            }
        };
        // Pressing Enter in the text box clicks connect.
        AcceptButton = connect;

        Controls.AddRange(new Control[] { label, _input, _error, connect });
    }
}
