using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using HanziFloat.Services;

namespace HanziFloat.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// This is used only when no version can be read from the assembly, so it has to be kept
    /// current by hand.
    /// </summary>
    private const string FallbackVersion = "1.2.0";

    private const string Publisher = "Northwind Learning Co.";
    private const string WebsiteUrl = "https://www.buddy-apps.example";

    public AboutWindow()
    {
        InitializeComponent();

        // Texts are stamped once here. Changing LanguagePack.Current later does not update an open
        // window.
        var lp = LanguagePack.Current;
        ProductNameText.Text = lp.AppName;
        VersionText.Text = "Version " + AppVersion();
        TaglineText.Text = "Learn " + lp.NativeLanguage + " while you work";
        PublisherText.Text = Publisher;
        WebsiteRun.Text = WebsiteUrl;
        SupportRun.Text = lp.SupportEmail;
        CopyrightText.Text = "© 2026 Northwind Learning Co. All rights reserved.";
    }

    /// <summary>
    /// Reads the real assembly version instead of a hardcoded string, so the About
    /// window can never drift out of sync with the installer or the shipped binary.
    /// </summary>
    private static string AppVersion()
    {
        try
        {
            var asm = typeof(AboutWindow).Assembly;

            // Prefer the semantic/informational version .NET bakes in from
            // <InformationalVersion>/<Version> in the .csproj (e.g. "1.2.0").
            string? informational = asm
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Strip any "+build-metadata" the SDK may append (e.g. "1.2.0+abc123").
                int plus = informational!.IndexOf('+');
                // For example, "1.2.0+abc123" becomes "1.2.0". A string that starts with '+' is
                // returned unchanged.
                return plus > 0 ? informational[..plus] : informational;
            }

            // Fallback: compose MAJOR.MINOR.BUILD from the strong-name version.
            var v = asm.GetName().Version;
            // Build is -1 when only major.minor is set. Clamping it to 0 turns 1.2 into "1.2.0".
            return v is null ? FallbackVersion : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
        catch
        {
            return FallbackVersion;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WindowStyle is None, so there is no title bar. Dragging the body is the only way to move
        // the window.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void WebsiteLink_Click(object sender, RoutedEventArgs e) => OpenUrl(WebsiteUrl);
    /// <summary>
    /// The mailto: scheme makes the shell hand the address to the default mail client.
    /// </summary>
    private void SupportLink_Click(object sender, RoutedEventArgs e) => OpenUrl("mailto:" + LanguagePack.Current.SupportEmail);
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // No default browser / handler registered — silently ignore.
        }
    }
}
