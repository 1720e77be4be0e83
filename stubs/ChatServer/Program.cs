// Stands in for the chat server that the app is the client of: the chat page, invite pages, and the
// app's exe handed out with this server's address appended (DesktopTrailer).
// Usage: ChatServer.exe <path of GoyGoy.exe> [address, by default http://localhost:5000/]
using System.Net;
using System.Text;
using Discord.Services;

var exe = args[0];
var own = (args.Length > 1 ? args[1] : "http://localhost:5000").TrimEnd('/');
var listener = new HttpListener();
listener.Prefixes.Add(own + "/");
listener.Start();
Console.WriteLine("Listening on " + own);

while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url.AbsolutePath;
    var response = context.Response;
    byte[] body;
    if (path == "/Home/App")
        body = Page("GoyGoy Chat", "<a href=\"/invite/welcome\" target=\"_blank\">Invite to this server</a>"
            + " <a href=\"https://example.org/\">Outside link</a>"
            + " <a href=\"https://example.org/new\" target=\"_blank\">Outside link, new window</a>");
    else if (path.StartsWith("/invite/"))
        body = Page("Invite " + WebUtility.HtmlEncode(path.Substring("/invite/".Length)), "<a href=\"/Home/App\">Chat</a>");
    else if (path == "/download")
    {
        body = File.ReadAllBytes(exe).Concat(DesktopTrailer.Build(own)).ToArray();
        response.ContentType = "application/octet-stream";
    }
    else
    {
        response.StatusCode = 404;
        body = Page("Not found", string.Empty);
    }
    response.OutputStream.Write(body, 0, body.Length);
    response.Close();
}

static byte[] Page(string title, string links) =>
    Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><title>{title}</title></head><body>{links}</body></html>");
