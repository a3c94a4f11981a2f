/*
 * The view model keeps the adapter's latest snapshot and computes every bound property from it on
 * each read. Adapter events are posted to the UI thread, where they replace the snapshot and
 * announce that all properties changed. Commands pass straight to the adapter without cancellation
 * tokens. StopAsync detaches from the adapter before disposing it.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MMO.Launcher;

/// <summary>
/// Everything the window shows is derived from the adapter's latest snapshot; snapshots raised on
/// any thread are applied on the UI thread.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private const string Blue = "#FF28B8E8", Amber = "#FFF5B942", Green = "#FF34D399", Grey = "#FF93A4BA", Red = "#FFFB7185";
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    private readonly ILauncherUiAdapter adapter;
    private readonly Action exitRequested;
    /// <summary>
    /// Written only on the UI thread, in the constructor and in the callback posted by
    /// OnSnapshotChanged.
    /// </summary>
    private LauncherUiSnapshot snapshot;

    public MainWindowViewModel(ILauncherUiAdapter adapter, Action exitRequested)
    {
        this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        this.exitRequested = exitRequested ?? throw new ArgumentNullException(nameof(exitRequested));
        snapshot = adapter.Snapshot;
        adapter.SnapshotChanged += OnSnapshotChanged;
    }

    private LauncherPhase Phase => snapshot.Phase;

    /// <summary>
    /// Any phase not listed here, Failed included, gets the red FEHLER badge.
    /// </summary>
    private (string Badge, string Accent) PhaseStyle => Phase switch
    {
        LauncherPhase.Checking => ("PRÜFUNG", Blue),
        LauncherPhase.UpdateAvailable => ("UPDATE VERFÜGBAR", Amber),
        LauncherPhase.Downloading => ("DOWNLOAD", Blue),
        LauncherPhase.Paused => ("PAUSIERT", Amber),
        LauncherPhase.Verifying => ("VERIFIZIERUNG", Blue),
        LauncherPhase.Installing => ("INSTALLATION", Blue),
        LauncherPhase.Ready => ("BEREIT", Green),
        LauncherPhase.Launching => ("STARTET", Blue),
        LauncherPhase.Offline => ("OFFLINE", Grey),
        _ => ("FEHLER", Red)
    };

    public string PhaseBadge => PhaseStyle.Badge;
    public IBrush PhaseAccent => Brush.Parse(PhaseStyle.Accent);
    public string StatusTitle => snapshot.StatusTitle;
    public string StatusDetail => snapshot.StatusDetail;
    public string InstalledVersionText => snapshot.InstalledVersion;
    public string OfferedVersionText => snapshot.OfferedVersion;
    public string ReleaseNotesText => snapshot.ReleaseNotes;

    public bool ShowProgress => Phase is LauncherPhase.Downloading or LauncherPhase.Paused or LauncherPhase.Verifying or LauncherPhase.Installing;
    /// <summary>
    /// Verifying and Installing show the bar without a position, while Paused keeps the download's
    /// position.
    /// </summary>
    public bool IsProgressIndeterminate => Phase is LauncherPhase.Verifying or LauncherPhase.Installing;
    /// <summary>
    /// ProgressFraction runs from 0 to 1, so 0.427 gives 42.7 here and "43 %" as text.
    /// </summary>
    public double ProgressPercent => snapshot.ProgressFraction * 100;
    public string ProgressPercentText => ProgressPercent.ToString("0", German) + " %";
    public string ProgressLabel => $"{FormatBytes(snapshot.BytesCompleted)} von {FormatBytes(snapshot.BytesTotal)} geladen";
    public string DownloadRateText => snapshot.BytesPerSecond > 0 ? FormatBytes(snapshot.BytesPerSecond) + "/s" : "–";
    /// <summary>
    /// The hh format shows only the hours part of a day, so 26 hours displays as "02:00:00".
    /// </summary>
    public string RemainingTimeText => snapshot.EstimatedRemaining is { } remaining ? remaining.ToString(@"hh\:mm\:ss", German) : "–";

    public bool HasError => snapshot.ErrorCode is not null;
    /// <summary>
    /// Meaningful only when HasError is true.
    /// </summary>
    public string ErrorText => $"Fehlercode: {snapshot.ErrorCode}";

    public bool CanUpdate => Phase == LauncherPhase.UpdateAvailable;
    public bool CanPlay => Phase == LauncherPhase.Ready;
    public bool ShowPauseResume => Phase is LauncherPhase.Downloading or LauncherPhase.Paused;
    public string PauseButtonText => Phase == LauncherPhase.Paused ? "_Fortsetzen" : "_Pausieren";
    public bool CanCancel => Phase is LauncherPhase.Downloading or LauncherPhase.Verifying or LauncherPhase.Installing;
    public bool CanRetry => Phase is LauncherPhase.Offline or LauncherPhase.Failed;

    public Task InitializeAsync() => adapter.InitializeAsync(CancellationToken.None).AsTask();

    public async Task StopAsync()
    {
        adapter.SnapshotChanged -= OnSnapshotChanged;
        // Unsubscribing first keeps late snapshots from being posted while the adapter shuts down.
        await adapter.DisposeAsync().ConfigureAwait(false);
    }

    [RelayCommand]
    private Task UpdateNowAsync() => adapter.StartOrResumeUpdateAsync(CancellationToken.None).AsTask();

    [RelayCommand]
    private Task PlayAsync() => adapter.LaunchGameAsync(CancellationToken.None).AsTask();

    /// <summary>
    /// Runs beside the resumed update it started, so that the same button can pause it again.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task PauseResumeAsync() => Phase == LauncherPhase.Paused
        ? adapter.StartOrResumeUpdateAsync(CancellationToken.None).AsTask()
        : adapter.PauseUpdateAsync(CancellationToken.None).AsTask();

    [RelayCommand]
    private Task CancelAsync() => adapter.CancelUpdateAsync(CancellationToken.None).AsTask();

    [RelayCommand]
    private Task RetryAsync() => adapter.RetryAsync(CancellationToken.None).AsTask();

    [RelayCommand]
    private void ExitRequested() => exitRequested();

    /// <summary>
    /// Post lets the adapter raise snapshots from any thread. An empty property name tells bindings
    /// that every property changed.
    /// </summary>
    private void OnSnapshotChanged(object? sender, LauncherUiSnapshot next) => Dispatcher.UIThread.Post(() =>
    {
        snapshot = next;
        OnPropertyChanged(string.Empty);
    });

    /// <summary>
    /// Divides by 1024 until the value is below 1024, stopping at GB. Bytes print with no decimals
    /// and other units with one, using a German decimal comma. So 1536 gives "1,5 KB", 500 gives
    /// "500 B", and 5 TB gives "5120,0 GB".
    /// </summary>
    private static string FormatBytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        int unit = 0;
        for (; bytes >= 1024 && unit < units.Length - 1; unit++)
        {
            bytes /= 1024;
        }
        return bytes.ToString(unit == 0 ? "0" : "0.0", German) + " " + units[unit];
    }
}
