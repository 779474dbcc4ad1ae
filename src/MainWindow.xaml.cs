using System.Windows;
using System.Windows.Controls;

namespace Pelbera;

/// <summary>
/// The main window: opens the Tools window on one of its tabs and sets display brightness. It owns
/// the one ToolsStore that the Tools window shows.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly ToolsStore _store = new();
    private ToolsWindow? _toolsWindow;
    private bool _loadingBrightness;

    public MainWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        ThemeManager.Attach(this);

        _store.Load();
        // Set before the handler is attached, so restoring the saved value does not save it again.
        _store.CaptureEnabled = _settings.ClipboardCaptureEnabled;
        _store.CaptureEnabledChanged += OnCaptureEnabledChanged;

        // Selecting the saved target raises SelectionChanged; the flag keeps that from saving
        // settings again.
        _loadingBrightness = true;
        var targets = new List<BrightnessTarget> { new(BrightnessService.AllKey, "All displays", "Every display that answers") };
        targets.AddRange(BrightnessService.DiscoverTargets());
        BrightnessTargetBox.ItemsSource = targets;
        BrightnessTargetBox.SelectedItem = targets.FirstOrDefault(t => t.Key == _settings.BrightnessTarget) ?? targets[0];
        _loadingBrightness = false;
        ReadBrightness();
    }

    /// <summary>Shows the window, restores it from minimized and brings it forward.</summary>
    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The Tools window closes first so its own OnClosing saves unsaved Quick Notes; if it
        // refuses, both stay open.
        _toolsWindow?.Close();
        if (_toolsWindow != null)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _store.Stop();
        base.OnClosed(e);
    }

    private void OnCaptureEnabledChanged(object? sender, EventArgs e)
    {
        _settings.ClipboardCaptureEnabled = _store.CaptureEnabled;
        _settings.Save();
    }

    private void OpenTools_Click(object sender, RoutedEventArgs e)
    {
        // One Tools window is reused while it is open; each button only picks its tab.
        if (_toolsWindow == null)
        {
            _toolsWindow = new ToolsWindow(_store) { Owner = this };
            _toolsWindow.Closed += (_, _) => _toolsWindow = null;
            _toolsWindow.Show();
        }

        _toolsWindow.SelectTab(int.Parse((string)((Button)sender).Tag));
        if (_toolsWindow.WindowState == WindowState.Minimized)
        {
            _toolsWindow.WindowState = WindowState.Normal;
        }

        _toolsWindow.Activate();
    }

    private void BrightnessTargetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingBrightness || BrightnessTargetBox.SelectedItem is not BrightnessTarget target)
        {
            return;
        }

        _settings.BrightnessTarget = target.Key;
        _settings.Save();
        ReadBrightness();
    }

    /// <summary>Shows the selected target's brightness without writing it back.</summary>
    private void ReadBrightness()
    {
        var value = BrightnessService.Read(((BrightnessTarget)BrightnessTargetBox.SelectedItem).Key);
        // The slider stays disabled while the target gives no reading.
        BrightnessSlider.IsEnabled = value.HasValue;
        _loadingBrightness = true;
        BrightnessSlider.Value = value ?? 0;
        _loadingBrightness = false;
    }

    private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingBrightness)
        {
            return;
        }

        var key = ((BrightnessTarget)BrightnessTargetBox.SelectedItem).Key;
        var percent = e.NewValue;
        // DDC/CI calls are slow, so the write runs off the UI thread; the service serialises
        // writes behind its own lock.
        Task.Run(() => BrightnessService.Write(key, percent));
    }
}
