/*
 * Builds three modal dialogs entirely in code. Each creates its own window centred on the given
 * owner, blocks in ShowDialog, then returns one result to the caller. The AI and memory dialog and
 * the supporter dialog fill their controls from the passed BrowserSettings and write back into
 * that same object only from button handlers, so the caller decides whether and when to persist
 * it. The history dialog filters settings.History as the user types and returns the URL the user
 * double-clicks. Private factory helpers give text and inputs a shared look, and SelectByTag maps
 * stored setting strings to combo box entries by their Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Diagnostics;

namespace GalteVio.Core
{
    /// <summary>Native WPF dialogs for settings, monetization, and history.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// Opened through the shell by the donate button in the supporter dialog, so the system's
        /// default handler for this address decides what launches.
        /// </summary>
        public const string SupportUrl = "https://support.example/browser";

        /// <summary>
        /// Shows the AI provider, translation and memory ceiling form. Returns true only when Save
        /// was clicked. Closing through Cancel or the title bar returns false and leaves settings
        /// untouched, because every write happens inside the Save handler.
        /// </summary>
        public static bool ShowAiAndRamSetupDialog(Window owner, BrowserSettings settings)
        {
            var win = new Window
            {
                Title = "Meltevan Smart AI & Adaptive RAM Guardian",
                Width = 520,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
            };

            // The scroll viewer wraps the whole form because the window cannot be resized and its
            // content can be taller than the fixed height.
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(20) };
            var stack = new StackPanel();
            
            stack.Children.Add(MakeTitle("✨ Meltevan Smart AI & RAM Guardian"));
            stack.Children.Add(MakeSub("Zero-bloat intelligence: consumes 0 MB RAM until invoked. Keys stay strictly on your device."));

            // ---------------- AI Config ----------------
            stack.Children.Add(MakeLabel("AI Engine Mode"));
            // Each item's Tag is the value stored in AiProvider, so the visible text can change
            // freely as long as the tags stay equal to the stored values.
            var cmbProvider = new ComboBox { Height = 32, FontSize = 13, Margin = new Thickness(0, 0, 0, 10) };
            cmbProvider.Items.Add(new ComboBoxItem { Content = "Built-in Instant Mode (Free, Zero API Key — Translate + Fast Summary)", Tag = "builtin" });
            cmbProvider.Items.Add(new ComboBoxItem { Content = "Google Gemini API (Free Tier Key — Full AI Chat & Deep Summary)", Tag = "gemini" });
            cmbProvider.Items.Add(new ComboBoxItem { Content = "Local Ollama (100% Offline Private AI on your PC)", Tag = "ollama" });
            cmbProvider.Items.Add(new ComboBoxItem { Content = "OpenAI-Compatible API (OpenAI / Groq / DeepSeek / OpenRouter)", Tag = "openai" });
            
            // An unknown or missing provider string falls back to the first item, tagged builtin,
            // because SelectByTag selects index 0 when nothing matches.
            SelectByTag(cmbProvider, settings.AiProvider);
            stack.Children.Add(cmbProvider);

            // Gemini specific fields
            var pnlGemini = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            pnlGemini.Children.Add(MakeLabel("Gemini API Key (get a free key at aistudio.google.com)"));
            var txtGeminiKey = MakeInput(settings.GeminiApiKey);
            pnlGemini.Children.Add(txtGeminiKey);
            pnlGemini.Children.Add(MakeLabel("Gemini Model"));
            // An empty or whitespace stored model shows the default name, the same default that
            // Save writes back if the box is left blank.
            var txtGeminiModel = MakeInput(string.IsNullOrWhiteSpace(settings.GeminiModel) ? "gemini-2.5-flash" : settings.GeminiModel);
            pnlGemini.Children.Add(txtGeminiModel);
            stack.Children.Add(pnlGemini);

            // Ollama fields
            var pnlOllama = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            pnlOllama.Children.Add(MakeLabel("Ollama Local Server URL"));
            // Same fallback pattern as the Gemini model: a blank stored URL or model shows the
            // built-in default, and Save restores it if the box is cleared.
            var txtOllamaUrl = MakeInput(string.IsNullOrWhiteSpace(settings.OllamaUrl) ? "http://127.0.0.1:11434" : settings.OllamaUrl);
            pnlOllama.Children.Add(txtOllamaUrl);
            pnlOllama.Children.Add(MakeLabel("Ollama Model Name (e.g. llama3.2, qwen2.5, gemma3)"));
            var txtOllamaModel = MakeInput(string.IsNullOrWhiteSpace(settings.OllamaModel) ? "llama3.2" : settings.OllamaModel);
            pnlOllama.Children.Add(txtOllamaModel);
            stack.Children.Add(pnlOllama);

            // OpenAI compatible fields
            var pnlOpenAi = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            pnlOpenAi.Children.Add(MakeLabel("API Endpoint URL"));
            // The custom endpoint fields have no defaults, and a null stored value shows as an
            // empty box because MakeInput turns null into an empty string.
            var txtCustomUrl = MakeInput(settings.CustomApiUrl);
            pnlOpenAi.Children.Add(txtCustomUrl);
            pnlOpenAi.Children.Add(MakeLabel("API Key"));
            var txtCustomKey = MakeInput(settings.CustomApiKey);
            pnlOpenAi.Children.Add(txtCustomKey);
            pnlOpenAi.Children.Add(MakeLabel("Model Name"));
            var txtCustomModel = MakeInput(settings.CustomModel);
            pnlOpenAi.Children.Add(txtCustomModel);
            stack.Children.Add(pnlOpenAi);

            // Only the panel matching the chosen tag is shown. The builtin tag matches none, so
            // all three panels collapse and only the shared controls remain.
            cmbProvider.SelectionChanged += (_, _) =>
            {
                var sel = (cmbProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                pnlGemini.Visibility = sel == "gemini" ? Visibility.Visible : Visibility.Collapsed;
                pnlOllama.Visibility = sel == "ollama" ? Visibility.Visible : Visibility.Collapsed;
                pnlOpenAi.Visibility = sel == "openai" ? Visibility.Visible : Visibility.Collapsed;
            };
            
            // The handler above is attached after SelectByTag has already chosen an item, so it
            // did not run for that initial selection. These lines apply the same visibility rule
            // once by hand.
            var currSel = (cmbProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "builtin";
            pnlGemini.Visibility = currSel == "gemini" ? Visibility.Visible : Visibility.Collapsed;
            pnlOllama.Visibility = currSel == "ollama" ? Visibility.Visible : Visibility.Collapsed;
            pnlOpenAi.Visibility = currSel == "openai" ? Visibility.Visible : Visibility.Collapsed;

            stack.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 10) });

            // ---------------- Translation Toggles ----------------
            var chkBubble = new CheckBox
            {
                Content = "🕊 Enable Floating Dove Translate Bubble when highlighting text",
                IsChecked = settings.FloatingTranslateEnabled,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            stack.Children.Add(chkBubble);

            stack.Children.Add(MakeLabel("Default Translation Target Language"));
            // Tag auto is stored for the first option, and the others are two-letter language
            // codes saved unchanged in TranslateTargetLang.
            var cmbTarget = new ComboBox { Height = 30, FontSize = 13, Margin = new Thickness(0, 0, 0, 10) };
            cmbTarget.Items.Add(new ComboBoxItem { Content = "Smart Auto (Matches your UI & reverses automatically)", Tag = "auto" });
            cmbTarget.Items.Add(new ComboBoxItem { Content = "العربية (Arabic)", Tag = "ar" });
            cmbTarget.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
            cmbTarget.Items.Add(new ComboBoxItem { Content = "Türkçe (Turkish)", Tag = "tr" });
            cmbTarget.Items.Add(new ComboBoxItem { Content = "Français (French)", Tag = "fr" });
            cmbTarget.Items.Add(new ComboBoxItem { Content = "Deutsch (German)", Tag = "de" });
            cmbTarget.Items.Add(new ComboBoxItem { Content = "Español (Spanish)", Tag = "es" });
            SelectByTag(cmbTarget, settings.TranslateTargetLang);
            stack.Children.Add(cmbTarget);

            // ---------------- Memory Guard ----------------
            stack.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 10) });
            
            stack.Children.Add(MakeLabel("⚡ Adaptive RAM Guardian Ceiling (auto-hibernates oldest idle tab above limit)"));
            var cmbRamGuard = new ComboBox { Height = 30, FontSize = 13, Margin = new Thickness(0, 0, 0, 16) };
            cmbRamGuard.Items.Add(new ComboBoxItem { Content = "400 MB — Ultra-Strict Laptop Saver", Tag = "400" });
            cmbRamGuard.Items.Add(new ComboBoxItem { Content = "600 MB — Balanced Smart Guard (Recommended)", Tag = "600" });
            cmbRamGuard.Items.Add(new ComboBoxItem { Content = "900 MB — Power Multitasker", Tag = "900" });
            cmbRamGuard.Items.Add(new ComboBoxItem { Content = "1200 MB — Heavy Workstation", Tag = "1200" });
            cmbRamGuard.Items.Add(new ComboBoxItem { Content = "Off — Manual & Timer Sleep Only", Tag = "0" });
            // The stored integer is matched as text, so only 400, 600, 900, 1200 and 0 find an
            // item. Any other value, such as 750, selects the first item, and Save would then
            // store 400.
            SelectByTag(cmbRamGuard, settings.RamGuardLimitMb.ToString());
            stack.Children.Add(cmbRamGuard);

            // Actions
            var actionStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancel = new Button { Content = "Cancel", Width = 90, Height = 34, Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand };
            var btnSave = new Button
            {
                Content = "Save Settings",
                Width = 130,
                Height = 34,
                Background = new SolidColorBrush(Color.FromRgb(5, 150, 105)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };

            // Set by the Save handler and read after ShowDialog returns, which is how the result
            // gets out of the blocking call.
            bool saved = false;
            btnCancel.Click += (_, _) => win.Close();
            btnSave.Click += (_, _) =>
            {
                // Every field is written, including those in collapsed panels, so keys entered for
                // another provider are kept when the user switches rather than cleared.
                settings.AiProvider = (cmbProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "builtin";
                settings.GeminiApiKey = txtGeminiKey.Text.Trim();
                // Blank model and URL boxes fall back to the same defaults shown when the form
                // opened, so these three settings are never empty after a save.
                settings.GeminiModel = string.IsNullOrWhiteSpace(txtGeminiModel.Text) ? "gemini-2.5-flash" : txtGeminiModel.Text.Trim();
                settings.OllamaUrl = string.IsNullOrWhiteSpace(txtOllamaUrl.Text) ? "http://127.0.0.1:11434" : txtOllamaUrl.Text.Trim();
                settings.OllamaModel = string.IsNullOrWhiteSpace(txtOllamaModel.Text) ? "llama3.2" : txtOllamaModel.Text.Trim();
                settings.CustomApiUrl = txtCustomUrl.Text.Trim();
                settings.CustomApiKey = txtCustomKey.Text.Trim();
                settings.CustomModel = txtCustomModel.Text.Trim();
                // IsChecked is a nullable bool, and comparing it to true turns the indeterminate
                // state into false.
                settings.FloatingTranslateEnabled = chkBubble.IsChecked == true;
                settings.TranslateTargetLang = (cmbTarget.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
                
                // Every tag parses, including 0 for the Off option. If no item were selected,
                // parsing null fails and the previous limit is kept.
                if (int.TryParse((cmbRamGuard.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var ramVal))
                {
                    settings.RamGuardLimitMb = ramVal;
                }

                saved = true;
                win.Close();
            };

            actionStack.Children.Add(btnCancel);
            actionStack.Children.Add(btnSave);
            stack.Children.Add(actionStack);

            scroller.Content = stack;
            win.Content = scroller;
            // ShowDialog blocks until the window closes, so saved holds whatever the Save handler
            // last set.
            win.ShowDialog();
            return saved;
        }

        /// <summary>
        /// Shows the donation and supporter key dialog. Returns true if a key was accepted at any
        /// point while it was open, even if later attempts failed.
        /// </summary>
        public static bool ShowSupportDialog(Window owner, BrowserSettings settings)
        {
            bool activated = false;
            var win = new Window
            {
                Title = "Support GalteVio — Independent Software by Meltevan Tech",
                Width = 500,
                Height = 470,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
            };

            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(MakeTitle("💛 Support GalteVio"));
            stack.Children.Add(MakeSub("GalteVio is built independently by Jordan Avery (Meltevan Tech) — zero invasive ads, zero user tracking, and engineered for featherlight Windows speed."));

            var box = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 6, 0, 14)
            };
            var boxStack = new StackPanel();
            boxStack.Children.Add(new TextBlock { Text = "🌟 Why Become an Early Supporter?", FontWeight = FontWeights.Bold, FontSize = 13.5, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)), Margin = new Thickness(0, 0, 0, 6) });
            boxStack.Children.Add(new TextBlock
            {
                Text = "• Fund independent updates, Windows code-signing certificates & faster releases\n" +
                       "• Unlock your golden Founding PRO badge inside GalteVio\n" +
                       "• Priority feature requests & early access to upcoming Meltevan AI upgrades\n" +
                       "• Suggested one-time support tiers: $5 Coffee · $9 Early Supporter · $19 Founding Pro",
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            });
            box.Child = boxStack;
            stack.Children.Add(box);

            var btnDonate = new Button
            {
                Content = "💛 Support Meltevan Tech Online (Pay What You Want)",
                Height = 38,
                Background = new SolidColorBrush(Color.FromRgb(217, 119, 6)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13.5,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 16)
            };
            btnDonate.Click += (_, _) =>
            {
                // UseShellExecute opens the address in the user's default handler instead of
                // running it as a program. Any exception from the launch is discarded, so nothing
                // is shown when it fails.
                try { Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true }); } catch { }
            };
            stack.Children.Add(btnDonate);

            // This text reflects IsSupporter at the moment the dialog opens and is not updated
            // after activation; lblMsg below reports the outcome instead.
            var statusMsg = settings.IsSupporter ? "✅ Founding Supporter PRO is ACTIVE on this device!" : "Have a Supporter Pro License Key? Activate below:";
            stack.Children.Add(MakeLabel(statusMsg));
            
            var pnlAct = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
            var btnAct = new Button { Content = "Activate", Width = 95, Height = 32, Margin = new Thickness(8, 0, 0, 0), Background = new SolidColorBrush(Color.FromRgb(5, 150, 105)), Foreground = Brushes.White, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            // The button is docked right and added before the text box, so the text box, added
            // last, fills the remaining width under LastChildFill.
            DockPanel.SetDock(btnAct, Dock.Right);
            var txtKey = MakeInput(settings.SupporterKey);
            txtKey.Margin = new Thickness(0);
            pnlAct.Children.Add(btnAct);
            pnlAct.Children.Add(txtKey);
            stack.Children.Add(pnlAct);

            var lblMsg = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105)), Margin = new Thickness(0, 2, 0, 10) };
            stack.Children.Add(lblMsg);

            btnAct.Click += (_, _) =>
            {
                // The trimmed text is validated as typed but stored in upper case, so a valid
                // lower-case entry is saved uppercased.
                var k = txtKey.Text.Trim();
                if (BrowserSettings.ValidateSupporterKey(k))
                {
                    settings.SupporterKey = k.ToUpperInvariant();
                    settings.IsSupporter = true;
                    // Nothing resets this flag. If a bad key is entered after a good one, the
                    // dialog still returns true, and settings keep the earlier accepted key
                    // because the failure branch does not touch them.
                    activated = true;
                    lblMsg.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));
                    lblMsg.Text = "🎉 Thank you! GalteVio Founding PRO badge unlocked.";
                }
                else
                {
                    lblMsg.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    lblMsg.Text = "Invalid key format. Keys follow MELTEVAN-PRO-XXXX-XXXX.";
                }
            };

            var btnDone = new Button { Content = "Close", Width = 90, Height = 32, HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.Hand };
            btnDone.Click += (_, _) => win.Close();
            stack.Children.Add(btnDone);

            win.Content = stack;
            win.ShowDialog();
            return activated;
        }

        /// <summary>
        /// Shows searchable history and returns the URL the user double-clicked, or null if the
        /// window is closed any other way. onClear runs after the in-memory list has been emptied,
        /// so the caller can react to the cleared history.
        /// </summary>
        public static string? ShowHistoryDialog(Window owner, BrowserSettings settings, Action onClear)
        {
            var win = new Window
            {
                Title = "Browsing History — GalteVio",
                Width = 560,
                Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252))
            };

            // The top bar is docked to the top, and the list, added last to root, fills the rest
            // of the window.
            var root = new DockPanel { Margin = new Thickness(16) };
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(top, Dock.Top);
            // Docked right and added before the filter box, so the filter box takes the remaining
            // width of the top bar.
            var btnClear = new Button { Content = "Clear History", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand };
            DockPanel.SetDock(btnClear, Dock.Right);
            var txtFilter = MakeInput("");
            txtFilter.Margin = new Thickness(0);
            txtFilter.ToolTip = "Filter history...";
            top.Children.Add(btnClear);
            top.Children.Add(txtFilter);
            root.Children.Add(top);

            var list = new ListBox
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                FontSize = 13
            };

            // Rebuilds the list from scratch for query q. An empty or whitespace q shows every
            // entry. Otherwise an entry stays if q occurs anywhere in its title or URL, ignoring
            // case, so the query news matches a title containing News. Entries keep the order in
            // which settings.History enumerates them.
            void Refresh(string q)
            {
                list.Items.Clear();
                foreach (var h in settings.History.Where(h =>
                    string.IsNullOrWhiteSpace(q) ||
                    h.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    h.Url.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    list.Items.Add(new ListBoxItem
                    {
                        Content = $"{h.Title}   —   {h.Url}",
                        Tag = h.Url,
                        Padding = new Thickness(8, 6, 8, 6)
                    });
                }
            }

            // The first fill runs before the filter handler is attached, so the dialog opens
            // showing the full history.
            Refresh("");
            txtFilter.TextChanged += (_, _) => Refresh(txtFilter.Text);
            btnClear.Click += (_, _) =>
            {
                // History is emptied before onClear so the callback sees an empty list. The view
                // is then rebuilt with an empty query, even if filter text is still in the box.
                settings.History.Clear();
                onClear();
                Refresh("");
            };

            string? selectedUrl = null;
            list.MouseDoubleClick += (_, _) =>
            {
                // A double click with no selected ListBoxItem, or with a non-string Tag, does
                // nothing and leaves the window open.
                if (list.SelectedItem is ListBoxItem item && item.Tag is string url)
                {
                    selectedUrl = url;
                    win.Close();
                }
            };

            root.Children.Add(list);
            win.Content = root;
            win.ShowDialog();
            return selectedUrl;
        }

        // ---------------- Helpers ----------------
        private static TextBlock MakeTitle(string text) => new TextBlock
        {
            Text = text,
            FontSize = 18,
            FontWeight = FontWeights.ExtraBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Margin = new Thickness(0, 0, 0, 4)
        };

        /// <summary>
        /// Wrapping subtitle used under dialog titles, so long explanatory sentences break across
        /// lines within the fixed window width.
        /// </summary>
        private static TextBlock MakeSub(string text) => new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };

        /// <summary>
        /// Small bold caption placed above an input or combo box. Each call creates a new brush, so
        /// changing one label's colour never affects the others.
        /// </summary>
        private static TextBlock MakeLabel(string text) => new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            Margin = new Thickness(0, 0, 0, 4)
        };

        /// <summary>
        /// Null becomes an empty string, so the Save and Activate handlers can call Text.Trim
        /// without a null check even when the stored setting was null.
        /// </summary>
        private static TextBox MakeInput(string val) => new TextBox
        {
            Text = val ?? "",
            Height = 32,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 13,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            Margin = new Thickness(0, 0, 0, 8)
        };

        /// <summary>
        /// Selects the first item whose Tag equals tag ignoring case, so gemini and GEMINI both
        /// match. A null or unmatched tag selects the first item, and an empty combo box keeps no
        /// selection. The loop casts every item to ComboBoxItem, so the box must contain only
        /// those.
        /// </summary>
        private static void SelectByTag(ComboBox cmb, string tag)
        {
            foreach (ComboBoxItem item in cmb.Items)
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }
    }
}
