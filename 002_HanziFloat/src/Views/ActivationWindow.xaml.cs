/*
 * Shows the licence and trial state from the ConfigService it is given, and lets the user either
 * submit a key or open the purchase page. The constructor fills every label from
 * LanguagePack.Current. It then either disables all inputs when the copy is already activated, or
 * picks one of three trial messages from the remaining days. A successful Activate call sets
 * IsActivated and then sets DialogResult to true after a short delay; because WPF throws when
 * DialogResult is set on a window that was not opened modally, callers must show this dialog with
 * ShowDialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using HanziFloat.Services;

namespace HanziFloat.Views;

/// <summary>
/// Unlock / license dialog. Shown on first run (7-day trial), whenever the trial has
/// expired, or from "License &amp; Activation…".
/// <para>All texts are stamped from <see cref="LanguagePack.Current"/>.</para>
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly ConfigService _configService;

    /// <summary>True when the user successfully activated.</summary>
    public bool IsActivated { get; private set; }

    public ActivationWindow(ConfigService configService, bool isTrialExpired = false)
    {
        // Must run before any named element below is used, because those fields are only assigned
        // here.
        InitializeComponent();
        _configService = configService;

        var lp = LanguagePack.Current;
        Title = "Unlock " + lp.AppName;
        HeadingText.Text = "🚀 Unlock " + lp.AppName;
        FeatureWordsText.Text = "✅ Learn " + lp.NativeLanguage + " with real-life sentences and translations";
        FeatureSpeechText.Text = "✅ Native " + lp.NativeLanguage + " voices (MP3 recordings, no robotic TTS)";
        // Without phonetic support, a generic feature line replaces the phonetic-guide wording.
        FeaturePinyinText.Text = lp.HasPhonetic ? "✅ " + lp.PhoneticLabel + " guides, word types and speaker labels" : "✅ Speaker labels and English translations";
        PriceText.Text = lp.PriceText;
        BuyButton.Content = "💳 Buy Now · " + lp.PriceText;
        BuyHintText.Text = "Buy Now opens the purchase page in your browser · Your license key is sent to you by e-mail (" + lp.SupportEmail + ")";

        // An activated copy returns early, so it skips the trial message and does not focus the
        // key box.
        if (_configService.IsActivated)
        {
            TrialInfoText.Text = "✅ This copy of " + lp.AppName + " is already activated. Enjoy lifetime access!";
            TrialInfoText.Foreground = UiBrush("#A6E3A1"); // green
            LicenseKeyTextBox.IsEnabled = false;
            ActivateButton.IsEnabled = false;
            BuyButton.IsEnabled = false;
            return;
        }

        // Used only in the message text; the actual count comes from RemainingTrialDays.
        const int trialDays = 7;
        int remaining = _configService.RemainingTrialDays;
        // The isTrialExpired flag forces the expired message even when days remain. For example,
        // remaining 0 shows the expired text, 2 shows "Only 2 days left", and 5 shows "Trial: 5 of
        // 7".
        if (isTrialExpired || remaining <= 0)
        {
            TrialInfoText.Text = $"⚠️ Your {trialDays}-day trial has expired. Please purchase a license to continue.";
            TrialInfoText.Foreground = UiBrush("#FAB387"); // peach/warning
        }
        else if (remaining <= 3)
        {
            TrialInfoText.Text = $"⚠️ Only {remaining} days left in your trial! Unlock now for lifetime access.";
            TrialInfoText.Foreground = UiBrush("#FAB387");
        }
        else
        {
            TrialInfoText.Text = $"Trial: {remaining} of {trialDays} days remaining. Purchase now for lifetime access!";
            TrialInfoText.Foreground = UiBrush("#CDD6F4");
        }

        LicenseKeyTextBox.Focus();
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        string key = LicenseKeyTextBox.Text;
        // A blank or whitespace-only key never reaches ConfigService.Activate.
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
            // Disabling the button stops a second activation while the close timer is pending.
            ActivateButton.IsEnabled = false;

            // The 0.9-second delay keeps the success message on screen before the dialog closes.
            // The handler stops the timer first, so it runs only once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.9) };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                DialogResult = true;
                Close();
            };
            timer.Start();
        }
        else
        {
            // LastLicenseMessage is read after the failed Activate call, so it describes why this
            // key was rejected.
            ActivationMessageText.Text = "❌ " + _configService.LastLicenseMessage + "\nContact: " + LanguagePack.Current.SupportEmail;
            ActivationMessageText.Foreground = UiBrush("#FAB387");
        }
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        var lp = LanguagePack.Current;
        try
        {
            // UseShellExecute must be true so the URL is handed to the system's default handler
            // instead of being started as an executable.
            Process.Start(new ProcessStartInfo(lp.PurchaseUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The URL is included in the message so the user can still reach the page by hand.
            MessageBox.Show("Could not open the purchase page:\n" + lp.PurchaseUrl + "\n\n" + ex.Message,
                            "Buy " + lp.AppName + " · " + lp.PriceText,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Creates a new brush on each call. ConvertFromString throws on a malformed value, and every
    /// caller passes a fixed literal.
    /// </summary>
    private static Brush UiBrush(string hex) =>
        new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
}
