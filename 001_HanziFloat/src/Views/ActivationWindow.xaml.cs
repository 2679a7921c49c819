/*
 * The license dialog shows edition-specific feature and price text and a trial status that depends
 * on the ConfigService state. An already activated copy disables every input and skips the trial
 * text. Otherwise the remaining trial days pick one of three messages. Activate passes the typed
 * key to ConfigService.Activate. On success it sets IsActivated, then closes the dialog after a
 * short delay with a true DialogResult, which requires the window to have been opened with
 * ShowDialog. On failure it shows the service's last license message.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using HanziFloat.Services;

namespace HanziFloat.Views;

public partial class ActivationWindow : Window
{
    private readonly ConfigService _configService;

    /// <summary>
    /// True only after a successful activation in this dialog; it stays false when the copy was
    /// already activated on opening.
    /// </summary>
    public bool IsActivated { get; private set; }

    public ActivationWindow(ConfigService configService, bool isTrialExpired = false)
    {
        InitializeComponent();
        _configService = configService;

        var pack = LanguagePack.Current;

        Title = "Unlock " + pack.AppName;
        HeadingText.Text = "🚀 Unlock " + pack.AppName;
        FeatureWordsText.Text = "✅ Learn " + pack.NativeLanguage + " with real-life sentences and translations";
        FeatureSpeechText.Text = "✅ Native " + pack.NativeLanguage + " voices (MP3 recordings, no robotic TTS)";
        FeaturePinyinText.Text = pack.HasPhonetic
            ? "✅ " + pack.PhoneticLabel + " guides, word types and speaker labels"
            : "✅ Speaker labels and English translations";

        PriceText.Text = pack.PriceText;
        BuyButton.Content = "💳 Buy Now · " + pack.PriceText;
        BuyHintText.Text = "Buy Now opens the purchase page in your browser · Your license key is sent to you by e-mail (" + pack.SupportEmail + ")";

        if (_configService.IsActivated)
        {
            TrialInfoText.Text = "✅ This copy of " + pack.AppName + " is already activated. Enjoy lifetime access!";
            TrialInfoText.Foreground = UiBrush("#A6E3A1");
            LicenseKeyTextBox.IsEnabled = false;
            ActivateButton.IsEnabled = false;
            BuyButton.IsEnabled = false;
            return;
        }

        // The trial counts as expired if the caller says so or days is zero or below. Example:
        // days 2 shows the "Only 2 days left" warning and days 5 shows "5 of 7 days remaining".
        int days = _configService.RemainingTrialDays;
        if (isTrialExpired || days <= 0)
        {
            TrialInfoText.Text = "⚠️ Your 7-day trial has expired. Please purchase a license to continue.";
            TrialInfoText.Foreground = UiBrush("#FAB387");
        }
        else if (days <= 3)
        {
            TrialInfoText.Text = $"⚠️ Only {days} days left in your trial! Unlock now for lifetime access.";
            TrialInfoText.Foreground = UiBrush("#FAB387");
        }
        else
        {
            TrialInfoText.Text = $"Trial: {days} of 7 days remaining. Purchase now for lifetime access!";
            TrialInfoText.Foreground = UiBrush("#CDD6F4");
        }

        LicenseKeyTextBox.Focus();
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Passed to Activate untrimmed; only empty or whitespace-only input is rejected here.
        string key = LicenseKeyTextBox.Text;

        if (string.IsNullOrWhiteSpace(key))
        {
            ActivationMessageText.Text = "Please paste your license key first.";
            ActivationMessageText.Foreground = UiBrush("#FAB387");
            return;
        }

        if (_configService.Activate(key))
        {
            IsActivated = true;
            ActivationMessageText.Text = "✅ Activation successful! " + _configService.LicenseDescription;
            ActivationMessageText.Foreground = UiBrush("#A6E3A1");
            // Disabling the button stops a second activation from starting during the closing
            // delay.
            ActivateButton.IsEnabled = false;

            // A DispatcherTimer raises Tick on the UI thread, so the dialog can be closed from the
            // handler. Stopping it first makes the handler run once, leaving the success message
            // visible for 0.9 s.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.9) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                DialogResult = true;
                Close();
            };
            timer.Start();
        }
        else
        {
            ActivationMessageText.Text = "❌ " + _configService.LastLicenseMessage + "\nContact: " + LanguagePack.Current.SupportEmail;
            ActivationMessageText.Foreground = UiBrush("#FAB387");
        }
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        var pack = LanguagePack.Current;

        try
        {
            Process.Start(new ProcessStartInfo(pack.PurchaseUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The dialog shows the URL so the user can open the page by hand when the shell
            // cannot.
            MessageBox.Show(
                "Could not open the purchase page:\n" + pack.PurchaseUrl + "\n\n" + ex.Message,
                "Buy " + pack.AppName + " · " + pack.PriceText,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Each call builds a new, unfrozen brush from a hex string; an invalid string would throw from
    /// ColorConverter.
    /// </summary>
    private static Brush UiBrush(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
