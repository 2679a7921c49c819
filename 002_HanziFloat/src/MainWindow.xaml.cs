/*
 * Runs a small floating window that cycles through vocabulary lines from a DialogueService,
 * showing target text, English and an optional speaker, and can speak each line through a
 * VoiceService. A DispatcherTimer advances the lines, but it starts only after voice playback
 * finishes or when no playback starts, so DisplayCurrentWord, OnPlaybackCompleted and
 * ScheduleNextCountdown form the autoplay loop. Settings live in a shared config object that every
 * toggle changes and saves at once, and both the WPF context menu and the tray menu re-read it
 * each time they open. The window can dock to the top of the work area, shrink to a mini layout,
 * and hide to the tray instead of closing. It checks the trial and license state when it loads and
 * again on a timer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HanziFloat.Services;
using HanziFloat.Views;
using Icon = System.Drawing.Icon;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace HanziFloat;

public partial class MainWindow : Window
{
    /// <summary>
    /// Distance in pixels from the work-area top within which releasing a drag docks the window.
    /// With the work area starting at 0, a top edge of 25 docks and 31 does not.
    /// </summary>
    private const int DOCK_THRESHOLD_PX = 30;
    /// <summary>
    /// Added to the configured opacity while the pointer is over the window, capped at 1.0 in
    /// Window_MouseEnter.
    /// </summary>
    private const double OPACITY_HOVER_BOOST = 0.10;
    private const double WINDOW_WIDTH = 400;
    private const double WINDOW_HEIGHT = 175;
    private const double WINDOW_HEIGHT_MINI = 120;

    /// <summary>
    /// Index into the category-filtered line list. NormalizeCurrentIndex and the clamp in
    /// ApplySettings keep it in range, and every display saves it to the config.
    /// </summary>
    private int _currentIndex;
    private DialogueService _dialogueService = null!;
    private VoiceService _voiceService = null!;
    private System.Windows.Threading.DispatcherTimer _autoPlayTimer = null!;
    /// <summary>
    /// Mirrors the config's autoplay flag. ScheduleNextCountdown does nothing while it is false.
    /// </summary>
    private bool _isAutoPlaying = true;
    private Random _random = new();
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _trayMenu;
    private ToolStripMenuItem? _trayPauseResumeItem;
    private HotKeyService _hotKeyService = null!;
    private ConfigService _configService = null!;
    /// <summary>
    /// Re-fetched from the service on every access rather than cached, so each read goes through
    /// GetConfig.
    /// </summary>
    private Models.Config _config => _configService.GetConfig();
    private bool _isDocked;
    private MenuItem? _menuEnterLicenseKey;
    private MenuItem? _menuPurchaseLicense;
    private ToolStripMenuItem? _trayEnterLicenseKey;
    private ToolStripMenuItem? _trayPurchaseLicense;
    /// <summary>
    /// Static copy of the window's config service, set in the constructor, so other code can reach
    /// it without a window reference.
    /// </summary>
    public static ConfigService ConfigServiceInstance { get; private set; } = null!;

    /// <summary>
    /// Set only by ExitApplication and OnSessionEnding. While it is false, OnClosing cancels the
    /// close and hides the window to the tray.
    /// </summary>
    private bool _allowClose;
    private Icon? _trayIcon;
    /// <summary>
    /// Non-zero only when the tray icon was built from a GDI handle through GetHicon.
    /// Icon.FromHandle does not take ownership of such a handle, so it is released separately with
    /// DestroyIcon.
    /// </summary>
    private IntPtr _trayIconHandle = IntPtr.Zero;
    private ToolStripMenuItem _trayAlwaysOnTopItem = null!;
    private ToolStripMenuItem _trayShowPinyinItem = null!;
    private ToolStripMenuItem _trayAutoSpeakItem = null!;
    private ToolStripMenuItem _trayMiniModeItem = null!;
    private ToolStripMenuItem _trayShuffleItem = null!;
    private ToolStripMenuItem _trayCategoryItem = null!;

    // Trial re-check cadence while the app stays running across the expiry line.
    private const int TrialCheckMinutes = 10;
    /// <summary>
    /// Created in the first Loaded handler, so it is null until the window loads.
    /// OpenActivationDialog stops it once a license activates.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _trialCheckTimer;
    /// <summary>
    /// Blocks a second expiry prompt while one is already showing. The modal message box keeps the
    /// dispatcher running, so timer ticks can still fire during it.
    /// </summary>
    private bool _expiryPromptOpen;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public MainWindow()
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The config service is created before ApplySettings and the tray setup below, because
        // both read _config through it.
        _configService = new ConfigService();
        ConfigServiceInstance = _configService;
        var lang = LanguagePack.Current;
        _dialogueService = new DialogueService(lang.VocabFile, lang.ManifestFile);
        _voiceService = new VoiceService();

        // Apply language to static UI strings (window title, menu items).
        Title = lang.AppName;
        MenuShowPinyin.Header = $"Show {lang.PhoneticLabel}";
        MenuShowHide.InputGestureText = HotKeyService.HotKeyText;
        InsertLicenseMenuItem();
        // Status bar doubles as the purchase entry point while expired/unlicensed.
        StatusBarTextBlock.MouseLeftButtonUp += (_, _) =>
        {
            if (!_configService.IsActivated)
                OpenActivationDialog();
        };
        // Re-verify the trial once we're showing; never silently block startup.
        Loaded += (_, _) =>
        {
            CheckTrialExpired();
            // The periodic timer catches a trial that expires while the app stays open.
            // CheckTrialExpired returns early while a license is active or the trial is still
            // running.
            _trialCheckTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(TrialCheckMinutes)
            };
            _trialCheckTimer.Tick += (_, _) => CheckTrialExpired();
            _trialCheckTimer.Start();
        };

        // When playback completes, OnPlaybackCompleted resumes the autoplay countdown.
        _voiceService.PlaybackCompleted += OnPlaybackCompleted;

        _hotKeyService = new HotKeyService();

        // Nothing starts the timer here. ApplySettings sets its interval, and each
        // ScheduleNextCountdown sets it again before starting.
        _autoPlayTimer = new System.Windows.Threading.DispatcherTimer();
        _autoPlayTimer.Tick += AutoPlayTimer_Tick;

        // Persist window position / session state when the OS ends the session
        // (logoff or shutdown). Without this, a Windows shutdown kills the process
        // before the persist-on-exit paths run.
        Application.Current.SessionEnding += OnSessionEnding;

        // ApplySettings runs before InitializeTrayIcon so that the tray's pause item is built from
        // the restored autoplay state.
        ApplySettings();
        RestoreWindowPosition();

        MainBorder.MouseEnter += Window_MouseEnter;
        MainBorder.MouseLeave += Window_MouseLeave;

        InitializeTrayIcon();

        // Registered after the trial-check handler, so on load the trial prompt comes first.
        // Hotkey registration, the clamp and the width limit all wait for Loaded because they need
        // the loaded window and its monitor's work area.
        Loaded += (s, e) =>
        {
            _hotKeyService.Initialize(this, ToggleWindowVisibility);
            ClampWindowToWorkArea();
            ApplyContentWidthLimit();
            // On first launch the window starts docked at the top of the work area.
            if (_configService.IsFirstLaunch)
                EnterDockMode();
        };

        // Shows the restored line and starts voice or the countdown. UpdateLicenseMenuEntries
        // comes after the tray setup because it also toggles the tray license items.
        DisplayCurrentWord();
        UpdateLicenseMenuEntries();
    }

    public void ApplySettings()
    {
        // Filtering comes first, so the clamp below and DisplayCurrentWord use the filtered list.
        _dialogueService.FilterByCategory(_config.SelectedCategory);
        // Clamp example: a saved index of 50 with 20 lines gives 19. With 0 lines the upper bound
        // becomes Math.Max(0, -1) = 0, so the index is 0.
        _currentIndex = Math.Clamp(_config.CurrentIndex, 0, Math.Max(0, _dialogueService.TotalCount - 1));
        _isAutoPlaying = _config.IsAutoPlay;
        // Only the paused labels are set here. When autoplay is on, the controls keep the text
        // they started with.
        if (!_isAutoPlaying)
        {
            PlayPauseButton.Content = "▶ Play";
            MenuPauseResume.Header = "Resume";
            MenuPauseResumeIcon.Data = MenuIcons.Play;
        }
        Topmost = _config.IsTopmost;
        // This ignores whether the current line has a speaker. In the constructor,
        // DisplayCurrentWord runs afterwards and hides the float speaker text again when the line
        // has none.
        PinyinTextBlock.Visibility = _config.ShowSpeaker ? Visibility.Visible : Visibility.Collapsed;
        DockPinyinTextBlock.Visibility = _config.ShowSpeaker ? Visibility.Visible : Visibility.Collapsed;

        if (_config.IsMiniMode)
            EnterMiniMode();
        else
            ExitMiniMode();

        // An interval of 0 or less in the config becomes 1 second.
        _autoPlayTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, _config.SwitchInterval));
        _voiceService.SetVolume(_config.Volume);
        // Turning auto-speak off in settings cuts off any line being spoken.
        if (!_config.AutoSpeak)
            _voiceService.Stop();
        ApplyOpacity();
    }

    /// <summary>
    /// Takes the value unchecked. ScheduleNextCountdown resets the interval from the config each
    /// time it starts the timer, so this value lasts only until then.
    /// </summary>
    public void UpdateAutoPlayInterval(int seconds)
    {
        _autoPlayTimer.Interval = TimeSpan.FromSeconds(seconds);
    }

    public void ToggleTopmost()
    {
        // Each toggle flips the config flag, applies it to the window and saves immediately.
        _config.IsTopmost = !_config.IsTopmost;
        Topmost = _config.IsTopmost;
        _configService.SaveConfigPublic();
    }

    public void ToggleShowSpeaker()
    {
        _config.ShowSpeaker = !_config.ShowSpeaker;
        var visibility = _config.ShowSpeaker ? Visibility.Visible : Visibility.Collapsed;
        var currentLine = _dialogueService.GetLineByIndex(_currentIndex);
        // A line without a speaker keeps both speaker text blocks hidden, even when the option is
        // on.
        if (string.IsNullOrEmpty(currentLine.Speaker))
            visibility = Visibility.Collapsed;
        PinyinTextBlock.Visibility = visibility;
        DockPinyinTextBlock.Visibility = visibility;
        _configService.SaveConfigPublic();
    }

    public void ToggleAutoSpeak()
    {
        _config.AutoSpeak = !_config.AutoSpeak;
        _configService.SaveConfigPublic();
        if (_config.AutoSpeak)
        {
            // Stopping the timer first keeps it from advancing mid-playback. If PlayVoice does not
            // leave the service playing, the countdown is scheduled here; otherwise
            // OnPlaybackCompleted schedules it.
            _autoPlayTimer.Stop();
            _voiceService.PlayVoice(_dialogueService.GetLineByIndex(_currentIndex).AudioPath, _config.SpeakTimes);
            if (!_voiceService.IsPlaying)
                ScheduleNextCountdown();
        }
        else
        {
            _voiceService.Stop();
            ScheduleNextCountdown();
        }
    }

    public void ToggleMiniMode()
    {
        // Mini mode is ignored while docked, because the dock layout replaces the float layout.
        if (_isDocked) return;

        _config.IsMiniMode = !_config.IsMiniMode;
        if (_config.IsMiniMode)
            EnterMiniMode();
        else
            ExitMiniMode();
        _configService.SaveConfigPublic();
    }

    private void EnterMiniMode()
    {
        // Clearing the explicit Width and Height under SizeToContent lets the window resize to the
        // new font sizes. This is skipped while docked, where EnterDockMode manages the size.
        if (!_isDocked)
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ClearValue(WidthProperty);
            ClearValue(HeightProperty);
        }
        ControlButtonsPanel.Visibility = Visibility.Collapsed;
        ChineseTextBlock.FontSize = 24.0;
        PinyinTextBlock.FontSize = 13.0;
        EnglishTextBlock.FontSize = 13.0;
    }

    private void ExitMiniMode()
    {
        if (!_isDocked)
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ClearValue(WidthProperty);
            ClearValue(HeightProperty);
        }
        ControlButtonsPanel.Visibility = Visibility.Visible;
        ChineseTextBlock.FontSize = 32.0;
        PinyinTextBlock.FontSize = 18.0;
        EnglishTextBlock.FontSize = 16.0;
    }

    public void ToggleShuffle()
    {
        // Shuffle only changes how ShowNextWord and ShowPreviousWord pick the next index.
        _config.IsShuffle = !_config.IsShuffle;
        _configService.SaveConfigPublic();
    }

    public void SwitchCategory(string category)
    {
        _config.SelectedCategory = category;
        _dialogueService.FilterByCategory(category);
        // Reset to 0 because the old index may point past the end of the newly filtered list.
        _currentIndex = 0;
        _configService.SaveConfigPublic();
        DisplayCurrentWord();
    }

    public void ApplyOpacity()
    {
        // WindowOpacity is a percentage, so 85 gives 0.85.
        Opacity = _config.WindowOpacity / 100.0;
    }

    public void ApplyVolumeRealtime(int volume)
    {
        // Changes the live volume only; nothing is saved here.
        _voiceService.SetVolume(volume);
    }

    private void InitializeTrayIcon()
    {
        _notifyIcon = new NotifyIcon
        {
            Text = $"{LanguagePack.Current.AppName} - {LanguagePack.Current.EnglishTagline}",
            Icon = CreateTrayIcon(),
            Visible = true
        };

        _notifyIcon.DoubleClick += (s, e) => ToggleWindowVisibility();

        _trayMenu = new ContextMenuStrip();
        // Themed menu with the same icons as the window's context menu.
        TrayMenuTheme.Apply(_trayMenu);

        _trayMenu.Items.Add(TrayMenuTheme.Item($"Show / Hide  ({HotKeyService.HotKeyText})", MenuIcons.ShowHide, MenuIcons.ColorAccent, ToggleWindowVisibility));

        // Built with the "Pause" label, then UpdatePauseResumeItem corrects it to match
        // _isAutoPlaying, which ApplySettings has already restored.
        _trayPauseResumeItem = TrayMenuTheme.Item("Pause", MenuIcons.Pause, MenuIcons.ColorAccent, ToggleAutoPlay);
        TrayMenuTheme.UpdatePauseResumeItem(_trayPauseResumeItem, _isAutoPlaying);
        _trayMenu.Items.Add(_trayPauseResumeItem);

        _trayMenu.Items.Add(new ToolStripSeparator());

        _trayAlwaysOnTopItem = TrayMenuTheme.Item("Always on Top", MenuIcons.PinToTop, MenuIcons.ColorAccent, ToggleTopmost);
        _trayMenu.Items.Add(_trayAlwaysOnTopItem);

        _trayShowPinyinItem = TrayMenuTheme.Item($"Show {LanguagePack.Current.PhoneticLabel}", MenuIcons.Speaker, MenuIcons.ColorMuted, ToggleShowSpeaker);
        _trayMenu.Items.Add(_trayShowPinyinItem);

        _trayAutoSpeakItem = TrayMenuTheme.Item("Auto Play Voice", MenuIcons.Mic, MenuIcons.ColorVoice, ToggleAutoSpeak);
        _trayMenu.Items.Add(_trayAutoSpeakItem);

        _trayMiniModeItem = TrayMenuTheme.Item("Mini Mode", MenuIcons.Mini, MenuIcons.ColorMuted, ToggleMiniMode);
        _trayMenu.Items.Add(_trayMiniModeItem);

        _trayMenu.Items.Add(new ToolStripSeparator());

        // Has no click action. UpdateTrayMenuCheckedState rebuilds its submenu of categories each
        // time the tray menu opens.
        _trayCategoryItem = TrayMenuTheme.Item("Category", MenuIcons.Category, MenuIcons.ColorAccent, null);
        _trayMenu.Items.Add(_trayCategoryItem);

        _trayMenu.Items.Add(new ToolStripSeparator());

        _trayShuffleItem = TrayMenuTheme.Item("Shuffle", MenuIcons.Shuffle, MenuIcons.ColorVoice, ToggleShuffle);
        _trayMenu.Items.Add(_trayShuffleItem);

        _trayMenu.Items.Add(new ToolStripSeparator());

        // Both license items open the same dialog. UpdateLicenseMenuEntries hides them once a
        // license is active.
        _trayEnterLicenseKey = TrayMenuTheme.Item("Enter License Key...", MenuIcons.License, MenuIcons.ColorAccent, OpenActivationDialog);
        _trayMenu.Items.Add(_trayEnterLicenseKey);

        _trayPurchaseLicense = TrayMenuTheme.Item("Purchase License...", MenuIcons.License, MenuIcons.ColorAccent, OpenActivationDialog);
        _trayMenu.Items.Add(_trayPurchaseLicense);

        _trayMenu.Items.Add(TrayMenuTheme.Item("Submit Feedback", MenuIcons.Feedback, MenuIcons.ColorMuted, () =>
        {
            // Any failure to start the mail handler is swallowed, so the item then does nothing.
            try { Process.Start(new ProcessStartInfo("mailto:feedback@learning-app.example") { UseShellExecute = true }); }
            catch { }
        }));
        _trayMenu.Items.Add(TrayMenuTheme.Item("Settings...", MenuIcons.Settings, MenuIcons.ColorMuted, OpenSettingsDialog));
        _trayMenu.Items.Add(TrayMenuTheme.Item("Help", MenuIcons.Help, MenuIcons.ColorMuted, OpenHelp));

        _trayMenu.Items.Add(new ToolStripSeparator());

        _trayMenu.Items.Add(TrayMenuTheme.Item("Exit", MenuIcons.Exit, MenuIcons.ColorDanger, ExitApplication));

        // Check marks and the category list are refreshed on every opening, so changes made from
        // the window menu or settings show up here.
        _trayMenu.Opening += (s, e) => UpdateTrayMenuCheckedState();

        _notifyIcon.ContextMenuStrip = _trayMenu;
    }

    private void UpdateTrayMenuCheckedState()
    {
        _trayAlwaysOnTopItem.Checked = _config.IsTopmost;
        _trayShowPinyinItem.Checked = _config.ShowSpeaker;
        _trayAutoSpeakItem.Checked = _config.AutoSpeak;
        _trayMiniModeItem.Checked = _config.IsMiniMode;
        _trayShuffleItem.Checked = _config.IsShuffle;

        // Cleared first so repeated openings don't stack duplicate categories. Matching is
        // case-insensitive, so a saved "food" checks an item named "Food".
        _trayCategoryItem.DropDownItems.Clear();
        foreach (var cat in _dialogueService.GetAllCategories())
        {
            var catItem = new ToolStripMenuItem(cat)
            {
                Checked = string.Equals(cat, _config.SelectedCategory, StringComparison.OrdinalIgnoreCase),
                CheckOnClick = false
            };
            // foreach gives each iteration its own cat variable, so every item switches to its own
            // category.
            catItem.Click += (s, e) => SwitchCategory(cat);
            _trayCategoryItem.DropDownItems.Add(catItem);
        }
    }

    private void OpenSettingsDialog()
    {
        var dialog = new SettingsDialog(_config, this, _configService);
        dialog.Owner = this;
        // Topmost is turned off while the modal dialog is open so the main window cannot cover it.
        // It is restored to its prior value after ShowDialog returns.
        bool wasTopmost = Topmost;
        Topmost = false;
        dialog.ShowDialog();
        Topmost = wasTopmost;
    }

    private void OpenHelp()
    {
        try
        {
            string helpDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help");
            // TrimStart turns ".dialogs" into "dialogs", which names the edition in the help and
            // icon file names.
            string edition = AppBuildInfo.StorageSuffix.TrimStart('.');
            // Lookup order: language plus edition, then language only, then the zh variants. If
            // none exist, help silently does nothing.
            string helpPath = Path.Combine(helpDir, $"help-{LanguagePack.Current.Code}-{edition}.html");
            if (!File.Exists(helpPath))
                helpPath = Path.Combine(helpDir, $"help-{LanguagePack.Current.Code}.html");
            if (!File.Exists(helpPath))
                helpPath = Path.Combine(helpDir, $"help-zh-{edition}.html");
            if (!File.Exists(helpPath))
                helpPath = Path.Combine(helpDir, "help-zh.html");
            if (!File.Exists(helpPath))
                return;
            // The file is copied to a temp folder and opened from there. If the copy fails, the
            // help opens directly from the install folder.
            string launchPath = helpPath;
            try
            {
                string tempPath = Path.Combine(AppPaths.HelpTempDir, Path.GetFileName(helpPath));
                File.Copy(helpPath, tempPath, true);
                launchPath = tempPath;
            }
            catch { }
            // The shell opens the HTML with its default handler, and the outer catch swallows any
            // failure.
            Process.Start(new ProcessStartInfo(launchPath) { UseShellExecute = true });
        }
        catch { }
    }

    private Icon CreateTrayIcon()
    {
        try
        {
            string edition = AppBuildInfo.StorageSuffix.TrimStart('.');
            string iconDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            // Three tiers: first an edition-specific or language icon file from Assets, then the
            // executable's own icon scaled down, then a drawn placeholder.
            string appIcon = Path.Combine(iconDir, $"App-{LanguagePack.Current.Code}-{edition}.ico");
            if (!File.Exists(appIcon))
                appIcon = Path.Combine(iconDir, $"App-{LanguagePack.Current.Code}.ico");
            if (File.Exists(appIcon))
            {
                var icon = new Icon(appIcon, new System.Drawing.Size(16, 16));
                // An Icon loaded from a file owns its resources, so there is no raw handle to
                // destroy later.
                _trayIconHandle = IntPtr.Zero;
                _trayIcon = icon;
                return icon;
            }
        }
        catch { }

        try
        {
            string? processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                // The extracted icon and its bitmap are disposed at the end of this block. Only
                // the new 16x16 handle survives, tracked in _trayIconHandle.
                using var appIcon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                if (appIcon != null)
                {
                    using var bmp = appIcon.ToBitmap();
                    using var small = new System.Drawing.Bitmap(16, 16);
                    using (var g = System.Drawing.Graphics.FromImage(small))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, 16, 16));
                    }
                    _trayIconHandle = small.GetHicon();
                    _trayIcon = System.Drawing.Icon.FromHandle(_trayIconHandle);
                    return _trayIcon;
                }
            }
        }
        catch { }

        // Last resort: a filled 16x16 square with a white letter. It is also turned into a raw
        // handle, which ExitApplication or OnClosed releases.
        using var fallbackBmp = new System.Drawing.Bitmap(16, 16);
        using var fallbackG = System.Drawing.Graphics.FromImage(fallbackBmp);
        fallbackG.Clear(System.Drawing.Color.FromArgb(250, 179, 135));
        using var font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold);
        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
        fallbackG.DrawString("D", font, brush, 2, -1);
        _trayIconHandle = fallbackBmp.GetHicon();
        _trayIcon = System.Drawing.Icon.FromHandle(_trayIconHandle);
        return _trayIcon;
    }

    private void ToggleWindowVisibility()
    {
        if (Visibility == Visibility.Visible)
        {
            HideToTray();
        }
        else
        {
            // Hiding stopped the timer and the voice, so DisplayCurrentWord restarts speech or the
            // countdown for the current line.
            Show();
            Activate();
            DisplayCurrentWord();
        }
    }

    private void HideToTray()
    {
        _autoPlayTimer.Stop();
        _voiceService.Stop();
        // A docked position is not saved, because EnterDockMode recomputes it from the work area.
        if (!_isDocked)
            _configService.SaveWindowPosition(Left, Top);
        Hide();
    }

    private void ExitApplication()
    {
        // Set first so that the OnClosing raised by Shutdown lets the window close instead of
        // hiding it.
        _allowClose = true;
        _voiceService.Stop();
        _hotKeyService.Dispose();
        _autoPlayTimer.Stop();
        if (!_isDocked)
            _configService.SaveWindowPosition(Left, Top);
        _configService.SaveConfigPublic();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _trayIcon?.Dispose();
        // Zeroed after DestroyIcon so that OnClosed, which runs during Shutdown, does not destroy
        // the same handle again.
        if (_trayIconHandle != IntPtr.Zero)
        {
            DestroyIcon(_trayIconHandle);
            _trayIconHandle = IntPtr.Zero;
        }
        Application.Current.Shutdown();
    }

    private void DisplayCurrentWord()
    {
        // Stopping first means manual navigation restarts the countdown from zero, rather than
        // letting a pending tick advance again.
        _autoPlayTimer.Stop();

        var currentLine = _dialogueService.GetLineByIndex(_currentIndex);

        ChineseTextBlock.Text = currentLine.Target;
        EnglishTextBlock.Text = currentLine.English;

        if (!string.IsNullOrEmpty(currentLine.Speaker))
        {
            // Capitalizes only the first letter, so "narrator" becomes "Narrator".
            PinyinTextBlock.Text = char.ToUpper(currentLine.Speaker[0]) + currentLine.Speaker.Substring(1);
            PinyinTextBlock.Visibility = _config.ShowSpeaker ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            PinyinTextBlock.Visibility = Visibility.Collapsed;
        }

        if (_isDocked)
        {
            UpdateDockLayoutText();
        }

        UpdateStatusBar();

        // Every displayed line saves the config, so the position survives a restart.
        _config.CurrentIndex = _currentIndex;
        _configService.SaveConfigPublic();

        if (_config.AutoSpeak)
        {
            _voiceService.PlayVoice(currentLine.AudioPath, _config.SpeakTimes);
            // While audio plays, the countdown waits for OnPlaybackCompleted. If playback did not
            // start, the countdown begins right away.
            if (_voiceService.IsPlaying) return;
        }
        ScheduleNextCountdown();
    }

    private void OnPlaybackCompleted()
    {
        // Runs on the window's dispatcher at Background priority. It restarts the countdown only
        // when autoplay is on and the window is visible, so a hidden window stays idle.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (_isAutoPlaying && Visibility == Visibility.Visible)
            {
                ScheduleNextCountdown();
            }
        }));
    }

    private void ScheduleNextCountdown()
    {
        // When paused, the timer stays stopped. Otherwise the interval is reread from the config
        // at each start, with a 1-second floor.
        if (!_isAutoPlaying) return;
        _autoPlayTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, _config.SwitchInterval));
        _autoPlayTimer.Start();
    }

    private void ShowPreviousWord()
    {
        // Shuffle picks a random index in both directions, so Previous does not return to the
        // earlier line. Random.Next(0) gives 0 when the list is empty.
        if (_config.IsShuffle)
            _currentIndex = _random.Next(_dialogueService.TotalCount);
        else
            _currentIndex--;
        NormalizeCurrentIndex();
        DisplayCurrentWord();
    }

    private void ShowNextWord()
    {
        if (_config.IsShuffle)
            _currentIndex = _random.Next(_dialogueService.TotalCount);
        else
            _currentIndex++;
        NormalizeCurrentIndex();
        DisplayCurrentWord();
    }

    private void NormalizeCurrentIndex()
    {
        if (_dialogueService.TotalCount <= 0)
        {
            _currentIndex = 0;
            return;
        }
        // Wraps in both directions. With 20 lines, -1 becomes ((-1 % 20) + 20) % 20 = 19, and 20
        // becomes 0.
        _currentIndex = ((_currentIndex % _dialogueService.TotalCount) + _dialogueService.TotalCount) % _dialogueService.TotalCount;
    }

    private void ToggleAutoPlay()
    {
        _isAutoPlaying = !_isAutoPlaying;
        _configService.SaveAutoPlayState(_isAutoPlaying);

        if (_isAutoPlaying)
        {
            PlayPauseButton.Content = "▐▐ Pause";
            MenuPauseResume.Header = "Pause";
            MenuPauseResumeIcon.Data = MenuIcons.Pause;
            TrayMenuTheme.UpdatePauseResumeItem(_trayPauseResumeItem, true);
            // Resuming starts the countdown for the line already shown, without replaying its
            // audio.
            ScheduleNextCountdown();
        }
        else
        {
            // Pausing also cuts off any voice playback in progress.
            _autoPlayTimer.Stop();
            _voiceService.Stop();
            PlayPauseButton.Content = "▶ Play";
            MenuPauseResume.Header = "Resume";
            MenuPauseResumeIcon.Data = MenuIcons.Play;
            TrayMenuTheme.UpdatePauseResumeItem(_trayPauseResumeItem, false);
        }
        UpdateStatusBar();
    }

    private void AutoPlayTimer_Tick(object? sender, EventArgs e)
    {
        // Each tick advances one line. DisplayCurrentWord stops the timer again, so a tick fires
        // at most once per line.
        ShowNextWord();
    }

    private void Window_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        ToggleMiniMode();
    }

    private void Window_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Window_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (!IsLoaded) return;

        var wa = ScreenHelper.GetWorkArea(this);
        // Example with the work-area top at 0: a Top of 25 counts as near the top and docks, while
        // a Top of 31 undocks a docked window.
        bool nearTop = Top <= wa.Top + DOCK_THRESHOLD_PX;

        if (!_isDocked && nearTop)
            EnterDockMode();
        else if (_isDocked && !nearTop)
            ExitDockMode();

        ClampWindowToWorkArea();
    }

    private void EnterDockMode()
    {
        if (_isDocked) return;

        _isDocked = true;

        FloatLayout.Visibility = Visibility.Collapsed;
        DockLayout.Visibility = Visibility.Visible;
        UpdateDockLayoutText();

        SizeToContent = SizeToContent.WidthAndHeight;
        ClearValue(WidthProperty);
        ClearValue(HeightProperty);
        // The layout pass updates ActualWidth for the dock layout before it is used to place the
        // window.
        UpdateLayout();

        var wa = ScreenHelper.GetWorkArea(this);
        // One pixel below the top keeps the window within DOCK_THRESHOLD_PX, so the next drag
        // release leaves it docked.
        Top = wa.Top + 1;
        double minLeft = wa.Left + 10;
        // Example on a work area from 0 to 1920 with ActualWidth 800: minLeft is 10 and maxLeft is
        // 1110, so Left 1500 becomes 1110 and Left 0 becomes 10. Math.Max keeps maxLeft from
        // dropping below minLeft on a narrow screen.
        double maxLeft = Math.Max(minLeft, wa.Right - ActualWidth - 10);
        Left = Math.Min(Math.Max(Left, minLeft), maxLeft);
        UpdateLayout();
    }

    private void ExitDockMode()
    {
        if (!_isDocked) return;

        _isDocked = false;
        FloatLayout.Visibility = Visibility.Visible;
        DockLayout.Visibility = Visibility.Collapsed;

        SizeToContent = SizeToContent.WidthAndHeight;
        ClearValue(WidthProperty);
        ClearValue(HeightProperty);

        var wa = ScreenHelper.GetWorkArea(this);
        // 40 pixels down is beyond the 30-pixel threshold, so the undocked window is not redocked
        // on the next release.
        Top = wa.Top + 40;
        ClampWindowToWorkArea();
    }

    private void UpdateDockLayoutText()
    {
        var currentLine = _dialogueService.GetLineByIndex(_currentIndex);
        DockChineseTextBlock.Text = currentLine.Target;
        DockEnglishTextBlock.Text = currentLine.English;
        if (!string.IsNullOrEmpty(currentLine.Speaker))
        {
            DockPinyinTextBlock.Text = char.ToUpper(currentLine.Speaker[0]) + currentLine.Speaker.Substring(1);
            DockPinyinTextBlock.Visibility = _config.ShowSpeaker ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            DockPinyinTextBlock.Visibility = Visibility.Collapsed;
        }
        // One-based position: index 4 of 20 shows as "· 5/20".
        DockStatusTextBlock.Text = $"· {_currentIndex + 1}/{_dialogueService.TotalCount}";
    }

    private void ApplyContentWidthLimit()
    {
        var wa = ScreenHelper.GetWorkArea(this);
        // A 1920-wide work area gives 1880. Any work area narrower than 240 falls back to 200.
        double maxTextWidth = Math.Max(200, wa.Width - 40);
        ChineseTextBlock.MaxWidth = maxTextWidth;
        PinyinTextBlock.MaxWidth = maxTextWidth;
        EnglishTextBlock.MaxWidth = maxTextWidth;
        // Each dock field gets half the text width minus 80, but never less than
        // WINDOW_HEIGHT_MINI. With 1880 that is 860.
        double maxDockWidth = Math.Max(WINDOW_HEIGHT_MINI, maxTextWidth / 2 - 80);
        DockChineseTextBlock.MaxWidth = maxDockWidth;
        DockEnglishTextBlock.MaxWidth = maxDockWidth;
        DockPinyinTextBlock.MaxWidth = maxDockWidth;
    }

    private void Window_MouseEnter(object? sender, MouseEventArgs e)
    {
        // With opacity 85 the hover value is 0.95. With 95 the sum 1.05 is capped at 1.0.
        Opacity = Math.Min(1.0, _config.WindowOpacity / 100.0 + OPACITY_HOVER_BOOST);
    }

    private void Window_MouseLeave(object? sender, MouseEventArgs e)
    {
        // Restores the configured opacity, undoing the hover boost.
        Opacity = _config.WindowOpacity / 100.0;
    }

    public void BringToFront()
    {
        if (Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Visible;
            // Restarts auto-speak and the countdown that hiding stopped.
            DisplayCurrentWord();
        }
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void ControlButton_MouseEnter(object? sender, MouseEventArgs e)
    {
        if (sender is Button button)
        {
            // A new brush is parsed on every hover. The leave handler restores a transparent
            // background.
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5E0DC")!);
            button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E2F")!);
        }
    }

    private void ControlButton_MouseLeave(object? sender, MouseEventArgs e)
    {
        if (sender is Button button)
        {
            button.Background = System.Windows.Media.Brushes.Transparent;
            button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CDD6F4")!);
        }
    }

    private void PreviousButton_Click(object? sender, RoutedEventArgs e)
    {
        ShowPreviousWord();
    }

    private void PlayPauseButton_Click(object? sender, RoutedEventArgs e)
    {
        ToggleAutoPlay();
    }

    private void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        ShowNextWord();
    }

    private void RepeatButton_Click(object? sender, RoutedEventArgs e)
    {
        var currentLine = _dialogueService.GetLineByIndex(_currentIndex);
        // Plays the line once regardless of SpeakTimes, and leaves the autoplay timer alone.
        _voiceService.PlayVoiceOnce(currentLine.AudioPath);
    }

    private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Handled keys are marked so they do not go on to other controls. All other keys pass
        // through untouched.
        switch (e.Key)
        {
            case Key.Left:
                ShowPreviousWord();
                e.Handled = true;
                break;
            case Key.Right:
                ShowNextWord();
                e.Handled = true;
                break;
            case Key.Space:
                ToggleAutoPlay();
                e.Handled = true;
                break;
            case Key.R:
                var currentLine = _dialogueService.GetLineByIndex(_currentIndex);
                _voiceService.PlayVoiceOnce(currentLine.AudioPath);
                e.Handled = true;
                break;
        }
    }

    private void MenuItemShowHide_Click(object? sender, RoutedEventArgs e)
    {
        ToggleWindowVisibility();
    }

    private void MenuItemPauseResume_Click(object? sender, RoutedEventArgs e)
    {
        ToggleAutoPlay();
    }

    private void MenuItemExit_Click(object? sender, RoutedEventArgs e)
    {
        ExitApplication();
    }

    private void MenuAlwaysOnTop_Click(object? sender, RoutedEventArgs e)
    {
        ToggleTopmost();
    }

    private void MenuShowPinyin_Click(object? sender, RoutedEventArgs e)
    {
        ToggleShowSpeaker();
    }

    private void MenuAutoSpeak_Click(object? sender, RoutedEventArgs e)
    {
        ToggleAutoSpeak();
    }

    private void MenuMiniMode_Click(object? sender, RoutedEventArgs e)
    {
        ToggleMiniMode();
    }

    private void MenuShuffle_Click(object? sender, RoutedEventArgs e)
    {
        ToggleShuffle();
    }

    private void MenuSubmitFeedback_Click(object? sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("mailto:feedback@learning-app.example") { UseShellExecute = true }); }
        catch { }
    }

    private void MenuHelp_Click(object? sender, RoutedEventArgs e)
    {
        OpenHelp();
    }

    private void MenuSettings_Click(object? sender, RoutedEventArgs e)
    {
        OpenSettingsDialog();
    }

    private void WindowContextMenu_Opened(object? sender, RoutedEventArgs e)
    {
        MenuAlwaysOnTop.IsChecked = _config.IsTopmost;
        MenuShowPinyin.IsChecked = _config.ShowSpeaker;
        MenuAutoSpeak.IsChecked = _config.AutoSpeak;
        MenuMiniMode.IsChecked = _config.IsMiniMode;
        MenuShuffle.IsChecked = _config.IsShuffle;

        // Rebuilt the same way as the tray menu: cleared, refilled from the current categories and
        // matched case-insensitively.
        MenuCategory.Items.Clear();
        foreach (var cat in _dialogueService.GetAllCategories())
        {
            var menuItem = new MenuItem
            {
                Header = cat,
                IsCheckable = true,
                IsChecked = string.Equals(cat, _config.SelectedCategory, StringComparison.OrdinalIgnoreCase)
            };
            menuItem.Click += (s, args) => SwitchCategory(cat);
            MenuCategory.Items.Add(menuItem);
        }
    }

    // ===== Activation & Purchase =====
    // The app is fully free during the trial; after that it requires a lifetime license.

    private void InsertLicenseMenuItem()
    {
        // Build the license entries in code, right after the existing Settings item.
        var enterKeyItem = new MenuItem
        {
            Header = "Enter License Key...",
            Icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("MenuIconStyle"),
                Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(MenuIcons.ColorAccent)!),
                Data = MenuIcons.License
            }
        };
        enterKeyItem.Click += (_, _) => OpenActivationDialog();

        var purchaseItem = new MenuItem
        {
            Header = "Purchase License...",
            Icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("MenuIconStyle"),
                Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(MenuIcons.ColorAccent)!),
                Data = MenuIcons.License
            }
        };
        purchaseItem.Click += (_, _) => OpenActivationDialog();

        // Places both items right after Settings. If Settings isn't in the menu, they go before
        // the last item. Example: Settings at index 8 puts them at 9 and 10.
        int anchor = WindowContextMenu.Items.IndexOf(MenuSettings);
        int insertAt = anchor >= 0 ? anchor + 1 : WindowContextMenu.Items.Count - 1;
        WindowContextMenu.Items.Insert(insertAt, enterKeyItem);
        WindowContextMenu.Items.Insert(insertAt + 1, purchaseItem);
        _menuEnterLicenseKey = enterKeyItem;
        _menuPurchaseLicense = purchaseItem;
    }

    private void UpdateLicenseMenuEntries()
    {
        // The null checks allow this to run before either menu exists. The constructor calls it
        // after both are built.
        bool unlicensed = !_configService.IsActivated;
        if (_menuEnterLicenseKey is not null)
            _menuEnterLicenseKey.Visibility = unlicensed ? Visibility.Visible : Visibility.Collapsed;
        if (_menuPurchaseLicense is not null)
            _menuPurchaseLicense.Visibility = unlicensed ? Visibility.Visible : Visibility.Collapsed;
        if (_trayEnterLicenseKey is not null)
            _trayEnterLicenseKey.Visible = unlicensed;
        if (_trayPurchaseLicense is not null)
            _trayPurchaseLicense.Visible = unlicensed;
    }

    /// <summary>Status-bar segment showing license state / remaining trial.</summary>
    private (string Text, string Color) LicenseStatusSegment()
    {
        // Activation is tested first, so a licensed install never shows the expired text.
        if (_configService.IsActivated)
            return ("Licensed ✔ Permanent", "#A6E3A1");
        if (_configService.IsTrialExpired)
            return ("Trial expired · click to enter license key", "#FAB387");

        int days = _configService.RemainingTrialDays;
        string text = $"Trial: {days} days left";
        // 3 or fewer days left switches to the warning color, so 3 days shows highlighted and 4
        // does not.
        string color = days <= 3 ? "#FAB387" : "#CDD6F4";
        return (text, color);
    }

    /// <summary>Shown at launch and re-checked periodically while running.</summary>
    private void CheckTrialExpired()
    {
        // Returns at once for an activated install or a running trial, so the periodic ticks do
        // nothing until expiry.
        if (_configService.IsActivated || !_configService.IsTrialExpired) return;
        if (_expiryPromptOpen) return;
        _expiryPromptOpen = true;
        try
        {
            var lang = LanguagePack.Current;
            var answer = MessageBox.Show(
                "Your 7-day free trial has expired.\n\n" +
                $"Purchase a license to keep using {lang.AppName}.\n" +
                $"Price: {lang.PriceText}\n" +
                $"Contact: {lang.SupportEmail}\n\n" +
                "Yes  - enter your license key / buy now\n" +
                "No   - exit",
                $"Trial expired - {lang.AppName}",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only a Yes that ends with an activated license keeps the app running. No, closing
            // the box, or leaving the dialog without activating all lead to Shutdown.
            if (answer == MessageBoxResult.Yes)
            {
                OpenActivationDialog();
                if (_configService.IsActivated) return;
            }

            System.Windows.Application.Current.Shutdown();
        }
        finally
        {
            _expiryPromptOpen = false;
        }
    }

    private void OpenActivationDialog()
    {
        var dialog = new ActivationWindow(_configService, _configService.IsTrialExpired)
        {
            Owner = this
        };
        // ShowDialog blocks until the dialog closes. Afterwards the menus and status bar are
        // refreshed from the new license state, and a successful activation stops the periodic
        // trial check.
        dialog.ShowDialog();
        UpdateLicenseMenuEntries();
        if (dialog.IsActivated)
            _trialCheckTimer?.Stop();

        UpdateStatusBar();
    }

    private void UpdateStatusBar()
    {
        int total = _dialogueService.TotalCount;
        string status = _isAutoPlaying ? "Playing" : "Paused";
        // A null category shows as "All". The full text reads like "Trial: 5 days left · [All] ·
        // Word 3/20 · Playing".
        string category = _config.SelectedCategory ?? "All";
        string wordInfo = $"Word {_currentIndex + 1}/{total}";
        var (licenseText, licenseColor) = LicenseStatusSegment();

        StatusBarTextBlock.Text = $"{licenseText} · [{category}] · {wordInfo} · {status}";
        StatusBarTextBlock.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(licenseColor)!);

        // The hand cursor and tooltip appear only while unlicensed, matching the click handler set
        // in the constructor.
        StatusBarTextBlock.Cursor = _configService.IsActivated
            ? System.Windows.Input.Cursors.Arrow
            : System.Windows.Input.Cursors.Hand;
        StatusBarTextBlock.ToolTip = _configService.IsActivated
            ? null
            : "Click here to enter your license key or buy a license";
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The close box hides the window to the tray. Only the exit paths that set _allowClose let
        // it actually close.
        if (!_allowClose)
        {
            e.Cancel = true;
            HideToTray();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Uses null-conditional calls because ExitApplication may already have released some of
        // these before Shutdown closes the window. The handle check prevents a second DestroyIcon.
        _voiceService?.Dispose();
        _hotKeyService?.Dispose();
        _autoPlayTimer?.Stop();
        _notifyIcon?.Dispose();
        _trayIcon?.Dispose();
        if (_trayIconHandle != IntPtr.Zero)
        {
            DestroyIcon(_trayIconHandle);
            _trayIconHandle = IntPtr.Zero;
        }
        base.OnClosed(e);
    }

    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        // Lets the window close during logoff instead of OnClosing cancelling it, and saves state
        // because the normal exit path may not run.
        _allowClose = true;
        _configService.SaveConfigPublic();
        if (!_isDocked)
            _configService.SaveWindowPosition(Left, Top);
    }

    private void ClampWindowToWorkArea()
    {
        if (!IsLoaded) return;
        var wa = ScreenHelper.GetWorkArea(this);
        // Caps the height at the work area less 10 pixels, never below 120. ClampWindow then keeps
        // the window 10 pixels inside the edges.
        MaxHeight = Math.Max(WINDOW_HEIGHT_MINI, wa.Height - 10);
        ScreenHelper.ClampWindow(this, 10);
    }

    private void RestoreWindowPosition()
    {
        _configService.GetWindowPosition(out double left, out double top);
        // Poison check: ignore any saved coordinates that are clearly off-screen / invalid.
        if (Math.Abs(left) > 100_000 || Math.Abs(top) > 100_000)
            return;
        // A saved position of exactly (0, 0) counts as none, so the window keeps its centered
        // start. For example, (200000, 50) is rejected above, while (300, 0) is applied.
        if (left != 0 || top != 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
    }
}
