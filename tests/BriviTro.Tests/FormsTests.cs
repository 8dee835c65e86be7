/*
 * Drives SettingsForm and WatchListForm through their controls, found by name, and checks both
 * what the controls show and what was saved to disk. The settings test edits the endpoint list,
 * whose order is the connect priority, counts the message boxes raised for refused input, and
 * reloads AppSettings after saving. The watch list test adds a symbol from typed text and checks
 * that symbols and visible columns survive closing and reopening the window. It also uses the row
 * menu to turn tracing on and off and to remove the symbol.
 */
namespace BriviTro.Tests
{
    /// <summary>The settings dialog and the watch list, driven through their controls.</summary>
    public class FormsTests
    {
        /// <summary>
        /// Item texts as shown, for comparing the whole list in order.
        /// </summary>
        private static string[] Items(ListBox list) => list.Items.Cast<object>().Select(i => i.ToString()).ToArray();

        [Fact]
        public void SettingsDialog_EditsEndpointsInPriorityOrder_RefusesBadInput_AndSaves()
        {
            Ui.ResetSettings(1, 2);
            // With hosts a and b the list reads a:1 and b:2, and the first entry is selected into
            // the host and port fields.
            AppSettings.Instance.StreamServerEndpoints[0].Host = "a";
            AppSettings.Instance.StreamServerEndpoints[1].Host = "b";
            using var watcher = Ui.Watch<Form>();
            var dialog = new SettingsForm();
            dialog.Show();
            var list = Ui.Find<ListBox>(dialog, "lstEndpoints");
            var host = Ui.Find<TextBox>(dialog, "txtHost");
            var port = Ui.Find<NumericUpDown>(dialog, "numPort");
            void Press(string button) => Ui.Find<Button>(dialog, button).PerformClick();
            Assert.Equal(new[] { "a:1", "b:2" }, Items(list));
            Assert.Equal(("a", 1m), (host.Text, port.Value));

            // A blank host and a duplicate of a:1 are each refused with a message box, which gives
            // two.
            host.Text = " ";
            Press("btnAdd");
            host.Text = "a";
            port.Value = 1;
            Press("btnAdd");
            Assert.Equal(2, watcher.MessageBoxes);
            // Adding c:3 gives a:1, b:2, c:3; moving index 2 up gives a:1, c:3, b:2; moving index
            // 0 down gives c:3, a:1, b:2.
            host.Text = "c";
            port.Value = 3;
            Press("btnAdd");
            list.SelectedIndex = 2;
            Press("btnUp");
            list.SelectedIndex = 0;
            Press("btnDown");
            Assert.Equal(new[] { "c:3", "a:1", "b:2" }, Items(list));
            // Selecting b:2 loads its port, so changing only the host updates the entry to d:2;
            // removing index 0 then drops c:3.
            list.SelectedIndex = 2;
            host.Text = "d";
            Press("btnUpdate");
            list.SelectedIndex = 0;
            Press("btnRemove");
            Assert.Equal(new[] { "a:1", "d:2" }, Items(list));

            var time = Ui.Find<TextBox>(dialog, "txtYRNewTime");
            // 25:00 is refused with a third message box, while 06:30 is appended after the
            // existing times without sorting.
            time.Text = "25:00";
            Press("btnYRAddTime");
            time.Text = "06:30";
            Press("btnYRAddTime");
            Assert.Equal(3, watcher.MessageBoxes);

            // Save closes and disposes the dialog. Reloading from disk shows the list was saved,
            // and the first endpoint also became StreamServerIP and StreamServerPort.
            Press("btnSave");
            Assert.True(dialog.IsDisposed);
            AppSettings.Load();
            var s = AppSettings.Instance;
            Assert.Equal(new[] { "a:1", "d:2" }, s.StreamServerEndpoints.Select(e => e.ToString()));
            Assert.Equal(("a", 1), (s.StreamServerIP, s.StreamServerPort));
            Assert.Equal(new[] { "05:00", "09:20", "06:30" }, s.YRScheduledTimes);
        }

        [Fact]
        public void WatchList_AddsFilteredSymbol_KeepsSymbolsAndColumns_AndRowMenuTracesAndRemoves()
        {
            var settingsFile = Path.Combine(AppContext.BaseDirectory, "WatchListSettings.json");
            // Starts without saved watch list settings.
            File.Delete(settingsFile);
            // The symbol is put straight into the shared store that the watch list reads.
            DataProcessor._symbols["WATCHME"] = new Symbol("WATCHME") { Prefix = "IMKBH", High = 3 };

            WatchListForm.ShowWatchlistForm();
            var box = Ui.Find<TextBox>(WatchListForm.reference, "txtSymbol");
            // The text is uppercased and the dot and exclamation mark are removed as it is set, so
            // watch.me! becomes WATCHME.
            box.Text = "watch.me!";
            Assert.Equal("WATCHME", box.Text);
            Ui.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            var grid = WatchListForm.reference.Controls.OfType<SymbolWatchListControl>().Single();
            Assert.Equal(new[] { "WATCHME" }, grid.GetWatchedSymbols());
            // Adding a symbol saves the settings file at once, with the default columns including
            // LastPrice.
            Assert.Contains("LastPrice", File.ReadAllText(settingsFile));

            // A right click at y 5 lands on the header and opens the column menu, where clicking
            // High makes that column visible.
            Ui.Raise(grid, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Ui.Field<ContextMenuStrip>(grid, "_headerContextMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == "High").PerformClick();
            WatchListForm.reference.Close();

            // Reopening reads the file back, and both the symbol and the High column are restored.
            WatchListForm.ShowWatchlistForm();
            grid = WatchListForm.reference.Controls.OfType<SymbolWatchListControl>().Single();
            Assert.Equal(new[] { "WATCHME" }, grid.GetWatchedSymbols());
            Assert.Contains("High", Ui.Field<string[]>(grid, "_visibleColumns"));

            var rowMenu = Ui.Field<ContextMenuStrip>(grid, "_contextMenu");
            // At y 30 the click lands on the first data row; the first row menu item turns tracing
            // on, and the same item turns it off again.
            Ui.Raise(grid, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 30, 0));
            rowMenu.Items[0].PerformClick();
            Assert.True(SymbolTraceLogger.IsLogging("WATCHME"));
            Ui.Raise(grid, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 30, 0));
            rowMenu.Items[0].PerformClick();
            Assert.False(SymbolTraceLogger.IsLogging("WATCHME"));
            Ui.Raise(grid, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 30, 0));
            // Removing the symbol also saves the file, which then no longer names it.
            rowMenu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Sembolü Sil").PerformClick();

            Assert.Empty(grid.GetWatchedSymbols());
            Assert.DoesNotContain("WATCHME", File.ReadAllText(settingsFile));
            WatchListForm.reference.Close();

            // A symbol saved in lowercase with spaces, and the last visible column hidden.
            File.WriteAllText(settingsFile, "{\"Symbols\": [\" watchme\"], \"VisibleColumns\": [\"Code\"]}");
            WatchListForm.ShowWatchlistForm();
            grid = WatchListForm.reference.Controls.OfType<SymbolWatchListControl>().Single();
            // The saved name, lowercase and with a leading space, still loads as a row that can be
            // removed.
            Ui.Raise(grid, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 30, 0));
            Ui.Field<ContextMenuStrip>(grid, "_contextMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == "Sembolü Sil").PerformClick();
            Assert.Empty(grid.GetWatchedSymbols());
            var header = Ui.Field<ContextMenuStrip>(grid, "_headerContextMenu");
            // After clicking Code, the only visible column, a new right click on the header must
            // still open the header menu.
            header.Items.Cast<ToolStripItem>().Single(i => i.Text == "Code").PerformClick();
            header.Close();
            Ui.Raise(grid, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Assert.True(header.Visible);
            WatchListForm.reference.Close();
        }
    }
}
