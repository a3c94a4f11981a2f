/*
 * Runs the launcher update flow against a real update portal on a loopback port. StartPortalAsync
 * boots the portal and Service builds a LauncherUpdateService that points at its catalog. Unless a
 * trust store is passed, that service trusts the test key under PortalKeyId. Tests call
 * CheckAsync, pass its result to InstallAsync, then inspect the InstallationStore. The archive
 * test skips the portal and calls ClientArchive.ExtractAsync directly.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using MMO.Launcher.Core;
using MMO.Launcher.UpdatePortal;
using Xunit;

namespace MMO.Launcher.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// The InvalidSignature case depends on the catalog naming this id: a different key registered
    /// under it is found but fails verification, rather than being reported as unknown.
    /// </summary>
    private const string PortalKeyId = "portal-test-2026";

    internal static async Task<WebApplication> StartPortalAsync(params string[] options)
    {
        // Port 0 lets the OS choose a free port, and the extra options follow the URL so each test
        // can pass portal switches.
        WebApplication portal = UpdatePortalHost.Create(["--urls", "http://127.0.0.1:0", .. options]);
        await portal.StartAsync();
        return portal;
    }

    /// <summary>
    /// The real bound address is known only after StartAsync, so this must be called on a started
    /// portal.
    /// </summary>
    internal static string CatalogUrl(WebApplication portal) => portal.Urls.First() + "/catalog.json";

    internal static LauncherUpdateService Service(WebApplication portal, InstallationStore store, ICatalogTrustStore? trust = null, bool allowLoopbackHttp = true, HttpClient? httpClient = null)
    {
        using RSA portalKey = RSA.Create();
        portalKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "test-catalog-key.pem")));
        // Only the public half is exported into the trust store, and the PEM string outlives the
        // disposed RSA object.
        trust ??= new CatalogTrustStore(new Dictionary<string, string> { [PortalKeyId] = portalKey.ExportSubjectPublicKeyInfoPem() });
        return new LauncherUpdateService(httpClient ?? new HttpClient(), new Uri(CatalogUrl(portal)), trust, store,
            new CatalogValidationPolicy { AllowLoopbackHttp = allowLoopbackHttp });
    }

    [Fact]
    public async Task CancelledDownloadResumesFromItsPartialFileAndInstalls()
    {
        string client = Directory.CreateDirectory(CoreTests.NewRoot()).FullName;
        File.Copy(CoreTests.StandInClient, Path.Combine(client, "start.sh"));
        File.WriteAllBytes(Path.Combine(client, "data.bin"), RandomNumberGenerator.GetBytes(64 * 1024));
        // Throttling to 100000 bytes per second makes the download of the random 64 KiB payload
        // take well over half a second, so the cancel below lands mid-transfer.
        await using WebApplication portal = await StartPortalAsync("--client", client, "--bytesPerSecond", "100000");
        var store = new InstallationStore(CoreTests.NewRoot());
        LauncherUpdateService service = Service(portal, store);
        UpdateCheckResult check = await service.CheckAsync(default);
        using var pause = new CancellationTokenSource();
        // The first progress report with any bytes cancels the install, which leaves a partial
        // download file behind.
        service.StatusChanged += status => { if (status.Download?.BytesReceived > 0) pause.Cancel(); };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.InstallAsync(check, pause.Token));
        long kept = new FileInfo(store.GetDownloadPath(check.Artifact.Sha256)).Length;
        // Some but not all of the artifact was kept: at least 1 byte and at most Length minus 1.
        Assert.InRange(kept, 1, check.Artifact.Length - 1);

        long? resumedFrom = null;
        // The ??= records only the first report of the second run, and it must equal kept, which
        // shows the install resumed from the partial file rather than from zero.
        service.StatusChanged += status => resumedFrom ??= status.Download?.BytesReceived;
        ActivatedClientSlot slot = await service.InstallAsync(check, default);

        Assert.Equal(kept, resumedFrom);
        Assert.True(await new ClientInstallationVerifier().VerifyAsync(slot));
        Assert.Equal(check.Catalog.ReleaseId, (await store.LoadAsync(default)).CurrentReleaseId);
    }

    [Fact]
    public async Task WrongSha256FailsAndActivatesNothing()
    {
        await using WebApplication portal = await StartPortalAsync();
        var store = new InstallationStore(CoreTests.NewRoot());
        LauncherUpdateService service = Service(portal, store);
        UpdateCheckResult check = await service.CheckAsync(default);
        // Only the hash is replaced: 64 hex characters that the downloaded bytes won't match.
        UpdateCheckResult tampered = check with { Artifact = check.Artifact with { Sha256 = new string('0', 64) } };

        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(tampered, default));

        Assert.Null((await store.LoadAsync(default)).CurrentReleaseId);
        // The mismatching download must not be left at the path named by the claimed hash.
        Assert.False(File.Exists(store.GetDownloadPath(tampered.Artifact.Sha256)));
    }

    [Fact]
    public async Task CatalogIsRefusedWithItsFailure()
    {
        await using WebApplication portal = await StartPortalAsync();
        // A negative validity makes the served catalog already expired.
        await using WebApplication expired = await StartPortalAsync("--validityHours", "-1");
        using RSA otherKey = RSA.Create(2048);
        async Task<CatalogFailure> RefusalAsync(WebApplication from, ICatalogTrustStore? trust = null, bool allowLoopbackHttp = true, long floor = 0)
        {
            var store = new InstallationStore(CoreTests.NewRoot());
            // A floor of long.MaxValue puts every catalog below it, which yields Rollback.
            await store.RaiseMetadataFloorAsync(floor, new string('0', 64), default);
            return (await Assert.ThrowsAsync<CatalogException>(() => Service(from, store, trust, allowLoopbackHttp).CheckAsync(default))).Failure;
        }

        var otherKeyUnderTrustedId = new CatalogTrustStore(new Dictionary<string, string> { [PortalKeyId] = otherKey.ExportSubjectPublicKeyInfoPem() });
        Assert.Equal(CatalogFailure.InvalidSignature, await RefusalAsync(portal, otherKeyUnderTrustedId));
        // The production trust store doesn't hold the test key id.
        Assert.Equal(CatalogFailure.UnknownSigningKey, await RefusalAsync(portal, CatalogTrustStore.CreateProduction()));
        Assert.Equal(CatalogFailure.Expired, await RefusalAsync(expired));
        Assert.Equal(CatalogFailure.Rollback, await RefusalAsync(portal, floor: long.MaxValue));
        // The portal serves plain http, so refusing loopback http makes the catalog's values
        // unsafe.
        Assert.Equal(CatalogFailure.UnsafeValue, await RefusalAsync(portal, allowLoopbackHttp: false));
    }

    [Fact]
    public async Task ArchiveEntryThatClimbsOutOfTheSlotIsRefused()
    {
        string archive = Path.Combine(Directory.CreateDirectory(CoreTests.NewRoot()).FullName, "client.tar.gz");
        using (FileStream file = File.Create(archive))
        using (GZipStream zipped = new(file, CompressionLevel.Fastest))
        using (TarWriter tar = new(zipped))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "../escaped.txt") { DataStream = new MemoryStream([1]) });
        }
        string slot = Path.Combine(Path.GetDirectoryName(archive)!, "slot");

        await Assert.ThrowsAsync<InvalidDataException>(() => ClientArchive.ExtractAsync(archive, slot, new ArchiveExtractionPolicy(), default));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(archive)!, "escaped.txt")));
    }
}
