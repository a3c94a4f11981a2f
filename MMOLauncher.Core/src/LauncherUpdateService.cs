/*
 * Drives an update in two calls. CheckAsync loads the installation state and downloads the catalog
 * envelope under header, stall and total time limits. It verifies the envelope with SignedCatalog
 * against the trust store, the stored state, the launcher's version and the current time, then
 * selects this platform's artifact, raises the stored metadata floor and compares release ids.
 * InstallAsync takes that result and resumes or starts the download into a partial file named by
 * the artifact hash. It checks length and SHA-256, extracts into the inactive slot, checks the
 * tree hash and only then activates. StatusChanged subscribers get a status for each phase and
 * throttled download progress.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MMO.Launcher.Core;

/// <summary>
/// Checks the signed catalog and installs its artifact for this platform into the inactive slot:
/// resumable download, verification, extraction, activation. Reports each step by StatusChanged.
/// </summary>
public sealed class LauncherUpdateService
{
    /// <summary>
    /// During the download, progress events are spaced at least this far apart, plus one when the
    /// last byte arrives.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);
    private readonly HttpClient httpClient;
    private readonly Uri catalogUrl;
    private readonly ICatalogTrustStore trustStore;
    private readonly InstallationStore installationStore;
    private readonly CatalogValidationPolicy validationPolicy;
    private readonly MetadataDownloadPolicy downloadPolicy;
    private readonly ArchiveExtractionPolicy extractionPolicy;
    private readonly ClientInstallationVerifier verifier = new();
    /// <summary>
    /// The version of the running launcher assembly, passed to catalog verification.
    /// </summary>
    private readonly Version launcherVersion = typeof(LauncherUpdateService).Assembly.GetName().Version!;

    public LauncherUpdateService(
        HttpClient httpClient,
        Uri catalogUrl,
        ICatalogTrustStore trustStore,
        InstallationStore installationStore,
        CatalogValidationPolicy? validationPolicy = null,
        MetadataDownloadPolicy? downloadPolicy = null,
        ArchiveExtractionPolicy? extractionPolicy = null)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.catalogUrl = catalogUrl ?? throw new ArgumentNullException(nameof(catalogUrl));
        this.trustStore = trustStore ?? throw new ArgumentNullException(nameof(trustStore));
        this.installationStore = installationStore ?? throw new ArgumentNullException(nameof(installationStore));
        this.validationPolicy = validationPolicy ?? new CatalogValidationPolicy();
        this.downloadPolicy = downloadPolicy ?? new MetadataDownloadPolicy();
        this.extractionPolicy = extractionPolicy ?? new ArchiveExtractionPolicy();
    }

    public event Action<LauncherStatus>? StatusChanged;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        InstallationState state = await installationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        Raise(LauncherPhase.Checking, "Updatekatalog wird geprüft", state.CurrentReleaseId, null, null);
        byte[] envelope = await FetchCatalogAsync(cancellationToken).ConfigureAwait(false);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        UpdateCatalog catalog = SignedCatalog.Verify(envelope, trustStore, validationPolicy, state, launcherVersion, now, out string catalogSha256);
        // A verified catalog without an artifact for this platform throws here, before the
        // metadata floor is touched.
        UpdateArtifact artifact = catalog.Artifacts.FirstOrDefault(candidate => candidate.Platform == SignedCatalog.CurrentPlatform)
            ?? throw new CatalogException(CatalogFailure.UnsafeValue, $"Der Updatekatalog bietet keinen Client für {SignedCatalog.CurrentPlatform}.");
        // The floor moves only after verification and platform selection have succeeded, so a
        // rejected catalog leaves it unchanged.
        state = await installationStore.RaiseMetadataFloorAsync(catalog.MetadataVersion, catalogSha256, cancellationToken).ConfigureAwait(false);
        // Any difference counts as an update, including when no release is installed yet.
        bool updateAvailable = catalog.ReleaseId != state.CurrentReleaseId;
        Raise(updateAvailable ? LauncherPhase.UpdateAvailable : LauncherPhase.UpToDate,
            updateAvailable ? "Update verfügbar" : "Der Client ist aktuell",
            state.CurrentReleaseId, catalog.Version, null);
        return new UpdateCheckResult(catalog, artifact, state, updateAvailable, catalogSha256, now);
    }

    /// <summary>
    /// A cancelled download keeps its partial file for the next call; nothing is activated before
    /// the package and the extracted files match the catalog.
    /// </summary>
    public async Task<ActivatedClientSlot> InstallAsync(UpdateCheckResult check, CancellationToken cancellationToken)
    {
        UpdateArtifact artifact = check.Artifact;
        string? installed = check.InstalledState.CurrentReleaseId;
        string offered = check.Catalog.Version;
        // The partial file is named by the artifact hash, so the next call finds and resumes an
        // interrupted download of the same artifact.
        string partialPath = installationStore.GetDownloadPath(artifact.Sha256);
        await DownloadAsync(artifact, partialPath, installed, offered, cancellationToken).ConfigureAwait(false);

        Raise(LauncherPhase.Verifying, "Paket wird geprüft", installed, offered, null);
        bool matches;
        await using (FileStream package = File.OpenRead(partialPath))
        {
            // The length is compared first, so a file of the wrong size is rejected without being
            // hashed.
            matches = package.Length == artifact.Length &&
                Convert.ToHexStringLower(await SHA256.HashDataAsync(package, cancellationToken).ConfigureAwait(false)) == artifact.Sha256;
        }
        if (!matches)
        {
            // A mismatching file is removed so the next attempt downloads from the start instead
            // of resuming after bad bytes.
            File.Delete(partialPath);
            throw new InvalidDataException("Das geladene Paket stimmt nicht mit dem signierten Katalog überein. Es wurde nichts aktiviert.");
        }

        Raise(LauncherPhase.Extracting, "Client wird entpackt", installed, offered, null);
        // Extraction goes into the freshly emptied inactive slot. If extraction or the tree-hash
        // check fails, state.json still names the old slot and the partial file remains, so a
        // retry skips the download.
        string slotId = await installationStore.PrepareInactiveSlotAsync(cancellationToken).ConfigureAwait(false);
        string slotRoot = installationStore.GetSlotRoot(slotId);
        await ClientArchive.ExtractAsync(partialPath, slotRoot, extractionPolicy, cancellationToken).ConfigureAwait(false);
        if (await verifier.ComputeTreeHashAsync(slotRoot, cancellationToken).ConfigureAwait(false) != artifact.TreeHash)
        {
            throw new InvalidDataException("Die entpackten Dateien stimmen nicht mit dem signierten Katalog überein. Es wurde nichts aktiviert.");
        }

        Raise(LauncherPhase.Activating, "Client wird aktiviert", installed, offered, null);
        ActivatedClientSlot slot = await installationStore.ActivateAsync(slotId, check.Catalog.ReleaseId, artifact, cancellationToken).ConfigureAwait(false);
        // The package is deleted only after the activation has been saved.
        File.Delete(partialPath);
        Raise(LauncherPhase.Ready, "Update installiert", check.Catalog.ReleaseId, offered, null);
        return slot;
    }

    private async Task<byte[]> FetchCatalogAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource total = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // total caps the whole fetch. step is linked to it and re-armed for each phase, so any
        // single wait is also bounded by the header or stall timeout.
        total.CancelAfter(downloadPolicy.TotalTimeout);
        using CancellationTokenSource step = CancellationTokenSource.CreateLinkedTokenSource(total.Token);
        try
        {
            step.CancelAfter(downloadPolicy.HeaderTimeout);
            using HttpResponseMessage response = await httpClient
                .GetAsync(catalogUrl, HttpCompletionOption.ResponseHeadersRead, step.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using Stream body = await response.Content.ReadAsStreamAsync(step.Token).ConfigureAwait(false);
            using MemoryStream catalog = new();
            byte[] buffer = new byte[16 * 1024];
            while (true)
            {
                // Re-arming before every read makes the stall timeout a limit on each read, not on
                // the whole body.
                step.CancelAfter(downloadPolicy.StallTimeout);
                int read = await body.ReadAsync(buffer, step.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    return catalog.ToArray();
                }
                // This is checked before writing. With a 1,000,000-byte limit, 990,000 bytes held
                // and a 16,384-byte read, the sum 1,006,384 exceeds the limit and the fetch fails.
                if (catalog.Length + read > validationPolicy.MaximumCatalogBytes)
                {
                    throw new CatalogException(CatalogFailure.Malformed, "Der Updatekatalog ist größer als erlaubt.");
                }
                catalog.Write(buffer, 0, read);
            }
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Only cancellations from the two timers arrive here. Cancellation by the caller's
            // token passes through as OperationCanceledException.
            throw new TimeoutException("Der Updatekatalog kam nicht rechtzeitig an.", exception);
        }
    }

    private async Task DownloadAsync(UpdateArtifact artifact, string partialPath, string? installed, string offered, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);
        // An existing partial file is resumed from its length. One longer than the artifact cannot
        // be a prefix of it, so it restarts from zero.
        long received = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        if (received > artifact.Length)
        {
            received = 0;
        }
        Raise(LauncherPhase.Downloading, "Update wird geladen", installed, offered, new DownloadProgress(received, artifact.Length, 0, null));
        // A partial file already at full length skips the request. InstallAsync's hash check then
        // decides whether the file is usable.
        if (received == artifact.Length)
        {
            return;
        }

        using HttpRequestMessage request = new(HttpMethod.Get, artifact.Url);
        if (received > 0)
        {
            // Requests the open-ended range starting at the first missing byte, for example
            // bytes=40000- after 40,000 bytes.
            request.Headers.Range = new RangeHeaderValue(received, null);
        }
        using HttpResponseMessage response = await httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A server that ignores the range sends the whole body, so counting restarts at zero and
        // the file is truncated below.
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            received = 0;
        }
        await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Append is used only when resuming. Otherwise Create truncates any earlier partial
        // content.
        await using FileStream output = new(partialPath, received > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
        long resumedAt = received;
        Stopwatch elapsed = Stopwatch.StartNew();
        TimeSpan lastReport = TimeSpan.Zero;
        byte[] buffer = new byte[64 * 1024];
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // This is checked before writing, so surplus bytes never reach the file. With length
            // 100, 90 received and a 20-byte read, it throws and the file keeps its 90 bytes.
            if (received + read > artifact.Length)
            {
                throw new InvalidDataException("Der Server lieferte mehr Daten als angekündigt.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            if (elapsed.Elapsed - lastReport >= ProgressInterval || received == artifact.Length)
            {
                lastReport = elapsed.Elapsed;
                // The rate counts only bytes from this session. Resumed at 40 MB and reaching 60
                // MB after 10 s gives 2 MB/s, so the remaining 40 MB of a 100 MB artifact gives 20
                // s. The 0.001 floor avoids dividing by zero.
                double rate = (received - resumedAt) / Math.Max(elapsed.Elapsed.TotalSeconds, 0.001);
                Raise(LauncherPhase.Downloading, "Update wird geladen", installed, offered, new DownloadProgress(
                    received, artifact.Length, rate, rate > 0 ? TimeSpan.FromSeconds((artifact.Length - received) / rate) : null));
            }
        }
    }

    private void Raise(LauncherPhase phase, string message, string? installed, string? offered, DownloadProgress? download) =>
        StatusChanged?.Invoke(new LauncherStatus(phase, message, installed, offered, download));
}
