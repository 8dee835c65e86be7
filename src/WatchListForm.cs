/*
 * Hosts a symbol watch list: a textbox with autocomplete and an add button, a
 * SymbolWatchListControl that fills the rest of the window, and a trace status label. The
 * constructor builds the UI and subscribes to the control's events. It then restores watched
 * symbols and visible columns from a JSON file beside the executable and fills the suggestions
 * from the keys of DataProcessor._symbols. Adding a symbol, or any symbol or column change the
 * control reports, rewrites that file at once. The static reference keeps the latest instance so
 * ShowWatchlistForm can reuse it until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BriviTro
{
    public class WatchListForm : Form
    {

        // Symbol-only charset (letters, digits, underscore, hyphen)
        private static readonly Regex _allowedChars = new Regex(@"[^A-Z0-9_\-]", RegexOptions.Compiled);
        /// <summary>
        /// Shape of the settings file; save writes the default property names, and load matches
        /// them case-insensitively.
        /// </summary>
        private class WatchListSettings
        {
            public List<string> Symbols { get; set; } = new();
            public string[] VisibleColumns { get; set; } = Array.Empty<string>();
        }
        // Reference instance of this form
        public static WatchListForm reference { get; private set; }
        // auto-complete source (UPPERCASE symbols)
        private readonly AutoCompleteStringCollection _acSource = new AutoCompleteStringCollection();
        /// <summary>
        /// Read once in the constructor and overwritten in full on every save.
        /// </summary>
        private readonly string _settingsPath = Path.Combine(AppContext.BaseDirectory, "WatchListSettings.json");
        // visible columns read from watchlist control (cached)
        private string[] _cachedVisibleColumns = null;  

        private SymbolWatchListControl _watchControl;
        private Label _lblTraceStatus;

        private System.Windows.Forms.TextBox txtSymbol;
        private System.Windows.Forms.Button btnAddSymbol;
        private IContainer? components = null;  
        /// <summary>
        /// Order matters: InitializeComponent creates txtSymbol before it is configured, and
        /// _watchControl must exist before LoadWatchListSettings applies saved symbols and columns
        /// to it.
        /// </summary>
        public WatchListForm()
        {
            InitializeComponent();

            // store reference
            reference = this;

            // configure autocomplete for txtSymbol
            txtSymbol.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            // AutoCompleteCustomSource is only used with CustomSource; _acSource is refilled in
            // place, so the textbox sees new suggestions without being reassigned.
            txtSymbol.AutoCompleteSource = AutoCompleteSource.CustomSource;
            txtSymbol.AutoCompleteCustomSource = _acSource;

            // wire events to keep source updated
            txtSymbol.TextChanged += TxtSymbol_TextChanged;
            txtSymbol.GotFocus += TxtSymbol_GotFocus;
            txtSymbol.KeyDown += TxtSymbol_KeyDown;

            _watchControl = new SymbolWatchListControl();
            // Sits below the textbox row; with the designer sizes, txtSymbol.Bottom is 7+23=30, so
            // the control starts at Y=38 and is 450-(23+16)=411 pixels tall.
            _watchControl.SetBounds(0,
                                    txtSymbol.Bottom + 8,
                                    ClientSize.Width,
                                    ClientSize.Height - (txtSymbol.Height + 16));
            _watchControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _watchControl.StartUpdating();

            // watch changes to watched symbols so we can save immediately
            _watchControl.WatchedSymbolsChanged += OnWatchedSymbolsChanged;

            // watch changes to visible columns so we can save immediately
            _watchControl.VisibleColumnsChanged += OnVisibleColumnsChanged;

            // subscribe to trace status changes from the control
            _watchControl.TraceStatusChanged += OnTraceStatusChanged;

            Controls.Add(_watchControl);
            // trace status label (ASCII)
            _lblTraceStatus = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Width = 220,
                Height = 24,
                Left = ClientSize.Width - 220 - 10,
                Top = 8,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "Trace: none"
            };

            Controls.Add(_lblTraceStatus);

            LoadWatchListSettings();
            RefreshAutoCompleteSource();
        }

        private void OnTraceStatusChanged(string symbol, bool isTracing)
        {
            // Events may arrive after the form has closed or before its window exists; BeginInvoke
            // needs a handle, so these updates are dropped.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            // ensure UI thread updates the label
            if (InvokeRequired)
            {
                // Posts the same call to the UI thread without blocking the raising thread; there
                // InvokeRequired is false and the label is set.
                BeginInvoke(new Action<string, bool>(OnTraceStatusChanged), symbol, isTracing);
                return;
            }

            // For example, ("ABC", true) shows "Trace: ABC (ON)" and ("ABC", false) shows "Trace:
            // ABC (OFF)".
            _lblTraceStatus.Text = isTracing ? $"Trace: {symbol} (ON)" : $"Trace: {symbol} (OFF)";
        }

        /// <summary>
        /// A missing, blank or null-deserialising file leaves the control as it started; any
        /// exception is only logged, and a failing logger is swallowed, so construction does not
        /// fail here.
        /// </summary>
        private void LoadWatchListSettings()
        {
            try
            {
                if (!File.Exists(_settingsPath)) return;

                var json = File.ReadAllText(_settingsPath);
                if (string.IsNullOrWhiteSpace(json)) return;

                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var settings = JsonSerializer.Deserialize<WatchListSettings>(json, opts);
                if (settings == null) return;

                // apply watched symbols
                if (settings.Symbols?.Count > 0)
                {
                    // An empty or missing list is not applied, so it never clears what the control
                    // already holds.
                    _watchControl.SetWatchedSymbols(settings.Symbols);
                }

                // apply visible columns
                if (settings.VisibleColumns != null && settings.VisibleColumns.Length > 0)
                {
                    _watchControl.SetVisibleColumnList(settings.VisibleColumns);
                }
            }
            catch (Exception ex)
            {
                try { Logger.LogException(ex, "LoadWatchListSettings"); } catch { }
            }
        }

        // Save current watched symbols + visible columns to file
        private void SaveWatchListSettings()
        {
            try
            {
                // Columns are first read by reflection from the control's non-public
                // _visibleColumns field, falling back to an empty array if that field is absent or
                // not a string[]; a list cached from VisibleColumnsChanged then takes precedence.
                var settings = new WatchListSettings
                {
                    Symbols = _watchControl.GetWatchedSymbols().ToList(),
                    VisibleColumns = _watchControl?.GetType().GetField("_visibleColumns", BindingFlags.NonPublic | BindingFlags.Instance) == null
                        ? Array.Empty<string>()
                        : (_watchControl?.GetType().GetField("_visibleColumns", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(_watchControl) as string[] ?? Array.Empty<string>())
                };

                // prefer cached visible columns (from event) if we have them
                if (_cachedVisibleColumns != null) settings.VisibleColumns = _cachedVisibleColumns;

                // Writes indented JSON over the whole file; an I/O error is logged and the save is
                // skipped.
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsPath, json);
            }
            catch (Exception ex)
            {
                try { Logger.LogException(ex, "SaveWatchListSettings"); } catch { }
            }
        }

        /// <summary>
        /// Keys are copied with ToArray before Clear, so a failure while reading the dictionary
        /// leaves the previous suggestions in place.
        /// </summary>
        private void RefreshAutoCompleteSource()
        {
            try
            {
                // use the dictionary keys as suggestions (uppercase expected)
                var symbols = DataProcessor._symbols.Keys.ToArray();
                _acSource.Clear();
                _acSource.AddRange(symbols);
            }
            catch
            {
                // ignore failures quietly
            }
        }

        /// <summary>
        /// Keeps the text to uppercase A-Z, digits, underscore and hyphen. Example: "AB.C" with the
        /// caret at 4 becomes "ABC" with the caret at min(3,4)=3. Assigning Text raises TextChanged
        /// again, but the filtered text is then unchanged, so it stops after one pass.
        /// </summary>
        private void TxtSymbol_TextChanged(object sender, EventArgs e)
        {
            if (txtSymbol == null) return;

            // Caret position is captured before Text is replaced, because assigning Text resets
            // it.
            int selStart = txtSymbol.SelectionStart;
            string original = txtSymbol.Text ?? string.Empty;
            string upper = original.ToUpperInvariant();
            string filtered = _allowedChars.Replace(upper, string.Empty);

            if (filtered != upper)
            {
                txtSymbol.Text = filtered;
                txtSymbol.SelectionStart = Math.Min(filtered.Length, selStart);
            }
            else if (!string.Equals(txtSymbol.Text, filtered, StringComparison.Ordinal))
            {
                txtSymbol.Text = filtered;
                txtSymbol.SelectionStart = Math.Min(filtered.Length, selStart);
            }
        }

        private void TxtSymbol_GotFocus(object sender, EventArgs e)
        {
            // refresh suggestions when user focuses the box so dictionary updates are shown
            RefreshAutoCompleteSource();
        }

        // handle Enter key directly in txtSymbol
        private void TxtSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled plus SuppressKeyPress keeps the Enter character out of the single-line
            // textbox.
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true; // also suppress beep

                TryAddSymbolFromTextbox();
            }
        }

        private void btnAddSymbol_Click(object sender, EventArgs e)
        {
            TryAddSymbolFromTextbox();
        }

        private void TryAddSymbolFromTextbox()
        {
            // Input is trimmed and uppercased before the empty check; characters outside the
            // allowed set are then stripped.
            var txt = (txtSymbol?.Text ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(txt)) return;

            // sanitize just in case
            txt = _allowedChars.Replace(txt, string.Empty);

            // if there's an existing symbol in dictionary with same key (case-insensitive) use that exact key
            var existing = DataProcessor._symbols.Keys.FirstOrDefault(k => string.Equals(k, txt, StringComparison.OrdinalIgnoreCase));
            // A dictionary key that matches case-insensitively keeps its exact spelling; otherwise
            // the sanitised text is added even if the dictionary does not hold it.
            var toAdd = existing ?? txt;

            _watchControl?.AddSymbols(new[] { toAdd });

            // refresh suggestions (dictionary may include new symbols)
            RefreshAutoCompleteSource();

            // Clearing raises TextChanged, which finds nothing to filter; Focus lets the next
            // symbol be typed straight away.
            txtSymbol.Text = string.Empty;
            txtSymbol.Focus();

            // Saves explicitly after each add, in addition to any save triggered by
            // WatchedSymbolsChanged.
            SaveWatchListSettings();
        }

        private void OnWatchedSymbolsChanged(string[] symbols)
        {
            // save immediately whenever the control's watched symbols change
            SaveWatchListSettings();
        }

        // control visible column list
        private void OnVisibleColumnsChanged(string[] columns)
        {
            // update cache and save settings
            _cachedVisibleColumns = columns ?? Array.Empty<string>();
            // A null list is cached as empty, so later saves write an empty column list instead of
            // falling back to reflection.
            SaveWatchListSettings();
        }

        /// <summary>
        /// Closing a form opened with Show disposes it, so the next call builds a new instance that
        /// reloads settings from the file.
        /// </summary>
        public static void ShowWatchlistForm()
        {
            if (reference == null || reference.IsDisposed)
            {
                reference = new WatchListForm();
            }
            reference.Show();
            reference.BringToFront();
        }

        /// <summary>
        /// components is never assigned here; child controls, including the watch control, are
        /// disposed by the base Form through its Controls collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CharacterCasing.Upper already uppercases typed letters, so TxtSymbol_TextChanged mostly
        /// strips disallowed characters from typed or pasted text.
        /// </summary>
        private void InitializeComponent()
        {
            txtSymbol = new System.Windows.Forms.TextBox();
            btnAddSymbol = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // txtSymbol
            // 
            txtSymbol.Location = new System.Drawing.Point(12, 7);
            txtSymbol.Name = "txtSymbol";
            txtSymbol.Size = new System.Drawing.Size(200, 23);
            txtSymbol.TabIndex = 1;
            txtSymbol.CharacterCasing = CharacterCasing.Upper;
            // btnAddSymbol
            // 
            btnAddSymbol.Location = new System.Drawing.Point(220, 6);
            btnAddSymbol.Name = "btnAddSymbol";
            btnAddSymbol.Size = new System.Drawing.Size(90, 25);
            btnAddSymbol.TabIndex = 2;
            btnAddSymbol.Text = "Ekle";  
            btnAddSymbol.UseVisualStyleBackColor = true;
            btnAddSymbol.Click += new System.EventHandler(btnAddSymbol_Click);
            // WatchListForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(btnAddSymbol);
            Controls.Add(txtSymbol);
            Name = "WatchListForm";
            Text = "WatchListForm";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
