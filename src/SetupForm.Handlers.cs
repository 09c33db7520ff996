/*
 * Event handlers for the setup form: painting of the mod tree, check propagation between tree
 * nodes, preview paging, closing guards, and thin wrappers that pass button and form events on to
 * FindGame, ApplyPreset, ClearGameCacheAsync and similar methods. Tree nodes follow one Tag
 * convention: null marks a folder, a string marks an option node named after an exclusive group,
 * and an XElement marks an installable component. ModChecked and ApplyCheckDependencies both react
 * to check changes, and the changingChecks flag makes the cascades they start run only once. After
 * a selection changes, the filtered view is rebuilt whenever a filter is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class SetupForm : LauncherWindow {
    /// <summary>
    /// Self-check. It throws unless cleanup is on and the install button has the gold accent. It
    /// then shows a sample result and checks that the main controls are hidden. The completion view
    /// must hold exactly one TextBox, nine buttons (counting those directly inside it and those
    /// inside its child panels), a button tagged "miner-link" and the success label.
    /// </summary>
    public void TestCompletion() {
        if (!cleanPrevious || install.BackColor != LauncherTheme.Gold) throw new Exception("Default cleanup or install accent failed");
        ShowResult(45, "Перевірка списку модів", "Резервна копія");
        if (Controls.OfType<Button>().Any(OwnVisible) || OwnVisible(picture.Parent) || OwnVisible(list)) throw new Exception("Main utilities remain visible after completion");
        if (completion.Controls.OfType<TextBox>().Count() != 1 || completion.Controls.OfType<Button>().Count() + completion.Controls.OfType<Panel>().SelectMany(panel => panel.Controls.OfType<Button>()).Count() != 9
            || !completion.Controls.OfType<Button>().Any(button => Equals(button.Tag, "miner-link")) || !completion.Controls.OfType<Label>().Any(label => label.Text == "✓ Модпак встановлено")) throw new Exception("Combined completion missing");
    }

    void BackdropChanged(object sender, EventArgs args) {
        RescaleBackdrop();
    }

    void BackdropSizeChanged(object sender, EventArgs args) {
        RescaleBackdrop();
    }

    void BrowseGameClick(object sender, EventArgs args) {
        FindGame(true);
    }

    static void CancelUnavailableCheck(object sender, TreeViewCancelEventArgs args) {
        XElement component = args.Node.Tag as XElement;
        // Only components marked unavailable="true" are blocked; folders and option nodes have no
        // XElement tag, so their checks always go through.
        if (component != null && (string)component.Attribute("unavailable") == "true") args.Cancel = true;
    }

    static bool IsOptional(XElement c) {
        // A missing required attribute, or any value other than "true", counts as optional.
        return (string)c.Attribute("required") != "true";
    }

    static string ComponentName(XElement c) {
        return (string)c.Attribute("name");
    }

    static TreeNode CreateComponentNode(XElement component) {
        return new TreeNode((string)component.Attribute("name")) { Tag = component };
    }

    void DrawModNode(object sender, DrawTreeNodeEventArgs args) {
        // Rows with no height and nodes under a collapsed ancestor are skipped, so nothing is
        // painted for nodes that are not on screen.
        if (args.Bounds.Height <= 0 || args.Node.Bounds.IsEmpty) return;
        for (TreeNode parent = args.Node.Parent; parent != null; parent = parent.Parent) if (!parent.IsExpanded) return;
        Font font = args.Node.NodeFont ?? list.Font;
        bool selected = (args.State & TreeNodeStates.Selected) != 0;
        // Only top-level folders count as group rows; nested folders also have a null Tag but do
        // have a parent.
        bool groupNode = args.Node.Tag == null && args.Node.Parent == null;
        // Rows must never expose Windows' white default as a background.
        Color backColor = selected ? Color.FromArgb(33, 30, 23) : (ReferenceEquals(list.HoverNode, args.Node) ? LauncherTheme.Secondary : (groupNode ? Color.FromArgb(18, 20, 24) : list.BackColor));
        // Mono's ClientSize takes in the vertical scroll bar; its ViewportRectangle leaves it out.
        var viewport = typeof(TreeView).GetProperty("ViewportRectangle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // If the reflected property is not found, ClientSize width is used, which can take in the
        // scroll bar.
        int right = viewport != null ? ((Rectangle)viewport.GetValue(list)).Right : list.ClientSize.Width;
        Rectangle row = new Rectangle(args.Node.Bounds.Left, args.Bounds.Top, Math.Max(1, right - args.Node.Bounds.Left), list.ItemHeight);
        // The background is filled from x 0 across the whole client width, so the indent area left
        // of the node gets the row colour too.
        using (SolidBrush background = new SolidBrush(backColor)) args.Graphics.FillRectangle(background, 0, args.Bounds.Top, list.ClientSize.Width, list.ItemHeight);
        if (selected) {
            SmoothingMode smoothing = args.Graphics.SmoothingMode;
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The selection accent is a bar 3px wide at x 2, inset 7px at top and bottom; an
            // ItemHeight of 36 gives a bar 22px tall. It turns to the border colour while the list
            // is disabled.
            using (SolidBrush accent = new SolidBrush(list.Enabled ? LauncherTheme.Gold : LauncherTheme.Border))
            using (var path = LauncherTheme.RoundRect(new RectangleF(2, args.Bounds.Top + 7, 3, list.ItemHeight - 14), 1.5f)) args.Graphics.FillPath(accent, path);
            args.Graphics.SmoothingMode = smoothing;
        }
        if (groupNode) {
            // A divider is drawn above each top-level group except one whose row starts at the top
            // edge.
            if (args.Bounds.Top > 0) using (Pen line = new Pen(Color.FromArgb(38, 41, 48))) args.Graphics.DrawLine(line, 0, args.Bounds.Top, list.Width, args.Bounds.Top);
        }
        if (args.Node.Tag == null) {
            // Folder chevrons sit 40px left of the node text, centred on the row. They point down
            // when the folder is expanded and right when it is collapsed.
            int middle = args.Bounds.Top + list.ItemHeight / 2, x = args.Node.Bounds.Left - 40;
            using (Pen chevron = new Pen(LauncherTheme.Muted, 1.5f))
                args.Graphics.DrawLines(chevron, args.Node.IsExpanded ? new[] { new Point(x - 4, middle - 2), new Point(x, middle + 2), new Point(x + 4, middle - 2) } : new[] { new Point(x - 2, middle - 4), new Point(x + 2, middle), new Point(x - 2, middle + 4) });
        }
        Color color = list.Enabled ? LauncherTheme.Text : LauncherTheme.Muted;
        // The 22px check cell is centred vertically 26px left of the text. The box itself is drawn
        // at 18px, inset by 2px.
        Rectangle checkbox = new Rectangle(args.Node.Bounds.Left - 26, args.Bounds.Top + (list.ItemHeight - 22) / 2, 22, 22);
        XElement component = args.Node.Tag as XElement;
        if (component != null && (string)component.Attribute("unavailable") == "true") color = LauncherTheme.Muted;
        // Option nodes and components that belong to an exclusive group get the option-style
        // marker instead of a plain check.
        bool optionMarker = args.Node.Tag is string || (component != null && component.Attribute("exclusive") != null);
        // An unchecked folder shows a partial mark when at least one component below it is
        // checked.
        bool parentPartialMarker = !args.Node.Checked && args.Node.Tag == null && Descendants(args.Node).Any(node => node.Tag is XElement && node.Checked);
        LauncherTheme.DrawCheck(args.Graphics, new Rectangle(checkbox.X + 2, checkbox.Y + 2, 18, 18), args.Node.Checked, parentPartialMarker, optionMarker, list.Enabled);
        // Text starts 10px right of the node's left bound.
        row.X += 10; row.Width = Math.Max(1, row.Width - 10);
        if (args.Node.Tag == null) {
            string count = GroupCount(args.Node);
            // The count is right-aligned in a 55px box that ends 10px before the right edge, and
            // the text row is cut to stop 10px before that box.
            Rectangle countBounds = new Rectangle(right - 65, args.Bounds.Top, 55, list.ItemHeight);
            TextRenderer.DrawText(args.Graphics, count, list.Font, countBounds, LauncherTheme.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            row.Width = Math.Max(1, countBounds.Left - row.Left - 10);
        }
        // "added" wins over "updated" when both apply.
        string stateBadge = component == null ? "" : IsRecent(component, "added") ? "НОВИЙ" : IsRecent(component, "updated") ? "ОНОВЛЕНО" : "";
        // The badge is drawn only when the text width plus 110px fits inside the row; otherwise it
        // is left out instead of overlapping the name.
        if (stateBadge.Length > 0 && TextRenderer.MeasureText(args.Node.Text, font).Width + 110 < row.Width) {
            using (Font badgeFont = new Font("Segoe UI", 7.5f, FontStyle.Bold)) {
                int width = TextRenderer.MeasureText(stateBadge, badgeFont).Width + 12, height = 20;
                // The pill ends 14px before the right edge and is 12px wider than its label. A
                // 40px label gives a 52px pill starting at right - 66.
                Rectangle pill = new Rectangle(right - width - 14, args.Bounds.Top + (list.ItemHeight - height) / 2, width, height);
                row.Width = Math.Max(1, pill.Left - row.Left - 10);
                SmoothingMode badgeSmoothing = args.Graphics.SmoothingMode;
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = LauncherTheme.RoundRect(new RectangleF(pill.X + 0.5f, pill.Y + 0.5f, pill.Width - 1, pill.Height - 1), height / 2f)) {
                    // The fill and the border use the same RGB at alpha 38 and 110.
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(38, 215, 169, 52))) args.Graphics.FillPath(fill, path);
                    using (Pen border = new Pen(Color.FromArgb(110, 215, 169, 52))) args.Graphics.DrawPath(border, path);
                }
                args.Graphics.SmoothingMode = badgeSmoothing;
                TextRenderer.DrawText(args.Graphics, stateBadge, badgeFont, pill, LauncherTheme.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
        // Passing backColor makes the text background match the row instead of the control
        // default.
        TextRenderer.DrawText(args.Graphics, args.Node.Text, font, row, color, backColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    void PreviousPreviewClick(object sender, EventArgs args) {
        if (previews.Count != 0) {
            // Count is added before subtracting so the index never goes negative. With 3 previews,
            // index 0 becomes (0+3-1)%3 = 2.
            previewIndex = (previewIndex + previews.Count - 1) % previews.Count;
            ShowPicture();
        }
    }

    void NextPreviewClick(object sender, EventArgs args) {
        if (previews.Count != 0) {
            // Wraps from the last preview back to 0.
            previewIndex = (previewIndex + 1) % previews.Count;
            ShowPicture();
        }
    }

    void ModSelected(object sender, TreeViewEventArgs args) {
        // Folders, option nodes and an empty selection all show the generic hint and an empty
        // preview list.
        XElement c = list.SelectedNode == null ? null : list.SelectedNode.Tag as XElement;
        if (c != null) {
            description.Text = (string)c.Attribute("name") + "\r\n" + CreditDescription(c);
            previews = c.Elements("preview").ToList();
        } else {
            description.Text = "Познач тему, щоб вибрати всі її моди. Тему можна розгорнути або згорнути.";
            previews = new List<XElement>();
        }
        // Badges are hidden when no component is selected or when ModLabels returns empty text.
        foreach (PillBadge badge in picture.Parent.Controls.OfType<PillBadge>()) { badge.Text = c == null ? "" : ModLabels(c); badge.Visible = badge.Text.Length > 0; }
        // The index is reset because the preview list was just replaced.
        previewIndex = 0; ShowPicture();
    }

    // A filter leaves nodes out of the tree, and their changes raise no AfterCheck, so the
    // filtered list and the counts are rebuilt here.
    void PresetClick(object sender, EventArgs args) {
        ApplyPreset();
        if (filteringActive) FilterMods(searchQuery);
    }

    void ClearSelectionClick(object sender, EventArgs args) {
        // allNodes holds only component nodes (the lambdas below cast every Tag to XElement). Each
        // change raises AfterCheck, so folders and option nodes are recomputed by ModChecked.
        foreach (TreeNode n in allNodes) n.Checked = false;
        if (filteringActive) FilterMods(searchQuery);
    }

    static bool IsSightComponent(TreeNode n) {
        // Throws if the node's Tag is not an XElement, so only component nodes may be passed.
        return (string)((XElement)n.Tag).Attribute("id") == "lazermods-sight";
    }

    void ModChecked(object sender, TreeViewEventArgs args) {
        // Setting Checked below raises AfterCheck again. The flag makes those nested calls return
        // at once, so the cascade runs only from the outermost change.
        if (changingChecks) return;
        changingChecks = true;
        try {
            if (args.Node.Tag is string) {
                // Toggling an option node in either direction clears every component of its group;
                // it acts as the group's "none" choice.
                foreach (TreeNode n in allNodes.Where(node => (string)((XElement)node.Tag).Attribute("exclusive") == (string)args.Node.Tag)) n.Checked = false;
            } else if (args.Node.Tag == null) {
                // Checking a folder checks all components below it except hangar ones. Unchecking
                // it clears hangar ones too.
                foreach (TreeNode c in Descendants(args.Node).Where(node => node.Tag is XElement && (!args.Node.Checked || !IsHangar(node)))) c.Checked = args.Node.Checked;
            }
            TreeNode checkedNode = args.Node.Tag == null ? null : args.Node;
            foreach (var group in SelectedNodes().Where(node => ((XElement)node.Tag).Attribute("exclusive") != null).GroupBy(node => (string)((XElement)node.Tag).Attribute("exclusive"))) {
                // The node just checked survives in its group, otherwise the first one does. If A
                // is checked and the user checks B in the same group, A is cleared.
                TreeNode keep = group.Contains(checkedNode) ? checkedNode : group.First();
                foreach (TreeNode n in group.Where(node => !ReferenceEquals(node, keep)).ToArray()) n.Checked = false;
            }
            // Each option node ends up checked exactly when no component of its group is selected.
            foreach (TreeNode group in list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Where(node => node.Tag is string))
                group.Checked = !SelectedNodes().Any(node => (string)((XElement)node.Tag).Attribute("exclusive") == (string)group.Tag);
            // Parent check boxes are folder controls, not separate packages.
            foreach (TreeNode folder in list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Where(node => node.Tag == null).Reverse()) {
                TreeNode[] items = Descendants(folder).Where(node => node.Tag is XElement).ToArray();
                TreeNode[] selectable = items.Where(node => !IsHangar(node)).ToArray();
                // A folder is checked when all its non-hangar components are checked. A folder
                // holding only hangar components is checked if any of them is. An empty folder is
                // unchecked.
                folder.Checked = selectable.Length > 0 ? selectable.All(node => node.Checked) : items.Any(node => node.Checked);
            }
        } finally { changingChecks = false; }
        // Repainting, the status count and the action counts are updated once, after the guard is
        // released.
        list.Invalidate();
        status.Text = "Вибрано " + SelectedNodes().Count() + " з " + allNodes.Count;
        UpdateActionCounts();
        // In the selected-only view the refilter is posted with BeginInvoke so it runs after this
        // event returns, and it is skipped if the form has been disposed.
        if (onlySelected) BeginInvoke(new Action(() => { if (!IsDisposed) FilterMods(searchQuery); }));
    }

    void ApplyCheckDependencies(object sender, TreeViewEventArgs args) {
        // Acts only on checks, not unchecks, and ignores the nested changes made by ModChecked.
        if (changingChecks || !args.Node.Checked) return;
        XElement component = args.Node.Tag as XElement;
        // Checking any "hangar:" component also checks every unchecked component whose id starts
        // with "aslain.hangman".
        if (component != null && ((string)component.Attribute("id")).StartsWith("hangar:")) foreach (TreeNode n in allNodes.Where(node => ((string)((XElement)node.Tag).Attribute("id")).StartsWith("aslain.hangman") && !node.Checked)) n.Checked = true;
        string group = component == null ? null : (string)component.Attribute("exclusive");
        if (group != null)
            foreach (TreeNode n in allNodes.Where(node => !ReferenceEquals(node, args.Node) && (string)((XElement)node.Tag).Attribute("exclusive") == group)) n.Checked = false;
        else if (component == null) {
            // When a folder or option node is checked and more than one players-hp component ends
            // up selected, the first one that is not the oldskool variant is cleared.
            TreeNode[] hp = SelectedNodes().Where(node => (string)((XElement)node.Tag).Attribute("exclusive") == "players-hp").ToArray();
            if (hp.Length > 1) hp.First(node => (string)((XElement)node.Tag).Attribute("id") != "players-hp-oldskool").Checked = false;
        }
        if (component != null) {
            string id = (string)component.Attribute("id");
            // The SkyFog and SkyStarry components exclude each other.
            string other = id == "tweaker-SkyFog" ? "tweakerSkyStarry.wotmod" : id == "tweakerSkyStarry.wotmod" ? "tweaker-SkyFog" : null;
            if (other != null) foreach (TreeNode n in allNodes.Where(node => (string)((XElement)node.Tag).Attribute("id") == other)) n.Checked = false;
        }
    }

    int NodeRowWidth(TreeNode n) {
        // Estimated row width: text width plus 65px for folders and 90px for all other nodes.
        return TextRenderer.MeasureText(n.Text, n.NodeFont ?? list.Font).Width + (n.Tag == null ? 65 : 90);
    }

    void FitTreeRowsOnChange(object sender, EventArgs args) {
        FitTreeRows();
    }

    void FitTreeRowsOnShown(object sender, EventArgs args) {
        FitTreeRows();
    }

    void FitTreeRowsOnResize(object sender, EventArgs args) {
        FitTreeRows();
    }

    void AutoFindGame(object sender, EventArgs args) {
        FindGame(false);
    }

    void FindGameIfEmpty(object sender, EventArgs args) {
        // Searches automatically only while the folder box is blank.
        if (string.IsNullOrWhiteSpace(folder.Text)) FindGame(false);
    }

    void SavePreferencesOnClosing(object sender, FormClosingEventArgs args) {
        SavePreferences();
    }

    void BlockClosingWhileBusy(object sender, FormClosingEventArgs args) {
        // Closing is cancelled while an install or utility job runs, and the user is told to wait.
        if (installing || utilityBusy) { args.Cancel = true; status.Text = "Дочекайся завершення поточної операції."; }
    }

    void ExportLogsClick(object sender, EventArgs args) {
        BugReportAsync();
    }

    void FocusModList(object sender, EventArgs args) {
        // Clears any text selection in the folder box, then moves focus to the mod list when it
        // can take focus.
        folder.Select(0, 0);
        if (list.CanSelect) ActiveControl = list;
        Invalidate();
    }

    void InvalidateOnChange(object sender, EventArgs args) {
        Invalidate();
    }

    void InvalidateOnResize(object sender, EventArgs args) {
        Invalidate();
    }

    static bool IsRecentComponent(XElement component) {
        return IsRecent(component, "added") || IsRecent(component, "updated");
    }

    void ClearCacheClick(object sender, EventArgs args) {
        ClearGameCacheAsync();
    }

    void FindGameClick(object sender, EventArgs args) {
        FindGame(true);
    }

    void PresetButtonClick(object sender, EventArgs args) {
        // Unlike PresetClick, this does not rebuild the filtered list.
        ApplyPreset();
    }

    void ClearButtonClick(object sender, EventArgs args) {
        // Unlike ClearSelectionClick, this does not rebuild the filtered list.
        foreach (TreeNode n in allNodes) n.Checked = false;
    }

    void ClearCacheButtonClick(object sender, EventArgs args) {
        ClearGameCacheAsync();
    }

    /// <summary>
    /// This and the accessors below each return a control or one of its properties, in a form that
    /// can be passed as a method-group delegate.
    /// </summary>
    static Control SameControl(Control control) {
        return control;
    }

    static Rectangle ControlBounds(Control control) {
        return control.Bounds;
    }

    static Control SameControlForFont(Control control) {
        return control;
    }

    static Font ControlFont(Control control) {
        return control.Font;
    }

    static Control SameControlForAnchor(Control control) {
        return control;
    }

    static AnchorStyles ControlAnchor(Control control) {
        return control.Anchor;
    }

    void HoverTimerTick(object sender, EventArgs args) {
        // One-shot: the timer is stopped on its first tick, the hover preview flag is cleared and
        // the hover state is refreshed.
        hoverTimer.Stop();
        hoverPreview = false;
        updateHoverState();
    }
}
