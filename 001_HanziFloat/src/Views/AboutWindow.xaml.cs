/*
 * The About dialog fills its labels from LanguagePack.Current and the assembly's version
 * attributes, once, in the constructor. Its handlers drag the borderless window, open the website
 * or a mail link, and close it. Errors from opening links are ignored.
 */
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
    /// These two values are the same in every edition; the support address instead comes from the
    /// current pack.
    /// </summary>
    private const string Publisher  = "Brightleaf Labs";
    private const string WebsiteUrl = "https://www.brightleaf.example";

    public AboutWindow()
    {
        InitializeComponent();

        var pack = LanguagePack.Current;

        ProductNameText.Text = pack.AppName;
        VersionText.Text     = "Version " + AppVersion();
        TaglineText.Text     = "Learn " + pack.NativeLanguage + " while you work";
        PublisherText.Text   = Publisher;
        WebsiteRun.Text      = WebsiteUrl;
        SupportRun.Text      = pack.SupportEmail;
        CopyrightText.Text   = "© 2026 Brightleaf Labs. All rights reserved.";
    }

    /// <summary>
    /// Display version, e.g. "1.2.0". Uses InformationalVersion when present,
    /// stripped of build metadata ("+commit"); otherwise the assembly version
    /// without its fourth segment.
    /// </summary>
    private static string AppVersion()
    {
        try
        {
            var asm = typeof(AboutWindow).Assembly;

            var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // "1.2.0+abc123" becomes "1.2.0". A string that starts with '+' gives plus == 0
                // and is returned whole.
                int plus = informational.IndexOf('+');
                return plus > 0 ? informational.Substring(0, plus) : informational;
            }

            var v = asm.GetName().Version;
            return v is null ? "1.2.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
        catch
        {
            return "1.2.0";
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so other buttons are ignored here.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void WebsiteLink_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(WebsiteUrl);
    }

    private void SupportLink_Click(object sender, RoutedEventArgs e)
    {
        // This reads Current at click time, not the pack captured when the window was built.
        OpenUrl("mailto:" + LanguagePack.Current.SupportEmail);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open URLs and mailto links in their default handler;
            // if that fails, the click silently does nothing.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
