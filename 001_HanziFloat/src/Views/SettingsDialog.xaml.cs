using System;
using System.Globalization;
using System.Windows;
using HanziFloat.Models;
using HanziFloat.Services;

namespace HanziFloat.Views;

/// <summary>
/// Edits the settings that no menu reaches: switch interval, speak times, volume and opacity.
/// Volume and opacity take effect while the sliders move; closing without Save puts them back.
/// </summary>
public partial class SettingsDialog : Window
{
    private readonly Config _config;
    private readonly MainWindow _mainWindow;
    private readonly ConfigService _configService;
    private readonly int _originalVolume;
    private readonly int _originalOpacity;
    private bool _saved;

    public SettingsDialog(Config config, MainWindow mainWindow, ConfigService configService)
    {
        InitializeComponent();
        _config = config;
        _mainWindow = mainWindow;
        _configService = configService;
        _originalVolume = config.Volume;
        _originalOpacity = config.WindowOpacity;

        SwitchIntervalTextBox.Text = config.SwitchInterval.ToString(CultureInfo.InvariantCulture);
        SpeakTimesTextBox.Text = config.SpeakTimes.ToString(CultureInfo.InvariantCulture);
        VolumeSlider.Value = config.Volume;
        OpacitySlider.Value = config.WindowOpacity;
        VolumeText.Text = $"Volume: {config.Volume}";
        OpacityText.Text = $"Window opacity: {config.WindowOpacity}%";

        // Hooked after the first values are set, so opening the dialog changes nothing.
        VolumeSlider.ValueChanged += (_, e) =>
        {
            int volume = (int)e.NewValue;
            VolumeText.Text = $"Volume: {volume}";
            _mainWindow.ApplyVolumeRealtime(volume);
        };
        OpacitySlider.ValueChanged += (_, e) =>
        {
            _config.WindowOpacity = (int)e.NewValue;
            OpacityText.Text = $"Window opacity: {_config.WindowOpacity}%";
            _mainWindow.ApplyOpacity();
        };
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadCount(SwitchIntervalTextBox.Text, "Switch interval", out int interval)
            || !TryReadCount(SpeakTimesTextBox.Text, "Times to speak", out int speakTimes))
            return;

        _config.SwitchInterval = interval;
        _config.SpeakTimes = speakTimes;
        _config.Volume = (int)VolumeSlider.Value;
        _mainWindow.UpdateAutoPlayInterval(interval);
        _configService.SaveConfigPublic();
        _saved = true;
        Close();
    }

    /// <summary>Accepts a whole number of at least 1; anything else is refused with a message.</summary>
    private bool TryReadCount(string text, string label, out int value)
    {
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 1)
            return true;

        MessageBox.Show(this, $"{label} must be a whole number of at least 1.", Title,
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancel, Esc and the close box all end here without Save.
        if (!_saved)
        {
            _mainWindow.ApplyVolumeRealtime(_originalVolume);
            _config.WindowOpacity = _originalOpacity;
            _mainWindow.ApplyOpacity();
        }
        base.OnClosed(e);
    }
}
