using VoiceApp.Desktop;

namespace GoyGoy.Tests;

public class AddressScreenTests
{
    [Fact]
    public void RefusesBadInputWithTheErrorLineAndTakesHostPortNormalized()
    {
        using var sandbox = new Sandbox();
        var form = Ui.Show(() => new ServerUrlForm("http://localhost:5000"));
        var input = form.Controls.OfType<TextBox>().Single();
        var error = form.Controls.OfType<Label>().Last();
        var connect = form.Controls.OfType<Button>().Single();
        Assert.Equal("http://localhost:5000", input.Text);

        foreach (var bad in new[] { " ", "ftp://host:21" })
        {
            // The error line is cleared first, so a non-empty text afterwards proves that this
            // input set it, not the one before.
            Ui.On(form, () => { error.Text = string.Empty; input.Text = bad; connect.PerformClick(); return 0; });
            Assert.NotEqual(string.Empty, error.Text);
            Assert.Null(form.ServerUrl);
        }

        Ui.On(form, () => { input.Text = "chat.example:5000/Home/App/"; connect.PerformClick(); return 0; });
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("http://chat.example:5000", form.ServerUrl);
    }
}
