/*
 * Draws a grid with one row per watched symbol code and one column per chosen Symbol property,
 * reading each row's data from the _symbols lookup by code. A WinForms timer, started by
 * StartUpdating, compares each visible property with the value seen on the previous tick and
 * stores a short highlight end time for each cell that changed; OnPaint paints those cells yellow
 * until that time passes. Right-clicking the header opens a menu that toggles columns.
 * Right-clicking a row opens a menu that toggles tracing for that symbol or removes it. Column and
 * watch-list changes are reported through events that receive array copies.
 */
using static BriviTro.DataProcessor;
using static BriviTro.Logger;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Reflection;

namespace BriviTro
{
    public class SymbolWatchListControl : Control
    {
        /// <summary>
        /// Row order of the grid: index i in this list is row i, which HitTest, OnPaint and the row
        /// menu handlers all rely on.
        /// </summary>
        private readonly List<string> _watchedSymbols = new();
        /// <summary>
        /// Per symbol code, the last value seen for each property name; OnTimerTick compares fresh
        /// values against it to decide which cells flash.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> _previousValues = new();
        /// <summary>
        /// Per symbol code and property name, the time until which OnPaint draws that cell on the
        /// flash background.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, DateTime>> _flashEndTimes = new();

        private readonly System.Windows.Forms.Timer _updateTimer;
        private readonly ContextMenuStrip _contextMenu;
        private readonly ToolStripMenuItem _traceMenuItem;

        /// <summary>
        /// _visibleColumns and _properties are always reassigned together and name the same
        /// properties; _properties is what painting, hit testing and change detection use.
        /// </summary>
        private string[] _visibleColumns = Array.Empty<string>(); // başlangıçta boş
        private PropertyInfo[] _properties = Array.Empty<PropertyInfo>();

        // Tüm kullanılabilir sütunlar — A'dan Z'ye
        private readonly string[] _allPossibleColumns;

        // Right-click tracking
        private int _clickedRowIndex = -1;
        /// <summary>
        /// Set by the last right-click on a row and read later by the row menu handlers, which
        /// recheck the bounds because the list can change while the menu is open.
        /// </summary>
        private int _clickedColIndex = -1;

        // varsayılan satır yüksekliği
        private const int DefaultRowHeight = 22;
        private int RowHeight => DefaultRowHeight;

        // Header için sabit yükseklik
        private const int HeaderHeight = 24;

        // UI
        private readonly Font _font = new("Segoe UI", 9);
        private readonly SolidBrush _textBrush = new(Color.Black);
        private readonly SolidBrush _headerBrush = new(Color.FromArgb(240, 240, 240));
        private readonly SolidBrush _flashBrush = new(Color.Yellow);
        private readonly Pen _gridPen = new(Color.LightGray, 1);
        private readonly StringFormat _centerFormat = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        private readonly ContextMenuStrip _headerContextMenu = new();

        /// <summary>
        /// Every raise site passes a fresh array and swallows exceptions from handlers, so a
        /// failing subscriber cannot stop the state update or repaint that follows.
        /// </summary>
        public event Action<string[]>? WatchedSymbolsChanged;
        public event Action<string[]>? VisibleColumnsChanged; // sadece görünümü değiştirenler
        public event Action<string, bool>? TraceStatusChanged; // trace toggle için

        public SymbolWatchListControl()
        {
            // Kolon listesi — Symbol sınıfındaki gösterilebilir public property'ler
            _allPossibleColumns = typeof(Symbol).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => IsDisplayableType(p.PropertyType))
                .Select(p => p.Name)
                .OrderBy(n => n) // alfabetik sıralama
                .ToArray();

            // Varsayılan görünür kolonlar program başlangıcında
            SetVisibleColumns("Code", "LastPrice","BidPrice","AskPrice", "DayDiffPercent", "DayVolume");

            // Built after the defaults are set so the default columns start out checked.
            RebuildHeaderContextMenu();

            // Improve drawing performance
            SetStyle(ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.OptimizedDoubleBuffer, true);

            // A WinForms timer ticks on the UI thread, so OnTimerTick and OnPaint never touch the
            // dictionaries at the same time; it does not run until StartUpdating is called.
            _updateTimer = new System.Windows.Forms.Timer { Interval = 800 };
            _updateTimer.Tick += (s, e) => OnTimerTick();

            // Context Menu setup for symbol rows
            _contextMenu = new ContextMenuStrip();
            // Starts in the Start Trace state; OnMouseClick resyncs its text, check mark and
            // enabled state before every show.
            _traceMenuItem = new ToolStripMenuItem("Start Trace", null, OnTraceToggleClick) { Checked = false };
            _contextMenu.Items.Add(_traceMenuItem);
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add("Sembolü Sil", null, OnRemoveSymbolClick);

            MouseClick += OnMouseClick;
        }

        /// <summary>
        /// Recreates every item, so check marks match _visibleColumns at the time of the call;
        /// SetVisibleColumns does not call it, so each item resyncs its own mark after a click.
        /// </summary>
        private void RebuildHeaderContextMenu()
        {
            _headerContextMenu.Items.Clear();

            // Mevcut tüm sütunları menüye ekle (A'dan Z'ye sıralı)
            foreach (var col in _allPossibleColumns)
            {
                var menuItem = new ToolStripMenuItem(col)
                {
                    Checked = _visibleColumns.Contains(col) // seçili olanlar işaretli
                };

                menuItem.Click += (s, e) =>
                {
                    // ToolStripMenuItem does not toggle Checked on click by default, so this still
                    // holds the pre-click state and the handler flips visibility itself.
                    bool isCurrentlyChecked = menuItem.Checked; // tıklama öncesi durum

                    if (isCurrentlyChecked)
                    {
                        // Sütunu gizle → görünür sütunlardan çıkar
                        string[] newVisible = _visibleColumns.Where(c => c != col).ToArray();
                        SetVisibleColumns(newVisible); // SetVisibleColumns event'i tetikleyecek
                    }
                    else
                    {
                        // Sütunu göster → ekle
                        string[] newVisible = _visibleColumns.Concat(new[] { col }).ToArray();
                        SetVisibleColumns(newVisible);
                    }

                    // Read back from _visibleColumns rather than inverted, so the mark matches
                    // what SetVisibleColumns actually accepted.
                    menuItem.Checked = _visibleColumns.Contains(col);
                };

                _headerContextMenu.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Only these four exact types are offered as columns; bool, double, long and nullable
        /// properties never appear in the header menu.
        /// </summary>
        private static bool IsDisplayableType(Type t)
        {
            return t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(int);
        }

        /// <summary>
        /// Names that are not public instance properties of Symbol are dropped, and the result
        /// follows the order GetProperties returns, not the argument order. Unlike
        /// SetVisibleColumnList, it does not filter by displayable type and does not rebuild the
        /// header menu.
        /// </summary>
        public void SetVisibleColumns(params string[] columnNames)
        {
            // Null or empty clears every column; OnPaint then shows its placeholder text and
            // HitTest always returns false.
            if (columnNames == null || columnNames.Length == 0)
            {
                _visibleColumns = Array.Empty<string>();
                _properties = Array.Empty<PropertyInfo>();
            }
            else
            {
                // Symbol'den ilgili property'leri al
                var selected = typeof(Symbol).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => columnNames.Contains(p.Name))
                    .ToArray();

                // Names are read back from the matched properties, so a name passed twice yields
                // one column.
                _visibleColumns = selected.Select(p => p.Name).ToArray();
                _properties = selected;
            }

            // Sadece görünürlük değişti → VisibleColumnsChanged tetikle
            try { VisibleColumnsChanged?.Invoke(_visibleColumns.ToArray()); } catch { }
            Invalidate();
        }

        /// <summary>
        /// Configuration'dan gelen visibleColumns listesi ile görünür kolonları günceller.
        /// allPossibleColumns'taki kolonlarla kesişimi alır.
        /// </summary>
        public void SetVisibleColumnList(string[] columnNames)
        {
            // Null is treated as an empty list, which hides every column.
            if (columnNames == null) columnNames = Array.Empty<string>();

            // Sadece allPossibleColumns'ta olan kolonları filtrele
            var validColumns = _allPossibleColumns.Intersect(columnNames).ToArray();

            // Intersect keeps the alphabetical order of _allPossibleColumns and drops duplicates,
            // so the event reports names alphabetically. _properties below is rebuilt in
            // GetProperties order, and painting and hit testing follow that order.
            _visibleColumns = validColumns;
            var selected = typeof(Symbol).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => _visibleColumns.Contains(p.Name))
                .ToArray();
            _properties = selected;

            // Context menu'yü güncelle — hangi sütunlar işaretli olacak
            RebuildHeaderContextMenu();

            try { VisibleColumnsChanged?.Invoke(_visibleColumns.ToArray()); } catch { }
            Invalidate();
        }

        /// <summary>
        /// Dinlenecek semboller ekler — art arda çağrılabilir, mevcutlara ekler
        /// </summary>
        public void AddSymbols(params string[] symbolCodes)
        {
            if (symbolCodes == null) return;

            bool changed = false;
            foreach (var code in symbolCodes)
            {
                // Blank entries are skipped; codes are stored exactly as given, with no trimming
                // or case change, so "abc" and "ABC" become two rows.
                if (string.IsNullOrWhiteSpace(code))
                {  
                    continue;
                }

                if (!_watchedSymbols.Contains(code))
                {
                    _watchedSymbols.Add(code);
                    // A fresh empty baseline means the first tick sees every visible non-null
                    // value as changed, so the new row's cells flash once.
                    _previousValues[code] = new Dictionary<string, object>();
                    _flashEndTimes[code] = new Dictionary<string, DateTime>();
                    changed = true;
                }
            }

            // The event and the repaint happen only when at least one code was actually new.
            if (changed)
            {
                try { WatchedSymbolsChanged?.Invoke(GetWatchedSymbols()); } catch { }
                Invalidate();
            }
        }

        /// <summary>
        /// Belirtilen sembolleri izleme listesinden kaldırır
        /// </summary>
        public void RemoveSymbols(params string[] symbolCodes)
        {
            // A code stored as given (lowercase or with spaces, by AddSymbols or SetWatchedSymbols)
            // is removed as it stands; any other code is trimmed and uppercased before lookup.
            if (symbolCodes == null) return;

            bool changed = false;
            foreach (var code in symbolCodes)
            {
                if (string.IsNullOrWhiteSpace(code)) continue;
                string normalized = _watchedSymbols.Contains(code) ? code : code.Trim().ToUpperInvariant();

                // Dropping both dictionary entries discards the symbol's history, so re-adding it
                // later starts from an empty baseline.
                if (_watchedSymbols.Remove(normalized))
                {
                    _previousValues.Remove(normalized);
                    _flashEndTimes.Remove(normalized);
                    changed = true;
                }
            }

            if (changed)
            {
                try { WatchedSymbolsChanged?.Invoke(GetWatchedSymbols()); } catch { }
                Invalidate();
            }
        }

        /// <summary>
        /// Raises WatchedSymbolsChanged even when the list was already empty.
        /// </summary>
        public void Clear()
        {
            _watchedSymbols.Clear();
            _previousValues.Clear();
            _flashEndTimes.Clear();
            try { WatchedSymbolsChanged?.Invoke(GetWatchedSymbols()); } catch { }
            Invalidate();
        }

        public string[] GetWatchedSymbols() => _watchedSymbols.ToArray();

        /// <summary>
        /// Replaces the whole list. Unlike AddSymbols there is no duplicate check, so a repeated
        /// code gets two rows that share one entry in each dictionary. Null gives an empty list and
        /// still raises the event.
        /// </summary>
        public void SetWatchedSymbols(IEnumerable<string> symbols)
        {
            _watchedSymbols.Clear();
            _previousValues.Clear();
            _flashEndTimes.Clear();

            if (symbols != null)
            {
                foreach (var s in symbols)
                {
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    _watchedSymbols.Add(s);
                    _previousValues[s] = new Dictionary<string, object>();
                    _flashEndTimes[s] = new Dictionary<string, DateTime>();
                }
            }

            try { WatchedSymbolsChanged?.Invoke(GetWatchedSymbols()); } catch { }
            Invalidate();
        }

        #region Event Handlers

        private void OnMouseClick(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Any right-click in the top HeaderHeight pixels counts as a header click,
                // whatever its x position.
                if (e.Y < HeaderHeight)
                {
                    // Shown with no visible columns too, so hidden columns can be brought back.
                    if (_allPossibleColumns.Length > 0)
                        _headerContextMenu.Show(this, e.Location);
                }
                else
                {
                    // Hit test for symbol rows
                    if (HitTest(e.X, e.Y, out int rowIndex, out int colIndex))
                    {
                        _clickedRowIndex = rowIndex;
                        _clickedColIndex = colIndex;

                        // Update trace menu state to reflect current symbol
                        try
                        {
                            // If querying the logger throws, the trace item is disabled but the
                            // menu still opens so the symbol can be removed.
                            if (_clickedRowIndex >= 0 && _clickedRowIndex < _watchedSymbols.Count)
                            {
                                string symbol = _watchedSymbols[_clickedRowIndex];
                                // Re-read on every show, so the menu reflects tracing started or
                                // stopped elsewhere.
                                bool isTracing = SymbolTraceLogger.IsLogging(symbol);
                                _traceMenuItem.Text = isTracing ? "Stop Trace" : "Start Trace";
                                _traceMenuItem.Checked = isTracing;
                                _traceMenuItem.Enabled = true;
                            }
                            else
                            {
                                _traceMenuItem.Enabled = false;
                            }
                        }
                        catch
                        {
                            _traceMenuItem.Enabled = false;
                        }

                        _contextMenu.Show(this, e.Location);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for a body cell that lies over a listed symbol and a visible column;
        /// both outs stay -1 when no columns are configured.
        /// </summary>
        private bool HitTest(int x, int y, out int rowIndex, out int colIndex)
        {
            rowIndex = colIndex = -1;
            if (_properties.Length == 0) return false;

            // Every column has the same width, Width divided by the column count with the
            // remainder ignored, as in OnPaint. Example: Width 600 with 6 columns gives 100; a
            // click at (250, 70) gives colIndex 2 and (70 - 24) / 22 = 2 for rowIndex.
            int colWidth = Width / Math.Max(1, _properties.Length);
            if (colWidth == 0) return false;

            colIndex = x / colWidth;
            // Clicks in the leftover pixels on the right miss: Width 605 with 6 columns gives
            // width 100, so x 602 yields colIndex 6 and returns false.
            if (colIndex >= _properties.Length) return false;

            // The header check is repeated here so that a header click never reports a row,
            // whoever calls HitTest.
            if (y < HeaderHeight) return false; // clicked header

            int relY = y - HeaderHeight;
            rowIndex = relY / RowHeight;

            // Clicks below the last row give a rowIndex past the end of the list and return false.
            return rowIndex >= 0 && rowIndex < _watchedSymbols.Count;
        }

        #endregion

        #region Drawing

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.Clear(BackColor);

            int columnCount = _properties.Length;
            int rowCount = _watchedSymbols.Count;

            if (columnCount == 0)
            {
                g.DrawString("No columns configured.", _font, Brushes.Gray, ClientRectangle);
                return;
            }

            // Integer division, as in HitTest, so the two agree on cell edges; any remainder strip
            // on the right stays background.
            int colWidth = Width / columnCount;
            if (colWidth == 0) return;

            // Calculate total height = header + rows
            int totalHeight = HeaderHeight + rowCount * RowHeight;
            // Rows are drawn only while their top edge is inside the control; there is no
            // scrolling, so symbols below the bottom edge are not shown.
            int visibleHeight = Math.Min(totalHeight, Height);

            // Draw header
            for (int col = 0; col < columnCount; col++)
            {
                var rect = new Rectangle(col * colWidth, 0, colWidth, HeaderHeight);
                g.FillRectangle(_headerBrush, rect);
                g.DrawRectangle(_gridPen, rect);
                g.DrawString(_properties[col].Name, _font, _textBrush, rect, _centerFormat);
            }

            // Draw rows
            for (int row = 0; row < rowCount; row++)
            {
                int rowY = HeaderHeight + row * RowHeight;
                if (rowY >= visibleHeight) break; // Don't draw beyond visible area

                string code = _watchedSymbols[row];
                // A code with no data entry leaves data null; the row then shows the code in the
                // first column and "-" elsewhere, whichever property the first column holds.
                _symbols.TryGetValue(code, out var data);

                for (int col = 0; col < columnCount; col++)
                {
                    var rect = new Rectangle(col * colWidth, rowY, colWidth, RowHeight);
                    g.FillRectangle(Brushes.White, rect);
                    g.DrawRectangle(_gridPen, rect);

                    string text;
                    if (data != null)
                    {
                        var val = _properties[col].GetValue(data);
                        // DateTime shows the time of day only, and DateTime.MinValue falls through
                        // to the default ToString. Decimals keep up to five decimals without
                        // trailing zeros: 12.50m shows "12.5", 1.234567m shows "1.23457". Null
                        // shows "-".
                        text = val switch
                        {
                            DateTime dt when dt != DateTime.MinValue => dt.ToString("HH:mm:ss"),
                            decimal dec => dec.ToString("0.#####"),
                            _ => val?.ToString() ?? "-"
                        };
                    }
                    else
                    {
                        text = (col == 0) ? code : "-";
                    }

                    // A cell flashes only while DateTime.Now is before its stored end time; the
                    // highlight stays on screen until the next repaint after that, normally the
                    // next timer tick.
                    bool isFlashing = _flashEndTimes.TryGetValue(code, out var colFlashes) &&
                                      colFlashes.TryGetValue(_properties[col].Name, out var end) &&
                                      DateTime.Now < end;

                    var brush = isFlashing ? Brushes.Black : _textBrush;
                    var bg = isFlashing ? _flashBrush : Brushes.White;

                    g.FillRectangle(bg, rect);
                    g.DrawRectangle(_gridPen, rect);
                    g.DrawString(text, _font, brush, rect, _centerFormat);
                }
            }
        }

        #endregion

        #region Timer Tick

        private void OnTimerTick()
        {
            foreach (var code in _watchedSymbols.ToArray())
            {
                // Symbols without data are skipped and keep their stored previous values
                // unchanged.
                if (!_symbols.TryGetValue(code, out var data))
                {
                    continue;
                }

                if (!_previousValues.TryGetValue(code, out var prevValues))
                {
                    prevValues = new Dictionary<string, object>();
                    _previousValues[code] = prevValues;
                }

                if (!_flashEndTimes.TryGetValue(code, out var flashEnds))
                {
                    flashEnds = new Dictionary<string, DateTime>();
                    _flashEndTimes[code] = new Dictionary<string, DateTime>();
                }

                // Only visible columns are compared, so a column shown later has no stored value,
                // compares against null and flashes on its first tick.
                foreach (var prop in _properties)
                {
                    var newVal = prop.GetValue(data);
                    prevValues.TryGetValue(prop.Name, out var oldVal);

                    // Equals compares boxed values by value, so an unchanged decimal does not
                    // flash; a null value with no stored value does not flash either.
                    if (!Equals(newVal, oldVal))
                    {
                        prevValues[prop.Name] = newVal!;
                        // Each change keeps the cell highlighted for 200 ms; the Invalidate below
                        // repaints right away, so the highlight shows even though the timer period
                        // is 800 ms.
                        flashEnds[prop.Name] = DateTime.Now.AddMilliseconds(200);
                    }
                }
            }

            Invalidate();
        }

        #endregion

        #region Context Menu Actions

        /// <summary>
        /// Removes the row under the last right-click through RemoveSymbols, so the event and
        /// repaint follow as usual.
        /// </summary>
        private void OnRemoveSymbolClick(object? sender, EventArgs e)
        {
            if (_clickedRowIndex >= 0 && _clickedRowIndex < _watchedSymbols.Count)
            {
                string code = _watchedSymbols[_clickedRowIndex];
                RemoveSymbols(code);
            }
        }

        /// <summary>
        /// Decides from the logger's current state rather than from the menu item, so the toggle
        /// stays correct even if tracing changed since the menu opened.
        /// </summary>
        private void OnTraceToggleClick(object? sender, EventArgs e)
        {
            if (_clickedRowIndex < 0 || _clickedRowIndex >= _watchedSymbols.Count) return;
            string symbol = _watchedSymbols[_clickedRowIndex];

            try
            {
                bool wasTracing = SymbolTraceLogger.IsLogging(symbol);
                if (wasTracing)
                {
                    SymbolTraceLogger.DisableLogging(symbol);
                    _traceMenuItem.Text = "Start Trace";
                    _traceMenuItem.Checked = false;
                    try { Logger.LogInfo("Symbol trace stopped: " + symbol); } catch { }
                }
                else
                {
                    SymbolTraceLogger.EnableLogging(symbol);
                    _traceMenuItem.Text = "Stop Trace";
                    _traceMenuItem.Checked = true;
                    try { Logger.LogInfo("Symbol trace started: " + symbol); } catch { }
                }
                // Reports the new state, the opposite of wasTracing; skipped when Enable or
                // Disable throws, because control jumps to the catch.
                try { TraceStatusChanged?.Invoke(symbol, !wasTracing); } catch { }
            }
            catch (Exception ex)
            {
                try { Logger.LogException(ex, "OnTraceToggleClick"); } catch { }
            }
        }

        #endregion

        #region Startup

        /// <summary>
        /// Change detection, flashing and periodic repaints happen only while the timer runs.
        /// </summary>
        public void StartUpdating() => _updateTimer.Start();
        public void StopUpdating() => _updateTimer.Stop();

        /// <summary>
        /// Disposes the timer, both menus and every GDI object the control created before the base
        /// class disposes itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _updateTimer?.Dispose();
                _contextMenu?.Dispose();
                _headerContextMenu?.Dispose();
                _font?.Dispose();
                _textBrush?.Dispose();
                _headerBrush?.Dispose();
                _flashBrush?.Dispose();
                _gridPen?.Dispose();
                _centerFormat?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
