using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MMO.Launcher.Core;

namespace MMO.Launcher;

/// <summary>
/// Creates the launcher's parts from its settings and joins them to the window.
/// </summary>
public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ProductionLauncherUiAdapter adapter = CreateAdapter(LauncherSettings.Load());
            desktop.MainWindow = new MainWindow(new MainWindowViewModel(adapter, () => desktop.Shutdown()));
        }
        base.OnFrameworkInitializationCompleted();
    }

    internal static ProductionLauncherUiAdapter CreateAdapter(LauncherSettings settings)
    {
        // TLS is checked against the pinned root; MetadataDownloadPolicy bounds the catalog fetch,
        // so the client itself has no overall timeout.
        HttpClient httpClient = new(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = TrustedUpdateTransport.Validate }
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        InstallationStore installationStore = new(settings.InstallRoot);
        LauncherUpdateService updateService = new(
            httpClient,
            new Uri(settings.CatalogUrl),
            CatalogTrustStore.CreateProduction(settings.TrustedCatalogKeys),
            installationStore,
            new CatalogValidationPolicy { AllowLoopbackHttp = settings.AllowLoopbackHttp });
        return new ProductionLauncherUiAdapter(httpClient, updateService, installationStore, new GameClientLauncher(installationStore));
    }
}
