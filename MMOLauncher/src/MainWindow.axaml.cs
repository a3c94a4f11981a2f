/*
 * Shows the launcher window, binds it to a view model, runs that model's initialization once when
 * the window first opens and stops it when the window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MMO.Launcher;

public sealed class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;

    private bool _initialized;

    public MainWindow()
        : this(new MainWindowViewModel(
            new DisconnectedLauncherUiAdapter(),
            () => { }))
    {
    }

    public MainWindow(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

        InitializeComponent();
        DataContext = viewModel;

        Opened += OnOpened;
        Closed += OnClosed;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private async void OnOpened(object? sender, EventArgs eventArgs)
    {
        if (_initialized)
        {
            return;
        }

        // Set before awaiting so a repeated Opened event during initialization returns early
        // instead of starting it twice.
        _initialized = true;
        await _viewModel.InitializeAsync().ConfigureAwait(true);
    }

    private async void OnClosed(object? sender, EventArgs eventArgs)
    {
        // Nothing runs after this await, so it need not resume on the UI thread.
        await _viewModel.StopAsync().ConfigureAwait(false);
    }
}
