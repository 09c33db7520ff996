/*
 * Finds and sets the game client folder for the setup form, and also keeps up the fonts of the mod
 * tree and runs the form's self-checks. FindGame runs discovery on a worker task and handles the
 * result back on the UI thread. Depending on whether the search was manual and how many folders
 * came back, it sets folder.Text itself, opens the owner-drawn drop-down from ShowGamePicker,
 * shows a modal list, or calls PickFolder. PickFolder is the shared fallback for browsing and
 * checks a folder before writing it. FitTreeRows and DisposeGroupFonts share ownership of the bold
 * fonts on category nodes, which are the nodes whose Tag is null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Threading.Tasks;

internal partial class SetupForm : LauncherWindow
{
    /// <summary>
    /// Lists the found folders in a drop-down under the client button, with one extra last row for
    /// browsing by hand. The fonts and the popup are disposed only after it closes.
    /// </summary>
    private void ShowGamePicker(List<string> paths)
    {
        // The button is found by its accessible name among the form's direct controls, and First
        // throws if none matches.
        LauncherButton gameButton = Controls.OfType<LauncherButton>().First(delegate (LauncherButton button) { return button.AccessibleName == "Вибрати клієнт гри"; });
        List<string> rows = new List<string>(paths);
        // null marks the trailing browse row. The draw and choose handlers test rows for null, not
        // the empty string placed in Items.
        rows.Add(null);
        int rowHeight = 52;
        // The width runs from the folder box's left edge to the button's right edge plus 12, and
        // is never less than 380. For example, folder.Left 40 and button Right 600 give 572.
        int width = Math.Max(380, gameButton.Right - folder.Left + 12);
        // The height fits every row without scrolling. Three paths plus the browse row give 4 × 52
        // = 208 pixels.
        ListBox box = new ListBox { DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = rowHeight, BackColor = LauncherTheme.Panel, ForeColor = LauncherTheme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false, Size = new Size(width, rowHeight * rows.Count) };
        foreach (string row in rows) box.Items.Add(row ?? "");
        // hot is the index of the hovered row, or -1 for none. The draw and mouse handlers below
        // share it.
        int hot = -1;
        Font titleFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        Font pathFont = new Font("Segoe UI", 8.5f);
        box.DrawItem += delegate (object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = e.Bounds;
            string path = rows[e.Index];
            // The match ignores case, so a path that differs from folder.Text only in letter case
            // still gets the marker and the check.
            bool current = path != null && string.Equals(path, folder.Text, StringComparison.OrdinalIgnoreCase);
            using (SolidBrush background = new SolidBrush(e.Index == hot ? Color.FromArgb(43, 46, 54) : LauncherTheme.Panel))
                graphics.FillRectangle(background, bounds);
            if (current)
            {
                // A gold bar 3 pixels wide on the left edge, inset 8 pixels at the top and bottom.
                using (SolidBrush marker = new SolidBrush(LauncherTheme.Gold))
                    graphics.FillRectangle(marker, bounds.X, bounds.Y + 8, 3, bounds.Height - 16);
            }
            if (path == null)
            {
                using (Pen separator = new Pen(LauncherTheme.Border))
                    graphics.DrawLine(separator, bounds.X + 12, bounds.Y, bounds.Right - 12, bounds.Y);
                // Centres a 16-pixel-high folder outline in the row. The polyline ends at its own
                // start point to close the shape.
                int iconTop = bounds.Y + (bounds.Height - 16) / 2;
                using (Pen icon = new Pen(LauncherTheme.Gold, 1.6f))
                {
                    graphics.DrawLines(icon, new Point[]
                    {
                        new Point(bounds.X + 18, iconTop + 15), new Point(bounds.X + 18, iconTop + 1), new Point(bounds.X + 25, iconTop + 1),
                        new Point(bounds.X + 28, iconTop + 4), new Point(bounds.X + 37, iconTop + 4), new Point(bounds.X + 37, iconTop + 15),
                        new Point(bounds.X + 18, iconTop + 15)
                    });
                }
                TextRenderer.DrawText(graphics, "Вибрати папку самому…", titleFont, new Rectangle(bounds.X + 50, bounds.Y, bounds.Width - 60, bounds.Height), LauncherTheme.Gold, TextFormatFlags.VerticalCenter);
                return;
            }
            // A path row has two lines: the client name at 7 pixels down and the full path at 28
            // pixels in a smaller muted font. PathEllipsis shortens the middle of a long path.
            TextRenderer.DrawText(graphics, ClientName(path), titleFont, new Rectangle(bounds.X + 18, bounds.Y + 7, bounds.Width - 60, 20), current ? LauncherTheme.Gold : LauncherTheme.Text, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(graphics, path, pathFont, new Rectangle(bounds.X + 18, bounds.Y + 28, bounds.Width - 60, 18), LauncherTheme.Muted, TextFormatFlags.PathEllipsis);
            if (current)
            {
                using (Pen check = new Pen(LauncherTheme.Gold, 2f))
                {
                    // The check mark sits near the right edge, and only the current folder's row
                    // gets it.
                    graphics.DrawLines(check, new Point[] { new Point(bounds.Right - 34, bounds.Y + 26), new Point(bounds.Right - 28, bounds.Y + 32), new Point(bounds.Right - 18, bounds.Y + 20) });
                }
            }
        };
        // Repaints only when the hovered row changes, so moving inside one row causes no redraw.
        box.MouseMove += delegate (object sender, MouseEventArgs e)
        {
            int index = box.IndexFromPoint(e.Location);
            if (index != hot)
            {
                hot = index;
                box.Invalidate();
            }
        };
        box.MouseLeave += delegate (object sender, EventArgs e)
        {
            hot = -1;
            box.Invalidate();
        };
        box.Cursor = Cursors.Hand;
        // With 1 pixel of padding on a gold background, the gold shows as a border around the
        // list.
        ToolStripDropDown popup = new ToolStripDropDown { Padding = new Padding(1), BackColor = LauncherTheme.Gold };
        // AutoSize is off so the host keeps exactly the list's size.
        popup.Items.Add(new ToolStripControlHost(box) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = box.Size });
        // The popup closes first, then the row is acted on. An index outside rows, such as -1 from
        // a point on no item, only closes it.
        Action<int> choose = delegate (int index)
        {
            popup.Close();
            if (index < 0 || index >= rows.Count) return;
            if (rows[index] == null)
            {
                PickFolder();
                return;
            }
            // A listed path is written straight to folder.Text. Only the browse route goes through
            // the IsGameFolder check.
            folder.Text = rows[index];
        };
        box.MouseClick += delegate (object sender, MouseEventArgs e) { choose(box.IndexFromPoint(e.Location)); };
        // Enter chooses the selected row and Escape closes without choosing. Both are marked
        // handled.
        box.KeyDown += delegate (object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                choose(box.SelectedIndex);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                popup.Close();
                e.Handled = true;
            }
        };
        // Disposal is queued with BeginInvoke, so it runs after this Closed handler returns rather
        // than inside it.
        popup.Closed += delegate (object sender, ToolStripDropDownClosedEventArgs e)
        {
            LauncherTheme.ReleaseKeyboard(popup);
            BeginInvoke(new Action(delegate
            {
                popup.Dispose();
                titleFont.Dispose();
                pathFont.Dispose();
            }));
        };
        // The x offset puts the popup's right edge 2 pixels left of the button's right edge, so it
        // opens leftward, 4 pixels below the button. A 160-pixel button with width 572 gives x =
        // -414.
        popup.Show(gameButton, new Point(gameButton.Width - width - 2, gameButton.Height + 4));
        // Focus goes to the list so that Enter and Escape reach its KeyDown handler.
        box.Focus();
    }
    /// <summary>
    /// folder.Text changes only when a folder was picked and IsGameFolder accepts it. Cancelling
    /// leaves it as it was, and any exception is shown as a notice instead of being thrown.
    /// </summary>
    private void PickFolder()
    {
        try
        {
            string picked;
            // The Windows folder dialog aborts the Mono runtime, so elsewhere the program's own
            // folder dialog is used.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) picked = NativeFolderPicker.Pick(this, folder.Text);
            else using (GameFolderDialog dialog = new GameFolderDialog(folder.Text)) picked = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            if (picked == null) return;
            // A rejected folder only gets a notice, and the current folder stays.
            if (!NativeFolderPicker.IsGameFolder(picked))
            {
                LauncherNotice.ShowNotice("Вибери папку, що містить WorldOfTanks.exe та version.xml.", "Папка гри", this);
                return;
            }
            folder.Text = picked;
        }
        catch (Exception error)
        {
            LauncherNotice.ShowNotice(error.Message, "Не вдалося вибрати папку", this);
        }
    }
    /// <summary>
    /// When manual is true, any results open the drop-down picker and failure or no result opens
    /// PickFolder. An automatic search sets a single result silently, offers several in a modal
    /// dialog, and otherwise only updates the status line.
    /// </summary>
    private void FindGame(bool manual = false)
    {
        // finding stops overlapping searches. It is reset only inside the posted UI callback, so
        // it stays set if the form goes away before that callback runs.
        if (finding) return;
        finding = true;
        status.Text = "Шукаю папку гри…";
        Task.Run(() => Engine.DiscoverGames()).ContinueWith(delegate (Task<List<string>> task)
        {
            // This check runs on the worker thread, before BeginInvoke, which needs a live window
            // handle.
            if (IsDisposed || Disposing) return;
            // BeginInvoke throws InvalidOperationException when the form has no handle, for
            // instance if it closes between the check above and this call. The result is then
            // dropped.
            try
            {
                BeginInvoke(new Action(delegate
                {
                    finding = false;
                    // finding is cleared first so that a later search can start. A result that
                    // arrives while installing, running a utility or showing completion is
                    // discarded and leaves the folder unchanged.
                    if (installing || utilityBusy || completion.Visible || IsDisposed || Disposing) return;
                    if (task.IsFaulted)
                    {
                        if (manual)
                        {
                            PickFolder();
                            return;
                        }
                        status.Text = "Не вдалося знайти гру автоматично. Вибери папку вручну.";
                        return;
                    }
                    // Result is read only after IsFaulted was checked, so the discovery exception
                    // is not rethrown here.
                    List<string> found = task.Result;
                    if (found.Count == 0)
                    {
                        if (manual)
                        {
                            PickFolder();
                            return;
                        }
                        status.Text = "Гру не знайдено. Вибери папку кнопкою «Папка гри».";
                        return;
                    }
                    if (manual)
                    {
                        ShowGamePicker(found);
                        status.Text = "Знайдено клієнтів: " + found.Count;
                        return;
                    }
                    if (found.Count == 1)
                    {
                        folder.Text = found[0];
                        status.Text = "Папку гри знайдено автоматично.";
                        return;
                    }
                    // Several automatic results go to a modal list, and the using blocks dispose
                    // the dialog and the list afterwards.
                    using (LauncherWindow dialog = new LauncherWindow())
                    using (ListBox choices = new ListBox())
                    {
                        dialog.Text = "Вибери встановлений клієнт";
                        dialog.ClientSize = new Size(850, 260);
                        dialog.StartPosition = FormStartPosition.CenterParent;
                        dialog.BackColor = LauncherTheme.Panel;
                        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                        dialog.MaximizeBox = dialog.MinimizeBox = false;
                        choices.BackColor = LauncherTheme.Secondary;
                        choices.ForeColor = LauncherTheme.Text;
                        choices.BorderStyle = BorderStyle.None;
                        LauncherTheme.DarkScroll(choices);
                        choices.SetBounds(15, 15, 820, 170);
                        choices.HorizontalScrollbar = true;
                        foreach (string path in found) choices.Items.Add(path);
                        // The first path is preselected, then replaced below by the current folder
                        // if it is in the list.
                        choices.SelectedIndex = 0;
                        dialog.Controls.Add(choices);
                        LauncherButton accept = new LauncherButton { Text = "Вибрати", Location = new Point(700, 205), Size = new Size(130, 35), DialogResult = DialogResult.OK };
                        LauncherTheme.Button(accept, true);
                        dialog.Controls.Add(accept);
                        dialog.AcceptButton = accept;
                        LauncherButton cancel = new LauncherButton { Text = "Скасувати", Bounds = new Rectangle(550, 205, 130, 35), DialogResult = DialogResult.Cancel };
                        LauncherTheme.Button(cancel, false);
                        dialog.Controls.Add(cancel);
                        dialog.CancelButton = cancel;
                        // Retry is the result the other-folder button uses to ask for browsing.
                        LauncherIconButton other = new LauncherIconButton { IconKind = "folder", Text = "Інша папка…", Bounds = new Rectangle(15, 205, 170, 35), DialogResult = DialogResult.Retry };
                        LauncherTheme.Button(other, false);
                        dialog.Controls.Add(other);
                        int currentIndex = found.FindIndex(delegate (string path) { return string.Equals(path, folder.Text, StringComparison.OrdinalIgnoreCase); });
                        if (currentIndex >= 0) choices.SelectedIndex = currentIndex;
                        // Cancel or closing keeps folder.Text and still updates the status line.
                        // Retry returns early and does not.
                        DialogResult result = dialog.ShowDialog(this);
                        if (result == DialogResult.OK)
                        {
                            folder.Text = (string)choices.SelectedItem;
                        }
                        else if (result == DialogResult.Retry)
                        {
                            PickFolder();
                            return;
                        }
                    }
                    status.Text = "Знайдено клієнтів: " + found.Count;
                }));
            }
            catch (InvalidOperationException)
            {
            }
        });
    }
    /// <summary>
    /// Disposes the bold fonts that FitTreeRows gave to category nodes and clears NodeFont, so
    /// those nodes fall back to the tree's font. Mod nodes, which carry an XElement tag, are left
    /// alone.
    /// </summary>
    private void DisposeGroupFonts()
    {
        foreach (TreeNode node in list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Where(delegate (TreeNode item) { return item.Tag == null; }))
        {
            Font font = node.NodeFont;
            node.NodeFont = null;
            if (font != null) font.Dispose();
        }
    }
    /// <summary>
    /// Gives each category node a bold font in the tree's font family, then sets the row height
    /// from the tallest text.
    /// </summary>
    private void FitTreeRows()
    {
        foreach (TreeNode node in list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Where(delegate (TreeNode item) { return item.Tag == null; }))
        {
            Font current = node.NodeFont;
            // Top-level categories are 1 point larger than the tree font and nested ones match it.
            // A 9-point tree gives 10 and 9 points.
            float size = list.Font.Size + (node.Parent != null ? 0 : 1);
            // A font is rebuilt only when its family, bold style or size differs. Size counts as
            // equal within 0.05. Unchanged fonts are reused; TestFontsChangelogAndTabOrder checks this.
            if (current == null || current.FontFamily.Name != list.Font.FontFamily.Name || !(Math.Abs(current.Size - size) < 0.05f) || current.Style != FontStyle.Bold)
            {
                // The new font is assigned before the old one is disposed, so the node never holds
                // a disposed font.
                node.NodeFont = new Font(list.Font.FontFamily, size, FontStyle.Bold);
                if (current != null) current.Dispose();
            }
        }
        // Each node is measured with its own font or, if it has none, with the tree's font.
        // DefaultIfEmpty keeps Max from throwing on an empty tree.
        int textHeight = list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Select(delegate (TreeNode item) { return TextRenderer.MeasureText(item.Text, item.NodeFont ?? list.Font).Height; }).DefaultIfEmpty(list.Font.Height).Max();
        // Adds 12 pixels of padding with a minimum of 38. Text 20 pixels high gives 38, and text
        // 30 pixels high gives 42.
        list.ItemHeight = Math.Max(38, textHeight + 12);
    }
    /// <summary>
    /// Category nodes, which have no XElement tag, give false. Only a component whose exclusive
    /// attribute equals the literal gives true.
    /// </summary>
    private static bool IsHangar(TreeNode node)
    {
        XElement component = node.Tag as XElement;
        return component != null && (string)component.Attribute("exclusive") == "hangman-hangar";
    }
    /// <summary>
    /// Lazy: the Checked flags are read again each time the result is enumerated.
    /// </summary>
    private IEnumerable<TreeNode> SelectedNodes()
    {
        return allNodes.Where(delegate (TreeNode node) { return node.Checked; });
    }
    /// <summary>
    /// Calls the protected OnClick through reflection, so the Click handlers run without user
    /// input.
    /// </summary>
    private static void ClickForTest(Button button)
    {
        typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
    }
    /// <summary>
    /// Self-check at a fixed 1320×920 client size. It throws an Exception naming the first layout,
    /// theme, preview, hover or toggle check that fails.
    /// </summary>
    public void TestVisuals()
    {
        ClientSize = new Size(1320, 920);
        updateLayout();
        // Footer buttons are found by an exact Top of 826 after updateLayout. There must be
        // exactly two, install must be one of them, both must be the same height, and no other
        // visible button may sit at or below that line.
        Button[] footer = Controls.OfType<Button>().Where(delegate (Button button) { return button.Top == 826; }).ToArray();
        if (footer.Length != 2 || !footer.Contains(install) || footer.Select(delegate (Button button) { return button.Height; }).Distinct().Count() != 1 || Controls.OfType<Button>().Any(delegate (Button button) { return button.Visible && button.Top >= 826 && !footer.Contains(button); }))
            throw new Exception("Footer button alignment failed");
        HintTextBox search = Controls.OfType<HintTextBox>().Single();
        if (search.Width < 400 || search.Hint != "Пошук модів..." || search.Bottom >= selectedFilter.Top || selectedFilter.Bottom > list.Top)
            throw new Exception("Search polish layout failed");
        // The badge must equal the number of components that are recent by either added or
        // updated.
        if (recentFilter.BadgeCount != components.Count(delegate (XElement component) { return IsRecent(component, "added") || IsRecent(component, "updated"); })) throw new Exception("Filter badge count failed");
        if (list.BackColor != LauncherTheme.Panel || install.BackColor != LauncherTheme.Gold || !Controls.OfType<LauncherToggle>().Any()) throw new Exception("Launcher theme missing");
        // Uses the first mod with more than one preview. The cast assumes that every node in
        // allNodes carries an XElement.
        TreeNode modNode = allNodes.First(delegate (TreeNode node) { return ((XElement)node.Tag).Elements("preview").Count() > 1; });
        list.SelectedNode = modNode;
        if (previews.Count < 2 || picture.Image == null || !nextPicture.Enabled) throw new Exception("Preview card missing");
        ClickForTest(nextPicture);
        if (previewIndex != 1 || picture.Image == null) throw new Exception("Preview pagination failed");
        ClickForTest(previousPicture);
        if (previewIndex != 0) throw new Exception("Preview previous failed");
        if (picture.Parent == this || description.Parent != picture.Parent) throw new Exception("Preview must be contained in its card");
        int compactPreviewHeight = picture.Height;
        Rectangle normalConfigurationBounds = list.Bounds;
        Rectangle[] previewNavigationBounds = { previousPicture.Bounds, nextPicture.Bounds };
        // Sets the hover state without a mouse. The zoom view must fill the client area while the
        // arrows and the list keep their bounds.
        hoverPreview = true;
        updateHoverState();
        if (!zoomView.Visible || zoomView.Image == null || zoomView.Bounds != ClientRectangle) throw new Exception("Hover preview enlargement failed");
        if (previousPicture.Bounds != previewNavigationBounds[0] || nextPicture.Bounds != previewNavigationBounds[1]) throw new Exception("Hover moved preview arrows");
        // Saves a screenshot of the hovered state next to the executable.
        Engine.RenderPreview(this, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-hover-preview.png"));
        if (list.Bounds != normalConfigurationBounds || picture.Bottom > picture.Parent.ClientSize.Height) throw new Exception("Hover layout escaped card");
        hoverPreview = false; updateHoverState();
        if (picture.Height != compactPreviewHeight || picture.BackColor != Color.Transparent) throw new Exception("Hover preview restore failed");
        // Two clicks must turn cleanPrevious off and then on, so it has to start as true.
        LauncherToggle cleanupToggle = Controls.OfType<LauncherToggle>().Single();
        ClickForTest(cleanupToggle);
        if (cleanPrevious) throw new Exception("Cleanup toggle off failed");
        ClickForTest(cleanupToggle);
        if (!cleanPrevious) throw new Exception("Cleanup toggle on failed");
    }
    /// <summary>
    /// The callers below use this instead of Visible. Mono has no GetState and keeps the flag in
    /// its is_visible field.
    /// </summary>
    private static bool OwnVisible(Control control) { return OwnState(control, 0x0002, "is_visible"); }
    /// <summary>
    /// A control's own Enabled setting: under Mono a modal dialog disables its owner form, and
    /// Enabled then reads false for every child. Mono keeps the flag in its is_enabled field.
    /// </summary>
    private static bool OwnEnabled(Control control) { return OwnState(control, 0x0004, "is_enabled"); }
    /// <summary>
    /// Reads the control's own flag bit through GetState when that method exists. Otherwise it
    /// reads the named private Mono field.
    /// </summary>
    private static bool OwnState(Control control, int flag, string monoField) { var state = typeof(Control).GetMethod("GetState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); return state != null ? (bool)state.Invoke(control, new object[] { flag }) : (bool)typeof(Control).GetField(monoField, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(control); }
    public void TestFontsChangelogAndTabOrder()
    {
        TreeNode clickedMod = allNodes.First(delegate (TreeNode item) { return ((XElement)item.Tag).Elements("preview").Count() > 1; });
        list.SelectedNode = clickedMod;
        // Keeps each category node's current font so that reference equality afterwards proves
        // FitTreeRows reused it.
        var fontBefore = list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Where(delegate (TreeNode item) { return item.Tag == null; }).ToDictionary(delegate (TreeNode item) { return item; }, delegate (TreeNode item) { return item.NodeFont; });
        FitTreeRows();
        if (fontBefore.Any(delegate (KeyValuePair<TreeNode, Font> pair) { return !ReferenceEquals(pair.Value, pair.Key.NodeFont); })) throw new Exception("Unchanged category fonts recreated");
        // The changelog view is the one child of the preview card tagged "inline-history".
        Control historyView = picture.Parent.Controls.Cast<Control>().Single(delegate (Control item) { return Equals(item.Tag, "inline-history"); });
        Button historyButton = Controls.OfType<Button>().Single(delegate (Button item) { return item.Text.StartsWith("Що нового"); });
        ClickForTest(historyButton);
        // OwnVisible is used because Visible also reads false when a parent is hidden, and these
        // checks need each control's own setting.
        if (!OwnVisible(historyView) || OwnVisible(picture) || OwnVisible(nextPicture)) throw new Exception("Changelog obscured by preview");
        Engine.RenderPreview(this, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-inline-changelog-preview.png"));
        ClickForTest(historyButton);
        if (OwnVisible(historyView) || !OwnVisible(picture) || !OwnVisible(nextPicture)) throw new Exception("Preview not restored after changelog");
        // Disabling the card must make the arrow buttons read as disabled. Here plain Enabled is
        // the intended reading.
        picture.Parent.Enabled = false;
        if (nextPicture.Enabled || previousPicture.Enabled) throw new Exception("Preview children stay enabled with card disabled");
        picture.Parent.Enabled = true;
        // After 100 rounds of filtering and clearing, the tree must still hold exactly one node
        // per component.
        for (int repeat = 0; repeat < 100; repeat++) { FilterMods("лампа"); FilterMods(""); }
        if (list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Count(delegate (TreeNode item) { return item.Tag is XElement; }) != components.Count) throw new Exception("Repeated search lost mods");
        HintTextBox searchBox = Controls.OfType<HintTextBox>().Single();
        // Tab order must run folder, search, list, install. The description must not be a tab stop
        // and the picture must be one.
        if (folder.TabIndex >= searchBox.TabIndex || searchBox.TabIndex >= list.TabIndex || list.TabIndex >= install.TabIndex || description.TabStop || !picture.TabStop) throw new Exception("Keyboard navigation order failed");
    }
}
