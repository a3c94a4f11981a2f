// Stand-in for the update portal (a game's server, which can't be had here): a loopback web
// program that packs a client folder into client.tar.gz when it starts, signs one catalog for it
// and serves both until it stops. Options (--name value): client, releaseId, version, notes,
// metadataVersion, validityHours (negative: expired), keyFile, keyId, bytesPerSecond, urls.
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MMO.Launcher.Core;

namespace MMO.Launcher.UpdatePortal;

public static class UpdatePortalHost
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(args);
        IConfiguration options = builder.Configuration;
        builder.WebHost.UseUrls(options["urls"] ?? "http://127.0.0.1:5080");
        string client = options["client"] ?? Path.Combine(AppContext.BaseDirectory, "GameClient");
        string treeHash = new ClientInstallationVerifier().ComputeTreeHashAsync(client).GetAwaiter().GetResult();
        using MemoryStream packed = new();
        using (GZipStream zipped = new(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            TarFile.CreateFromDirectory(client, zipped, includeBaseDirectory: false);
        }
        byte[] archive = packed.ToArray();
        int bytesPerSecond = options.GetValue("bytesPerSecond", 0);
        DateTimeOffset started = DateTimeOffset.UtcNow;
        byte[]? catalog = null;

        WebApplication app = builder.Build();
        app.MapGet("/catalog.json", (HttpRequest request) =>
        {
            // Built at the first request, when the address the launcher uses is known; the same
            // bytes are served after that.
            catalog ??= Sign(options, new UpdateCatalog(
                1,
                options.GetValue("metadataVersion", started.ToUnixTimeSeconds()),
                options["releaseId"] ?? "2026.12.2",
                options["version"] ?? "1.4.2",
                started.AddMinutes(-1),
                started.AddHours(options.GetValue("validityHours", 24.0)),
                "1.0.0",
                options["notes"] ?? "Testversion des Portals: neue Startprüfung, schnellere Downloads.",
                new[] { "linux-x64", "linux-arm64" }.Select(platform => new UpdateArtifact(
                    platform,
                    $"{request.Scheme}://{request.Host}/client.tar.gz",
                    archive.Length,
                    Convert.ToHexStringLower(SHA256.HashData(archive)),
                    treeHash,
                    "start.sh")).ToList()));
            return Results.Bytes(catalog, "application/json");
        });
        app.MapGet("/client.tar.gz", () => Results.Stream(
            bytesPerSecond > 0 ? new ThrottledStream(archive, bytesPerSecond) : new MemoryStream(archive),
            "application/gzip",
            enableRangeProcessing: true));
        return app;
    }

    private static byte[] Sign(IConfiguration options, UpdateCatalog catalog)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(catalog, JsonSerializerOptions.Web);
        using RSA key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(options["keyFile"] ?? Path.Combine(AppContext.BaseDirectory, "test-catalog-key.pem")));
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            keyId = options["keyId"] ?? "portal-test-2026",
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        });
    }

    /// <summary>
    /// Serves the archive at about bytesPerSecond, a tenth of a second's share at a time.
    /// </summary>
    private sealed class ThrottledStream(byte[] data, int bytesPerSecond) : MemoryStream(data, writable: false)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await Task.Delay(100, cancellationToken);
            return await base.ReadAsync(buffer[..Math.Min(buffer.Length, Math.Max(1, bytesPerSecond / 10))], cancellationToken);
        }
    }
}
