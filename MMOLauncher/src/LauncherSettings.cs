using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MMO.Launcher;

/// <summary>
/// launcher.settings.json beside the launcher, or the file that MMO_LAUNCHER_SETTINGS names.
/// TrustedCatalogKeys (key id → public key PEM) are trusted beside the production key.
/// </summary>
public sealed record LauncherSettings(
    string CatalogUrl,
    string InstallRoot,
    bool AllowLoopbackHttp,
    Dictionary<string, string> TrustedCatalogKeys)
{
    public static LauncherSettings Load(string? path = null)
    {
        path ??= Environment.GetEnvironmentVariable("MMO_LAUNCHER_SETTINGS")
            ?? Path.Combine(AppContext.BaseDirectory, "launcher.settings.json");
        LauncherSettings settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllBytes(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException($"{path} holds no settings.");
        return string.IsNullOrEmpty(settings.InstallRoot)
            ? settings with { InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MMOTesting") }
            : settings;
    }
}
