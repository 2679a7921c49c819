/*
 * Shows one vocabulary word at a time from WordService's category-filtered list, advances on a
 * DispatcherTimer countdown, and can speak each word through VoiceService before the countdown
 * starts again. Buttons, keys, the WPF context menu and a WinForms tray menu all call the same
 * toggle and navigation methods. Those methods change the shared Config object owned by
 * ConfigService and save it. The window switches between a floating layout and a docked strip when
 * a drag ends near the top of the work area. A trial check runs on load and every ten minutes, and
 * can open activation or shut the app down. Closing hides to the tray unless _allowClose has been
 * set by the exit or session-ending paths.
 */
using HanziFloat.Models;
using HanziFloat.Services;
using HanziFloat.Views;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace HanziFloat
{
    public partial class MainWindow
    {
        // Drag-to-top docking constants.
        private const double DOCK_THRESHOLD_PX = 30;
        /// <summary>
        /// Added to the configured opacity while the mouse is over the window, capped at 1.0; a
        /// WindowOpacity of 85 gives 0.85 normally and 0.95 on hover.
        /// </summary>
        private const double OPACITY_HOVER_BOOST = 0.10;
        /// <summary>
        /// Both floating layouts use the same width; only the height changes between normal (175)
        /// and mini (120).
        /// </summary>
        private const double WINDOW_WIDTH = 400;
        private const double WINDOW_HEIGHT = 175;
        /// <summary>
        /// Also reused in ApplyContentWidthLimit as the lower bound for each docked text element's
        /// MaxWidth.
        /// </summary>
        private const double WINDOW_HEIGHT_MINI = 120;

        /// <summary>
        /// Index into the filtered word list, not the full vocabulary. ApplySettings clamps it and
        /// NormalizeCurrentIndex wraps it. It is copied to Config.CurrentIndex on every display so
        /// the next launch resumes at the same word.
        /// </summary>
        private int _currentIndex;
        private WordService _wordService;
        private VoiceService _voiceService;
        /// <summary>
        /// The one timer that drives auto-advance. Speech stops it, ScheduleNextCountdown starts
        /// it, and each tick moves forward one word.
        /// </summary>
        private DispatcherTimer _autoPlayTimer;
        private System.Windows.Forms.NotifyIcon? _notifyIcon;
        private System.Windows.Forms.ContextMenuStrip? _trayMenu;
        private System.Windows.Forms.ToolStripMenuItem? _trayPauseResumeItem;
        private HotKeyService? _hotKeyService;
        private ConfigService? _configService;
        /// <summary>
        /// Each access reads the live Config from ConfigService, so assignments through this
        /// property change the object that SaveConfigPublic writes. The null-forgiving operator
        /// relies on the constructor creating the service before anything reads it.
        /// </summary>
        private HanziFloat.Models.Config _config => _configService!.GetConfig();
        /// <summary>
        /// Runtime play/pause flag. ApplySettings loads it from Config.IsAutoPlay, and
        /// ToggleAutoPlay stores it through SaveAutoPlayState rather than by setting the Config
        /// field here.
        /// </summary>
        private bool _isAutoPlaying = true;
        private Random _random = new Random();
        /// <summary>
        /// Static handle to this window's ConfigService, assigned once in the constructor, so other
        /// code can reach the config without a window reference.
        /// </summary>
        public static ConfigService? ConfigServiceInstance { get; private set; }

        // Docked state is transient (not persisted).
        private bool _isDocked = false;

        // License menu entries (kept here so other code can show/hide them)
        private System.Windows.Controls.MenuItem? _menuEnterLicenseKey;
        private System.Windows.Controls.MenuItem? _menuPurchaseLicense;
        // Tray menu entries
        private System.Windows.Forms.ToolStripMenuItem? _trayEnterLicenseKey;
        private System.Windows.Forms.ToolStripMenuItem? _trayPurchaseLicense;

        /// <summary>
        /// OnClosing cancels a close and hides to the tray while this is false. ExitApplication and
        /// OnSessionEnding set it so a real close can go through.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// The Icon handed to the NotifyIcon, disposed on exit.
        /// </summary>
        private System.Drawing.Icon? _trayIcon;
        /// <summary>
        /// Set only when the icon comes from GetHicon, which creates a raw HICON that
        /// Icon.FromHandle does not take ownership of; it stays zero for icons loaded from an .ico
        /// file. ExitApplication and OnClosed pass it to DestroyIcon.
        /// </summary>
        private IntPtr _trayIconHandle;
        /// <summary>
        /// Set on mouse-down just before DragMove and cleared on mouse-up, so the dock decision
        /// runs only at the end of a drag the window itself started.
        /// </summary>
        private bool _dragInProgress;
        private System.Windows.Forms.ToolStripMenuItem? _trayAlwaysOnTopItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayShowPinyinItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayAutoSpeakItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayMiniModeItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayShuffleItem;
        /// <summary>
        /// Parent item with no action of its own; UpdateTrayMenuCheckedState refills its submenu
        /// every time the tray menu opens.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem? _trayCategoryItem;

        // Trial re-check interval.
        private const int TrialCheckMinutes = 10;
        /// <summary>
        /// Created in the Loaded handler and stopped once activation succeeds, after which no more
        /// expiry checks run.
        /// </summary>
        private DispatcherTimer? _trialCheckTimer;
        /// <summary>
        /// Keeps a timer tick that arrives while the modal expiry message box is still up from
        /// opening a second prompt.
        /// </summary>
        private bool _expiryPromptOpen;

        public MainWindow()
        {
            // Must come first: the named XAML elements used below, such as MenuShowPinyin and
            // StatusBarTextBlock, exist only after this call.
            InitializeComponent();

            // Set these here (not in the .xaml) so the language pack's strings are what show.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The service is created before anything else because the _config property,
            // ApplySettings and the handlers below all read through it.
            _configService = new ConfigService();
            ConfigServiceInstance = _configService;
            var lang = LanguagePack.Current;
            // The word list is loaded from the current language pack's vocabulary and manifest
            // files, so the language pack must be set before the window is built.
            _wordService = new WordService(lang.VocabFile, lang.ManifestFile);
            _voiceService = new VoiceService();
            Title = lang.AppName;
            // The label is built from the language pack's phonetic label, so it reads "Show "
            // followed by that label rather than a fixed word.
            MenuShowPinyin.Header = "Show " + lang.PhoneticLabel;

            // The menu shows the hotkey text from HotKeyService beside the Show/Hide item; this is
            // display only and does not register the key.
            MenuShowHide.InputGestureText = HotKeyService.HotKeyText;

            // Must run before UpdateLicenseMenuEntries at the end of the constructor, which hides
            // these entries once the product is activated.
            InsertLicenseMenuItem();

            // Wire the status-bar text so a click on the bottom line opens
            // the activation dialog directly.
            StatusBarTextBlock.MouseLeftButtonUp += (_, _) =>
            {
                // The click opens the dialog only while not activated; UpdateStatusBar sets the
                // matching hand cursor and tooltip in that state.
                if (!_configService.IsActivated)
                    OpenActivationDialog();
            };

            // Check the trial once the window is up, then periodically.
            Loaded += (_, _) =>
            {
                // The first check waits for Loaded so the window exists when the message box or
                // activation dialog opens with it as owner.
                CheckTrialExpired();
                _trialCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(TrialCheckMinutes) };
                // Later checks repeat every TrialCheckMinutes; OpenActivationDialog stops this
                // timer after a successful activation.
                _trialCheckTimer.Tick += (_, _) => CheckTrialExpired();
                _trialCheckTimer.Start();
            };

            // When speech finishes, OnPlaybackCompleted restarts the countdown; this is how
            // auto-advance waits for the voice.
            _voiceService.PlaybackCompleted += OnPlaybackCompleted;
            _hotKeyService = new HotKeyService();
            _autoPlayTimer = new DispatcherTimer();
            // Each tick calls ShowNextWord, which stops the timer again in DisplayCurrentWord and
            // decides whether to speak or count down.
            _autoPlayTimer.Tick += AutoPlayTimer_Tick;
            // SessionEnding handles user logoff / system shutdown: config and
            // window position are saved there.
            System.Windows.Application.Current.SessionEnding += OnSessionEnding;
            // Placed after the timer and voice service are created because ApplySettings sets the
            // timer interval and the volume. ClampWindowToWorkArea returns early here because the
            // window is not loaded yet.
            ApplySettings();
            // Runs after ApplySettings so the saved position applies to the window at its mini or
            // normal size.
            RestoreWindowPosition();

            // Hover effect: subtle brightness increase on the whole window.
            MainBorder.MouseEnter += Window_MouseEnter;
            MainBorder.MouseLeave += Window_MouseLeave;

            // Build the tray icon and its menu.
            InitializeTrayIcon();

            // Hotkey setup, clamping and the width limit are deferred to Loaded, because
            // ClampWindowToWorkArea does nothing before IsLoaded and the work-area lookup depends
            // on where the window ends up.
            Loaded += (s, e) =>
            {
                // ToggleWindowVisibility is passed as the hotkey callback, so the global hotkey
                // behaves like the tray's Show / Hide item.
                _hotKeyService.Initialize(this, ToggleWindowVisibility);
                ClampWindowToWorkArea();
                ApplyContentWidthLimit();

                // Docking happens automatically only on the first launch; later launches start
                // floating at the restored position.
                if (_configService.IsFirstLaunch)
                {
                    // Auto-dock only on the very first launch. Subsequent launches
                    // come up as a floating window.
                    EnterDockMode();
                }
            };
            // Shows the restored word, saves the index and either starts speaking or starts the
            // countdown, so playback begins as soon as the window is built.
            DisplayCurrentWord();
            UpdateLicenseMenuEntries();
        }

        /// <summary>
        /// Re-applies every stored setting to the layout, timer and voice in one pass. It is public
        /// so code holding the window can push config changes into the UI.
        /// </summary>
        public void ApplySettings()
        {
            // Filtering comes first, so the clamp below and DisplayCurrentWord use the filtered list.
            _wordService.FilterByCategory(_config.SelectedCategory);
            // The saved index is clamped against the filtered list. For example, index 57 with 40
            // words in the category becomes 39. With an empty list, Math.Max(0, -1) is 0, so the
            // index becomes 0.
            _currentIndex = Math.Clamp(_config.CurrentIndex, 0, Math.Max(0, _wordService.TotalCount - 1));
            _isAutoPlaying = _config.IsAutoPlay;
            // Only the paused state writes the play/pause labels here; when auto-play is on, the
            // existing labels are left unchanged.
            if (!_isAutoPlaying)
            {
                PlayPauseButton.Content = "▶ Play";
                MenuPauseResume.Header = "Resume";
                MenuPauseResumeIcon.Data = MenuIcons.Play;
            }
            Topmost = _config.IsTopmost;
            PinyinTextBlock.Visibility = _config.ShowPinyin ? Visibility.Visible : Visibility.Collapsed;
            DockPinyinTextBlock.Visibility = _config.ShowPinyin ? Visibility.Visible : Visibility.Collapsed;
            // When docked, EnterMiniMode and ExitMiniMode change fonts and button visibility but
            // skip resizing, so the dock strip keeps its content-driven size.
            if (_config.IsMiniMode)
                EnterMiniMode();
            else
                ExitMiniMode();
            // Math.Max keeps the interval at one second or more; a SwitchInterval of 0 or below
            // gives a 1-second countdown.
            _autoPlayTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, _config.SwitchInterval));
            _voiceService.SetVolume(_config.Volume);
            // Turning AutoSpeak off in settings cuts off speech already in progress, not just
            // future words.
            if (!_config.AutoSpeak)
            {
                _voiceService.Stop();
            }
            ApplyOpacity();
        }

        /// <summary>
        /// Changes the running timer at once. ScheduleNextCountdown reassigns the interval from
        /// _config.SwitchInterval every time it starts the timer, so this value lasts only until
        /// the next word switch.
        /// </summary>
        public void UpdateAutoPlayInterval(int seconds)
        {
            _autoPlayTimer.Interval = TimeSpan.FromSeconds(seconds);
        }

        public void ToggleTopmost()
        {
            // Flips the stored flag, applies it to the window and saves. The WPF menu and tray
            // menu read the flag when they open, so they show the new state without being updated
            // here.
            _config.IsTopmost = !_config.IsTopmost;
            Topmost = _config.IsTopmost;
            _configService.SaveConfigPublic();
        }

        public void ToggleShowPinyin()
        {
            _config.ShowPinyin = !_config.ShowPinyin;
            var pinyinVisibility = _config.ShowPinyin ? Visibility.Visible : Visibility.Collapsed;

            // Even with ShowPinyin turned on, a current word with no pinyin keeps both pinyin
            // blocks collapsed, which matches what DisplayCurrentWord and UpdateDockLayoutText do.
            var word = _wordService.GetWordByIndex(_currentIndex);
            if (string.IsNullOrEmpty(word.Pinyin))
                pinyinVisibility = Visibility.Collapsed;

            PinyinTextBlock.Visibility = pinyinVisibility;
            DockPinyinTextBlock.Visibility = pinyinVisibility;
            _configService.SaveConfigPublic();
        }

        public void ToggleAutoSpeak()
        {
            // The flag is saved before speaking so a config read during playback already sees the
            // new state.
            _config.AutoSpeak = !_config.AutoSpeak;
            _configService.SaveConfigPublic();

            // AutoSpeak is now a speak-once-per-switch toggle, not continuous repeat.
            // When turning AutoSpeak ON, speak the current word immediately (on
            // manual switch) — the timer path handles the next-switch case.
            // When turning it OFF, cancel any in-flight voice so the manual
            // state stays consistent.
            if (_config.AutoSpeak)
            {
                // Speak the current word immediately so the user hears the voice
                // as soon as they check the toggle.
                // Pause the timer while voice plays so the auto-switch waits.
                // ScheduleNextCountdown will resume the timer when voice finishes.
                _autoPlayTimer.Stop();
                // The timer is stopped before PlayVoice so the word is not switched mid-speech.
                // IsPlaying is checked right after: if speech started, OnPlaybackCompleted resumes
                // the countdown; if it did not, for example because there is no audio file, the
                // countdown is scheduled at once.
                _voiceService.PlayVoice(_wordService.GetWordByIndex(_currentIndex).AudioPath, _config.SpeakTimes);
                // If voice didn't start (file missing, etc.), fall back to timer.
                if (!_voiceService.IsPlaying)
                    ScheduleNextCountdown();
            }
            else
            {
                // Stopping the voice also drops the completion callback path, so the countdown is
                // restarted here. ScheduleNextCountdown does nothing when the user has paused.
                _voiceService.Stop();
                // Auto-switch timer keeps running — it doesn't depend on AutoSpeak.
                ScheduleNextCountdown();
            }
        }

        public void ToggleMiniMode()
        {
            // Don't change window size while docked. The dock view stays as a strip.
            if (_isDocked) return;
            // Reached only when floating; a docked window returns before the flag changes, so the
            // stored mini-mode setting stays as it was.
            _config.IsMiniMode = !_config.IsMiniMode;
            if (_config.IsMiniMode)
                EnterMiniMode();
            else
                ExitMiniMode();
            _configService.SaveConfigPublic();
        }

        /// <summary>
        /// Compact layout: hides the control buttons and shrinks the fonts. The explicit size is
        /// set only when floating, because the dock layout sizes itself to its content.
        /// </summary>
        private void EnterMiniMode()
        {
            if (!_isDocked)
            {
                // SizeToContent is set to Manual first; otherwise WPF would keep sizing to content
                // and ignore the explicit Width and Height.
                SizeToContent = SizeToContent.Manual;
                Width = WINDOW_WIDTH;
                Height = WINDOW_HEIGHT_MINI;
            }
            ControlButtonsPanel.Visibility = Visibility.Collapsed;
            ChineseTextBlock.FontSize = 24;
            PinyinTextBlock.FontSize = 13;
            EnglishTextBlock.FontSize = 13;
            // Re-clamps after resizing so a window near the bottom or right edge stays inside the
            // work area.
            ClampWindowToWorkArea();
        }

        /// <summary>
        /// Mirror of EnterMiniMode: shows the buttons, restores the larger fonts and, when
        /// floating, resizes to the normal height.
        /// </summary>
        private void ExitMiniMode()
        {
            if (!_isDocked)
            {
                SizeToContent = SizeToContent.Manual;
                Width = WINDOW_WIDTH;
                Height = WINDOW_HEIGHT;
            }
            ControlButtonsPanel.Visibility = Visibility.Visible;
            ChineseTextBlock.FontSize = 32;
            PinyinTextBlock.FontSize = 18;
            EnglishTextBlock.FontSize = 16;
            ClampWindowToWorkArea();
        }

        public void ToggleShuffle()
        {
            // Only changes how the next ShowNextWord or ShowPreviousWord picks an index; the
            // current word stays.
            _config.IsShuffle = !_config.IsShuffle;
            _configService.SaveConfigPublic();
        }

        public void SwitchCategory(string category)
        {
            _config.SelectedCategory = category;
            // The list is filtered before the index reset, and the index is set to 0 because the
            // old index referred to a different filtered list. DisplayCurrentWord then saves the
            // index and restarts speech or the countdown.
            _wordService.FilterByCategory(category);
            _currentIndex = 0;
            _configService.SaveConfigPublic();
            DisplayCurrentWord();
        }

        public void ApplyOpacity()
        {
            // WindowOpacity is a percentage, so 80 becomes 0.8. The hover handlers use the same
            // conversion.
            Opacity = _config.WindowOpacity / 100.0;
        }

        public void ApplyVolumeRealtime(int volume)
        {
            // Volume preview: the voice changes at once, but nothing is written to the config
            // here.
            _voiceService.SetVolume(volume);
        }

        // Create the tray icon and its context menu.
        private void InitializeTrayIcon()
        {
            // The tray icon is visible immediately. Its tooltip combines the language pack's app
            // name and English tagline.
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = $"{LanguagePack.Current.AppName} - {LanguagePack.Current.EnglishTagline}",
                Icon = CreateTrayIcon(),
                Visible = true
            };

            // Double-clicking the tray icon hides or shows the window, the same as the Show / Hide
            // entry and the hotkey.
            _notifyIcon.DoubleClick += (s, e) => ToggleWindowVisibility();

            _trayMenu = new System.Windows.Forms.ContextMenuStrip();
            TrayMenuTheme.Apply(_trayMenu);
            _trayMenu.Items.Add(TrayMenuTheme.Item($"Show / Hide  ({HotKeyService.HotKeyText})",
                MenuIcons.ShowHide, MenuIcons.ColorAccent, ToggleWindowVisibility));
            // The item is created with a "Pause" label and then corrected by UpdatePauseResumeItem
            // to the restored state, since auto-play may have been off at startup.
            _trayPauseResumeItem = TrayMenuTheme.Item("Pause", MenuIcons.Pause, MenuIcons.ColorAccent, ToggleAutoPlay);
            TrayMenuTheme.UpdatePauseResumeItem(_trayPauseResumeItem, _isAutoPlaying);
            _trayMenu.Items.Add(_trayPauseResumeItem);
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _trayAlwaysOnTopItem = TrayMenuTheme.Item("Always on Top", MenuIcons.PinToTop, MenuIcons.ColorAccent, ToggleTopmost);
            _trayMenu.Items.Add(_trayAlwaysOnTopItem);
            _trayShowPinyinItem = TrayMenuTheme.Item("Show " + LanguagePack.Current.PhoneticLabel, MenuIcons.Speaker, MenuIcons.ColorMuted, ToggleShowPinyin);
            _trayMenu.Items.Add(_trayShowPinyinItem);
            _trayAutoSpeakItem = TrayMenuTheme.Item("Auto Play Voice", MenuIcons.Mic, MenuIcons.ColorVoice, ToggleAutoSpeak);
            _trayMenu.Items.Add(_trayAutoSpeakItem);
            _trayMiniModeItem = TrayMenuTheme.Item("Mini Mode", MenuIcons.Mini, MenuIcons.ColorMuted, ToggleMiniMode);
            _trayMenu.Items.Add(_trayMiniModeItem);
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // A null action, because this entry only hosts the category submenu that is rebuilt on
            // Opening.
            _trayCategoryItem = TrayMenuTheme.Item("Category", MenuIcons.Category, MenuIcons.ColorAccent, null);
            _trayMenu.Items.Add(_trayCategoryItem);
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _trayShuffleItem = TrayMenuTheme.Item("Shuffle", MenuIcons.Shuffle, MenuIcons.ColorVoice, ToggleShuffle);
            _trayMenu.Items.Add(_trayShuffleItem);
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // Both tray license entries open the same activation dialog. They are kept in fields
            // so UpdateLicenseMenuEntries can hide them after activation.
            _trayEnterLicenseKey = TrayMenuTheme.Item("Enter License Key...", MenuIcons.License, MenuIcons.ColorAccent, OpenActivationDialog);
            _trayMenu.Items.Add(_trayEnterLicenseKey);
            _trayPurchaseLicense = TrayMenuTheme.Item("Purchase License...", MenuIcons.License, MenuIcons.ColorAccent, OpenActivationDialog);
            _trayMenu.Items.Add(_trayPurchaseLicense);
            _trayMenu.Items.Add(TrayMenuTheme.Item("Submit Feedback", MenuIcons.Feedback, MenuIcons.ColorMuted, () =>
            {
                // Opens the feedback mail link through the shell; any failure, such as having no
                // mail handler, is swallowed so the menu click cannot crash the app.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:feedback@support.example") { UseShellExecute = true }); } catch { }
            }));
            _trayMenu.Items.Add(TrayMenuTheme.Item("Settings...", MenuIcons.Settings, MenuIcons.ColorMuted, OpenSettingsDialog));
            _trayMenu.Items.Add(TrayMenuTheme.Item("Help", MenuIcons.Help, MenuIcons.ColorMuted, OpenHelp));
            _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _trayMenu.Items.Add(TrayMenuTheme.Item("Exit", MenuIcons.Exit, MenuIcons.ColorDanger, ExitApplication));

            // The check marks are refreshed each time the tray menu opens, so changes made through
            // the window menu, keys or settings appear without any other syncing.
            _trayMenu.Opening += (s, e) => UpdateTrayMenuCheckedState();
            _notifyIcon.ContextMenuStrip = _trayMenu;
        }

        // ---------- Tray menu checked state + category submenu ----------

        private void UpdateTrayMenuCheckedState()
        {
            // Each check mark comes straight from the config, which is the single source of truth
            // for all three menus.
            _trayAlwaysOnTopItem.Checked = _config.IsTopmost;
            _trayShowPinyinItem.Checked = _config.ShowPinyin;
            _trayAutoSpeakItem.Checked = _config.AutoSpeak;
            _trayMiniModeItem.Checked = _config.IsMiniMode;
            _trayShuffleItem.Checked = _config.IsShuffle;

            // Rebuild the Category submenu so the active category is checked.
            _trayCategoryItem.DropDownItems.Clear();
            // The category list is rebuilt on every opening. Each lambda captures its own loop
            // variable, so clicking an entry switches to that entry's category. The active entry
            // is matched case-insensitively against SelectedCategory.
            var categories = _wordService.GetAllCategories();
            foreach (var cat in categories)
            {
                var item = new System.Windows.Forms.ToolStripMenuItem(cat);
                item.Checked = string.Equals(cat, _config.SelectedCategory, StringComparison.OrdinalIgnoreCase);
                // With CheckOnClick off, clicking does not flip the check mark on its own; the
                // correct mark appears on the next rebuild.
                item.CheckOnClick = false;
                item.Click += (s, e) => SwitchCategory(cat);
                _trayCategoryItem.DropDownItems.Add(item);
            }
        }

        // ---------- Settings dialog + Help ----------

        private void OpenSettingsDialog()
        {
            // The dialog receives the window and the config service so it can apply changes live.
            // Topmost is dropped for the modal session and then restored to its previous value,
            // not re-read from the config.
            var dlg = new SettingsDialog(_config, this, _configService) { Owner = this };
            bool wasTopmost = Topmost;
            Topmost = false;
            dlg.ShowDialog();
            Topmost = wasTopmost;
        }

        private void OpenHelp()
        {
            try
            {
                // Help files are tried from most to least specific: language plus edition, then
                // language only, then the zh edition file, then plain help-zh.html. For example,
                // language code X and edition E try help-X-E.html, help-X.html, help-zh-E.html and
                // help-zh.html.
                string helpRoot = System.IO.Path.Combine(AppContext.BaseDirectory, "Help");
                // TrimStart removes leading dots from the storage suffix so it fits into the file
                // name as the edition part.
                string edition = AppBuildInfo.StorageSuffix.TrimStart('.');
                string helpPath = System.IO.Path.Combine(helpRoot, $"help-{LanguagePack.Current.Code}-{edition}.html");
                if (!System.IO.File.Exists(helpPath))
                    helpPath = System.IO.Path.Combine(helpRoot, $"help-{LanguagePack.Current.Code}.html");
                if (!System.IO.File.Exists(helpPath))
                    helpPath = System.IO.Path.Combine(helpRoot, $"help-zh-{edition}.html");
                if (!System.IO.File.Exists(helpPath))
                    helpPath = System.IO.Path.Combine(helpRoot, "help-zh.html");
                // If none of the four candidates exists, nothing is opened and no error is shown.
                if (!System.IO.File.Exists(helpPath)) return;
                var launchPath = helpPath;
                try
                {
                    // The chosen file is copied into the help temp folder and the copy is opened.
                    // If the copy fails, launchPath still points at the original, which is opened
                    // instead.
                    var tmpPath = System.IO.Path.Combine(AppPaths.HelpTempDir, System.IO.Path.GetFileName(helpPath));
                    System.IO.File.Copy(helpPath, tmpPath, overwrite: true);
                    launchPath = tmpPath;
                }
                catch { }
                // UseShellExecute makes the shell open the HTML file with the default handler; the
                // outer catch swallows any launch failure.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launchPath) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Builds the tray icon with three fallbacks: a per-language .ico in Assets
        /// (edition-specific first), then the executable's icon scaled to 16x16, then a drawn
        /// square with a letter. Each earlier step swallows its own errors so the next one can run.
        /// </summary>
        private System.Drawing.Icon CreateTrayIcon()
        {
            // Prefer a per-language .ico in Assets.
            try
            {
                string edition = AppBuildInfo.StorageSuffix.TrimStart('.');
                string assetsDir = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets");
                string iconPath = System.IO.Path.Combine(assetsDir, $"App-{LanguagePack.Current.Code}-{edition}.ico");
                if (!System.IO.File.Exists(iconPath))
                    iconPath = System.IO.Path.Combine(assetsDir, $"App-{LanguagePack.Current.Code}.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    // An Icon loaded from a file owns its resources, so the raw handle is cleared
                    // and DestroyIcon is not needed later.
                    var icon = new System.Drawing.Icon(iconPath, new System.Drawing.Size(16, 16));
                    _trayIconHandle = IntPtr.Zero;
                    _trayIcon = icon;
                    return icon;
                }
            }
            catch { }

            // Otherwise, scale down the executable's own icon.
            try
            {
                // ProcessPath can be null or empty, in which case this step is skipped and the
                // drawn fallback is used.
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    using var appIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                    if (appIcon != null)
                    {
                        using var appBitmap = appIcon.ToBitmap();
                        // The associated icon is drawn onto a 16x16 canvas with high-quality
                        // resampling so the tray shows a smooth, downscaled image.
                        using var canvas = new System.Drawing.Bitmap(16, 16);
                        using (var g = System.Drawing.Graphics.FromImage(canvas))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.DrawImage(appBitmap, new System.Drawing.Rectangle(0, 0, 16, 16));
                        }
                        // GetHicon creates a new GDI icon handle that Icon.FromHandle does not
                        // own, so the handle is kept for DestroyIcon on exit.
                        _trayIconHandle = canvas.GetHicon();
                        _trayIcon = System.Drawing.Icon.FromHandle(_trayIconHandle);
                        return _trayIcon;
                    }
                }
            }
            catch { }

            // Last resort: draw a plain colored square with a letter.
            using var fallback = new System.Drawing.Bitmap(16, 16);
            // The fallback is a filled 16x16 square with a single bold letter drawn in white, used
            // only when both icon files and the executable icon fail.
            using (var g = System.Drawing.Graphics.FromImage(fallback))
            using (var font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold))
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
            {
                g.Clear(System.Drawing.Color.FromArgb(250, 179, 135));
                g.DrawString("H", font, brush, 2f, -1f);
            }
            // As with the scaled icon, the handle from GetHicon is stored so it can be destroyed
            // when the app closes.
            _trayIconHandle = fallback.GetHicon();
            _trayIcon = System.Drawing.Icon.FromHandle(_trayIconHandle);
            return _trayIcon;
        }

        /// <summary>
        /// Public entry point for surfacing the window. A hidden window is shown and the current
        /// word is redisplayed, which restarts speech or the countdown that HideToTray stopped. A
        /// minimized window is then restored and activated.
        /// </summary>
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

        private void ToggleWindowVisibility()
        {
            // Hide and show are not symmetric: hiding stops playback and saves the position, while
            // showing re-clamps and redisplays the word so playback resumes.
            if (Visibility == Visibility.Visible)
            {
                HideToTray();
            }
            else
            {
                Show();
                Activate();
                // The clamp comes after Show because ClampWindowToWorkArea does nothing unless the
                // window is loaded, and the work area can change while the window is hidden.
                ClampWindowToWorkArea();
                DisplayCurrentWord();
            }
        }

        private void HideToTray()
        {
            // The timer and voice are stopped so nothing advances or speaks while the window is
            // hidden.
            _autoPlayTimer.Stop();
            _voiceService.Stop();
            // Only the floating position is saved; the docked position is fixed at the top of the
            // work area and docking is not persisted.
            if (!_isDocked)
                _configService.SaveWindowPosition(Left, Top);
            Hide();
        }

        private void ExitApplication()
        {
            // Set first so that, when Shutdown closes the window, OnClosing lets it close instead
            // of hiding it back to the tray.
            _allowClose = true;
            _voiceService.Stop();
            _hotKeyService.Dispose();
            _autoPlayTimer.Stop();
            if (!_isDocked)
                _configService.SaveWindowPosition(Left, Top);
            _configService.SaveConfigPublic();
            // The NotifyIcon is hidden before being disposed so it disappears from the tray right
            // away.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            // Destroy any HICON we may have leaked from Icon.FromHandle so we don't
            // keep gdi32's handle table growing across long sessions.
            if (_trayIcon != null) _trayIcon.Dispose();
            // The handle is set back to zero after DestroyIcon so the same cleanup in OnClosed
            // skips it.
            if (_trayIconHandle != IntPtr.Zero)
            {
                DestroyIcon(_trayIconHandle);
                _trayIconHandle = IntPtr.Zero;
            }
            System.Windows.Application.Current.Shutdown();
        }

        // ---------- Word display + countdown auto-switch ----------

        private void DisplayCurrentWord()
        {
            // Pause countdown; if a play is scheduled, ScheduleNextCountdown will resume.
            _autoPlayTimer.Stop();

            // Central word-switch routine. It stops the countdown, fills the floating and docked
            // text, refreshes the status bar and saves the index to the config on every switch. It
            // then either starts speech and returns, leaving OnPlaybackCompleted to resume, or
            // schedules the next countdown directly.
            var word = _wordService.GetWordByIndex(_currentIndex);

            ChineseTextBlock.Text = word.Chinese;
            EnglishTextBlock.Text = word.English;

            // A word without pinyin hides the pinyin line whatever ShowPinyin says, so no stale
            // text from the previous word stays visible.
            if (!string.IsNullOrEmpty(word.Pinyin))
            {
                PinyinTextBlock.Text = word.Pinyin;
                PinyinTextBlock.Visibility = _config.ShowPinyin ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                PinyinTextBlock.Visibility = Visibility.Collapsed;
            }

            // Docked strip: keep its content in sync too.
            if (_isDocked)
                UpdateDockLayoutText();

            UpdateStatusBar();
            // Every switch writes the config, including timer-driven ones, so the resume position
            // is current if the app is killed.
            _config.CurrentIndex = _currentIndex;
            _configService.SaveConfigPublic();

            // AutoSpeak speaks the word once per switch; the countdown resumes when playback completes.
            if (_config.AutoSpeak)
            {
                // If speech started, the method returns without starting the timer. If it did not
                // start, for example because the audio is missing, control falls through to
                // ScheduleNextCountdown so auto-advance continues silently.
                _voiceService.PlayVoice(word.AudioPath, _config.SpeakTimes);
                if (_voiceService.IsPlaying)
                    return;
            }
            ScheduleNextCountdown();
        }

        /// <summary>
        /// The completion event may be raised off the UI thread, so the work is marshalled through
        /// the Dispatcher. The countdown resumes only if the user has not paused and the window is
        /// still visible; a hidden window stays idle.
        /// </summary>
        private void OnPlaybackCompleted()
        {
            // Voice finished -> schedule the next countdown. UI thread safe via Dispatcher.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (_isAutoPlaying && Visibility == Visibility.Visible)
                    ScheduleNextCountdown();
            }));
        }

        /// <summary>
        /// The interval is re-read from the config on each start, so a changed SwitchInterval takes
        /// effect from the next word. Math.Max keeps it at one second or more.
        /// </summary>
        private void ScheduleNextCountdown()
        {
            if (!_isAutoPlaying)
                return; // user paused; do not schedule.
            _autoPlayTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, _config.SwitchInterval));
            _autoPlayTimer.Start();
        }

        private void ShowPreviousWord()
        {
            // Shuffle picks any index at random, so the same word can come up again and "previous"
            // is not the word shown before. Random.Next(0) returns 0 when the list is empty.
            if (_config.IsShuffle)
            {
                _currentIndex = _random.Next(_wordService.TotalCount);
            }
            else
            {
                // Can reach -1 before NormalizeCurrentIndex wraps it to the last word.
                _currentIndex--;
            }
            NormalizeCurrentIndex();
            DisplayCurrentWord();
        }

        private void ShowNextWord()
        {
            if (_config.IsShuffle)
                _currentIndex = _random.Next(_wordService.TotalCount);
            else
                _currentIndex++;
            NormalizeCurrentIndex();
            DisplayCurrentWord();
        }

        /// <summary>
        /// Wraps the index into range with a double modulo so negative values also land inside the
        /// list. For example, with 10 words, -1 % 10 is -1, plus 10 is 9, and 9 % 10 is 9. Likewise
        /// 10 becomes 0. An empty list forces 0.
        /// </summary>
        private void NormalizeCurrentIndex()
        {
            if (_wordService.TotalCount <= 0)
            {
                _currentIndex = 0;
                return;
            }

            _currentIndex = ((_currentIndex % _wordService.TotalCount) + _wordService.TotalCount) % _wordService.TotalCount;
        }

        private void ToggleAutoPlay()
        {
            // Saved through its own SaveAutoPlayState call because the flag is kept outside the
            // Config fields that ApplySettings writes.
            _isAutoPlaying = !_isAutoPlaying;
            _configService.SaveAutoPlayState(_isAutoPlaying);
            if (_isAutoPlaying)
            {
                PlayPauseButton.Content = "▐▐ Pause";
                MenuPauseResume.Header = "Pause";
                MenuPauseResumeIcon.Data = MenuIcons.Pause;
                TrayMenuTheme.UpdatePauseResumeItem(_trayPauseResumeItem, true);
                // Resuming restarts the countdown only; the current word is not spoken again.
                ScheduleNextCountdown();
            }
            else
            {
                // Pausing stops both the timer and any speech, so OnPlaybackCompleted has no
                // playback to report. Even if it fired, it checks _isAutoPlaying.
                _autoPlayTimer.Stop();
                _voiceService.Stop();
                PlayPauseButton.Content = "▶ Play";
                MenuPauseResume.Header = "Resume";
                MenuPauseResumeIcon.Data = MenuIcons.Play;
                TrayMenuTheme.UpdatePauseResumeItem(_trayPauseResumeItem, false);
            }
            // The play state appears in the status bar, so the bar is refreshed after either
            // branch.
            UpdateStatusBar();
        }

        private void AutoPlayTimer_Tick(object sender, EventArgs e)
        {
            ShowNextWord();
        }

        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click toggles Mini mode (ignored while docked).
            ToggleMiniMode();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A drag does not start from the control buttons, so their clicks still work. Only a
            // drag started here sets _dragInProgress for the dock logic on release.
            if (e.ChangedButton == MouseButton.Left && !IsOverControlButton(e))
            {
                _dragInProgress = true;
                DragMove();
            }
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignore late input that can arrive during shutdown/unload.
            if (!IsLoaded)
            {
                _dragInProgress = false;
                return;
            }
            var draggedOverControlButton = IsOverControlButton(e);
            var wasDragging = _dragInProgress;
            _dragInProgress = false;
            // A release without a preceding window drag, or over the control buttons, changes
            // nothing.
            if (!wasDragging || draggedOverControlButton)
                return;

            // Dock toggle happens on release.
            var workArea = ScreenHelper.GetWorkArea(this);
            // Docking depends on where the window's top edge is on release. With a work area
            // starting at y=0, a Top of 25 docks and a Top of 31 does not.
            var atWorkAreaTop = Top <= workArea.Top + DOCK_THRESHOLD_PX;  // dock

            // Only crossings change the mode: dropping a floating window near the top docks it,
            // and dragging a docked window away undocks it. Other drops just get clamped.
            if (!_isDocked && atWorkAreaTop)
                EnterDockMode();
            else if (_isDocked && !atWorkAreaTop)
                ExitDockMode();

            ClampWindowToWorkArea();
        }

        private bool IsOverControlButton(MouseButtonEventArgs e)
        {
            // When the panel is hidden, for example in mini mode, nothing counts as a button, so
            // the whole window can be dragged.
            if (ControlButtonsPanel == null || ControlButtonsPanel.Visibility != Visibility.Visible)
                return false;

            // The mouse position is taken relative to the panel, so a hit means 0 ≤ X ≤
            // ActualWidth and 0 ≤ Y ≤ ActualHeight.
            var point = e.GetPosition(ControlButtonsPanel);
            return point.X >= 0
                && point.Y >= 0
                && point.X <= ControlButtonsPanel.ActualWidth
                && point.Y <= ControlButtonsPanel.ActualHeight;
        }

        // Switch between floating and docked layouts in-place.
        private void EnterDockMode()
        {
            // Guard makes repeated calls harmless, so both the drag release and the first-launch
            // Loaded path can call it.
            if (_isDocked) return;
            _isDocked = true;

            FloatLayout.Visibility = Visibility.Collapsed;
            DockLayout.Visibility = Visibility.Visible;
            UpdateDockLayoutText();

            // Switches to content sizing and clears the explicit Width and Height, so the window
            // shrinks or grows to fit the dock strip.
            SizeToContent = SizeToContent.WidthAndHeight;
            ClearValue(FrameworkElement.WidthProperty);
            ClearValue(FrameworkElement.HeightProperty);
            // Places the strip one pixel below the top of the work area, inside the dock
            // threshold, so a small drag still keeps it docked.
            Top = ScreenHelper.GetWorkArea(this).Top + 1;
            // Forces a layout pass so the clamp below uses the strip's new measured size rather
            // than the floating size.
            UpdateLayout();
            ClampWindowToWorkArea();
        }

        private void ExitDockMode()
        {
            // Guard makes a second call do nothing, so the floating size is not reapplied over
            // itself.
            if (!_isDocked) return;
            _isDocked = false;

            // Restore the floating window to its standard size/position instantly.
            FloatLayout.Visibility = Visibility.Visible;
            DockLayout.Visibility = Visibility.Collapsed;
            SizeToContent = SizeToContent.Manual;
            Width = WINDOW_WIDTH;
            // The restored height follows the stored mini-mode flag, since ToggleMiniMode was
            // blocked while docked.
            Height = _config.IsMiniMode ? WINDOW_HEIGHT_MINI : WINDOW_HEIGHT;
            // Placed 40 pixels below the top of the work area, beyond the 30-pixel dock threshold,
            // so the next drop near that spot does not dock again right away.
            Top = ScreenHelper.GetWorkArea(this).Top + 40;
            ClampWindowToWorkArea();
        }

        private void UpdateDockLayoutText()
        {
            // Fills the docked strip from the current word using the same pinyin rules as the
            // floating layout.
            var word = _wordService.GetWordByIndex(_currentIndex);
            DockChineseTextBlock.Text = word.Chinese;
            DockEnglishTextBlock.Text = word.English;
            if (!string.IsNullOrEmpty(word.Pinyin))
            {
                DockPinyinTextBlock.Text = word.Pinyin;
                DockPinyinTextBlock.Visibility = _config.ShowPinyin ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                DockPinyinTextBlock.Visibility = Visibility.Collapsed;
            }
            // The position is shown 1-based; index 4 in a 20-word list reads "· 5/20".
            DockStatusTextBlock.Text = $"· {_currentIndex + 1}/{_wordService.TotalCount}";
        }

        private void ApplyContentWidthLimit()
        {
            // Caps text width to the work area so long entries wrap instead of stretching the
            // window off screen.
            var workArea = ScreenHelper.GetWorkArea(this);
            // Leaves a 40-pixel margin with a 200-pixel minimum. A 1920-wide work area gives 1880;
            // a very narrow one still gives 200.
            double maxLineWidth = Math.Max(200, workArea.Width - 40);
            ChineseTextBlock.MaxWidth = maxLineWidth;
            PinyinTextBlock.MaxWidth = maxLineWidth;
            EnglishTextBlock.MaxWidth = maxLineWidth;
            // Dock layout splits roughly half-and-half; cap each text element to roughly that.
            double splitWidth = Math.Max(WINDOW_HEIGHT_MINI, maxLineWidth / 2.0 - 80);
            DockChineseTextBlock.MaxWidth = splitWidth;
            DockEnglishTextBlock.MaxWidth = splitWidth;
            DockPinyinTextBlock.MaxWidth = splitWidth;
        }

        // Hover effect: subtle brightness boost on the whole window.
        private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The hover boost adds to the configured opacity rather than to the current value, so
            // repeated enter events do not stack.
            Opacity = Math.Min(1.0, _config.WindowOpacity / 100.0 + OPACITY_HOVER_BOOST);
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Returns to exactly the configured opacity, the same value ApplyOpacity sets.
            Opacity = _config.WindowOpacity / 100.0;
        }

        // Control button hover highlight.
        private void ControlButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The sender check lets these handlers be attached to any element; only Buttons get
            // recoloured. New brushes are created on every hover.
            if (sender is System.Windows.Controls.Button button)
            {
                button.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F5E0DC"));
                button.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E1E2F"));
            }
        }

        private void ControlButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Resets the button to a transparent background and its normal text colour when the
            // mouse leaves.
            if (sender is System.Windows.Controls.Button button)
            {
                button.Background = new SolidColorBrush(Colors.Transparent);
                button.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCD, 0xD6, 0xF4));
            }
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPreviousWord();
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleAutoPlay();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            ShowNextWord();
        }

        private void RepeatButton_Click(object sender, RoutedEventArgs e)
        {
            // Replays the current word once through PlayVoiceOnce; this handler does not touch the
            // countdown timer.
            var word = _wordService.GetWordByIndex(_currentIndex);
            _voiceService.PlayVoiceOnce(word.AudioPath);
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The preview event tunnels, so the window sees these keys before a focused child
            // control. Setting Handled stops the key from also reaching that control, for example
            // Space pressing a focused button.
            switch (e.Key)
            {
                case System.Windows.Input.Key.Left:
                    ShowPreviousWord();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Right:
                    ShowNextWord();
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Space:
                    ToggleAutoPlay();
                    e.Handled = true;
                    break;
                // R repeats the current word, the same as the repeat button.
                case System.Windows.Input.Key.R:
                {
                    var word = _wordService.GetWordByIndex(_currentIndex);
                    _voiceService.PlayVoiceOnce(word.AudioPath);
                    e.Handled = true;
                    break;
                }
            }
        }

        private void MenuItemShowHide_Click(object sender, RoutedEventArgs e)
        {
            ToggleWindowVisibility();
        }

        private void MenuItemPauseResume_Click(object sender, RoutedEventArgs e)
        {
            ToggleAutoPlay();
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            ExitApplication();
        }

        private void MenuAlwaysOnTop_Click(object sender, RoutedEventArgs e)
        {
            ToggleTopmost();
        }

        private void MenuShowPinyin_Click(object sender, RoutedEventArgs e)
        {
            ToggleShowPinyin();
        }

        private void MenuAutoSpeak_Click(object sender, RoutedEventArgs e)
        {
            ToggleAutoSpeak();
        }

        private void MenuMiniMode_Click(object sender, RoutedEventArgs e)
        {
            ToggleMiniMode();
        }

        private void MenuShuffle_Click(object sender, RoutedEventArgs e)
        {
            ToggleShuffle();
        }

        private void MenuSubmitFeedback_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same shell-launched mail link as the tray's Submit Feedback entry; failures are
                // swallowed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:feedback@support.example") { UseShellExecute = true });
            }
            catch { }
        }

        private void MenuHelp_Click(object sender, RoutedEventArgs e)
        {
            OpenHelp();
        }

        private void MenuSettings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingsDialog();
        }

        /// <summary>
        /// Mirrors UpdateTrayMenuCheckedState for the window's context menu: checks come from the
        /// config and the category submenu is rebuilt on every opening.
        /// </summary>
        private void WindowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            MenuAlwaysOnTop.IsChecked = _config.IsTopmost;
            MenuShowPinyin.IsChecked = _config.ShowPinyin;
            MenuAutoSpeak.IsChecked = _config.AutoSpeak;
            MenuMiniMode.IsChecked = _config.IsMiniMode;
            MenuShuffle.IsChecked = _config.IsShuffle;

            // Category submenu
            MenuCategory.Items.Clear();
            var categories = _wordService.GetAllCategories();
            foreach (var cat in categories)
            {
                var item = new System.Windows.Controls.MenuItem();
                item.Header = cat;
                // These items are checkable, so a click may flip the mark locally, but
                // SwitchCategory updates the config and the next opening rebuilds the marks from
                // it.
                item.IsCheckable = true;
                item.IsChecked = string.Equals(cat, _config.SelectedCategory, StringComparison.OrdinalIgnoreCase);
                item.Click += (s, args) => SwitchCategory(cat);
                MenuCategory.Items.Add(item);
            }
        }

        // ---------- License menu insertion ----------

        private void InsertLicenseMenuItem()
        {
            // Insert two license entries into the context menu, right after
            // Settings. Both open the activation dialog and are kept in fields
            // so UpdateLicenseMenuEntries can hide them once activated.
            var enterKeyItem = new System.Windows.Controls.MenuItem
            {
                Header = "Enter License Key..."
            };
            // The icon uses the shared MenuIconStyle resource with the accent stroke, so it looks
            // like the XAML-defined menu icons.
            enterKeyItem.Icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("MenuIconStyle"),
                Stroke = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(MenuIcons.ColorAccent)),
                Data = MenuIcons.License
            };
            enterKeyItem.Click += (_, _) => OpenActivationDialog();
            _menuEnterLicenseKey = enterKeyItem;

            var purchaseItem = new System.Windows.Controls.MenuItem
            {
                Header = "Purchase License..."
            };
            purchaseItem.Icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("MenuIconStyle"),
                Stroke = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(MenuIcons.ColorAccent)),
                Data = MenuIcons.License
            };
            purchaseItem.Click += (_, _) => OpenActivationDialog();
            _menuPurchaseLicense = purchaseItem;

            // Insert right after Settings.
            // Fallback: insert before the last item if Settings can't be found.
            int settingsIdx = WindowContextMenu.Items.IndexOf(MenuSettings);
            // Entries go right after Settings: with Settings at index 6 they land at 7 and 8. If
            // Settings is not found, they go before the last item.
            int insertAt = settingsIdx < 0 ? WindowContextMenu.Items.Count - 1 : settingsIdx + 1;
            WindowContextMenu.Items.Insert(insertAt, enterKeyItem);
            WindowContextMenu.Items.Insert(insertAt + 1, purchaseItem);
        }

        // Show or hide both license entries based on current activation state.
        private void UpdateLicenseMenuEntries()
        {
            // One flag drives all four license entries, in both the WPF menu and the tray menu, so
            // they appear and disappear together.
            bool showLicenseItems = !_configService.IsActivated;

            // Each entry is null-checked, so this is harmless if it runs before that menu has been
            // built.
            if (_menuEnterLicenseKey != null)
                _menuEnterLicenseKey.Visibility = showLicenseItems ? Visibility.Visible : Visibility.Collapsed;
            if (_menuPurchaseLicense != null)
                _menuPurchaseLicense.Visibility = showLicenseItems ? Visibility.Visible : Visibility.Collapsed;

            // Tray menu mirrors the same visibility rules.
            if (_trayEnterLicenseKey != null)
                _trayEnterLicenseKey.Visible = showLicenseItems;
            if (_trayPurchaseLicense != null)
                _trayPurchaseLicense.Visible = showLicenseItems;
        }

        // ---------- Trial status ----------

        private (string text, string colorHex) LicenseStatusSegment()
        {
            // Precedence is activated, then expired, then remaining days. The remaining-days text
            // switches to the warning colour at 3 days or fewer, so 4 days uses the normal colour
            // and 3 uses the warning colour.
            if (_configService.IsActivated)
                return ("Licensed ✔ Permanent", "#A6E3A1");

            if (_configService.IsTrialExpired)
                return ("Trial expired · click to enter license key", "#FAB387");

            int days = _configService.RemainingTrialDays;
            string trialSegment = $"Trial: {days} days left";
            string color = days <= 3 ? "#FAB387" : "#CDD6F4";
            return (trialSegment, color);
        }

        private void CheckTrialExpired()
        {
            // Activated, still in trial, or a prompt already open all return without showing
            // anything.
            if (_configService.IsActivated) return;
            if (!_configService.IsTrialExpired) return;
            if (_expiryPromptOpen) return;

            _expiryPromptOpen = true;
            try
            {
                var lang = LanguagePack.Current;
                var result = System.Windows.MessageBox.Show(
                    "Your 7-day free trial has expired.\n\n" +
                    "Purchase a license to keep using " + lang.AppName + ".\n" +
                    "Price: " + lang.PriceText + "\n" +
                    "Contact: " + lang.SupportEmail + "\n\n" +
                    "Yes  - enter your license key / buy now\n" +
                    "No   - exit",
                    "Trial expired - " + lang.AppName,
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                // Yes opens the activation dialog, and only a successful activation keeps the app
                // running. No, or closing the dialog without activating, leads to Shutdown.
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    OpenActivationDialog();
                    if (_configService.IsActivated) return;
                }
                System.Windows.Application.Current.Shutdown();
            }
            finally
            {
                // The flag is reset in finally, so a later check can prompt again even if showing
                // the dialog throws.
                _expiryPromptOpen = false;
            }
        }

        // ---------- License activation dialog ----------

        private void OpenActivationDialog()
        {
            // The dialog is told whether the trial has expired. Afterwards the menus and status
            // bar are refreshed whatever the outcome, and the trial timer stops only on
            // activation.
            var dlg = new ActivationWindow(_configService, _configService.IsTrialExpired) { Owner = this };
            dlg.ShowDialog();
            UpdateLicenseMenuEntries();
            if (dlg.IsActivated)
            {
                _trialCheckTimer?.Stop();
            }
            UpdateStatusBar();
        }

        // ---------- Status bar ----------

        // Four-part layout: [License] - [Category] - [Position] - [Playback State]
        // License segment turns peach when expired or when trial days are low.
        private void UpdateStatusBar()
        {
            // Builds the line from license, category, position and play state, for example "Trial:
            // 5 days left · [All] · Word 3/40 · Playing". A null category is shown as "All".
            var wordCount = _wordService.TotalCount;
            var playState = _isAutoPlaying ? "Playing" : "Paused";
            var catName = _config.SelectedCategory ?? "All";
            var position = $"Word {_currentIndex + 1}/{wordCount}";

            var license = LicenseStatusSegment();
            StatusBarTextBlock.Text = $"{license.text} · [{catName}] · {position} · {playState}";
            StatusBarTextBlock.Foreground = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(license.colorHex));
            // The hand cursor and tooltip appear only while not activated, matching the click
            // handler that opens activation only in that state.
            StatusBarTextBlock.Cursor = _configService.IsActivated
                ? System.Windows.Input.Cursors.Arrow
                : System.Windows.Input.Cursors.Hand;
            StatusBarTextBlock.ToolTip = _configService.IsActivated
                ? null
                : "Click here to enter your license key or buy a license";
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Without _allowClose, a close request, such as the title-bar close, is cancelled and
            // the window goes to the tray with playback stopped and its position saved.
            if (!_allowClose)
            {
                e.Cancel = true;
                HideToTray();
            }
            base.OnClosing(e);
        }

        // Release the tray icon on shutdown. NotifyIcon.Dispose() invalidates the
        // OS-side handle; calling DestroyIcon on the HICON we created prevents
        // gdi32.dll's handle table from growing across long sessions.
        protected override void OnClosed(EventArgs e)
        {
            // Cleanup uses null-conditional calls and zeroes the icon handle after DestroyIcon, so
            // running after ExitApplication's own cleanup does not destroy the handle twice.
            _voiceService?.Dispose();
            _hotKeyService?.Dispose();
            _autoPlayTimer?.Stop();
            _notifyIcon?.Dispose();
            if (_trayIcon != null) _trayIcon.Dispose();
            if (_trayIconHandle != IntPtr.Zero)
            {
                DestroyIcon(_trayIconHandle);
                _trayIconHandle = IntPtr.Zero;
            }
            base.OnClosed(e);
        }

        // User is logging off / shutting down. Persist settings synchronously so the next
        // launch picks up where this session left off.
        private void OnSessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            // Setting _allowClose lets the session-end close go through instead of being turned
            // into a hide, and the config and floating position are written before the process
            // ends.
            _allowClose = true;
            _configService.SaveConfigPublic();
            if (!_isDocked)
                _configService.SaveWindowPosition(Left, Top);
        }

        private void RestoreWindowPosition()
        {
            // Coordinates beyond ±100000 are treated as invalid and ignored. A saved (0,0) counts
            // as "no position", so the window keeps CenterScreen.
            _configService.GetWindowPosition(out double left, out double top);
            if (Math.Abs(left) > 100000 || Math.Abs(top) > 100000) return;
            if (left != 0 || top != 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
            ClampWindowToWorkArea();
        }

        private void ClampWindowToWorkArea()
        {
            // Clamping needs a loaded window. Before that the call does nothing, which is why the
            // Loaded handler clamps again. The 10 passed to ClampWindow is a margin inside the
            // work area.
            if (!IsLoaded) return;
            ScreenHelper.ClampWindow(this, 10);
        }
    }
}
