/*
 * End-to-end tests that drive ProductionLauncherUiAdapter against a portal started by UpdateTests.
 * They cover offering an update, installing it, a download timeout, launching, an unreachable
 * portal and certificate pinning.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using MMO.Launcher.Core;
using Xunit;

namespace MMO.Launcher.Tests;

public sealed class LauncherTests
{
    /// <summary>
    /// Loads portal.settings.json, overrides the catalog URL and install root, and builds the
    /// adapter the way the app does. The root is returned so a test can reopen the store.
    /// </summary>
    private static (ProductionLauncherUiAdapter Adapter, string Root) CreateAdapter(string catalogUrl)
    {
        string root = CoreTests.NewRoot();
        LauncherSettings settings = LauncherSettings.Load(Path.Combine(AppContext.BaseDirectory, "portal.settings.json"))
            with { CatalogUrl = catalogUrl, InstallRoot = root };
        return (App.CreateAdapter(settings), root);
    }

    [Fact]
    public async Task StartupCheckOffersTheUpdate()
    {
        await using WebApplication portal = await UpdateTests.StartPortalAsync("--version", "9.9.1");
        var (adapter, _) = CreateAdapter(UpdateTests.CatalogUrl(portal));
        await using ProductionLauncherUiAdapter _ = adapter;

        // InitializeAsync only checks for an update; it installs nothing.
        await adapter.InitializeAsync(default);

        Assert.Equal((LauncherPhase.UpdateAvailable, "Update bereit", "9.9.1"),
            (adapter.Snapshot.Phase, adapter.Snapshot.StatusTitle, adapter.Snapshot.OfferedVersion));
    }

    [Fact]
    public async Task UpdateNowEndsReadyWithTheClientInstalled()
    {
        await using WebApplication portal = await UpdateTests.StartPortalAsync("--releaseId", "r-now");
        var (adapter, root) = CreateAdapter(UpdateTests.CatalogUrl(portal));
        await using ProductionLauncherUiAdapter _ = adapter;

        // Without InitializeAsync first, this call still ends with the update installed and the
        // client ready.
        await adapter.StartOrResumeUpdateAsync(default);

        Assert.Equal("Spielbereit", adapter.Snapshot.StatusTitle);
        Assert.Equal("r-now", (await new InstallationStore(root).LoadAsync(default)).CurrentReleaseId);
    }

    [Fact]
    public async Task DownloadThatTimesOutEndsFailed()
    {
        // A client's HTTP timeout surfaces as a cancellation that nobody requested. The portal names
        // the download's host after the Host header it is asked with, so the download goes to a
        // listener that takes the connection and never answers.
        using TcpListener silent = new(IPAddress.Loopback, 0);
        silent.Start();
        await using WebApplication portal = await UpdateTests.StartPortalAsync();
        using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(2) };
        httpClient.DefaultRequestHeaders.Host = silent.LocalEndpoint.ToString();
        var store = new InstallationStore(CoreTests.NewRoot());
        // The adapter is built directly, so it uses this client with its 2-second timeout instead
        // of the app's client without one.
        await using ProductionLauncherUiAdapter adapter = new(httpClient, UpdateTests.Service(portal, store, httpClient: httpClient), store, new GameClientLauncher(store));

        await adapter.StartOrResumeUpdateAsync(default);

        // The timeout must end as Failed, not be treated as a cancellation the user asked for.
        Assert.Equal((LauncherPhase.Failed, "Update fehlgeschlagen"), (adapter.Snapshot.Phase, adapter.Snapshot.StatusTitle));
    }

    [Fact]
    public async Task LaunchEndsHealthy()
    {
        // The client is the stand-in, told to stay only briefly so that it does not outlive the test.
        string client = Directory.CreateDirectory(CoreTests.NewRoot()).FullName;
        // Replaces the script's default of 600 with 2, so the client stays only briefly.
        File.WriteAllText(Path.Combine(client, "start.sh"), File.ReadAllText(CoreTests.StandInClient).Replace("${1:-600}", "2"));
        File.SetUnixFileMode(Path.Combine(client, "start.sh"), File.GetUnixFileMode(CoreTests.StandInClient));
        await using WebApplication portal = await UpdateTests.StartPortalAsync("--client", client);
        var (adapter, root) = CreateAdapter(UpdateTests.CatalogUrl(portal));
        await using ProductionLauncherUiAdapter _ = adapter;
        await adapter.StartOrResumeUpdateAsync(default);

        await adapter.LaunchGameAsync(default);

        Assert.Equal((LauncherPhase.Ready, "Spiel läuft"), (adapter.Snapshot.Phase, adapter.Snapshot.StatusTitle));
        // A healthy launch commits the slot installed by the update, so no slot remains pending.
        Assert.Null((await new InstallationStore(root).LoadAsync(default)).PendingSlot);
    }

    [Fact]
    public async Task PortalThatIsDownGivesOfflineWithNetworkError()
    {
        WebApplication portal = await UpdateTests.StartPortalAsync();
        string catalogUrl = UpdateTests.CatalogUrl(portal);
        // Disposing the portal leaves a URL that refuses connections, which must show as Offline
        // with UPDATE_NETWORK_ERROR.
        await portal.DisposeAsync();
        var (adapter, _) = CreateAdapter(catalogUrl);
        await using ProductionLauncherUiAdapter _ = adapter;

        await adapter.InitializeAsync(default);

        Assert.Equal((LauncherPhase.Offline, "UPDATE_NETWORK_ERROR"), (adapter.Snapshot.Phase, adapter.Snapshot.ErrorCode));
    }

    [Fact]
    public void TransportRefusesCertificateWhoseChainDoesNotEndAtThePinnedRoot()
    {
        using ECDsa key = ECDsa.Create();
        using X509Certificate2 certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        // A self-signed certificate reported with chain errors must be refused, even with no
        // sender or chain given.
        Assert.False(TrustedUpdateTransport.Validate(null, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
    }
}
