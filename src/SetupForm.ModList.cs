/*
 * Handles the mod-selection side of the setup window: checking whether the chosen game folder is a
 * supported build, showing and dismissing the update overlay, and rebuilding the mod tree for
 * search and filters. Folder changes go through ScheduleCompatibility, which reads version.xml on
 * a worker thread and hands the result to ApplyCompatibility. RefreshGameCompatibility then
 * derives the install button state from the fields gameCompatible, installing, utilityBusy and the
 * overlay's visibility. FilterMods rebuilds the tree from allNodes, reusing the same node objects
 * so check states survive, and then refreshes the status text and the action counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

partial class SetupForm : LauncherWindow {
    /// <summary>
    /// Runs on a worker thread and returns (supported, message), where message is null only when
    /// the build is supported. Any exception, such as a missing or malformed version.xml or a
    /// missing meta element, is turned into the generic read-failure message.
    /// </summary>
    static Tuple<bool, string> ReadCompatibility(string path) {
        try {
            if (!NativeFolderPicker.IsGameFolder(path))
                return Tuple.Create(false, "Вибери папку World of Tanks.");
            XDocument version = XDocument.Load(Path.Combine(path, "version.xml"));
            string build = (string)version.Root.Element("version") ?? "";
            string catalog = (string)Engine.Catalog.Root.Attribute("version");
            // Both conditions must hold: the build must pass Engine.SupportedBuild, and the
            // meta/realm element must read exactly "EU" after trimming.
            bool supported = Engine.SupportedBuild(Engine.GameBuild(build.Trim()))
                             && ((string)version.Root.Element("meta").Element("realm") ?? "").Trim() == "EU";
            return Tuple.Create(supported, supported ? null : "WoT " + build.Trim() + " не підтримується. Натисни тут, щоб перевірити оновлення.");
        } catch {
            return Tuple.Create(false, "Не вдалося прочитати версію гри. Перевір папку.");
        }
    }
    void ApplyCompatibility(Tuple<bool, string> result) {
        // A warning left from the previous folder gives way to the selection count.
        if (result.Item1 && status.Text == compatibilityMessage) status.Text = "Вибрано " + SelectedNodes().Count() + " з " + allNodes.Count;
        // The status check above compares against the previous folder's message, so it has to run
        // before compatibilityMessage is overwritten.
        gameCompatible = result.Item1;
        compatibilityMessage = result.Item2;
        RefreshGameCompatibility();
    }
    void RefreshGameCompatibility() {
        // Install is enabled only when all four conditions hold. Every path that changes one of
        // them calls back here.
        install.Enabled = gameCompatible && !installing && !utilityBusy && (updatePanel == null || !updatePanel.Visible);
        if (!gameCompatible) {
            status.Text = compatibilityMessage;
            status.ForeColor = LauncherTheme.Gold;
            status.Cursor = Cursors.Hand;
        } else {
            status.ForeColor = LauncherTheme.Muted;
            status.Cursor = Cursors.Default;
        }
    }
    async void ScheduleCompatibility() {
        // Each call takes a new request number, and a result is applied only if no newer call has
        // started since. This way a slow read for an old folder cannot overwrite the verdict for
        // the current one.
        int request = ++compatibilityRequest;
        // The path is read on the UI thread before the work is handed to Task.Run.
        string path = folder.Text;
        // Install stays disabled while the read is in flight.
        gameCompatible = false;
        RefreshGameCompatibility();
        Tuple<bool, string> result = await Task.Run(() => ReadCompatibility(path));
        // The form may have been closed while the read ran.
        if (IsDisposed || request != compatibilityRequest) return;
        ApplyCompatibility(result);
    }
    public void TestCompatibilityGate(string root) {
        string file = Path.Combine(root, "version.xml");
        string original = File.ReadAllText(file);
        folder.Text = root;
        // The request number is bumped so that any pending background check is discarded and
        // cannot overwrite the results applied here.
        compatibilityRequest++;
        ApplyCompatibility(ReadCompatibility(root));
        if (!install.Enabled) throw new Exception("Supported game blocked");
        // This edits the real version.xml. The finally writes the saved text back, even if a check
        // throws.
        try {
            // Only the build string inside the file is rewritten, so the same folder now reads as
            // a different, unsupported build.
            File.WriteAllText(file, original.Replace("2.4.1.0", "2.5.0.0"));
            ApplyCompatibility(ReadCompatibility(root));
            if (install.Enabled || !status.Text.Contains("не підтримується")) throw new Exception("Unsupported game CTA enabled");
            TreeNode first = allNodes.First();
            // The checkbox is toggled and the list is filtered to prove that rebuilding the list
            // and updating the status do not erase the version warning.
            first.Checked = !first.Checked;
            FilterMods("xyz");
            if (!status.Text.Contains("не підтримується") || install.Enabled) throw new Exception("Version warning lost after filtering");
            FilterMods("");
            first.Checked = false;
        } finally { File.WriteAllText(file, original); }
        ApplyCompatibility(ReadCompatibility(root));
        if (!install.Enabled) throw new Exception("Supported game not restored");
    }
    void ShowUpdatePanel() {
        // Nothing is shown without a pending release, or while an install or a utility task is
        // running.
        if (availableUpdate == null || installing || utilityBusy) return;
        hoverTimer.Stop(); hoverPreview = false; updateHoverState();
        // An earlier overlay is closed first, which restores the enabled states it saved, and then
        // it is disposed before a new one is built.
        if (updatePanel != null) { CloseUpdatePanel(); updatePanel.Dispose(); updatePanel = null; }
        ModpackUpdate release = availableUpdate;
        // The enabled state of each top-level control is saved before disabling, and
        // CloseUpdatePanel puts these states back. The overlay is added after this snapshot, so it
        // is not part of it.
        updateStates = Controls.Cast<Control>().ToDictionary(control => control, OwnEnabled);
        foreach (Control control in updateStates.Keys) control.Enabled = false;
        updatePanel = new Panel { Dock = DockStyle.Fill, BackColor = LauncherTheme.Panel };
        Controls.Add(updatePanel); updatePanel.BringToFront();
        // There are four rows: a 155-pixel header, the notes filling the remaining height, and two
        // fixed rows for the buttons.
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(32), ColumnCount = 1, RowCount = 4, BackColor = LauncherTheme.Panel };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 155));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
        updatePanel.Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "GARMETIX MODPACK\r\n\r\nДоступне оновлення " + release.DisplayVersion + "\r\nОнови модпак, щоб отримати ці покращення", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = LauncherTheme.Gold }, 0, 0);
        // The vertical scroll bar appears only when there are more than eight notes.
        TextBox notes = new TextBox { Text = "Що нового\r\n\r\n" + string.Join("\r\n\r\n", release.Notes.Select(note => "• " + note)), Multiline = true, ReadOnly = true, ScrollBars = release.Notes.Length > 8 ? ScrollBars.Vertical : ScrollBars.None, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = LauncherTheme.Panel, ForeColor = LauncherTheme.Text, Font = new Font("Segoe UI", 12), TabStop = false };
        LauncherTheme.DarkScroll(notes);
        layout.Controls.Add(notes, 0, 1);
        LauncherButton download = new LauncherButton { Text = "Завантажити нову версію", Dock = DockStyle.Fill, Margin = new Padding(180, 10, 180, 10) };
        LauncherTheme.Button(download, true);
        // The link comes from the local release captured above, so later changes to
        // availableUpdate do not change where this button goes.
        download.Click += (sender, args) => OpenLink(release.Download);
        layout.Controls.Add(download, 0, 2);
        LauncherButton later = new LauncherButton { Text = "Пізніше — до вибору модів", Dock = DockStyle.Fill, Margin = new Padding(240, 10, 240, 10) };
        LauncherTheme.Button(later, false);
        later.Click += (sender, args) => CloseUpdatePanel();
        later.KeyDown += (sender, args) => { if (args.KeyCode == Keys.Escape) { CloseUpdatePanel(); args.Handled = true; } };
        layout.Controls.Add(later, 0, 3);
        // Focus goes to the "later" button so its Escape handler can receive keys.
        if (later.CanSelect) later.Focus();
    }
    void CloseUpdatePanel() {
        // The slide animation runs only when the overlay is visible, animations are allowed by
        // both the app and the system, and the window handle exists. In any other case the overlay
        // is simply hidden.
        if (updatePanel != null && updatePanel.Visible && !NoAnimations && SystemInformation.IsMenuAnimationEnabled && IsHandleCreated) {
            Panel panel = updatePanel;
            // The panel is undocked so its Top can move, and it is given the client bounds so its
            // size stays the same.
            panel.Dock = DockStyle.None;
            panel.Bounds = ClientRectangle;
            panel.BringToFront();
            DateTime start = DateTime.UtcNow;
            Timer slide = new Timer { Interval = 10 };
            slide.Tick += delegate {
                if (panel.IsDisposed) { slide.Stop(); slide.Dispose(); return; }
                double e = Math.Min(1, (DateTime.UtcNow - start).TotalMilliseconds / 220);
                // This applies smoothstep easing over 220 ms. For example, at 110 ms e is 0.5,
                // eased is 0.5, and the panel sits half its height above the top edge.
                double eased = e * e * (3 - 2 * e);
                panel.Top = -(int)(panel.Height * eased);
                Update();
                // Once the slide ends, the dock is restored and the compatibility state is
                // refreshed again. The refresh below runs while the panel is still visible and so
                // keeps install disabled.
                if (e >= 1) { slide.Stop(); slide.Dispose(); panel.Hide(); panel.Top = 0; panel.Dock = DockStyle.Fill; RefreshGameCompatibility(); }
            };
            slide.Start();
        } else if (updatePanel != null) updatePanel.Hide();
        // The saved enabled states are restored at once, even while the slide is still running.
        // Controls disposed in the meantime are skipped.
        if (updateStates != null) {
            foreach (KeyValuePair<Control, bool> state in updateStates)
                if (!state.Key.IsDisposed) state.Key.Enabled = state.Value;
            updateStates = null;
        }
        RefreshGameCompatibility();
        if (list.CanSelect) list.Focus();
    }
    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        // Escape is handled at the form level so it closes the overlay even when focus is not on
        // the "later" button.
        if (keyData == Keys.Escape && updatePanel != null && updatePanel.Visible) { CloseUpdatePanel(); return true; }
        return base.ProcessCmdKey(ref message, keyData);
    }
    public void TestUpdatePanel() {
        // The selected ids are recorded so the test can check at the end that showing and closing
        // the overlay left the selection unchanged.
        string[] before = SelectedNodes().Select(node => ((XElement)node.Tag).Attribute("id").Value).ToArray();
        availableUpdate = new ModpackUpdate { Version = 105, Label = "0.0.2", Download = "https://downloads.example/releases/1599", Notes = new[] { "Оновлено модпак", "Покращено встановлення" } };
        ShowUpdatePanel();
        if (updatePanel == null || updatePanel.Parent != this || updatePanel.Dock != DockStyle.Fill)
            throw new Exception("Update overlay missing");
        if (list.Enabled || install.Enabled)
            throw new Exception("Overlay background actions remain enabled");
        Engine.RenderPreview(this, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-update-preview.png"));
        CloseUpdatePanel();
        // A second release is shown to confirm that the overlay is rebuilt with its version label
        // rather than reusing the previous panel.
        availableUpdate = new ModpackUpdate { Version = 106, Label = "0.0.3", Download = "https://downloads.example/releases/1600", Notes = new[] { "Новий реліз B" } };
        ShowUpdatePanel();
        Label[] labels = AllControls(updatePanel).OfType<Label>().ToArray();
        if (!labels.Any(label => label.Text.Contains("0.0.3")))
            throw new Exception("Update snapshot not refreshed");
        CloseUpdatePanel();
        string[] after = SelectedNodes().Select(node => ((XElement)node.Tag).Attribute("id").Value).ToArray();
        if (!before.SequenceEqual(after)) throw new Exception("Update changed mod selection");
        availableUpdate = null;
    }
    bool InPreset(TreeNode node) {
        string id = (string)((XElement)node.Tag).Attribute("id");
        // An unavailable mod is never in the preset. Without a preset attribute, a mod is included
        // by default except for the listed ids and the dispersion_reticle prefix. With the
        // attribute, it is included only when the value is exactly "true".
        return (string)((XElement)node.Tag).Attribute("unavailable") != "true"
            && (((XElement)node.Tag).Attribute("preset") == null
                ? id != "session-statistics" && id != "voiceover-narrator" && !id.StartsWith("modauthor.dispersion_reticle")
                : (string)((XElement)node.Tag).Attribute("preset") == "true");
    }
    /// <summary>
    /// This compares against 0.0.45, written 0.45, by Major and Minor. For example, "0.42" counts as
    /// recent, while "0.41", "0.46" and "1.45" do not.
    /// </summary>
    static bool RecentVersion(string value) { Version version, build; return Version.TryParse(value, out version) && Version.TryParse("0.45", out build) && version.Major == build.Major && build.Minor >= version.Minor && build.Minor - version.Minor <= 3; }
    /// <summary>
    /// When the added/updated date parses, the mod is recent if that date is not in the future and
    /// at most 14 days old; a date 15 days old is not recent. The version fallback is used only
    /// when the date is missing or malformed.
    /// </summary>
    static bool IsRecent(XElement component, string kind) { DateTime date; return DateTime.TryParseExact((string)component.Attribute(kind + "Date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date) ? date <= DateTime.Today && (DateTime.Today - date).TotalDays <= 14 : RecentVersion((string)component.Attribute(kind + "Version")); }
    static string CreditDescription(XElement component) {
        string author = (string)component.Attribute("author"), original = (string)component.Attribute("originalAuthor");
        // If there is no author, there is no credit line. An author alone gives a plain author
        // credit. If originalAuthor is also set, the author is credited as basing their work on
        // the original's calculator.
        string credit = string.IsNullOrWhiteSpace(author) ? "" : string.IsNullOrWhiteSpace(original) ? "Автор: " + author : "Версія " + author + " — на основі калькулятора " + original;
        // The parts are joined with blank lines in a fixed order: the unavailability notice with
        // its reason, then the credit, then the description.
        return ((string)component.Attribute("unavailable") == "true" ? "Недоступно для цієї версії гри: " + (string)component.Attribute("unavailableReason") + "\r\n\r\n" : "") + (credit.Length == 0 ? "" : credit + "\r\n\r\n") + (string)component.Attribute("description");
    }
    static string ModLabels(XElement component) {
        List<string> labels = new List<string>();
        if ((string)component.Attribute("unavailable") == "true") labels.Add("Очікує оновлення");
        // "New" takes priority, so a mod both added and updated recently shows only the "New"
        // label.
        if (IsRecent(component, "added")) labels.Add("Новий");
        else if (IsRecent(component, "updated")) labels.Add("Оновлено");
        if ((string)component.Attribute("restartRequired") == "true") labels.Add("Потрібен перезапуск");
        return string.Join("  •  ", labels);
    }
    void ApplyPreset() { foreach (var node in allNodes) node.Checked = InPreset(node); }

    void FilterMods(string query) {
        // Expansion states are saved only from an unfiltered tree. Filtering expands everything,
        // and saving from that view would overwrite the user's choices.
        if (!filteringActive) {
            foreach (TreeNode parent in list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Where(node => node.Tag == null))
                expandedGroups[GroupKey(parent)] = parent.IsExpanded;
        }
        searchQuery = query;
        string filter = query.Trim();
        // Filtering counts as active when there is a search text or either toggle is on.
        filteringActive = filter.Length > 0 || onlySelected || onlyRecent;
        // This flag stays set for the whole rebuild and is cleared in the finally block even if
        // the rebuild throws.
        changingChecks = true;
        list.BeginUpdate();
        try {
            DisposeGroupFonts();
            list.Nodes.Clear();
            // Groups follow this fixed order. A mod whose category is not in the list never
            // appears in the tree.
            string[] categories = { "Приціли", "Бій", "Статистика", "Ангар", "Нагороди", "Графіка", "PMOD / Tweaker", "Озвучення", "Системні моди та віджети" };
            foreach (string category in categories) {
                TreeNode group = new TreeNode(category) { NodeFont = new Font(list.Font, FontStyle.Bold) };
                foreach (TreeNode node in allNodes) {
                    XElement component = (XElement)node.Tag;
                    if ((string)component.Attribute("category") != category) continue;
                    if (onlySelected && !node.Checked) continue;
                    if (onlyRecent && !IsRecent(component, "added") && !IsRecent(component, "updated")) continue;
                    string subgroup = (string)component.Attribute("subgroup");
                    // A search text matches when it appears in the mod's name or in its subgroup
                    // name, ignoring case under the current culture.
                    if (filter.Length > 0 && node.Text.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0 && (subgroup == null || subgroup.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0)) continue;
                    if (subgroup == null) group.Nodes.Add(node);
                    else {
                        // A subgroup node is created when its first matching mod is found.
                        TreeNode child = group.Nodes.Cast<TreeNode>().FirstOrDefault(item => item.Tag == null && item.Text == subgroup);
                        if (child == null) { child = new TreeNode(subgroup) { NodeFont = new Font(list.Font, FontStyle.Bold) }; group.Nodes.Add(child); }
                        child.Nodes.Add(node);
                    }
                }
                if (group.Nodes.Count > 0) {
                    foreach (TreeNode subgroup in group.Nodes.Cast<TreeNode>().Where(node => node.Tag == null).ToArray()) {
                        XElement exclusiveItem = subgroup.Nodes.Cast<TreeNode>().Select(node => node.Tag as XElement).FirstOrDefault(component => component != null && component.Attribute("exclusive") != null);
                        // Each subgroup holding exclusive mods gets a "no change" entry, except
                        // the hangman-hangar set and the only-selected view. The entry's Tag is
                        // the exclusive key string, not an XElement.
                        if (exclusiveItem != null && !onlySelected && (string)exclusiveItem.Attribute("exclusive") != "hangman-hangar") {
                            string exclusive = (string)exclusiveItem.Attribute("exclusive");
                            // The "no change" entry is checked when no selected mod shares its
                            // exclusive key.
                            subgroup.Nodes.Insert(0, new TreeNode("Без змін") { Tag = exclusive, Checked = !SelectedNodes().Any(node => (string)((XElement)node.Tag).Attribute("exclusive") == exclusive) });
                        }
                    }
                    // Subgroups are visited in reverse so deeper ones are settled first. A
                    // subgroup is checked only when all its mods are checked.
                    foreach (TreeNode subgroup in Descendants(group).Where(node => node.Tag == null).Reverse())
                        subgroup.Checked = Descendants(subgroup).Where(node => node.Tag is XElement).All(node => node.Checked);
                    list.Nodes.Add(group);
                } else {
                    // Empty groups are never added to the tree, so their bold font is disposed
                    // here.
                    group.NodeFont.Dispose(); group.NodeFont = null;
                }
            }
            list.ExpandAll();
            if (!filteringActive) {
                // Only groups recorded as collapsed are collapsed again. Groups without a record
                // stay expanded.
                foreach (TreeNode parent in list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Where(node => node.Tag == null).Reverse()) {
                    bool expanded;
                    if (expandedGroups.TryGetValue(GroupKey(parent), out expanded) && !expanded) parent.Collapse();
                }
            }
        } finally { list.EndUpdate(); changingChecks = false; }
        emptyMods.Visible = list.Nodes.Count == 0;
        // A hint about the only-selected toggle is shown when that toggle is what empties the
        // list; otherwise a general "nothing found" hint is shown.
        emptyMods.Text = onlySelected && !SelectedNodes().Any() ? "Ще не вибрано жодного мода.\r\nВимкни фільтр «Лише вибрані»." : "Модів не знайдено.\r\nЗміни пошук або скинь фільтри.";
        emptyMods.BringToFront();
        status.Text = "Вибрано " + SelectedNodes().Count() + " з " + allNodes.Count;
        UpdateActionCounts();
    }

    /// <summary>
    /// The key is the path of node texts, for example "Category/Subgroup", so subgroups with the
    /// same name in different categories keep separate states.
    /// </summary>
    static string GroupKey(TreeNode node) { return node.Parent == null ? node.Text : GroupKey(node.Parent) + "/" + node.Text; }

    public static string ModCount(int count) {
        int last = count % 10, two = count % 100;
        // This picks the Ukrainian plural form. For example, 1 and 21 give "мод", 3 and 24 give
        // "моди", and 5, 12 and 111 give "модів", because 11–14 override the last digit.
        return count + " " + ((two >= 11 && two <= 14) ? "модів" : last == 1 ? "мод" : last >= 2 && last <= 4 ? "моди" : "модів");
    }
    string GroupCount(TreeNode group) {
        TreeNode root = group;
        while (root.Parent != null) root = root.Parent;
        // The count uses allNodes, so it ignores the current filters. A root group counts its
        // whole category, and a subgroup counts the mods in that category whose subgroup matches
        // its text. The result looks like "3/7".
        TreeNode[] leaves = allNodes.Where(node => (string)((XElement)node.Tag).Attribute("category") == root.Text && (group == root || (string)((XElement)node.Tag).Attribute("subgroup") == group.Text)).ToArray();
        return leaves.Count(node => node.Checked) + "/" + leaves.Length;
    }
    void UpdateActionCounts() {
        int count = SelectedNodes().Count();
        install.Text = count > 0 ? "Встановити " + ModCount(count) : "Встановити";
        if (selectedFilter != null) selectedFilter.Text = (onlySelected ? "✓ " : "") + "Лише вибрані " + count;
        RefreshGameCompatibility();
    }

    void SavePreferences() {
        // If saving fails, a message replaces the status text and the error is not thrown further.
        try { Engine.SavePreferences(preferencesPath, SelectedNodes().Select(n => (string)((XElement)n.Tag).Attribute("id")), folder.Text); }
        catch (Exception) { status.Text = "Не вдалося зберегти вибір модів. Перевір доступ до папки профілю."; }
    }

    static string ClientName(string path) {
        // Trailing separators are trimmed so GetFileName returns the last folder name rather than
        // an empty string.
        string clean = path.TrimEnd(Path.DirectorySeparatorChar, '/'), folder = Path.GetFileName(clean);
        if (clean.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase) >= 0) return "Steam · " + folder.ToUpperInvariant();
        string display = folder.Replace('_', ' ');
        // The realm must be the last word. For example, a folder named Client_EU becomes "Client
        // EU", which matches "EU" and returns the fixed prefix followed by "EU". Without a match,
        // the spaced folder name is returned.
        Match realm = Regex.Match(display, @"\b(EU|NA|ASIA|RU|CT)$", RegexOptions.IgnoreCase);
        return realm.Success ? "Wargaming · " + realm.Value.ToUpperInvariant() : display;
    }
}
