/*
 * Runs the browser window. It keeps a list of tabs, each with its own WebView2 control, all
 * stacked in one host grid where only the active tab's view is visible, and keeps the toolbar, tab
 * strip and status bar in step with the active tab through SyncChromeToActiveTab and
 * RebuildTabStrip. One CoreWebView2Environment is created when the window loads, and every tab
 * shares it; each view gets an injected selection-bubble script, and its events feed navigation
 * state, history, request blocking and page messages back into the window. Two dispatcher timers
 * sample memory and hibernate idle tabs by disposing their views, and a sleeping tab is woken by
 * attaching a fresh view that navigates to its stored URL. The AI panel, page translation and
 * reader mode run scripts in the active page, pass the extracted text to the intelligence service
 * and write the results back into the page or the side panel, with only one AI request running at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Media;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GalteVio.Core;

namespace GalteVio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Launch options are read throughout the window: clean session, startup URLs, the
        /// debugging port, the auto-sleep override and the timed automation steps run after load.
        /// </summary>
        private readonly LaunchOptions _options;
        /// <summary>
        /// Folder the settings are loaded from and saved to; every _settings.Save call in this
        /// class writes here.
        /// </summary>
        private readonly string _dataDir;
        /// <summary>
        /// User data folder for the web runtime. A custom folder from the launch options takes
        /// precedence over the Profile subfolder of the data folder, and in a clean session the
        /// whole folder is deleted when the window closes.
        /// </summary>
        private readonly string _webViewProfileDir;

        /// <summary>
        /// A single settings object that handlers change in place and then persist with Save right
        /// after each change, so the file on disk follows the UI closely.
        /// </summary>
        private readonly BrowserSettings _settings;
        /// <summary>
        /// One blocker serves every tab's request filter; its Enabled flag drives the shield button
        /// and its TotalBlocked counter feeds the shield count and the new-tab page.
        /// </summary>
        private readonly AdBlocker _adBlocker = new AdBlocker();
        private readonly MeltevanIntelligenceService _ai = new MeltevanIntelligenceService();
        /// <summary>
        /// Parses page messages and script results, and also turns C# strings into JavaScript
        /// literals for injected calls. The length limit is raised so that large page-text payloads
        /// and translation batches are not rejected.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Shared by every tab view. It stays null until the Loaded handler has created it, and
        /// AttachWebViewAsync returns without creating a view while it is null.
        /// </summary>
        private CoreWebView2Environment _env;
        /// <summary>
        /// List order is both the order of the cards in the strip and the cycle order used by
        /// Ctrl+Tab.
        /// </summary>
        private readonly List<BrowserTab> _tabs = new List<BrowserTab>();
        /// <summary>
        /// URLs of closed tabs, newest on top, popped by Ctrl+Shift+T to reopen them. New-tab pages
        /// are never pushed.
        /// </summary>
        private readonly Stack<string> _closedUrls = new Stack<string>();
        /// <summary>
        /// The tab whose view is shown. Neither the manual sleep, the idle auto-sleep nor the RAM
        /// guardian pass ever hibernates it.
        /// </summary>
        private BrowserTab _activeTab;
        /// <summary>
        /// Ticks every 2 seconds to refresh the memory and blocker readouts.
        /// </summary>
        private readonly DispatcherTimer _telemetryTimer;
        /// <summary>
        /// Ticks every 8 seconds to run the idle auto-sleep and RAM guardian pass.
        /// </summary>
        private readonly DispatcherTimer _autoSleepTimer;
        /// <summary>
        /// The most recent memory capture. Other code reads it instead of measuring again, and the
        /// sleep passes take it as the "before" figure when they work out how much memory was
        /// reclaimed.
        /// </summary>
        private MemorySnapshot _lastMem = new MemorySnapshot(0, 0, 1);
        /// <summary>
        /// The resolution shown in the preview bar, kept so that a click on the bar runs exactly
        /// what was previewed; it is cleared whenever any resolution runs.
        /// </summary>
        private OmniboxResolution _currentOmniboxPreview;

        /// <summary>
        /// Mirrors whether the side panel is shown, so the toolbar button and Ctrl+Shift+A can flip
        /// it.
        /// </summary>
        private bool _aiPanelOpen;
        /// <summary>
        /// True while an AI request runs. Every Run* method returns at once while it is set, so a
        /// second request made meanwhile is dropped, not queued.
        /// </summary>
        private bool _aiBusy;
        private bool _isFullscreen;
        /// <summary>
        /// Window style and state captured on entering fullscreen so leaving it restores exactly
        /// what was there before.
        /// </summary>
        private WindowStyle _savedWindowStyle;
        private WindowState _savedWindowState;
        /// <summary>
        /// False while ApplySettingsToUi selects combo items during construction, so the
        /// SelectionChanged handlers ignore those selections and do not write them back to the
        /// settings file.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// The logo as an inline data URI, handed to the new-tab page HTML.
        /// </summary>
        private string _logoDataUri = "";

        /// <summary>
        /// Loads settings, builds the controls from them and starts both timers. The web runtime
        /// itself is created later, in the Loaded handler, so no tab view can exist before the
        /// window has been shown.
        /// </summary>
        public MainWindow(LaunchOptions options)
        {
            _options = options;
            // Settings always live in the default data folder; only the web profile folder can be
            // redirected by the launch options.
            _dataDir = BrowserSettings.DefaultDataDir;
            _webViewProfileDir = string.IsNullOrWhiteSpace(options.CustomProfileDir)
                ? Path.Combine(_dataDir, "Profile")
                : options.CustomProfileDir;

            // Settings and blocker state must be in place before ApplySettingsToUi reads them
            // below.
            _settings = BrowserSettings.Load(_dataDir);
            _adBlocker.Enabled = _settings.AdBlockEnabled;

            InitializeComponent();

            // The badge marks a clean-session window; the same flag later disables autofill and
            // history and deletes the profile on close.
            if (_options.CleanSession)
            {
                TxtCleanBadge.Visibility = Visibility.Visible;
            }

            // Done before any tab is created, because the first new-tab page embeds this data URI.
            LoadLogoDataUri();
            ApplySettingsToUi();
            // Set only after ApplySettingsToUi, so its combo selections do not trigger saves.
            _uiReady = true;

            // Telemetry timer
            _telemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // A DispatcherTimer ticks on the UI thread, so its handler can touch controls and the
            // tab list without marshalling.
            _telemetryTimer.Tick += (_, _) => UpdateLiveTelemetry();
            _telemetryTimer.Start();

            // Auto-Sleep timer
            _autoSleepTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // Because the check runs every 8 seconds, a tab sleeps up to 8 seconds after its limit
            // passes; with a 60-second limit, a tab left at time 0 is slept at the first tick at
            // or after 60 seconds.
            _autoSleepTimer.Tick += (_, _) => CheckAutoSleepAndRamGuardian();
            _autoSleepTimer.Start();

            // Tab creation needs the runtime environment, which is created asynchronously once the
            // window is loaded.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Reads the embedded logo from the application resources and converts it to a base64 data
        /// URI, because HTML given to NavigateToString cannot reach WPF pack resources. Any failure
        /// leaves the field empty.
        /// </summary>
        private void LoadLogoDataUri()
        {
            try
            {
                var uri = new Uri("pack://application:,,,/assets/meltevan_dove_logo.png");
                var info = Application.GetResourceStream(uri);
                if (info != null && info.Stream != null)
                {
                    using var ms = new MemoryStream();
                    info.Stream.CopyTo(ms);
                    var base64 = Convert.ToBase64String(ms.ToArray());
                    _logoDataUri = "data:image/png;base64," + base64;
                }
            }
            catch
            {
                _logoDataUri = "";
            }
        }

        /// <summary>
        /// Creates the web runtime environment and the first tabs, then starts the optional
        /// automation sequence. Being async void, it catches every exception itself and reports it
        /// in a message box.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The profile folder is created first because the environment uses it as its user
                // data folder.
                Directory.CreateDirectory(_webViewProfileDir);

                // Command-line switches passed to the browser process that every tab's view runs
                // in.
                string browserArgs = "--disable-background-networking --disable-sync --no-first-run --metrics-recording-only --disable-features=msEdgeSidebarV2,msUndersideButton";
                // The debugging switches are added only for a port from 1 to 65535; a missing,
                // zero or out-of-range value leaves them off. Only the port's own loopback origins
                // may connect from a page, so a visited site can't drive the browser.
                if (_options.RemoteDebuggingPort.HasValue && _options.RemoteDebuggingPort.Value > 0 && _options.RemoteDebuggingPort.Value <= 65535)
                {
                    browserArgs += $" --remote-debugging-port={_options.RemoteDebuggingPort.Value} --remote-allow-origins=http://127.0.0.1:{_options.RemoteDebuggingPort.Value},http://localhost:{_options.RemoteDebuggingPort.Value}";
                }

                var envOptions = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: browserArgs);
                // Every tab view is later initialized against this one environment, so all tabs
                // share one browser process group and one profile.
                _env = await CoreWebView2Environment.CreateAsync(userDataFolder: _webViewProfileDir, options: envOptions);

                // A first reading before any tab exists.
                UpdateLiveTelemetry();

                // Startup URLs open in order without activation, and then the first one is
                // activated, so only one view becomes visible. With no startup URLs a single
                // new-tab page opens.
                if (_options.StartupUrls.Count > 0)
                {
                    foreach (var url in _options.StartupUrls)
                        await CreateTabAsync(url, activate: false);

                    if (_tabs.Count > 0)
                        await SwitchToTabAsync(_tabs[0]);
                }
                else
                {
                    await CreateTabAsync(NewTabPage.Url, activate: true);
                }

                // The panel can be opened at start by a launch option.
                if (_options.OpenAiSidekickOnStart)
                {
                    SetAiSidekickOpen(true);
                }

                // Measured again once the tabs exist, so the first status shown includes their
                // views.
                UpdateLiveTelemetry();

                // Background screenshot / test automation hooks
                if (!string.IsNullOrEmpty(_options.ShotBeforePath) ||
                    (_options.TestSleepAfterSec.HasValue && _options.TestSleepAfterSec.Value > 0) ||
                    _options.AutoSummarizeOnStart || _options.AutoZenReaderOnStart || _options.AutoTranslateOnStart)
                {
                    // A missing delay counts as 0, which skips the sleep-and-capture part at the
                    // end.
                    int sleepSec = _options.TestSleepAfterSec ?? 0;
                    // Runs on a thread-pool thread so the waits do not block the UI; each step
                    // that touches the window is marshalled back with Dispatcher.InvokeAsync.
                    _ = Task.Run(async () =>
                    {
                        // Initial wait: with a sleep delay of n seconds it is max(4500, (n − 1) ×
                        // 1000) ms, so n = 10 gives 9000 ms and n = 3 gives 4500 ms; without a
                        // delay it is 5000 ms.
                        await Task.Delay(sleepSec > 0 ? Math.Max(4500, (sleepSec - 1) * 1000) : 5000);

                        if (_options.AutoSummarizeOnStart)
                        {
                            // InvokeAsync with an async lambda returns a task whose result is
                            // another task; Unwrap makes this await the whole summarize run, not
                            // just its start on the dispatcher. The short pause after each step
                            // lets the page settle before the next one.
                            await Dispatcher.InvokeAsync(async () => await RunSummarizeActivePageAsync(false)).Task.Unwrap();
                            await Task.Delay(1200);
                        }

                        if (_options.AutoZenReaderOnStart)
                        {
                            await Dispatcher.InvokeAsync(async () => await ToggleZenReaderAsync()).Task.Unwrap();
                            await Task.Delay(1000);
                        }

                        if (_options.AutoTranslateOnStart)
                        {
                            await Dispatcher.InvokeAsync(async () => await TranslateActivePageAsync()).Task.Unwrap();
                            await Task.Delay(1200);
                        }

                        // The first screenshot is taken after whichever auto-run steps were
                        // enabled.
                        if (!string.IsNullOrEmpty(_options.ShotBeforePath))
                        {
                            await Dispatcher.InvokeAsync(async () => await CaptureFullWindowPngAsync(_options.ShotBeforePath)).Task.Unwrap();
                        }

                        // With a delay set, inactive tabs are hibernated and the second screenshot
                        // is taken 3.5 seconds later, so the two images show memory before and
                        // after sleeping.
                        if (sleepSec > 0)
                        {
                            await Task.Delay(1000);
                            await Dispatcher.InvokeAsync(() => SleepAllInactiveTabs());
                            await Task.Delay(3500);
                            if (!string.IsNullOrEmpty(_options.ShotAfterPath))
                            {
                                await Dispatcher.InvokeAsync(async () => await CaptureFullWindowPngAsync(_options.ShotAfterPath)).Task.Unwrap();
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure while creating the environment or the first tabs ends up here; the
                // window stays open without tabs.
                MessageBox.Show("GalteVio could not initialize the Windows web runtime component.\n" +
                                "Please ensure Windows Updates are current and try again.\n\n" +
                                "Details: " + ex.Message,
                    "GalteVio — Startup Notice", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pushes stored settings into the controls. It is called from the constructor while
        /// _uiReady is still false, so the resulting SelectionChanged events are ignored.
        /// </summary>
        private void ApplySettingsToUi()
        {
            SelectComboByTag(CmbLang, _settings.Language);
            SelectComboByTag(CmbAiTargetLang, _settings.TranslateTargetLang);

            // The launch-option override shows Auto-Sleep as Off without changing the saved value;
            // CheckAutoSleepAndRamGuardian checks the same option and skips entirely.
            int sleepSec = _options.AutoSleepDisabled ? 0 : _settings.AutoSleepSeconds;
            SelectComboByTag(CmbAutoSleep, sleepSec.ToString());

            BookmarksBarBorder.Visibility = _settings.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
            TxtProBadge.Visibility = _settings.IsSupporter ? Visibility.Visible : Visibility.Collapsed;

            RefreshShieldVisual();
            RefreshAiModeBadge();
            RebuildBookmarksBar();
            ApplyLocalizedLabels();
        }

        /// <summary>
        /// Selects the first item whose Tag matches the given text, ignoring case; with no match
        /// the selection is left as it was. Tags are compared as text, so a number must be passed
        /// through ToString, for example 300 matches the "5 min" item.
        /// </summary>
        private static void SelectComboByTag(ComboBox cmb, string tag)
        {
            foreach (ComboBoxItem item in cmb.Items)
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Re-reads every translated label from Locales for the current language; it runs at
        /// start-up and whenever the language or the supporter state changes.
        /// </summary>
        private void ApplyLocalizedLabels()
        {
            string l = _settings.Language;
            LblAutoSleep.Text = Locales.Tr(l, "autosleep_label");
            TxtSleepBtn.Text = Locales.Tr(l, "sleep_others");
            BtnSleepTabs.ToolTip = Locales.Tr(l, "sleep_tooltip");
            BtnRamPill.ToolTip = Locales.Tr(l, "ram_tooltip");
            TxtAiBtn.Text = Locales.Tr(l, "ai_btn");
            BtnAiSidekick.ToolTip = Locales.Tr(l, "ai_tooltip");
            BtnZenReader.ToolTip = Locales.Tr(l, "reader_tooltip");
            BtnTranslatePage.ToolTip = Locales.Tr(l, "translate_page_tooltip");
            BtnAllTabs.ToolTip = Locales.Tr(l, "all_tabs_tooltip");
            // Supporters see PRO in place of the localized support label.
            TxtSupportBtn.Text = _settings.IsSupporter ? "PRO" : Locales.Tr(l, "support_btn");
            BtnSupport.ToolTip = Locales.Tr(l, "support_tooltip");
            BtnAiSummarize.Content = Locales.Tr(l, "ai_summarize");
            BtnAiTranslatePage.Content = Locales.Tr(l, "ai_translate");
            BtnAiYoutube.Content = Locales.Tr(l, "ai_youtube");
            BtnAiClear.Content = Locales.Tr(l, "ai_clear");
            BtnAiSend.Content = Locales.Tr(l, "ai_send");
            // Also resets the status line to its ready text.
            TxtStatusLeft.Text = Locales.Tr(l, "status_ready");
        }

        /// <summary>
        /// The badge names the provider that can really be used: a provider that needs a key falls
        /// back to Instant when its key is blank, while the local provider needs none. The badge
        /// text is also copied into the title of every AI reply card.
        /// </summary>
        private void RefreshAiModeBadge()
        {
            TxtAiModeBadge.Text = _settings.AiProvider switch
            {
                "gemini" when !string.IsNullOrWhiteSpace(_settings.GeminiApiKey) => "Gemini",
                "ollama" => "Ollama",
                "openai" when !string.IsNullOrWhiteSpace(_settings.CustomApiKey) => "AI API",
                _ => "Instant"
            };
        }

        // ==========================================================
        //  TAB MANAGEMENT & LIFECYCLE
        // ==========================================================
        private async Task<BrowserTab> CreateTabAsync(string url, bool activate = true)
        {
            // The tab joins the list before its view is attached, so it exists even if the runtime
            // is not ready and its view stays null. Blank input opens the new-tab page, and the
            // title starts as the URL until the page reports its own title.
            var tab = new BrowserTab
            {
                Url = string.IsNullOrWhiteSpace(url) ? NewTabPage.Url : url,
                Title = url == NewTabPage.Url ? Locales.Tr(_settings.Language, "new_tab") : url,
                IsSleeping = false,
                LastActiveUtc = DateTime.UtcNow
            };
            _tabs.Add(tab);
            // Creates the view and starts the first navigation; the view's visibility is decided
            // from _activeTab at that moment.
            await AttachWebViewAsync(tab, initialNavigate: true);

            // Activation hides every other view; a background tab has its view collapsed so it
            // never covers the page that is showing.
            if (activate)
            {
                await SwitchToTabAsync(tab);
            }
            else
            {
                if (tab.WebView != null)
                    tab.WebView.Visibility = Visibility.Collapsed;
            }

            // Rebuilt in both branches so the new card appears.
            RebuildTabStrip();
            return tab;
        }

        /// <summary>
        /// Creates a fresh view for a tab, used both for new tabs and to wake hibernated ones, and
        /// wires all per-tab behaviour: injected scripts, page messages, the context menu, request
        /// blocking and navigation events. Every handler captures this tab, so events from one view
        /// update only its own tab.
        /// </summary>
        private async Task AttachWebViewAsync(BrowserTab tab, bool initialNavigate)
        {
            if (_env == null) return;

            // The view is visible only if this tab is already active; SwitchToTabAsync sets
            // _activeTab before waking a tab so the woken view comes up visible.
            var wv = new WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.White,
                Visibility = (tab == _activeTab) ? Visibility.Visible : Visibility.Collapsed
            };
            // Marked attached and awake before the asynchronous setup, so other code sees the tab
            // as having a view from here on.
            tab.WebView = wv;
            tab.IsSleeping = false;

            // All tab views share WebViewHost and overlap each other; only their Visibility
            // decides which one is shown.
            WebViewHost.Children.Add(wv);
            // The settings and handlers below need CoreWebView2, which exists only after this
            // completes.
            await wv.EnsureCoreWebView2Async(_env);
            tab.CoreReady = true;

            var core = wv.CoreWebView2;

            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = true;
            core.Settings.IsSwipeNavigationEnabled = true;
            // Autofill is off in clean sessions so stored form data is not offered; password
            // autosave is always off.
            core.Settings.IsGeneralAutofillEnabled = !_options.CleanSession;
            core.Settings.IsPasswordAutosaveEnabled = false;
            // Appends a product token to the runtime's default user agent.
            core.Settings.UserAgent = core.Settings.UserAgent + " GalteVio/0.2";

            // Runs in every document of this view. It shows a small pill of actions above any text
            // selection and a result card, both inside a shadow root so the page's own styles
            // cannot change them. It talks to the window only through postMessage with translate
            // and explain message types, and receives translations through a global function that
            // ignores replies to older requests. The installed flag keeps it from adding its
            // listeners twice in one page, selections shorter than 2 or longer than 1800
            // characters are ignored, and nothing is offered while a password field has focus.
            string bubbleJs = @"(() => {
  if (window.__meltevanDoveInstalled) return;
  window.__meltevanDoveInstalled = true;
  window.__meltevanBubbleEnabled = true;

  let host = null;
  let shadow = null;
  let pill = null;
  let card = null;
  let cardHeader = null;
  let cardBody = null;
  let lastText = '';
  let activeReqId = 0;

  function ensureUi() {
    if (host && document.documentElement.contains(host)) return;
    host = document.createElement('div');
    host.id = '__meltevan_dove_host';
    host.style.cssText = 'position:fixed;top:0;left:0;z-index:2147483647;pointer-events:none;';
    shadow = host.attachShadow({ mode: 'open' });
    shadow.innerHTML = `
      <style>
        .hb-pill {
          position:fixed; display:none; align-items:center; gap:4px;
          background:#FFFFFF; border:1.5px solid #10B981; border-radius:999px;
          padding:4px 6px; box-shadow:0 10px 28px rgba(15,23,42,0.18);
          font-family:'Segoe UI',system-ui,sans-serif; pointer-events:auto;
          user-select:none;
        }
        .hb-btn {
          border:none; background:transparent; color:#0F172A; font-size:12px;
          font-weight:700; padding:4px 9px; border-radius:999px; cursor:pointer;
          display:inline-flex; align-items:center; gap:4px; transition:background 0.12s;
        }
        .hb-btn:hover { background:#ECFDF5; color:#047857; }
        .hb-btn.ai:hover { background:#EFF6FF; color:#0369A1; }
        .hb-sep { width:1px; height:14px; background:#CBD5E1; }
        .hb-card {
          position:fixed; display:none; width:340px; max-width:90vw;
          background:#FFFFFF; border:1.5px solid #10B981; border-radius:14px;
          box-shadow:0 16px 40px rgba(15,23,42,0.22); pointer-events:auto;
          font-family:'Segoe UI',system-ui,sans-serif; overflow:hidden;
        }
        .hb-hdr {
          display:flex; align-items:center; justify-content:space-between;
          background:linear-gradient(135deg,#ECFDF5 0%,#EFF6FF 100%);
          padding:8px 12px; border-bottom:1px solid #E2E8F0;
          font-size:12px; font-weight:800; color:#047857;
        }
        .hb-close {
          border:none; background:transparent; color:#64748B; font-size:14px;
          font-weight:700; cursor:pointer; padding:0 4px;
        }
        .hb-close:hover { color:#0F172A; }
        .hb-body {
          padding:12px 14px; font-size:13.5px; line-height:1.55; color:#0F172A;
          max-height:220px; overflow-y:auto; white-space:pre-wrap;
        }
        .hb-foot {
          display:flex; justify-content:flex-end; gap:6px;
          padding:6px 10px 9px; background:#F8FAFC; border-top:1px solid #F1F5F9;
        }
        .hb-mini {
          border:1px solid #CBD5E1; background:#FFFFFF; color:#334155;
          font-size:11px; font-weight:700; padding:4px 10px; border-radius:8px; cursor:pointer;
        }
        .hb-mini:hover { border-color:#059669; color:#059669; }
      </style>
      <div class=""hb-pill"" id=""pill"">
        <button class=""hb-btn"" id=""btnTr"">🕊 Translate</button>
        <span class=""hb-sep""></span>
        <button class=""hb-btn ai"" id=""btnEx"">✨ Explain</button>
      </div>
      <div class=""hb-card"" id=""card"">
        <div class=""hb-hdr"">
          <span id=""hdrTxt"">🕊 Meltevan Translate</span>
          <button class=""hb-close"" id=""btnClose"">✕</button>
        </div>
        <div class=""hb-body"" id=""bodyTxt"">Translating...</div>
        <div class=""hb-foot"">
          <button class=""hb-mini"" id=""btnCopy"">📋 Copy</button>
          <button class=""hb-mini"" id=""btnMore"">✨ AI Sidekick</button>
        </div>
      </div>
    `;
    document.documentElement.appendChild(host);

    pill = shadow.getElementById('pill');
    card = shadow.getElementById('card');
    cardHeader = shadow.getElementById('hdrTxt');
    cardBody = shadow.getElementById('bodyTxt');

    shadow.getElementById('btnTr').addEventListener('mousedown', (e) => {
      e.preventDefault(); e.stopPropagation();
      if (!lastText) return;
      activeReqId++;
      const rect = pill.getBoundingClientRect();
      pill.style.display = 'none';
      positionBox(card, rect.left, rect.top, 340, 170);
      cardHeader.textContent = '🕊 Meltevan Translate';
      cardBody.textContent = 'Translating...';
      cardBody.dir = 'auto';
      card.style.display = 'block';
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage({ type: 'meltevan_translate', id: activeReqId, text: lastText });
      }
    });

    shadow.getElementById('btnEx').addEventListener('mousedown', (e) => {
      e.preventDefault(); e.stopPropagation();
      hideAll();
      if (lastText && window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage({ type: 'meltevan_explain', text: lastText });
      }
    });

    shadow.getElementById('btnClose').addEventListener('click', () => hideAll());
    shadow.getElementById('btnCopy').addEventListener('click', () => {
      if (navigator.clipboard && cardBody.textContent) {
        navigator.clipboard.writeText(cardBody.textContent).catch(() => {});
      }
    });
    shadow.getElementById('btnMore').addEventListener('click', () => {
      hideAll();
      if (lastText && window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage({ type: 'meltevan_explain', text: lastText });
      }
    });
  }

  function positionBox(el, x, y, w, h) {
    const vw = window.innerWidth || 1200;
    const vh = window.innerHeight || 760;
    const left = Math.max(12, Math.min(x, vw - w - 16));
    const top = Math.max(12, Math.min(y, vh - h - 16));
    el.style.left = left + 'px';
    el.style.top = top + 'px';
  }

  function hideAll() {
    if (pill) pill.style.display = 'none';
    if (card) card.style.display = 'none';
  }

  window.__meltevanShowBubbleResult = function(id, header, translated) {
    if (id !== activeReqId || !card) return;
    cardHeader.textContent = header || '🕊 Meltevan Translate';
    cardBody.textContent = translated || '';
    cardBody.dir = /[\u0600-\u06FF]/.test(translated || '') ? 'rtl' : 'ltr';
  };

  document.addEventListener('mouseup', (e) => {
    if (!window.__meltevanBubbleEnabled) return;
    if (host && e.composedPath && e.composedPath().includes(host)) return;
    setTimeout(() => {
      const sel = window.getSelection();
      if (!sel || sel.isCollapsed) { hideAll(); return; }
      const active = document.activeElement;
      if (active && (active.tagName === 'INPUT' || active.tagName === 'TEXTAREA') && active.type === 'password') {
        hideAll(); return;
      }
      const text = sel.toString().trim();
      if (text.length < 2 || text.length > 1800) { hideAll(); return; }
      const range = sel.rangeCount > 0 ? sel.getRangeAt(0) : null;
      if (!range) return;
      const rect = range.getBoundingClientRect();
      if (!rect || (rect.width === 0 && rect.height === 0)) return;

      lastText = text;
      ensureUi();
      card.style.display = 'none';
      const px = rect.left + Math.max(0, (rect.width - 175) / 2);
      const py = rect.top > 56 ? rect.top - 42 : rect.bottom + 8;
      positionBox(pill, px, py, 190, 38);
      pill.style.display = 'flex';
    }, 30);
  });

  document.addEventListener('mousedown', (e) => {
    if (host && e.composedPath && e.composedPath().includes(host)) return;
    hideAll();
  });

  document.addEventListener('keydown', (e) => {
    if (e.key === 'Escape') hideAll();
  });
})();";
            try
            {
                // Registered scripts run in each new document of this view, not in the page
                // already loaded. The switch-off script is registered after the bubble script so
                // that it overrides the true value the bubble sets; registration failures are
                // ignored and leave the tab without the bubble.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(bubbleJs);
                if (!_settings.FloatingTranslateEnabled)
                {
                    await core.AddScriptToExecuteOnDocumentCreatedAsync("window.__meltevanBubbleEnabled = false;");
                }
            }
            catch { }

            // Messages are handled per tab, so a translation reply goes back to the view that
            // asked for it.
            core.WebMessageReceived += async (_, args) =>
            {
                await HandleWebMessageAsync(tab, args.WebMessageAsJson);
            };

            // Inserts custom items at the top of the native context menu; nothing is added on the
            // new-tab page or before the environment exists. Exceptions are swallowed, which
            // leaves the default menu.
            core.ContextMenuRequested += (_, args) =>
            {
                try
                {
                    if (_env == null || tab.Url == NewTabPage.Url) return;

                    // With the target set to auto, the label's language follows the UI: ar gives
                    // ar, tr gives tr, and anything else, English included, gives ar.
                    string targetLang = _settings.TranslateTargetLang == "auto"
                        ? (_settings.Language == "ar" ? "ar" : (_settings.Language == "tr" ? "tr" : "ar"))
                        : _settings.TranslateTargetLang;
                    string langName = MeltevanIntelligenceService.LangDisplayName(targetLang);

                    // Counts the inserted items so each new one lands right after the previous one
                    // and all stay above the native entries.
                    int menuPos = 0;
                    // The first item flips between translating and restoring, matching the toggle
                    // in TranslateActivePageAsync.
                    string trLabel = tab.IsTranslated
                        ? (_settings.Language == "ar" ? "↩ استعادة الصفحة الأصلية" : "↩ Restore Original Page")
                        : (_settings.Language == "ar" ? $"🌐 ترجمة هذه الصفحة إلى {langName}" : $"🌐 Translate Page to {langName}");

                    // 1. Page-wide Translate (always visible)
                    var wholePageTranslateItem = _env.CreateContextMenuItem(trLabel, null, CoreWebView2ContextMenuItemKind.Command);
                    // The work is posted to the dispatcher so the asynchronous translation runs on
                    // the UI thread.
                    wholePageTranslateItem.CustomItemSelected += (_, _) =>
                    {
                        Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            await TranslateActivePageAsync();
                        }));
                    };
                    args.MenuItems.Insert(menuPos++, wholePageTranslateItem);

                    // 2. Selection translate / explain
                    string selText = args.ContextMenuTarget?.SelectionText?.Trim() ?? "";
                    // The selected text is captured now; the two selection items are added only
                    // when something is selected, and their callbacks use this captured text
                    // later.
                    if (!string.IsNullOrEmpty(selText))
                    {
                        var transItem = _env.CreateContextMenuItem(
                            _settings.Language == "ar" ? "🕊 ترجمة النص المحدد" : "🕊 Translate Selected Text",
                            null, CoreWebView2ContextMenuItemKind.Command);
                        transItem.CustomItemSelected += (_, _) =>
                        {
                            Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                // The panel is opened first so the user's request card is visible
                                // while the reply is produced.
                                SetAiSidekickOpen(true);
                                await RunTranslateDirectTextAsync(selText);
                            }));
                        };
                        args.MenuItems.Insert(menuPos++, transItem);

                        var explainItem = _env.CreateContextMenuItem(
                            _settings.Language == "ar" ? "✨ شرح النص بالمساعد الذكي" : "✨ Explain Selection with Meltevan AI",
                            null, CoreWebView2ContextMenuItemKind.Command);
                        explainItem.CustomItemSelected += (_, _) =>
                        {
                            Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                SetAiSidekickOpen(true);
                                await RunExplainSelectionAsync(selText);
                            }));
                        };
                        args.MenuItems.Insert(menuPos++, explainItem);
                    }

                    // 3. Zen Reader
                    var zenItem = _env.CreateContextMenuItem(
                        _settings.Language == "ar" ? "📖 وضع القراءة الهادئ (Zen Reader)" : "📖 Toggle Zen Reader Mode",
                        null, CoreWebView2ContextMenuItemKind.Command);
                    zenItem.CustomItemSelected += (_, _) =>
                    {
                        Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            await ToggleZenReaderAsync();
                        }));
                    };
                    args.MenuItems.Insert(menuPos++, zenItem);

                    // 4. Separator
                    var sepItem = _env.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator);
                    // A separator divides the custom items from the native entries.
                    args.MenuItems.Insert(menuPos++, sepItem);
                }
                catch { }
            };

            // The "*" filter over all contexts routes every request of this view through the
            // handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, args) =>
            {
                // Top-level document requests are flagged separately so the blocker can treat page
                // navigations apart from subresources.
                bool isMain = args.ResourceContext == CoreWebView2WebResourceContext.Document;
                string hostFromTab = null;
                // The host comes from tab.Url, the page URL last recorded, so the blocker compares
                // each request with the page being shown; an unparsable URL passes null.
                if (Uri.TryCreate(tab.Url, UriKind.Absolute, out var u))
                    hostFromTab = u.Host;

                bool blocked = _adBlocker.ShouldBlock(args.Request.Uri, hostFromTab, isMain);
                if (blocked)
                {
                    // A synthetic 403 response with no body replaces the request, so it never
                    // reaches the network; the counter update is posted to the dispatcher.
                    args.Response = _env.CreateWebResourceResponse(null, 403, "Blocked by Meltevan Shield", "");
                    Dispatcher.BeginInvoke(new Action(() => TxtShieldCount.Text = _adBlocker.TotalBlocked.ToString("N0")));
                }
            };

            // A new navigation marks the tab as loading and clears the translated flag, since the
            // next document no longer holds the translated text.
            core.NavigationStarting += (_, args) =>
            {
                tab.IsLoading = true;
                tab.IsTranslated = false;
                // data: URIs are not stored, so content rendered from a string, such as the
                // new-tab page, keeps the tab's own URL.
                if (!args.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    tab.Url = args.Uri;

                if (tab == _activeTab) SyncChromeToActiveTab();
            };

            core.NavigationCompleted += (_, _) =>
            {
                tab.IsLoading = false;
                // History is recorded only for http and https pages outside clean sessions, and
                // the settings file is written on each such navigation.
                if (!_options.CleanSession && tab.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    _settings.RecordVisit(tab.Title, tab.Url);
                    _settings.Save(_dataDir);
                }
                if (tab == _activeTab) SyncChromeToActiveTab();
                // The strip is rebuilt so the card drops its loading state.
                RebuildTabStrip();
            };

            // SourceChanged also reports URL changes that happen without a full navigation; about:
            // URLs are skipped for the same reason data: URLs are skipped above.
            core.SourceChanged += (_, _) =>
            {
                string src = core.Source;
                if (!string.IsNullOrEmpty(src) && !src.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                {
                    tab.Url = src;
                    if (tab == _activeTab) SyncChromeToActiveTab();
                }
            };

            core.DocumentTitleChanged += (_, _) =>
            {
                // Empty titles are ignored so the tab keeps its last title; the window caption
                // follows only the active tab.
                if (!string.IsNullOrWhiteSpace(core.DocumentTitle))
                    tab.Title = core.DocumentTitle;

                if (tab == _activeTab) Title = tab.Title + " — GalteVio";
                RebuildTabStrip();
            };

            core.NewWindowRequested += async (_, args) =>
            {
                // Marking the request handled stops the runtime from opening its own popup window;
                // the URL opens as a new active tab instead, and an empty URL opens nothing.
                args.Handled = true;
                if (!string.IsNullOrWhiteSpace(args.Uri))
                {
                    await CreateTabAsync(args.Uri, activate: true);
                }
            };

            // Navigation comes last so every handler and script is in place before the first
            // document loads.
            if (initialNavigate)
            {
                NavigateTab(tab, tab.Url);
            }
        }

        /// <summary>
        /// Dispatches messages from the injected page scripts by their type field. Each message is
        /// parsed from JSON into a dictionary; malformed or unknown messages are ignored, and every
        /// exception is swallowed because this runs from an event handler.
        /// </summary>
        private async Task HandleWebMessageAsync(BrowserTab tab, string rawJson)
        {
            try
            {
                var data = _json.Deserialize<Dictionary<string, object>>(rawJson);
                if (data == null || !data.TryGetValue("type", out var typeObj)) return;

                string type = typeObj?.ToString() ?? "";
                if (type == "meltevan_translate")
                {
                    int reqId = 0;
                    // The request id is echoed back to the bubble, which drops any reply whose id
                    // is not its latest; a missing or non-numeric id stays 0.
                    if (data.TryGetValue("id", out var idObj)) int.TryParse(idObj?.ToString(), out reqId);
                    string text = data.TryGetValue("text", out var t) ? (t?.ToString() ?? "") : "";
                    if (string.IsNullOrWhiteSpace(text)) return;

                    TxtStatusLeft.Text = "🕊 Translating selected text...";
                    // Awaited on the UI thread; the status line shows progress in the meantime.
                    var (langName, translated) = await _ai.TranslateAsync(text, _settings);

                    // The tab may have been hibernated during the await; then the result appears
                    // only in the status line.
                    if (tab.WebView?.CoreWebView2 != null)
                    {
                        // Both strings pass through the serializer so quotes and line breaks
                        // become valid JavaScript string literals, and the leading check makes the
                        // call do nothing if the bubble is not installed in the current document.
                        string js = $"window.__meltevanShowBubbleResult && window.__meltevanShowBubbleResult({reqId}, {_json.Serialize(langName)}, {_json.Serialize(translated)});";
                        await tab.WebView.CoreWebView2.ExecuteScriptAsync(js);
                    }
                    TxtStatusLeft.Text = $"🕊 Translated selection ({langName})";
                }
                else if (type == "meltevan_explain")
                {
                    string text = data.TryGetValue("text", out var t) ? (t?.ToString() ?? "") : "";
                    if (string.IsNullOrWhiteSpace(text)) return;

                    // The panel opens before the explanation so the request and reply cards are
                    // visible.
                    SetAiSidekickOpen(true);
                    await RunExplainSelectionAsync(text);
                }
                else if (type == "meltevan_page_restored")
                {
                    // Sent by the translation bar's Original button after that button has already
                    // restored the page; only the window's state is reset here.
                    tab.IsTranslated = false;
                    if (tab == _activeTab) SyncChromeToActiveTab();
                    TxtStatusLeft.Text = "↩ Restored original page language";
                }
            }
            catch { }
        }

        /// <summary>
        /// Common entry point for typed text, bookmarks, history and the home button. Blank text or
        /// the new-tab sentinel renders the built-in page from current statistics; anything else
        /// goes through SmartOmnibox, which decides between a navigation and an in-app action.
        /// </summary>
        private void NavigateTab(BrowserTab tab, string rawInput)
        {
            // With no view the tab is asleep or not yet attached, and the input is dropped.
            if (tab.WebView?.CoreWebView2 == null) return;

            var urlText = rawInput.Trim();
            if (string.IsNullOrEmpty(urlText) || urlText.Equals(NewTabPage.Url, StringComparison.OrdinalIgnoreCase))
            {
                tab.Url = NewTabPage.Url;
                tab.Title = Locales.Tr(_settings.Language, "new_tab");
                // The new-tab HTML embeds live numbers, such as sleeping tabs, blocked requests,
                // the last memory reading and total memory saved, so it is rebuilt on every visit
                // rather than kept.
                int sleepingCount = _tabs.Count(t => t.IsSleeping);
                string page = NewTabPage.BuildHtml(_settings.Language, _settings.SearchEngine, _adBlocker.TotalBlocked, sleepingCount, _lastMem.WorkingMb, _settings.TotalRamSavedMb, _options.CleanSession, _settings.IsSupporter, _logoDataUri);
                tab.WebView.NavigateToString(page);
                if (tab == _activeTab) SyncChromeToActiveTab();
                RebuildTabStrip();
                return;
            }

            var res = SmartOmnibox.ResolveOnEnter(urlText, _settings);
            ExecuteOmniboxResolution(tab, res);
        }

        /// <summary>
        /// Carries out one omnibox resolution. It is async void, so callers such as NavigateTab and
        /// the preview bar continue at once while any AI work finishes later on the UI thread.
        /// </summary>
        private async void ExecuteOmniboxResolution(BrowserTab tab, OmniboxResolution res)
        {
            // The preview is hidden and cleared first so the same preview cannot run a second
            // time.
            OmniboxPreviewBar.Visibility = Visibility.Collapsed;
            _currentOmniboxPreview = null;

            switch (res.Kind)
            {
                case OmniboxActionKind.InstantAnswer:
                    // Instant answers never navigate; the result is copied to the clipboard, and
                    // clipboard failures are ignored.
                    try { Clipboard.SetText(res.Payload); } catch { }
                    TxtStatusLeft.Text = $"📋 Copied instant result: {res.Payload}";
                    SyncChromeToActiveTab();
                    break;
                // Questions and translations go to the side panel and leave the page as it is.
                case OmniboxActionKind.AskAi:
                    SetAiSidekickOpen(true);
                    SyncChromeToActiveTab();
                    await RunAskPageAsync(res.Payload);
                    break;
                case OmniboxActionKind.TranslateText:
                    SetAiSidekickOpen(true);
                    SyncChromeToActiveTab();
                    await RunTranslateDirectTextAsync(res.Payload);
                    break;
                default:
                    // Normal navigation; tab.Url is set before Navigate so the strip and the
                    // address bar show the target before NavigationStarting fires.
                    if (tab.WebView?.CoreWebView2 != null)
                    {
                        tab.Url = res.Payload;
                        tab.WebView.CoreWebView2.Navigate(res.Payload);
                        if (tab == _activeTab) SyncChromeToActiveTab();
                    }
                    break;
            }
        }

        /// <summary>
        /// Makes a tab the visible one, waking it first if it is asleep.
        /// </summary>
        private async Task SwitchToTabAsync(BrowserTab tab)
        {
            if (_activeTab != null)
            {
                // The outgoing tab's time marks when it was left, which is what the idle and
                // guardian checks measure from.
                _activeTab.LastActiveUtc = DateTime.UtcNow;
            }

            // Must come before AttachWebViewAsync so a woken view is created visible.
            _activeTab = tab;
            tab.LastActiveUtc = DateTime.UtcNow;

            // A sleeping tab gets a new view that loads its stored URL again; page state such as
            // scroll position or form input is not kept.
            if (tab.IsSleeping || tab.WebView == null)
            {
                TxtStatusLeft.Text = "Waking tab: " + tab.Title + "...";
                await AttachWebViewAsync(tab, initialNavigate: true);
            }

            // Exactly one view stays visible: the active tab's, which another click may have
            // changed while this tab was waking.
            foreach (var t in _tabs)
            {
                if (t.WebView != null)
                    t.WebView.Visibility = (t == _activeTab) ? Visibility.Visible : Visibility.Collapsed;
            }

            SyncChromeToActiveTab();
            RebuildTabStrip();
        }

        /// <summary>
        /// Removes a tab, frees its view and picks a neighbour to show. Closing the last tab opens
        /// a fresh new-tab page, so the list is never left empty.
        /// </summary>
        private void CloseTab(BrowserTab tab)
        {
            int idx = _tabs.IndexOf(tab);
            if (idx < 0) return;

            // Only real pages are remembered for Ctrl+Shift+T.
            if (!string.IsNullOrEmpty(tab.Url) && tab.Url != NewTabPage.Url)
            {
                _closedUrls.Push(tab.Url);
            }

            DisposeTabWebView(tab);
            _tabs.RemoveAt(idx);

            if (_tabs.Count == 0)
            {
                // Not awaited; the new tab is created and activated on its own.
                _ = CreateTabAsync(NewTabPage.Url);
                return;
            }

            if (_activeTab == tab)
            {
                // The left neighbour is preferred. Closing the active tab at index 2 of 5 leaves 4
                // and picks index max(0, min(3, 1)) = 1; closing index 0 gives max(0, min(n − 1,
                // −1)) = 0, the tab that was to its right.
                int nextIdx = Math.Max(0, Math.Min(_tabs.Count - 1, idx - 1));
                _ = SwitchToTabAsync(_tabs[nextIdx]);
            }
            else
            {
                // A background tab was closed, so only the strip needs updating.
                RebuildTabStrip();
            }
        }

        /// <summary>
        /// Removes the view from the host grid and disposes it, which releases its renderer; the
        /// tab itself stays in the list with its URL and title.
        /// </summary>
        private void DisposeTabWebView(BrowserTab tab)
        {
            if (tab.WebView != null)
            {
                try
                {
                    WebViewHost.Children.Remove(tab.WebView);
                    tab.WebView.Dispose();
                }
                catch { }
                // Flags reset so the tab reads as having no view; HibernateTab then marks it
                // asleep.
                tab.WebView = null;
                tab.CoreReady = false;
                tab.IsLoading = false;
            }
        }

        /// <summary>
        /// Puts one tab to sleep; returns false, changing nothing, for the active tab, a tab
        /// already asleep or a tab without a view.
        /// </summary>
        private bool HibernateTab(BrowserTab tab)
        {
            if (tab == _activeTab || tab.IsSleeping || tab.WebView == null)
                return false;

            DisposeTabWebView(tab);
            tab.IsSleeping = true;
            return true;
        }

        /// <summary>
        /// Hibernates every inactive tab and reports the count; it backs the sleep button, the
        /// memory pill, the all-tabs menu and the automation sequence.
        /// </summary>
        public int SleepAllInactiveTabs()
        {
            // The reading taken before sleeping, compared with a new reading afterwards.
            double beforeMb = _lastMem.WorkingMb;
            int slept = 0;
            foreach (var t in _tabs)
            {
                if (HibernateTab(t)) slept++;
            }

            if (slept > 0)
            {
                RebuildTabStrip();
                // Memory is released after the views are disposed, so the trim and the new
                // measurement wait 500 ms on a background thread and then return to the dispatcher
                // to update the UI and settings.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500);
                    ProcessMemoryMonitor.OptimizeManagedMemory();
                    await Dispatcher.InvokeAsync(() =>
                    {
                        UpdateLiveTelemetry();
                        // Reclaimed memory is before minus after, rounded to 0.1 MB and never
                        // negative; 812.4 MB before and 540.0 MB after gives 272.4 MB. Only gains
                        // above 1 MB are added to the lifetime total and saved.
                        double savedMb = Math.Max(0, Math.Round(beforeMb - _lastMem.WorkingMb, 1));
                        if (savedMb > 1.0)
                        {
                            _settings.TotalRamSavedMb = Math.Round(_settings.TotalRamSavedMb + savedMb, 1);
                            _settings.Save(_dataDir);
                        }
                        TxtStatusLeft.Text = savedMb > 1.0 
                            ? $"💤 Hibernated {slept} tab(s) — reclaimed ~{savedMb:0.0} MB RAM cleanly!" 
                            : string.Format(Locales.Tr(_settings.Language, "slept_msg"), slept);
                    });
                });
            }
            else
            {
                // Nothing was asleep to put down, but managed memory is still trimmed and the
                // process count reported through the localized message.
                ProcessMemoryMonitor.OptimizeManagedMemory();
                UpdateLiveTelemetry();
                TxtStatusLeft.Text = string.Format(Locales.Tr(_settings.Language, "trimmed_msg"), _lastMem.ProcessCount);
            }
            return slept;
        }

        /// <summary>
        /// Timer pass that hibernates idle tabs and, when a memory limit is set and exceeded, one
        /// extra tab. Neither pass touches the active tab, sleeping tabs or tabs without a view.
        /// </summary>
        private void CheckAutoSleepAndRamGuardian()
        {
            if (_options.AutoSleepDisabled) return;

            DateTime now = DateTime.UtcNow;
            double beforeMb = _lastMem.WorkingMb;
            int slept = 0;
            int guardSlept = 0;

            // 1) Standard idle auto-sleep
            if (_settings.AutoSleepSeconds > 0)
            {
                // A limit of 0 seconds turns this pass off.
                foreach (var t in _tabs)
                {
                    if (t == _activeTab || t.IsSleeping || t.WebView == null) continue;
                    // Idle time counts from when the tab was last left; with a 300-second limit, a
                    // tab left 301 seconds ago is slept on this tick.
                    if ((now - t.LastActiveUtc).TotalSeconds >= _settings.AutoSleepSeconds)
                    {
                        if (HibernateTab(t)) slept++;
                    }
                }
            }

            // 2) Pro RAM Guardian Mode
            if (_settings.RamGuardLimitMb > 0 && _lastMem.WorkingMb > _settings.RamGuardLimitMb)
            {
                // Runs only when a limit is set and the last reading exceeds it. It sleeps at most
                // one tab per tick, the one left longest ago among those idle at least 18 seconds,
                // so memory comes down step by step over later ticks.
                var potentialVictim = _tabs
                    .Where(t => t != _activeTab && !t.IsSleeping && t.WebView != null)
                    .Where(t => (now - t.LastActiveUtc).TotalSeconds >= 18)
                    .OrderBy(t => t.LastActiveUtc)
                    .FirstOrDefault();

                if (potentialVictim != null && HibernateTab(potentialVictim))
                {
                    guardSlept++;
                }
            }

            // Telemetry is refreshed right away so the reclaimed figure compares against a new
            // reading.
            if (slept + guardSlept > 0)
            {
                ProcessMemoryMonitor.OptimizeManagedMemory();
                RebuildTabStrip();
                UpdateLiveTelemetry();
                
                // Same reclaimed-memory rule as in SleepAllInactiveTabs: rounded, never negative,
                // and only gains above 1 MB are added to the total.
                double savedMb = Math.Max(0, Math.Round(beforeMb - _lastMem.WorkingMb, 1));
                if (savedMb > 1.0)
                {
                    _settings.TotalRamSavedMb = Math.Round(_settings.TotalRamSavedMb + savedMb, 1);
                    _settings.Save(_dataDir);
                }

                // A guardian sleep takes priority in the message even when idle tabs were also
                // slept.
                TxtStatusLeft.Text = guardSlept > 0 
                    ? $"⚡ RAM Guardian kept memory under {_settings.RamGuardLimitMb} MB (reclaimed ~{savedMb:0.0} MB)" 
                    : $"💤 Auto-slept {slept} idle tab(s) to save RAM";
            }
        }

        /// <summary>
        /// Measures browser memory through the shared environment and refreshes the memory pill,
        /// shield count and tab statistics line; it runs on the 2-second timer and after every
        /// sleep pass.
        /// </summary>
        private void UpdateLiveTelemetry()
        {
            _lastMem = ProcessMemoryMonitor.CaptureBrowserMemory(_env);
            TxtRamMb.Text = $"{_lastMem.WorkingMb:0.0} MB";
            TxtShieldCount.Text = _adBlocker.TotalBlocked.ToString("N0");

            int sleepingCount = _tabs.Count(t => t.IsSleeping);
            int awakeCount = _tabs.Count - sleepingCount;
            string guardLabel = _settings.RamGuardLimitMb > 0 ? $"Guard: {_settings.RamGuardLimitMb} MB" : "Guard: Off";
            // Awake tabs are all tabs minus sleeping ones, so a tab whose view failed to attach is
            // counted as awake.
            TxtRightStats.Text = $"Tabs: {awakeCount} awake · {sleepingCount} sleeping · {guardLabel} · Private: {_lastMem.PrivateMb:0.0} MB";
            
            // Color-code RAM pill: Green (<300MB), Orange (<700MB), Red (>=700MB)
            if (_lastMem.WorkingMb < 300)
            {
                // Thresholds by working set: below 300 MB green, below 700 MB amber, from 700 MB
                // up red; for example 512 MB shows amber.
                BtnRamPill.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
                BtnRamPill.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 120, 87));
                BtnRamPill.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 231, 183));
            }
            else if (_lastMem.WorkingMb < 700)
            {
                BtnRamPill.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 251, 235));
                BtnRamPill.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));
                BtnRamPill.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 211, 77));
            }
            else
            {
                BtnRamPill.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242));
                BtnRamPill.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                BtnRamPill.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
            }
        }

        private void SetAiSidekickOpen(bool open)
        {
            // Closing sets the column width to 0 so pages get the full width back.
            _aiPanelOpen = open;
            AiSidekickPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            AiSidekickCol.Width = open ? new GridLength(370) : new GridLength(0);
            BtnAiSidekick.Background = open 
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(109, 40, 217)) 
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 243, 255));
            BtnAiSidekick.Foreground = open ? System.Windows.Media.Brushes.White : new SolidColorBrush(System.Windows.Media.Color.FromRgb(109, 40, 217));

            // A welcome card is added only when the chat is empty, so it comes back after the
            // panel is cleared and reopened.
            if (open && AiChatStack.Children.Count == 0)
            {
                string welcomeMsg = _settings.Language == "ar" 
                    ? "أهلاً بك في مساعد حمام الذكي 🕊\n• اضغط «📄 تلخيص» لقراءة زبدة أي مقال فوراً\n• اضغط «🌍 ترجمة» لترجمة ملخص الصفحة\n• ظلل أي جملة في أي موقع لترجمتها فوراً داخل الصفحة\n• أو اسأل أي سؤال عن الصفحة المفتوحة بالأسفل!"
                    : "Welcome to Meltevan Smart AI 🕊\n• Click 📄 Summarize for instant key points of any page\n• Click 🌍 Translate for instant page summary translation\n• Highlight any text on any site for the Floating Dove Bubble\n• Or ask any question about the active page below!";
                AppendAiCard("Meltevan AI", welcomeMsg, false);
            }
        }

        /// <summary>
        /// Builds one chat card in code; AI cards also get a copy button. Text direction is picked
        /// from the share of Arabic letters among all letters.
        /// </summary>
        private void AppendAiCard(string senderTitle, string message, bool isUser)
        {
            int arabicChars = message.Count(c => c >= '\u0600' && c <= '\u06FF');
            int totalChars = message.Count(char.IsLetter);
            // Ten letters with four Arabic gives 0.4, above 0.35, so the card reads right to left;
            // three Arabic gives 0.3 and left to right; a message without letters is left to
            // right.
            bool isArabicDominant = totalChars > 0 && (double)arabicChars / totalChars > 0.35;

            var border = new Border
            {
                Background = isUser 
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245)) 
                    : System.Windows.Media.Brushes.White,
                BorderBrush = isUser 
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 231, 183)) 
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var stack = new StackPanel();
            var titleDock = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            
            if (!isUser)
            {
                var copyBtn = new Button
                {
                    Content = "📋",
                    FontSize = 11,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Copy response",
                    Padding = new Thickness(4, 0, 4, 0)
                };
                copyBtn.Click += (_, _) =>
                {
                    // Copies the whole message captured when the card was built; clipboard
                    // failures are ignored.
                    try { Clipboard.SetText(message); TxtStatusLeft.Text = "📋 Copied AI response"; } catch { }
                };
                DockPanel.SetDock(copyBtn, Dock.Right);
                titleDock.Children.Add(copyBtn);
            }

            var lblSender = new TextBlock
            {
                Text = senderTitle, FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = isUser 
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 120, 87)) 
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(109, 40, 217))
            };
            titleDock.Children.Add(lblSender);
            stack.Children.Add(titleDock);

            // A read-only TextBox is used instead of a TextBlock so the reply text can be
            // selected.
            var tb = new System.Windows.Controls.TextBox
            {
                Text = message, IsReadOnly = true, BorderThickness = new System.Windows.Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent, TextWrapping = System.Windows.TextWrapping.Wrap,
                FontSize = 12.8,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
                FlowDirection = isArabicDominant ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight
            };
            stack.Children.Add(tb);

            border.Child = stack;
            AiChatStack.Children.Add(border);
            // Keeps the newest card in view.
            AiChatScroll.ScrollToEnd();
        }

        /// <summary>
        /// Reads the title, URL and main text of the active page through a script and returns the
        /// PageContext given to every AI call. The new-tab page, or a tab without a view, yields
        /// only title and URL.
        /// </summary>
        private async Task<PageContext> ExtractActivePageContextAsync()
        {
            if (_activeTab?.WebView?.CoreWebView2 == null || _activeTab.Url == NewTabPage.Url)
            {
                return new PageContext { Title = _activeTab?.Title ?? "", Url = _activeTab?.Url ?? "" };
            }

            try
            {
                // The script prefers a YouTube watch page's heading and description; when that is
                // missing or shorter than 120 characters it clones the main content area, strips
                // scripts, navigation and ad elements, and collapses blank lines. Text is cut to
                // 9500 characters, while the word count comes from the full text. Property names
                // match PageContext so the result deserializes directly.
                string js = @"(() => {
  const title = document.title || '';
  const url = location.href || '';
  const isYouTube = /(^|\.)youtube\.com$/i.test(location.hostname) && location.pathname.startsWith('/watch');
  let ytChannel = '';
  let body = '';

  if (isYouTube) {
    const ch = document.querySelector('#channel-name a, ytd-channel-name a');
    ytChannel = ch ? (ch.innerText || '').trim() : '';
    const desc = document.querySelector('#description-inline-expander, #description, ytd-text-inline-expander');
    const h1 = document.querySelector('h1.ytd-watch-metadata, h1.title');
    body = ((h1 ? h1.innerText : title) + '\n\n' + (desc ? desc.innerText : '')).trim();
  }

  if (!body || body.length < 120) {
    const root = document.querySelector('article, main, [role=""main""], #mw-content-text, .post-content') || document.body;
    if (root) {
      const clone = root.cloneNode(true);
      clone.querySelectorAll('script,style,noscript,nav,footer,aside,svg,iframe,.ad,.ads,[aria-hidden=""true""]').forEach(n => n.remove());
      body = (clone.innerText || clone.textContent || '').replace(/\s+\n/g, '\n').replace(/\n{3,}/g, '\n\n').trim();
    }
  }

  const words = body ? body.split(/\s+/).filter(Boolean).length : 0;
  return JSON.stringify({
    Title: title,
    Url: url,
    BodyText: body.slice(0, 9500),
    IsYouTube: isYouTube,
    YouTubeChannel: ytChannel,
    WordCount: words
  });
})();";
                string raw = await _activeTab.WebView.CoreWebView2.ExecuteScriptAsync(js);
                // ExecuteScriptAsync returns the script's value encoded as JSON, and the script
                // already returns a JSON string, so the result is decoded twice: once to the
                // string and once to PageContext.
                string inner = _json.Deserialize<string>(raw);
                if (!string.IsNullOrWhiteSpace(inner))
                {
                    var ctxParsed = _json.Deserialize<PageContext>(inner);
                    if (ctxParsed != null) return ctxParsed;
                }
            }
            catch { }

            // Any failure falls back to the title and URL the tab already knows.
            return new PageContext { Title = _activeTab.Title, Url = _activeTab.Url };
        }

        /// <summary>
        /// Summarizes the active page in the side panel; the panel's translate button passes true
        /// to ask for the summary translated.
        /// </summary>
        private async Task RunSummarizeActivePageAsync(bool translateToUiLang)
        {
            // Busy guard: while another AI request runs this returns without any card.
            if (_aiBusy) return;
            _aiBusy = true;

            try
            {
                SetAiSidekickOpen(true);
                AppendAiCard("You", translateToUiLang ? "🌍 Summarize & Translate this page" : "📄 Summarize this page", true);
                TxtStatusLeft.Text = "✨ Meltevan AI analyzing page...";

                var ctx = await ExtractActivePageContextAsync();
                var reply = await _ai.SummarizePageAsync(ctx, _settings, translateToUiLang);

                AppendAiCard("✨ Meltevan AI (" + TxtAiModeBadge.Text + ")", reply, false);
                TxtStatusLeft.Text = "✨ Page summary ready";
            }
            finally
            {
                // Cleared in finally so an exception from the service cannot leave the panel
                // blocked; the exception itself still reaches the caller.
                _aiBusy = false;
            }
        }

        private async Task RunExplainSelectionAsync(string selection)
        {
            if (_aiBusy) return;
            _aiBusy = true;
            try
            {
                // The user card shows at most 140 characters plus an ellipsis, while the full
                // selection goes to the service; a 300-character selection shows its first 140.
                string preview = selection.Length > 140 ? selection.Substring(0, 140) + "…" : selection;
                AppendAiCard("You", "✨ Explain: \"" + preview + "\"", true);
                TxtStatusLeft.Text = "✨ Meltevan AI explaining selection...";

                var ctx = await ExtractActivePageContextAsync();
                string reply = await _ai.ExplainSelectionAsync(selection, ctx, _settings);
                AppendAiCard("✨ Meltevan AI (" + TxtAiModeBadge.Text + ")", reply, false);
                TxtStatusLeft.Text = "✨ Explanation ready";
            }
            finally
            {
                _aiBusy = false;
            }
        }

        /// <summary>
        /// Translates given text into the side panel; the language name returned by the service
        /// becomes the reply card's title.
        /// </summary>
        private async Task RunTranslateDirectTextAsync(string text)
        {
            if (_aiBusy) return;
            _aiBusy = true;
            try
            {
                AppendAiCard("You", "🕊 Translate: \"" + text + "\"", true);
                var (langName, translated) = await _ai.TranslateAsync(text, _settings);
                AppendAiCard(langName, translated, false);
                TxtStatusLeft.Text = $"🕊 Translated ({langName})";
            }
            finally
            {
                _aiBusy = false;
            }
        }

        private async Task RunAskPageAsync(string question)
        {
            // Empty questions are ignored along with requests made while busy.
            if (_aiBusy || string.IsNullOrWhiteSpace(question)) return;
            _aiBusy = true;
            try
            {
                AppendAiCard("You", question, true);
                TxtStatusLeft.Text = "✨ Meltevan AI thinking...";

                var ctx = await ExtractActivePageContextAsync();
                string reply = await _ai.AskPageAsync(question, ctx, _settings);
                AppendAiCard("✨ Meltevan AI (" + TxtAiModeBadge.Text + ")", reply, false);
                TxtStatusLeft.Text = "✨ Meltevan AI replied";
            }
            finally
            {
                _aiBusy = false;
            }
        }

        /// <summary>
        /// A single script both opens and closes the reader: an existing overlay is removed and
        /// page scrolling restored, otherwise a full-window overlay built from the page's readable
        /// blocks is added.
        /// </summary>
        private async Task ToggleZenReaderAsync()
        {
            if (_activeTab?.WebView?.CoreWebView2 == null || _activeTab.Url == NewTabPage.Url)
            {
                TxtStatusLeft.Text = "📖 Open any article or webpage to use Zen Reader Mode";
                return;
            }

            try
            {
                // The overlay lists up to 180 blocks, dropping paragraphs under 30 characters and
                // list items under 40. It reads right to left when the page says so or Arabic
                // letters exceed a quarter of the title and first three paragraphs. Reading time
                // is words / 220 rounded up, at least 1, so 1000 words show 5 minutes. Font size
                // moves in steps of 2 between 14 and 28 px, and all text is escaped before going
                // into the markup.
                string js = @"(() => {
  const existing = document.getElementById('__meltevan_zen_reader');
  if (existing) {
    existing.remove();
    document.documentElement.style.overflow = '';
    return 'off';
  }

  const root = document.querySelector('#mw-content-text .mw-parser-output, article, [role=""main""] article, main, [role=""main""], .post-content') || document.body;
  const clone = root.cloneNode(true);
  clone.querySelectorAll('script,style,noscript,nav,footer,aside,form,iframe,button,table,.navbox,.infobox,.sidebar,.ad,.ads,.vector-dropdown,.vector-menu,.interlanguage-link,.mw-editsection,.toc,.hatnote,.shortdescription,.reflist,.references,[role=""navigation""],[role=""menu""],[aria-hidden=""true""]').forEach(n => n.remove());

  const blocks = [];
  clone.querySelectorAll('h1,h2,h3,p,blockquote,li').forEach(el => {
    if (el.closest('nav, [role=""menu""], .vector-menu')) return;
    const t = (el.innerText || '').replace(/\s+/g, ' ').trim();
    if (el.tagName === 'P' && t.length < 30) return;
    if (el.tagName === 'LI' && t.length < 40) return;
    if (t.length === 0) return;
    blocks.push({ tag: el.tagName.toLowerCase(), text: t });
  });

  const title = document.title || location.hostname;
  const sampleText = title + ' ' + blocks.filter(b => b.tag === 'p').slice(0, 3).map(b => b.text).join(' ');
  const arabicChars = (sampleText.match(/[\u0600-\u06FF]/g) || []).length;
  const isRtl = document.documentElement.dir === 'rtl' || (sampleText.length > 0 && (arabicChars / sampleText.length) > 0.25);
  const fullText = blocks.map(b => b.text).join(' ');
  const words = fullText.split(/\s+/).filter(Boolean).length;
  const mins = Math.max(1, Math.ceil(words / 220));

  const host = document.createElement('div');
  host.id = '__meltevan_zen_reader';
  host.style.cssText = 'position:fixed;inset:0;z-index:2147483646;background:#FAFAF9;';
  const shadow = host.attachShadow({ mode: 'open' });

  const esc = s => s.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');
  let bodyHtml = '';
  for (const b of blocks.slice(0, 180)) {
    if (b.tag === 'h1' || b.tag === 'h2') bodyHtml += `<h2>${esc(b.text)}</h2>`;
    else if (b.tag === 'h3') bodyHtml += `<h3>${esc(b.text)}</h3>`;
    else if (b.tag === 'blockquote') bodyHtml += `<blockquote>${esc(b.text)}</blockquote>`;
    else if (b.tag === 'li') bodyHtml += `<p class=""li"">• ${esc(b.text)}</p>`;
    else bodyHtml += `<p>${esc(b.text)}</p>`;
  }
  if (!bodyHtml) bodyHtml = `<p>${esc((clone.innerText || '').slice(0, 8000))}</p>`;

  shadow.innerHTML = `
    <style>
      * { box-sizing:border-box; }
      .wrap {
        position:fixed; inset:0; overflow-y:auto; background:#FAFAF9; color:#1E293B;
        font-family:Georgia,'Segoe UI',serif; padding:24px 20px 80px;
      }
      .wrap.sans { font-family:'Segoe UI',system-ui,sans-serif; }
      .bar {
        position:sticky; top:0; max-width:760px; margin:0 auto 24px;
        display:flex; align-items:center; justify-content:space-between; gap:8px;
        background:rgba(255,255,255,0.95); border:1px solid #E2E8F0; border-radius:14px;
        padding:8px 14px; box-shadow:0 6px 20px rgba(15,23,42,0.06);
        font-family:'Segoe UI',system-ui,sans-serif;
      }
      .brand { font-size:13px; font-weight:800; color:#059669; }
      .ctrls { display:flex; gap:6px; align-items:center; }
      .btn {
        border:1px solid #CBD5E1; background:#FFFFFF; color:#0F172A; font-size:12px;
        font-weight:700; padding:5px 10px; border-radius:8px; cursor:pointer;
      }
      .btn:hover { border-color:#059669; color:#059669; }
      .btn.close { background:#ECFDF5; border-color:#6EE7B7; color:#047857; }
      article { max-width:720px; margin:0 auto; font-size:19px; line-height:1.85; }
      h1 { font-size:32px; line-height:1.25; color:#0F172A; margin:0 0 10px; font-weight:900; }
      .meta { font-family:'Segoe UI',sans-serif; font-size:13px; color:#64748B; margin-bottom:28px; padding-bottom:16px; border-bottom:1px solid #E2E8F0; }
      h2 { font-size:23px; margin:28px 0 12px; color:#0F172A; }
      h3 { font-size:19px; margin:22px 0 10px; color:#1E293B; }
      p { margin:0 0 18px; }
      p.li { padding-inline-start:12px; margin-bottom:10px; }
      blockquote { border-inline-start:4px solid #10B981; margin:20px 0; padding:8px 18px; background:#ECFDF5; border-radius:8px; color:#065F46; }
    </style>
    <div class=""wrap"" id=""wrap"" dir=""${isRtl ? 'rtl' : 'ltr'}"">
      <div class=""bar"" dir=""ltr"">
        <span class=""brand"">📖 Meltevan Zen Reader</span>
        <div class=""ctrls"">
          <button class=""btn"" id=""btnMinus"">A-</button>
          <button class=""btn"" id=""btnPlus"">A+</button>
          <button class=""btn"" id=""btnFont"">Sans / Serif</button>
          <button class=""btn"" id=""btnPrint"">🖨 PDF / Print</button>
          <button class=""btn close"" id=""btnExit"">✕ Exit Reader</button>
        </div>
      </div>
      <article id=""art"">
        <h1>${esc(title)}</h1>
        <div class=""meta"">${esc(location.hostname)} • ~${mins} min read • ${words.toLocaleString()} words</div>
        ${bodyHtml}
      </article>
    </div>
  `;

  let sz = 19;
  const art = shadow.getElementById('art');
  const wrap = shadow.getElementById('wrap');
  shadow.getElementById('btnMinus').onclick = () => { sz = Math.max(14, sz - 2); art.style.fontSize = sz + 'px'; };
  shadow.getElementById('btnPlus').onclick = () => { sz = Math.min(28, sz + 2); art.style.fontSize = sz + 'px'; };
  shadow.getElementById('btnFont').onclick = () => wrap.classList.toggle('sans');
  shadow.getElementById('btnPrint').onclick = () => window.print();
  shadow.getElementById('btnExit').onclick = () => { host.remove(); document.documentElement.style.overflow = ''; };

  document.documentElement.style.overflow = 'hidden';
  document.documentElement.appendChild(host);
  return 'on';
})();";
                var resultRaw = await _activeTab.WebView.CoreWebView2.ExecuteScriptAsync(js);
                // The script returns "on" or "off", encoded as a JSON string; only "on" contains
                // that substring.
                bool isOn = resultRaw.IndexOf("on", StringComparison.OrdinalIgnoreCase) >= 0;
                TxtStatusLeft.Text = isOn ? "📖 Zen Reader Mode ON — clean distraction-free view" : "📖 Exited Zen Reader Mode";
            }
            catch { }
        }

        /// <summary>
        /// Translates the whole active page in place and works as a toggle. The first script either
        /// restores a translated page or collects its text nodes; the texts go to
        /// TranslateBatchAsync, and the results are written back by index through a helper
        /// installed in the page. An optional target overrides the saved target language.
        /// </summary>
        private async Task TranslateActivePageAsync(string overrideTarget = null)
        {
            // Captured so the results go to the tab that started the translation even if another
            // tab is activated during the await.
            var tab = _activeTab;
            if (tab?.WebView?.CoreWebView2 == null || tab.Url == NewTabPage.Url)
            {
                TxtStatusLeft.Text = _settings.Language == "ar"
                    ? "🌐 افتح أي موقع أولاً ثم اضغط زر الترجمة أو الزر الأيمن لترجمة الصفحة بالكامل!"
                    : "🌐 Open any webpage first to translate the full page in-place";
                return;
            }

            try
            {
                // The collector keeps each text node with its raw text in page-global state, so
                // both restore paths can put it back. It takes at most 700 nodes of 1 to 1200
                // cleaned characters, skips hidden, code and form elements and the window's own
                // overlays, and walks the main content first so article text comes first in the
                // batch.
                var core = tab.WebView.CoreWebView2;

                // Restore original if already translated, otherwise collect the page's text nodes
                string restoreJs = @"(() => {
  if (window.__meltevanPageTranslated && Array.isArray(window.__meltevanOrigNodes)) {
    for (const item of window.__meltevanOrigNodes) {
      try { item.node.nodeValue = item.orig; } catch {}
    }
    if (window.__meltevanOrigDir !== undefined) {
      document.documentElement.dir = window.__meltevanOrigDir;
    }
    const bar = document.getElementById('__meltevan_tr_bar');
    if (bar) bar.remove();
    window.__meltevanPageTranslated = false;
    window.__meltevanOrigNodes = null;
    return 'RESTORED';
  }

  const skipTags = new Set(['SCRIPT','STYLE','NOSCRIPT','CODE','PRE','TEXTAREA','INPUT','SELECT','OPTION','SVG','MATH','IFRAME']);
  const items = [];
  const texts = [];
  const seenNodes = new Set();

  function collectRoot(rootEl) {
    if (!rootEl) return;
    const walker = document.createTreeWalker(rootEl, NodeFilter.SHOW_TEXT, {
      acceptNode(node) {
        if (seenNodes.has(node)) return NodeFilter.FILTER_REJECT;
        const p = node.parentElement;
        if (!p) return NodeFilter.FILTER_REJECT;
        if (skipTags.has(p.tagName)) return NodeFilter.FILTER_REJECT;
        if (p.closest('#__meltevan_dove_host, #__meltevan_zen_reader, #__meltevan_tr_bar, code, pre, script, style, .vector-menu-content, [aria-hidden=""true""]')) return NodeFilter.FILTER_REJECT;
        // Skip invisible/hidden dropdown elements so we never waste quota on hidden menus
        if (p.offsetParent === null && getComputedStyle(p).position !== 'fixed') return NodeFilter.FILTER_REJECT;
        const t = (node.nodeValue || '').replace(/\s+/g, ' ').trim();
        if (t.length < 2 || !/[a-zA-Z\u00C0-\u024F\u0400-\u04FF\u0600-\u06FF\u4E00-\u9FFF]/.test(t)) return NodeFilter.FILTER_REJECT;
        return NodeFilter.FILTER_ACCEPT;
      }
    });
    let n;
    while ((n = walker.nextNode()) && items.length < 700) {
      const raw = n.nodeValue;
      const clean = raw.replace(/\s+/g, ' ').trim();
      if (clean.length > 0 && clean.length <= 1200) {
        seenNodes.add(n);
        items.push({ node: n, orig: raw });
        texts.push(clean);
      }
    }
  }

  // 1) Translate visible main article / content FIRST so the reader sees Arabic immediately!
  const primary = document.querySelector('#mw-content-text, article, main, [role=""main""]');
  if (primary) collectRoot(primary);
  // 2) Then translate visible headings / navigation / rest of page
  collectRoot(document.body);

  window.__meltevanOrigNodes = items;
  window.__meltevanOrigDir = document.documentElement.dir || '';
  return JSON.stringify(texts);
})();";

                string raw = await core.ExecuteScriptAsync(restoreJs);
                // The script returns either RESTORED or a JSON array, and ExecuteScriptAsync wraps
                // that in another JSON string, hence the first decode here.
                string inner = _json.Deserialize<string>(raw);

                // The page restored itself inside the same script; only the window's flag and
                // button colours are reset.
                if (string.Equals(inner, "RESTORED", StringComparison.OrdinalIgnoreCase))
                {
                    tab.IsTranslated = false;
                    SyncChromeToActiveTab();
                    TxtStatusLeft.Text = _settings.Language == "ar"
                        ? "↩ تمت استعادة نص الصفحة الأصلي بنجاح"
                        : "↩ Restored original webpage text";
                    return;
                }

                if (string.IsNullOrWhiteSpace(inner)) return;

                var texts = _json.Deserialize<List<string>>(inner);
                if (texts == null || texts.Count == 0)
                {
                    TxtStatusLeft.Text = "🌐 No translatable text found on this page";
                    return;
                }

                TxtStatusLeft.Text = _settings.Language == "ar"
                    ? $"🌐 جاري ترجمة الصفحة بالكامل ({texts.Count} فقرة)..."
                    : $"🌐 Translating full page ({texts.Count} text segments)...";

                // The translations are matched to the nodes by position, so the returned list
                // lines up with texts index by index.
                var (targetCode, targetLabel, translated) = await _ai.TranslateBatchAsync(texts, _settings, overrideTarget);

                // The tab may have slept or closed during the await; then there is nothing to
                // apply.
                if (tab.WebView?.CoreWebView2 == null) return;

                // Install apply helper function
                string applyHelperJs = @"window.__meltevanApplyPageTranslations = function(translations, targetCode, targetLabel) {
  const items = window.__meltevanOrigNodes;
  if (!Array.isArray(items) || !Array.isArray(translations)) return 0;
  let count = 0;
  for (let i = 0; i < items.length && i < translations.length; i++) {
    const tr = translations[i];
    if (typeof tr === 'string' && tr.trim().length > 0) {
      const orig = items[i].orig;
      const lead = orig.match(/^\s*/)[0];
      const trail = orig.match(/\s*$/)[0];
      try {
        items[i].node.nodeValue = lead + tr.trim() + trail;
        count++;
      } catch {}
    }
  }
  if (targetCode === 'ar') {
    document.documentElement.dir = 'rtl';
  }
  window.__meltevanPageTranslated = true;

  let bar = document.getElementById('__meltevan_tr_bar');
  if (bar) bar.remove();
  bar = document.createElement('div');
  bar.id = '__meltevan_tr_bar';
  bar.style.cssText = 'position:fixed;top:12px;right:16px;z-index:2147483645;';
  const sh = bar.attachShadow({ mode: 'open' });
  sh.innerHTML = `
    <style>
      .bar {
        display:flex; align-items:center; gap:8px; background:#FFFFFF;
        border:1.5px solid #10B981; border-radius:999px; padding:6px 12px;
        box-shadow:0 10px 26px rgba(15,23,42,0.16);
        font-family:'Segoe UI',system-ui,sans-serif; font-size:12.5px; color:#0F172A;
      }
      .tag { font-weight:800; color:#047857; }
      .btn {
        border:1px solid #CBD5E1; background:#F8FAFC; color:#0F172A;
        font-size:11.5px; font-weight:700; padding:3px 10px; border-radius:999px; cursor:pointer;
      }
      .btn:hover { border-color:#059669; color:#059669; background:#ECFDF5; }
      .x { border:none; background:transparent; color:#64748B; cursor:pointer; font-weight:800; }
    </style>
    <div class=""bar"" dir=""ltr"">
      <span class=""tag"">🕊 Translated → ${targetLabel}</span>
      <button class=""btn"" id=""btnOrig"">↩ Original</button>
      <button class=""x"" id=""btnHide"">✕</button>
    </div>
  `;
  sh.getElementById('btnOrig').onclick = () => {
    if (Array.isArray(window.__meltevanOrigNodes)) {
      for (const it of window.__meltevanOrigNodes) {
        try { it.node.nodeValue = it.orig; } catch {}
      }
    }
    if (window.__meltevanOrigDir !== undefined) document.documentElement.dir = window.__meltevanOrigDir;
    window.__meltevanPageTranslated = false;
    window.__meltevanOrigNodes = null;
    bar.remove();
    if (window.chrome && window.chrome.webview) {
      window.chrome.webview.postMessage({ type: 'meltevan_page_restored' });
    }
  };
  sh.getElementById('btnHide').onclick = () => bar.remove();
  document.documentElement.appendChild(bar);
  return count;
};";
                // The helper is installed and then called in separate script runs. It keeps each
                // node's leading and trailing whitespace, so " Hello " translated as "Hola"
                // becomes " Hola ", skips empty translations, and switches the page to
                // right-to-left only for Arabic. It also adds a bar whose Original button restores
                // the page and posts the restored message handled in HandleWebMessageAsync.
                await core.ExecuteScriptAsync(applyHelperJs);

                // All three arguments go through the serializer so they arrive as valid JavaScript
                // values.
                string payloadJs = "window.__meltevanApplyPageTranslations(" +
                    _json.Serialize(translated) + ", " +
                    _json.Serialize(targetCode) + ", " +
                    _json.Serialize(targetLabel) + ");";

                await core.ExecuteScriptAsync(payloadJs);

                // The flag colours the translate button and changes the context-menu label; the
                // next navigation clears it.
                tab.IsTranslated = true;
                if (tab == _activeTab) SyncChromeToActiveTab();

                TxtStatusLeft.Text = _settings.Language == "ar"
                    ? $"🌐 تمت ترجمة الصفحة بالكامل إلى {targetLabel} — اضغط 🌐 مجدداً للعودة للأصل"
                    : $"🌐 Translated full page → {targetLabel} (click 🌐 again to restore original)";
            }
            catch (Exception ex)
            {
                // Errors are reported in the status line only.
                TxtStatusLeft.Text = "🌐 Translation error: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the active tab's state onto the toolbar: address text, lock icon, back and
        /// forward, reload or stop, bookmark star, translate button colours and the window caption.
        /// </summary>
        private void SyncChromeToActiveTab()
        {
            if (_activeTab == null) return;

            // Text is not replaced while the user is typing in the address box.
            if (!UrlBox.IsKeyboardFocused)
            {
                UrlBox.Text = (_activeTab.Url == NewTabPage.Url) ? "" : _activeTab.Url;
            }

            bool isHttps = _activeTab.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            bool isNewTab = _activeTab.Url == NewTabPage.Url;
            // The new-tab page shows the dove in green, https shows a lock in green, and anything
            // else an info sign in amber.
            TxtLockIcon.Text = isNewTab ? "🕊" : (isHttps ? "🔒" : "ℹ");
            TxtLockIcon.Foreground = (isHttps || isNewTab)
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));

            var core = _activeTab.WebView?.CoreWebView2;
            BtnBack.IsEnabled = core?.CanGoBack ?? false;
            BtnForward.IsEnabled = core?.CanGoForward ?? false;
            // While loading, the reload button shows a cross and BtnReload_Click stops the load
            // instead.
            BtnReload.Content = _activeTab.IsLoading ? "✕" : "↻";
            LoadBar.Visibility = _activeTab.IsLoading ? Visibility.Visible : Visibility.Collapsed;

            // Bookmarks match the URL ignoring case, the same rule BtnBookmarkStar_Click uses.
            bool isBookmarked = _settings.Bookmarks.Any(b => b.Url.Equals(_activeTab.Url, StringComparison.OrdinalIgnoreCase));
            BtnBookmarkStar.Content = isBookmarked ? "★" : "☆";
            BtnBookmarkStar.Foreground = isBookmarked 
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));

            BtnTranslatePage.Background = _activeTab.IsTranslated 
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245)) 
                : System.Windows.Media.Brushes.Transparent;
            BtnTranslatePage.Foreground = _activeTab.IsTranslated 
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 120, 87))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));

            Title = _activeTab.Title + " — GalteVio";
        }

        // ==========================================================
        //  SCROLLABLE TABS & SWITCHER
        // ==========================================================
        private void RebuildTabStrip()
        {
            // Rebuilds every card from scratch on each change. Each card captures its tab, so
            // clicks act on that tab even after the list changes.
            TabStripPanel.Children.Clear();
            TxtTabCount.Text = $"▾ {_tabs.Count}";

            // Cards narrow as tabs grow: up to 6 tabs are 180 px, up to 12 are 148 px, more are
            // 122 px; 7 tabs gives 148.
            double tabWidth = _tabs.Count <= 6 ? 180 : (_tabs.Count <= 12 ? 148 : 122);
            Border activeTabBorder = null;

            foreach (var tab in _tabs)
            {
                bool active = tab == _activeTab;
                var card = new Border
                {
                    Width = tabWidth,
                    Height = 32,
                    Margin = new Thickness(0, 0, 4, 0),
                    CornerRadius = new CornerRadius(10, 10, 0, 0),
                    Background = active
                        ? System.Windows.Media.Brushes.White
                        : new SolidColorBrush(tab.IsSleeping
                            ? System.Windows.Media.Color.FromRgb(241, 245, 249)
                            : System.Windows.Media.Color.FromRgb(226, 232, 240)),
                    BorderBrush = active
                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105))
                        : new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                    BorderThickness = active ? new Thickness(1, 2.5, 1, 0) : new Thickness(1, 1, 1, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Padding = new Thickness(9, 0, 5, 0),
                    ToolTip = tab.IsSleeping
                        ? "💤 Hibernated (0 MB tab memory) — " + tab.Title + "\n" + tab.Url
                        : tab.Title + "\n" + tab.Url
                };

                var dock = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };

                var close = new Button
                {
                    Content = "×",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center
                };
                close.Click += (_, ev) =>
                {
                    // Marks the click handled so it does not bubble further, then closes only this
                    // tab.
                    ev.Handled = true;
                    CloseTab(tab);
                };
                DockPanel.SetDock(close, Dock.Right);
                dock.Children.Add(close);

                if (tab.IsSleeping)
                {
                    var lblSleep = new TextBlock
                    {
                        Text = "💤 ",
                        FontSize = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(2, 132, 199))
                    };
                    DockPanel.SetDock(lblSleep, Dock.Left);
                    dock.Children.Add(lblSleep);
                }

                var titleText = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(tab.Title) ? "Tab" : tab.Title,
                    FontSize = 12,
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = new SolidColorBrush(tab.IsSleeping
                        ? System.Windows.Media.Color.FromRgb(100, 116, 139)
                        : System.Windows.Media.Color.FromRgb(15, 23, 42)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                dock.Children.Add(titleText);

                card.Child = dock;
                // A left click switches to the tab, and a middle click closes it.
                card.MouseLeftButtonDown += async (_, _) =>
                {
                    await SwitchToTabAsync(tab);
                };
                card.MouseDown += (_, ev) =>
                {
                    if (ev.ChangedButton == MouseButton.Middle)
                    {
                        ev.Handled = true;
                        CloseTab(tab);
                    }
                };

                TabStripPanel.Children.Add(card);
                if (active) activeTabBorder = card;
            }

            // Deferred to Loaded priority so the new cards are measured before the active one is
            // scrolled into view and the scroll buttons are recomputed.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                activeTabBorder?.BringIntoView();
                UpdateTabScrollButtons();
            }));
        }

        private void UpdateTabScrollButtons()
        {
            // The 2 px and 1 px margins absorb fractional layout leftovers, so tiny rounding
            // remainders do not show or enable the arrows.
            bool hasOverflow = TabScrollViewer.ScrollableWidth > 2;
            BtnTabScrollLeft.Visibility = hasOverflow ? Visibility.Visible : Visibility.Collapsed;
            BtnTabScrollRight.Visibility = hasOverflow ? Visibility.Visible : Visibility.Collapsed;
            BtnTabScrollLeft.IsEnabled = TabScrollViewer.HorizontalOffset > 1;
            BtnTabScrollRight.IsEnabled = TabScrollViewer.HorizontalOffset < TabScrollViewer.ScrollableWidth - 1;
        }

        private void TabScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateTabScrollButtons();
        }

        private void TabScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only with overflow is the wheel taken over: wheel up scrolls 150 px left, wheel down
            // 150 px right, clamped to the scroll range; otherwise the event passes on.
            if (TabScrollViewer.ScrollableWidth > 2)
            {
                double targetOffset = TabScrollViewer.HorizontalOffset - (e.Delta > 0 ? 150 : -150);
                TabScrollViewer.ScrollToHorizontalOffset(Math.Max(0, Math.Min(TabScrollViewer.ScrollableWidth, targetOffset)));
                e.Handled = true;
                UpdateTabScrollButtons();
            }
        }

        private void BtnTabScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            // Each arrow click moves 240 px, clamped to the scroll range.
            TabScrollViewer.ScrollToHorizontalOffset(Math.Max(0, TabScrollViewer.HorizontalOffset - 240));
            UpdateTabScrollButtons();
        }

        private void BtnTabScrollRight_Click(object sender, RoutedEventArgs e)
        {
            TabScrollViewer.ScrollToHorizontalOffset(Math.Min(TabScrollViewer.ScrollableWidth, TabScrollViewer.HorizontalOffset + 240));
            UpdateTabScrollButtons();
        }

        /// <summary>
        /// Lists every tab in a popup menu for quick switching, plus a sleep-all entry when there
        /// is more than one tab.
        /// </summary>
        private void BtnAllTabs_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            int idx = 1;
            foreach (var t in _tabs)
            {
                var captured = t;
                // The active tab gets a dot and sleeping tabs a sleep mark; others show their
                // position, which counts every tab, so the third tab is "3." even if an earlier
                // one is asleep.
                string prefix = (t == _activeTab) ? "● " : (t.IsSleeping ? "💤 " : $"{idx}. ");
                string label = string.IsNullOrWhiteSpace(t.Title) ? t.Url : t.Title;
                // Labels longer than 48 characters are cut with an ellipsis.
                if (label.Length > 48) label = label.Substring(0, 48) + "…";

                var item = new MenuItem
                {
                    Header = prefix + label,
                    FontWeight = (t == _activeTab) ? FontWeights.Bold : FontWeights.Normal,
                    ToolTip = t.Url
                };
                item.Click += async (_, _) => await SwitchToTabAsync(captured);
                menu.Items.Add(item);
                idx++;
            }

            if (_tabs.Count > 1)
            {
                menu.Items.Add(new Separator());
                var sleepAllItem = new MenuItem
                {
                    Header = _settings.Language == "ar" ? "💤 إسبات جميع التبويبات غير النشطة" : "💤 Sleep All Inactive Tabs"
                };
                sleepAllItem.Click += (_, _) => SleepAllInactiveTabs();
                menu.Items.Add(sleepAllItem);
            }

            menu.PlacementTarget = BtnAllTabs;
            menu.IsOpen = true;
        }

        /// <summary>
        /// One button per bookmark; each click navigates the tab that is active at click time.
        /// </summary>
        private void RebuildBookmarksBar()
        {
            BookmarksPanel.Children.Clear();
            foreach (var bm in _settings.Bookmarks)
            {
                var btn = new Button
                {
                    Content = bm.Title,
                    Style = (Style)FindResource("IconBtn"),
                    FontSize = 11.5,
                    FontWeight = FontWeights.Medium,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = bm.Url
                };
                btn.Click += (_, _) =>
                {
                    if (_activeTab != null) NavigateTab(_activeTab, bm.Url);
                };
                BookmarksPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Colours and tooltip follow the blocker's Enabled flag.
        /// </summary>
        private void RefreshShieldVisual()
        {
            if (_adBlocker.Enabled)
            {
                BtnShield.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
                BtnShield.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
                BtnShield.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 231, 183));
                BtnShield.ToolTip = Locales.Tr(_settings.Language, "shield_on");
            }
            else
            {
                BtnShield.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249));
                BtnShield.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                BtnShield.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
                BtnShield.ToolTip = Locales.Tr(_settings.Language, "shield_off");
            }
        }

        /// <summary>
        /// Pushes the current bubble switch into documents already loaded in live views; sleeping
        /// tabs have no view and are skipped, and failures in single tabs are ignored.
        /// </summary>
        private async Task BroadcastBubbleEnabledAsync()
        {
            string js = "window.__meltevanBubbleEnabled = " + (_settings.FloatingTranslateEnabled ? "true" : "false") + ";";
            foreach (var t in _tabs)
            {
                if (t.WebView?.CoreWebView2 != null)
                {
                    try { await t.WebView.CoreWebView2.ExecuteScriptAsync(js); } catch { }
                }
            }
        }

        // ==========================================================
        //  CHROME EVENT HANDLERS
        // ==========================================================
        private async void BtnNewTab_Click(object sender, RoutedEventArgs e)
        {
            await CreateTabAsync(NewTabPage.Url);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab?.WebView?.CoreWebView2?.CanGoBack ?? false)
                _activeTab.WebView.CoreWebView2.GoBack();
        }

        private void BtnForward_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab?.WebView?.CoreWebView2?.CanGoForward ?? false)
                _activeTab.WebView.CoreWebView2.GoForward();
        }

        /// <summary>
        /// Stop while loading; the new-tab page is rebuilt so its numbers are fresh; any other page
        /// reloads.
        /// </summary>
        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            var core = _activeTab?.WebView?.CoreWebView2;
            if (core == null || _activeTab == null) return;

            if (_activeTab.IsLoading) core.Stop();
            else if (_activeTab.Url == NewTabPage.Url) NavigateTab(_activeTab, NewTabPage.Url);
            else core.Reload();
        }

        private void BtnHome_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab != null) NavigateTab(_activeTab, NewTabPage.Url);
        }

        private async void BtnTranslatePage_Click(object sender, RoutedEventArgs e)
        {
            await TranslateActivePageAsync();
        }

        private async void BtnZenReader_Click(object sender, RoutedEventArgs e)
        {
            await ToggleZenReaderAsync();
        }

        private void BtnAiSidekick_Click(object sender, RoutedEventArgs e)
        {
            SetAiSidekickOpen(!_aiPanelOpen);
        }

        private void BtnAiClose_Click(object sender, RoutedEventArgs e)
        {
            SetAiSidekickOpen(false);
        }

        private async void BtnAiSummarize_Click(object sender, RoutedEventArgs e)
        {
            await RunSummarizeActivePageAsync(false);
        }

        private async void BtnAiTranslatePage_Click(object sender, RoutedEventArgs e)
        {
            await RunSummarizeActivePageAsync(true);
        }

        private async void BtnAiYoutube_Click(object sender, RoutedEventArgs e)
        {
            // Only YouTube watch URLs qualify; otherwise a hint card explains what to open.
            if (_activeTab == null || _activeTab.Url.IndexOf("youtube.com/watch", StringComparison.OrdinalIgnoreCase) < 0)
            {
                SetAiSidekickOpen(true);
                AppendAiCard("▶ YouTube Insights", _settings.Language == "ar" 
                    ? "افتح أي فيديو على يوتيوب أولاً ثم اضغط «▶ يوتيوب» لاستخراج ملخص الأفكار الرئيسية!" 
                    : "Open any YouTube video first, then click ▶ YouTube to extract its key takeaways!", false);
                return;
            }
            await RunSummarizeActivePageAsync(false);
        }

        private void BtnAiClear_Click(object sender, RoutedEventArgs e)
        {
            AiChatStack.Children.Clear();
        }

        private async void BtnAiSend_Click(object sender, RoutedEventArgs e)
        {
            // The prompt box is cleared before the request is sent.
            string q = TxtAiPrompt.Text.Trim();
            if (string.IsNullOrEmpty(q)) return;
            TxtAiPrompt.Text = "";
            await RunAskPageAsync(q);
        }

        private async void TxtAiPrompt_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends the question, so the box takes no line breaks from the keyboard.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                string q = TxtAiPrompt.Text.Trim();
                if (!string.IsNullOrEmpty(q))
                {
                    TxtAiPrompt.Text = "";
                    await RunAskPageAsync(q);
                }
            }
        }

        private void CmbAiTargetLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The _uiReady check keeps start-up selections from being saved; a missing tag falls
            // back to auto.
            if (!_uiReady || CmbAiTargetLang.SelectedItem is not ComboBoxItem item) return;
            _settings.TranslateTargetLang = item.Tag?.ToString() ?? "auto";
            _settings.Save(_dataDir);
            TxtStatusLeft.Text = string.Format("🕊 Translation target set to: {0}", item.Content);
        }

        private async void MenuAiSetup_Click(object sender, RoutedEventArgs e)
        {
            // The dialog returns true only when saved; then the badge, target combo, bubble switch
            // in open pages and telemetry are refreshed.
            if (Dialogs.ShowAiAndRamSetupDialog(this, _settings))
            {
                _settings.Save(_dataDir);
                RefreshAiModeBadge();
                SelectComboByTag(CmbAiTargetLang, _settings.TranslateTargetLang);
                await BroadcastBubbleEnabledAsync();
                UpdateLiveTelemetry();
                TxtStatusLeft.Text = "⚙ Smart AI & Adaptive RAM Guardian settings saved";
            }
        }

        private void BtnSupport_Click(object sender, RoutedEventArgs e)
        {
            // After saving, the new-tab page is rebuilt because it shows supporter state.
            if (Dialogs.ShowSupportDialog(this, _settings))
            {
                _settings.Save(_dataDir);
                TxtProBadge.Visibility = _settings.IsSupporter ? Visibility.Visible : Visibility.Collapsed;
                ApplyLocalizedLabels();
                if (_activeTab?.Url == NewTabPage.Url)
                    NavigateTab(_activeTab, NewTabPage.Url);
            }
        }

        private void MenuHistory_Click(object sender, RoutedEventArgs e)
        {
            // The callback saves settings whenever the dialog changes history; the dialog returns
            // the chosen URL or an empty one.
            string chosen = Dialogs.ShowHistoryDialog(this, _settings, () =>
            {
                _settings.Save(_dataDir);
            });

            if (!string.IsNullOrEmpty(chosen) && _activeTab != null)
            {
                NavigateTab(_activeTab, chosen);
            }
        }

        private async void MenuClearCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TxtStatusLeft.Text = "🧹 Clearing browser cache & history...";
                // All views share one environment and profile, so clearing through the active tab
                // clears data for every tab; the app's own history list is cleared separately.
                if (_activeTab?.WebView?.CoreWebView2?.Profile != null)
                {
                    await _activeTab.WebView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                        CoreWebView2BrowsingDataKinds.CacheStorage |
                        CoreWebView2BrowsingDataKinds.DiskCache |
                        CoreWebView2BrowsingDataKinds.DownloadHistory |
                        CoreWebView2BrowsingDataKinds.BrowsingHistory);
                }
                _settings.History.Clear();
                _settings.Save(_dataDir);
                ProcessMemoryMonitor.OptimizeManagedMemory();
                UpdateLiveTelemetry();
                TxtStatusLeft.Text = "🧹 Cache & browsing history cleared cleanly!";
            }
            catch (Exception ex)
            {
                TxtStatusLeft.Text = "Cache clear notice: " + ex.Message;
            }
        }

        private void MenuFullscreen_Click(object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        private void ToggleFullscreen()
        {
            // Entering saves the current style and state, then removes the border and maximizes;
            // leaving restores what was saved.
            if (!_isFullscreen)
            {
                _savedWindowStyle = this.WindowStyle;
                _savedWindowState = this.WindowState;
                this.WindowStyle = WindowStyle.None;
                this.WindowState = WindowState.Maximized;
                _isFullscreen = true;
            }
            else
            {
                this.WindowStyle = _savedWindowStyle;
                this.WindowState = _savedWindowState;
                _isFullscreen = false;
            }
        }

        private void BtnShield_Click(object sender, RoutedEventArgs e)
        {
            // The change is persisted and applies to the next request checked in every tab.
            _adBlocker.Enabled = !_adBlocker.Enabled;
            _settings.AdBlockEnabled = _adBlocker.Enabled;
            _settings.Save(_dataDir);
            RefreshShieldVisual();
            TxtStatusLeft.Text = Locales.Tr(_settings.Language, _adBlocker.Enabled ? "shield_on" : "shield_off");
        }

        private void BtnSleepTabs_Click(object sender, RoutedEventArgs e)
        {
            SleepAllInactiveTabs();
        }

        /// <summary>
        /// The memory pill runs the same sleep pass as the sleep button.
        /// </summary>
        private void BtnRamPill_Click(object sender, RoutedEventArgs e)
        {
            SleepAllInactiveTabs();
        }

        private void BtnBookmarkStar_Click(object sender, RoutedEventArgs e)
        {
            // The new-tab page cannot be bookmarked.
            if (_activeTab == null || _activeTab.Url == NewTabPage.Url) return;
            var found = _settings.Bookmarks.FirstOrDefault(b => b.Url.Equals(_activeTab.Url, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                _settings.Bookmarks.Remove(found);
                TxtStatusLeft.Text = "Removed bookmark: " + found.Title;
            }
            else
            {
                // The bookmark title is cut to 26 characters plus an ellipsis, so a 30-character
                // title keeps its first 26.
                var bm = new BookmarkItem
                {
                    Title = _activeTab.Title.Length > 26 ? _activeTab.Title.Substring(0, 26) + "…" : _activeTab.Title,
                    Url = _activeTab.Url
                };
                _settings.Bookmarks.Add(bm);
                TxtStatusLeft.Text = "Bookmarked: " + bm.Title;
            }
            _settings.Save(_dataDir);
            RebuildBookmarksBar();
            SyncChromeToActiveTab();
        }

        private void UrlBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The preview shows only while the user types; text set by SyncChromeToActiveTab
            // arrives while the box is not focused and hides it.
            if (UrlBox.IsKeyboardFocused)
            {
                _currentOmniboxPreview = SmartOmnibox.TryPreview(UrlBox.Text);
                if (_currentOmniboxPreview != null)
                {
                    TxtOmniboxPreview.Text = _currentOmniboxPreview.DisplayHint;
                    OmniboxPreviewBar.Visibility = Visibility.Visible;
                }
                else
                {
                    OmniboxPreviewBar.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                OmniboxPreviewBar.Visibility = Visibility.Collapsed;
            }
        }

        private void OmniboxPreviewBar_Click(object sender, MouseButtonEventArgs e)
        {
            if (_currentOmniboxPreview != null && _activeTab != null)
            {
                // Runs the previewed resolution as it was, not the one Enter would produce.
                ExecuteOmniboxResolution(_activeTab, _currentOmniboxPreview);
            }
        }

        private void UrlBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && _activeTab != null)
            {
                e.Handled = true;
                NavigateTab(_activeTab, UrlBox.Text);
                // Focus moves to the page so typing continues there.
                _activeTab.WebView?.Focus();
            }
            else if (e.Key == Key.Escape)
            {
                OmniboxPreviewBar.Visibility = Visibility.Collapsed;
                SyncChromeToActiveTab();
                _activeTab?.WebView?.Focus();
            }
        }

        private void UrlBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            OmniboxBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
            // All text is selected on focus so typing replaces the address.
            UrlBox.SelectAll();
        }

        private void UrlBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            OmniboxBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
            OmniboxPreviewBar.Visibility = Visibility.Collapsed;
        }

        private void CmbAutoSleep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady || CmbAutoSleep.SelectedItem is not ComboBoxItem item) return;
            // The tag holds seconds; 0 turns auto-sleep off, and an unparsable tag changes
            // nothing.
            if (int.TryParse(item.Tag?.ToString(), out var sec))
            {
                _settings.AutoSleepSeconds = sec;
                _settings.Save(_dataDir);
                TxtStatusLeft.Text = sec > 0 ? $"💤 Auto-Sleep set to {item.Content} for inactive tabs" : "Auto-Sleep turned Off";
            }
        }

        private void CmbLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady || CmbLang.SelectedItem is not ComboBoxItem item) return;
            _settings.Language = item.Tag?.ToString() ?? "en";
            _settings.Save(_dataDir);
            ApplyLocalizedLabels();
            // The new-tab page is rebuilt in the new language.
            if (_activeTab?.Url == NewTabPage.Url)
                NavigateTab(_activeTab, NewTabPage.Url);
        }

        private void BtnCleanWin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // Starts a second process of the same executable with the clean switch;
                    // failures are ignored.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath, "--clean") { UseShellExecute = true });
                }
            }
            catch { }
        }

        private void BtnMenu_Click(object sender, RoutedEventArgs e)
        {
            if (BtnMenu.ContextMenu != null)
            {
                // A left click on the menu button opens the context menu under the button.
                BtnMenu.ContextMenu.PlacementTarget = BtnMenu;
                BtnMenu.ContextMenu.IsOpen = true;
            }
        }

        private void MenuToggleBookmarks_Click(object sender, RoutedEventArgs e)
        {
            _settings.ShowBookmarksBar = !_settings.ShowBookmarksBar;
            BookmarksBarBorder.Visibility = _settings.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
            _settings.Save(_dataDir);
        }

        private void MenuFind_Click(object sender, RoutedEventArgs e)
        {
            OpenFindBar();
        }

        private void MenuDevTools_Click(object sender, RoutedEventArgs e)
        {
            _activeTab?.WebView?.CoreWebView2?.OpenDevToolsWindow();
        }

        private void MenuSearchDdg_Click(object sender, RoutedEventArgs e) => SetSearchEngine("ddg", "DuckDuckGo");
        private void MenuSearchGoogle_Click(object sender, RoutedEventArgs e) => SetSearchEngine("google", "Google");
        private void MenuSearchWiki_Click(object sender, RoutedEventArgs e) => SetSearchEngine("wiki", "Wikipedia");

        private void SetSearchEngine(string key, string label)
        {
            _settings.SearchEngine = key;
            _settings.Save(_dataDir);
            TxtStatusLeft.Text = "Default search engine: " + label;
            // The new-tab page is rebuilt because it embeds the search engine.
            if (_activeTab?.Url == NewTabPage.Url)
                NavigateTab(_activeTab, NewTabPage.Url);
        }

        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("GalteVio v0.2.3 — Featherlight. Smart. Zero Bloat.\n\n" +
                            "• Pure Light Smart Browser engineered for Windows 10 & 11 (~1.5 MB)\n" +
                            "• Full-Page Live In-Place Translate (Button & Right-Click Menu) + Floating Dove Bubble\n" +
                            "• Scrollable Multi-Tab Bar + All-Tabs Quick Switcher\n" +
                            "• Zero-Bloat Meltevan AI Sidekick (0 MB when closed; Instant, Gemini, Ollama, Custom API)\n" +
                            "• Built-in Ad & Tracker Shield + Zen Reader Mode\n" +
                            "• True Tab Hibernation + Adaptive RAM Guardian\n\n" +
                            "Copyright (c) 2026 Sam Rivera (Rivera Labs). All Rights Reserved.",
                "About GalteVio", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OpenFindBar()
        {
            FindBar.Visibility = Visibility.Visible;
            FindBox.Focus();
            FindBox.SelectAll();
        }

        private async void RunFindInPage()
        {
            string q = FindBox.Text;
            if (string.IsNullOrEmpty(q) || _activeTab?.WebView?.CoreWebView2 == null) return;
            // The arguments to window.find search ignoring case, forwards, and wrap around at the
            // end of the page; the query is serialized into a JavaScript string literal.
            string js = "window.find(" + _json.Serialize(q) + ", false, false, true, false, false, false);";
            await _activeTab.WebView.CoreWebView2.ExecuteScriptAsync(js);
        }

        private void FindBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                RunFindInPage();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape hides the bar and returns focus to the page.
                FindBar.Visibility = Visibility.Collapsed;
                _activeTab?.WebView?.Focus();
            }
        }

        private void BtnFindNext_Click(object sender, RoutedEventArgs e) => RunFindInPage();
        private void BtnFindClose_Click(object sender, RoutedEventArgs e) => FindBar.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Window-wide shortcuts. Branch order matters: Ctrl+T without Shift is checked before
        /// Ctrl+Shift+T, and the plain Ctrl+R branch excludes Shift so Ctrl+Shift+R reaches the
        /// reader.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

            if (ctrl && !shift && e.Key == Key.T)
            {
                e.Handled = true;
                await CreateTabAsync(NewTabPage.Url);
            }
            else if (ctrl && shift && e.Key == Key.T && _closedUrls.Count > 0)
            {
                // Only when there is a closed URL on the stack; with none the key falls through
                // unhandled.
                e.Handled = true;
                await CreateTabAsync(_closedUrls.Pop());
            }
            else if (ctrl && shift && e.Key == Key.A)
            {
                e.Handled = true;
                SetAiSidekickOpen(!_aiPanelOpen);
            }
            else if (ctrl && shift && e.Key == Key.R)
            {
                e.Handled = true;
                await ToggleZenReaderAsync();
            }
            else if (ctrl && e.Key == Key.H)
            {
                e.Handled = true;
                // Null event arguments are passed because these handlers do not read them.
                MenuHistory_Click(sender, null);
            }
            else if (ctrl && e.Key == Key.W && _activeTab != null)
            {
                e.Handled = true;
                CloseTab(_activeTab);
            }
            else if (ctrl && e.Key == Key.L)
            {
                e.Handled = true;
                UrlBox.Focus();
                UrlBox.SelectAll();
            }
            else if (ctrl && e.Key == Key.F)
            {
                e.Handled = true;
                OpenFindBar();
            }
            else if (ctrl && !shift && e.Key == Key.R)
            {
                e.Handled = true;
                BtnReload_Click(sender, null);
            }
            else if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add) && _activeTab?.WebView != null)
            {
                e.Handled = true;
                // Zoom moves in steps of 0.1 between 0.4 and 3.0; at 2.95, one more step gives
                // 3.0.
                _activeTab.WebView.ZoomFactor = Math.Min(3.0, _activeTab.WebView.ZoomFactor + 0.1);
            }
            else if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract) && _activeTab?.WebView != null)
            {
                e.Handled = true;
                _activeTab.WebView.ZoomFactor = Math.Max(0.4, _activeTab.WebView.ZoomFactor - 0.1);
            }
            else if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0) && _activeTab?.WebView != null)
            {
                e.Handled = true;
                _activeTab.WebView.ZoomFactor = 1.0;
            }
            else if (e.Key == Key.F5)
            {
                e.Handled = true;
                BtnReload_Click(sender, null);
            }
            else if (e.Key == Key.F11)
            {
                e.Handled = true;
                ToggleFullscreen();
            }
            else if (e.Key == Key.F12)
            {
                e.Handled = true;
                _activeTab?.WebView?.CoreWebView2?.OpenDevToolsWindow();
            }
            else if (alt && e.SystemKey == Key.T)
            {
                // WPF reports Alt combinations as a system key, so the real key is read from
                // SystemKey.
                e.Handled = true;
                await TranslateActivePageAsync();
            }
            else if (alt && e.SystemKey == Key.Left)
            {
                e.Handled = true;
                BtnBack_Click(sender, null);
            }
            else if (alt && e.SystemKey == Key.Right)
            {
                e.Handled = true;
                BtnForward_Click(sender, null);
            }
            else if (ctrl && e.Key == Key.Tab && _tabs.Count > 1 && _activeTab != null)
            {
                e.Handled = true;
                int idx = _tabs.IndexOf(_activeTab);
                // Cycles with wrap-around; with 4 tabs, Ctrl+Shift+Tab from index 0 gives (0 − 1 +
                // 4) % 4 = 3.
                int next = shift ? (idx - 1 + _tabs.Count) % _tabs.Count : (idx + 1) % _tabs.Count;
                await SwitchToTabAsync(_tabs[next]);
            }
        }

        /// <summary>
        /// Saves a PNG of the whole window, including the active page.
        /// </summary>
        private async Task CaptureFullWindowPngAsync(string outPath)
        {
            try
            {
                UpdateLiveTelemetry();
                var dpi = VisualTreeHelper.GetDpi(this);
                var rootEl = (FrameworkElement)Content;
                // Pixel size is layout size times the DPI scale; 1280 × 820 at 150 % gives 1920 ×
                // 1230.
                int pw = Math.Max(1, (int)Math.Round(rootEl.ActualWidth * dpi.DpiScaleX));
                int ph = Math.Max(1, (int)Math.Round(rootEl.ActualHeight * dpi.DpiScaleY));

                var rtb = new RenderTargetBitmap(pw, ph, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                // RenderTargetBitmap draws the WPF controls, but the web view is hosted in a
                // separate native window and does not appear in it; its own preview is drawn on
                // top at the host grid's position.
                rtb.Render(rootEl);

                var dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    dc.DrawImage(rtb, new System.Windows.Rect(0, 0, rootEl.ActualWidth, rootEl.ActualHeight));

                    if (_activeTab?.WebView?.CoreWebView2 != null && WebViewHost.ActualWidth > 10 && WebViewHost.ActualHeight > 10)
                    {
                        using var ms = new MemoryStream();
                        await _activeTab.WebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                        ms.Position = 0;
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad decodes the image at once, so the memory stream can be closed
                        // after this block.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();

                        var pt = WebViewHost.TransformToAncestor(rootEl).Transform(new System.Windows.Point(0, 0));
                        dc.DrawImage(bmp, new System.Windows.Rect(pt.X, pt.Y, WebViewHost.ActualWidth, WebViewHost.ActualHeight));
                    }
                }

                // The combined drawing is rendered again at the same pixel size for encoding.
                var rtb2 = new RenderTargetBitmap(pw, ph, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                rtb2.Render(dv);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb2));
                
                string outDir = Path.GetDirectoryName(outPath);
                // The output folder is created if it is missing; all failures are swallowed.
                if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                using var fs = File.Create(outPath);
                encoder.Save(fs);
            }
            catch { }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Timers are stopped first so no tick runs against disposed views.
            _telemetryTimer.Stop();
            _autoSleepTimer.Stop();

            // Every remaining view is disposed to free its browser resources.
            foreach (var t in _tabs.ToList())
                DisposeTabWebView(t);

            // A clean session deletes its whole profile folder. The runtime's processes can hold
            // its files for a moment after the views are disposed, so a failed deletion is tried
            // again every quarter second for up to five seconds.
            for (int attempt = 0; attempt < 20 && _options.CleanSession && Directory.Exists(_webViewProfileDir); attempt++)
            {
                try { Directory.Delete(_webViewProfileDir, recursive: true); } catch { System.Threading.Thread.Sleep(250); }
            }
        }
    }
}
