/*
 * Keeps the desktop client's server address in a config.json under the per-user local application
 * data folder. Load falls back to an empty configuration, and Save writes the file back indented.
 * NormalizeUrl turns typed or argument input into a scheme-plus-authority string that can be
 * stored and compared.
 */
using System.IO;
using System.Text.Json;
using Discord.Services;

namespace VoiceApp.Desktop;

/// <summary>Masaüstü sürümü ayarları: kullanıcı AppData'sı altında config.json.</summary>
public class AppConfig
{
    /// <summary>Örn. http://192.168.1.10:5000 — sonda / yok.</summary>
    public string ServerUrl { get; set; } = string.Empty;

    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoyGoy");

    private static string FilePath => Path.Combine(DataDir, "config.json");

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig();
        }
        catch { }
        // A missing file, a read error or unparsable JSON all give an empty ServerUrl, which
        // NormalizeUrl rejects as null.
        return new AppConfig();
    }

    public void Save()
    {
        // Without this the first save fails, because the folder does not exist yet.
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>"host:port" biçimini http:// ile, sondaki / olmadan normalize eder; geçersizse null.</summary>
    public static string? NormalizeUrl(string? input)
    {
        var s = (input ?? string.Empty).Trim().TrimEnd('/');
        if (s.Length == 0) return null;
        if (!s.Contains("://")) s = "http://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }

}
