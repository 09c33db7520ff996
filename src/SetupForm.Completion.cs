/*
 * Builds the installer's finishing screen and supplies the helpers around it: preview paging,
 * cached fonts, a busy mode for utility operations, and a self-check of the mod tree's selection
 * rules. After installation, ShowResult hides the main setup controls and rebuilds the completion
 * panel from scratch, using CompletionTitle, CompletionButton, StyleChannel and PaintCompletion
 * for its content and look. BeginUtility disables input and returns an action that restores the
 * controls, so callers must pair each call with exactly one call of that action. Fonts from
 * LayoutFont, images and timers belong to the form and are released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class SetupForm : LauncherWindow {
    /// <summary>
    /// Self-check of the selection tree that throws an exception on the first rule that fails. The
    /// steps depend on one another: the category pass leaves everything available checked, the
    /// checkbox and count checks rely on that state, and later steps clear the selection before
    /// testing search and exclusivity.
    /// </summary>
    public void TestGroupedSelection()
    {
        foreach (var node in allNodes) node.Checked = false;
        // The preset must check exactly the nodes InPreset accepts, including one named mod and
        // excluding another.
        ApplyPreset();
        if (!SelectedNodes().Any(n => (string)((XElement)n.Tag).Attribute("id") == "hide-server") ||
            SelectedNodes().Any(n => (string)((XElement)n.Tag).Attribute("id") == "tweakerSkyStarry.wotmod"))
            throw new Exception("Updated author preset differs from screenshots");
        if (SelectedNodes().Count() != allNodes.Count(InPreset) ||
            SelectedNodes().Any(n => !InPreset(n)))
            throw new Exception("Preset button selection incomplete");
        foreach (var category in list.Nodes.Cast<TreeNode>())
            foreach (var node in Descendants(category))
            {
                var size = TextRenderer.MeasureText(node.Text, node.NodeFont ?? list.Font);
                // A label fits only if its text width, plus 20 px per tree level, plus 65 px for a
                // category (no Tag) or 70 px for a mod, stays inside the client width. For
                // example, a level 1 mod with 300 px of text needs 300 + 20 + 70 = 390 px. Its
                // text height plus 6 must also fit within ItemHeight.
                if (size.Width + node.Level * 20 + (node.Tag == null ? 65 : 70) > list.ClientSize.Width ||
                    size.Height + 6 > list.ItemHeight)
                    throw new Exception("Tree label does not fit: " + node.Text);
            }
        foreach (var category in list.Nodes.Cast<TreeNode>())
        {
            // Checking a category must check every descendant that is available and not part of an
            // exclusive group.
            category.Checked = true;
            if (Descendants(category).Any(n => n.Tag is XElement &&
                (string)((XElement)n.Tag).Attribute("unavailable") != "true" &&
                !n.Checked && (string)((XElement)n.Tag).Attribute("exclusive") == null))
                throw new Exception("Category selection failed");
        }
        foreach (var node in allNodes.Where(node => (string)((XElement)node.Tag).Attribute("unavailable") == "true"))
        {
            // The form's check handling must undo this at once, so the node reads back as
            // unchecked.
            node.Checked = true;
            if (node.Checked) throw new Exception("Unavailable mod selectable");
        }
        TreeNode hiddenSelection, hp20, hp30;
        var initiallySelected = SelectedNodes().Count();
        // Only one member of an exclusive group can remain selected, so each group lowers the
        // expected select-all count by its size minus one. The "hangman-hangar" group lowers it by
        // its full size. A group of 3 removes 2, or 3 if it is that group. The check below uses
        // "<", so selecting more than this floor still passes.
        int exclusiveOverlaps = components
            .Where(c => c.Attribute("exclusive") != null && (string)c.Attribute("unavailable") != "true")
            .GroupBy(c => (string)c.Attribute("exclusive"))
            .Sum(g => g.Key == "hangman-hangar" ? g.Count() : g.Count() - 1);
        if (initiallySelected < components.Count(c => (string)c.Attribute("unavailable") != "true") - exclusiveOverlaps)
            throw new Exception("Select-all count failed: chosen " + initiallySelected +
                " expected " + (components.Count(c => (string)c.Attribute("unavailable") != "true") -
                exclusiveOverlaps) + " missing " +
                string.Join(",", components.Where(c => (string)c.Attribute("unavailable") != "true")
                    .Select(c => (string)c.Attribute("id"))
                    .Except(SelectedNodes().Select(n => (string)((XElement)n.Tag).Attribute("id"))).Take(8)) + " ");
        // The first leaf of the first category that is not exclusive, so clicking it affects only
        // that node.
        var firstLeaf = Descendants(list.Nodes[0]).First(node => node.Tag is XElement &&
            ((XElement)node.Tag).Attribute("exclusive") == null);
        // Reading Handle forces the tree's window to exist, so the Bounds and ToggleAt calls below
        // act on a real control.
        var checkboxHandle = list.Handle;
        list.ExpandAll();
        firstLeaf.EnsureVisible();
        list.Update();
        // The point sits 15 px left of the label, where the checkbox is drawn, at the vertical
        // middle of the row.
        var checkboxLocation = new Point(firstLeaf.Bounds.Left - 15,
            firstLeaf.Bounds.Top + list.ItemHeight / 2);
        // The category pass left this leaf checked, so the first click must uncheck it and the
        // second must check it again.
        if (!list.ToggleAt(checkboxLocation) || firstLeaf.Checked)
            throw new Exception("First checkbox click failed");
        if (!list.ToggleAt(checkboxLocation) || !firstLeaf.Checked)
            throw new Exception("Second checkbox click failed");
        firstLeaf.Checked = false;
        // Unchecking one child must also uncheck its parent category and lower the selected count
        // by exactly one.
        if (firstLeaf.Parent.Checked || SelectedNodes().Count() != initiallySelected - 1)
            throw new Exception("Individual selection failed");
        foreach (var node in allNodes) node.Checked = false;
        if (SelectedNodes().Any()) throw new Exception("Clear selection failed");
        hiddenSelection = allNodes.First(n => (string)((XElement)n.Tag).Attribute("id") == "lazermods-sight");
        hiddenSelection.Checked = true;
        // This filter must leave exactly one mod leaf visible. The node checked beforehand must
        // still be reported by SelectedNodes while the filter is applied.
        FilterMods("лампа");
        if (list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Count(n => n.Tag is XElement) != 1 ||
            !SelectedNodes().Contains(hiddenSelection))
            throw new Exception("Search lost hidden selection");
        FilterMods("no-match-xyz");
        // When nothing matches, even the category nodes must be removed.
        if (list.Nodes.Count != 0) throw new Exception("Search no-match failed");
        FilterMods("");
        // An empty filter must bring back one leaf for each component and keep the earlier check.
        if (list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Count(n => n.Tag is XElement) != components.Count ||
            !hiddenSelection.Checked) throw new Exception("Search reset failed");
        hiddenSelection.Checked = false;
        hp20 = allNodes.First(node => ((string)((XElement)node.Tag).Attribute("id")).StartsWith("me.inq.hpe"));
        hp30 = allNodes.First(node => (string)((XElement)node.Tag).Attribute("id") == "players-hp-oldskool");
        // The two HP options are mutually exclusive, so checking either one must uncheck the
        // other, in both directions.
        hp20.Checked = true;
        hp30.Checked = true;
        if (hp20.Checked || !hp30.Checked) throw new Exception("HP option exclusivity failed");
        hp20.Checked = true;
        if (hp30.Checked || !hp20.Checked) throw new Exception("HP reverse exclusivity failed");
        hp20.Checked = false;
        list.SelectedNode = hiddenSelection;
    }

    /// <summary>
    /// Shows previews[previewIndex], so previewIndex must be in range whenever the list is not
    /// empty. Hover preview state is reset on each call.
    /// </summary>
    void ShowPicture()
    {
        hoverTimer.Stop();
        hoverPreview = false;
        // The zoom view drops its image before the current picture is disposed.
        if (zoomView != null) zoomView.Image = null;
        if (picture.Image != null)
        {
            // The picture box is cleared before the old image is disposed, so the box never holds
            // a disposed image.
            var old = picture.Image;
            picture.Image = null;
            old.Dispose();
        }
        picture.Visible = previewLabel.Visible = previews.Count > 0;
        // The previous and next buttons appear only when there are two or more previews.
        previousPicture.Enabled = nextPicture.Enabled = previews.Count > 1;
        previousPicture.Visible = nextPicture.Visible = previews.Count > 1;
        if (previews.Count == 0) { previewLabel.Text = ""; updateHoverState?.Invoke(); return; }
        picture.Image = Engine.Preview(previews[previewIndex]);
        // With 3 previews and index 0, the counter reads "1 / 3  •  " before the hint. A single
        // preview shows only the hint.
        previewLabel.Text = (previews.Count > 1 ? (previewIndex + 1) + " / " + previews.Count + "  •  " : "") +
            "Натисни, щоб збільшити";
        updateHoverState?.Invoke();
    }

    /// <summary>
    /// Releases resources the form created and owns. The layout fonts are disposed and the cache is
    /// emptied, so any Font that LayoutFont handed out becomes unusable.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeGroupFonts();
            hoverTimer.Dispose();
            checkImages.Dispose();
            brandLogo.Dispose();
            backdrop.Dispose();
            if (scaledBackdrop != null) scaledBackdrop.Dispose();
            if (Icon != null) Icon.Dispose();
            if (picture.Image != null) { picture.Image.Dispose(); picture.Image = null; }
            foreach (var font in layoutFonts.Values) font.Dispose();
            layoutFonts.Clear();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Clears every control from the completion panel first, so each call starts a new screen. It
    /// then adds the title and subtitle labels.
    /// </summary>
    void CompletionTitle(string title, string subtitle)
    {
        completion.Controls.Clear();
        completion.Visible = true;
        completion.BringToFront();
        completion.Controls.Add(new Label {
            Text = title, ForeColor = Color.FromArgb(246,215,139),
            Font = new Font("Segoe UI", 24, FontStyle.Bold), Location = new Point(28, 24), Size = new Size(1000, 55)
        });
        completion.Controls.Add(new Label {
            Text = subtitle, ForeColor = Color.White,
            Font = new Font("Segoe UI", 12), Location = new Point(30, 85), Size = new Size(1000, 55)
        });
    }

    /// <summary>
    /// Adds the button to the completion panel. Callers may move it into another container
    /// afterwards, as the support card does.
    /// </summary>
    Button CompletionButton(string title, int x, int y, int width, Action action)
    {
        var button = new LauncherButton {
            Text = title, Location = new Point(x, y), Size = new Size(width, 44),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(246,199,75),
            ForeColor = Color.FromArgb(24,26,31),
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };
        LauncherTheme.Button(button, true);
        button.Click += delegate { action(); };
        completion.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Replaces the setup view with the completion screen. It hides the main buttons, text boxes
    /// and trees, plus any control whose Top lies between 85 and 175, except the completion panel
    /// itself.
    /// </summary>
    void ShowResult(int count, string names, string backup)
    {
        foreach (var title in Controls.OfType<Label>().Where(label => Equals(label.Tag, "main-title")))
            title.Text = "Модпак LazerMods — встановлення завершено";
        folder.Visible = false;
        picture.Parent.Visible = false;
        foreach (var oldControl in Controls.Cast<Control>().Where(control =>
            control is Button || control is TextBox || control is TreeView)) oldControl.Visible = false;
        foreach (var oldControl in Controls.Cast<Control>().Where(control =>
            control != completion && control.Top >= 85 && control.Top < 176).ToArray()) oldControl.Visible = false;
        CompletionTitle("✓ Модпак встановлено", ModCount(count) + " встановлено • Помилок: 0");
        LauncherTheme.Apply(completion);
        completion.BackgroundImage = backdrop;
        completion.BackgroundImageLayout = ImageLayout.Stretch;
        // Removing the handler before adding it keeps a single Paint subscription if this method
        // runs more than once.
        completion.Paint -= PaintCompletion;
        completion.Paint += PaintCompletion;
        var completionLogo = new BrandPicture {
            Image = brandLogo,
            Location = new Point(completion.Width - 115, 25),
            Size = new Size(85, 82),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        completion.Controls.Add(completionLogo);
        completion.Controls.Add(new Label {
            Text = "Дякую, що користуєшся Renrenor",
            ForeColor = Color.FromArgb(246,215,139), BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 18, FontStyle.Bold), Location = new Point(30, 140),
            Size = new Size(completion.Width - 60, 45)
        });
        completion.Controls.Add(new Label {
            Text = "Підтримай розвиток модпака або завітай на стрім.\r\n" +
                "Разом робимо гру комфортнішою та цікавішою!",
            ForeColor = Color.FromArgb(227,227,229), BackColor = Color.Transparent, Font = new Font("Segoe UI", 12),
            Location = new Point(30, 190), Size = new Size(completion.Width - 60, 60)
        });
        var support = new LauncherCard {
            Tag = "support-card",
            Location = new Point(30, 255), Size = new Size(completion.Width - 60, 70),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = LauncherTheme.Secondary
        };
        support.Paint += delegate(object sender, PaintEventArgs args) {
            using (var pen = new Pen(LauncherTheme.Gold))
                args.Graphics.DrawRectangle(pen, 0, 0, support.Width - 1, support.Height - 1);
        };
        completion.Controls.Add(support);
        var donateButton = CompletionButton("♥  Підтримати модпак", 12, 12, 340, delegate { OpenLink("https://donate.example/modpack"); });
        donateButton.Height = 46;
        // Adding the button to the card moves it out of the completion panel where
        // CompletionButton placed it.
        support.Controls.Add(donateButton);
        support.Controls.Add(new Label {
            Text = "Буду вдячний за кожну гривню!\r\nТвоя підтримка допомагає розвивати модпак.",
            ForeColor = LauncherTheme.Hover, BackColor = Color.Transparent, Font = new Font("Segoe UI", 12),
            Location = new Point(375, 12), Size = new Size(support.Width - 390, 48),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        });
        // Three equal buttons with 15 px gaps, starting 30 px from the left. If the width is 1000,
        // each is 303 px wide at x = 30, 348 and 666, ending at 969.
        var channelWidth = (completion.Width - 90) / 3;
        var twitch = CompletionButton("Twitch — прямі ефіри", 30, 335, channelWidth,
            delegate { OpenLink("https://www.twitch.tv/example_streamer"); });
        StyleChannel(twitch, Color.FromArgb(161,106,245));
        var youtube = CompletionButton("YouTube — стріми та відео", 45 + channelWidth, 335, channelWidth,
            delegate { OpenLink("https://www.youtube.com/@example_streamer"); });
        StyleChannel(youtube, Color.FromArgb(255,79,79));
        var tikTok = CompletionButton("TikTok — короткі відео", 60 + channelWidth * 2, 335, channelWidth,
            delegate { OpenLink("https://www.tiktok.com/@example_streamer"); });
        StyleChannel(tikTok, Color.FromArgb(71,216,224));
        // Two buttons with a 15 px gap. If the width is 1000, each is 462 px wide at x = 30 and
        // 507.
        var telegramWidth = (completion.Width - 75) / 2;
        var telegram = CompletionButton("Telegram Renrenor — новини, стріми, корисне",
            30, 400, telegramWidth, delegate { OpenLink("https://t.me/example_streamer"); });
        StyleChannel(telegram, Color.FromArgb(78,189,240));
        var minerLink = CompletionButton(
            "⛏  WoT Drops Miner — нагороди з Twitch сам",
            45 + telegramWidth, 400, telegramWidth,
            delegate { OpenLink("https://t.me/example_streamer/1594"); });
        StyleChannel(minerLink, LauncherTheme.Gold);
        minerLink.Tag = "miner-link";
        completion.Controls.Add(new Label {
            Text = "Виникла проблема? Збережи логи перед повторним запуском гри.",
            ForeColor = LauncherTheme.Muted, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10), Location = new Point(30, 459),
            Size = new Size(completion.Width - 60, 27)
        });
        // The bottom row is placed from at least 666 px of height. At that minimum, the details
        // box runs from 140 to 581 and the buttons sit at 606.
        var viewportHeight = Math.Max(666, completion.ClientSize.Height);
        var details = new TextBox {
            Tag = "completion-details",
            Text = names + "\r\n\r\nРезервна копія:\r\n" + backup, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(26,29,35), ForeColor = Color.White,
            Font = new Font("Segoe UI", 11), Bounds = new Rectangle(30, 140, completion.Width - 60,
                viewportHeight - 225),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Visible = false
        };
        completion.Controls.Add(details);
        // The variable is declared before it is assigned, so the click delegate can change this
        // button's own text.
        Button report = null;
        report = CompletionButton("Деталі встановлення", 30, viewportHeight - 60, 240, delegate {
            // Shows or hides the details text over the support content, and the button text
            // changes to match.
            details.Visible = !details.Visible;
            if (details.Visible) details.BringToFront();
            report.Text = details.Visible ? "До підтримки" : "Деталі встановлення";
        });
        report.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        StyleChannel(report, Color.FromArgb(246,215,139));
        var logs = CompletionButton("Проблема / ідея", 295, viewportHeight - 60, 225, BugReportAsync);
        logs.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        StyleChannel(logs, LauncherTheme.Muted);
        completion.Controls.Add(new Label {
            Tag = "logs-help", Text = "Для проблем\r\nта ідей",
            ForeColor = LauncherTheme.Muted, Font = new Font("Segoe UI", 10), Location = new Point(535, viewportHeight - 56), Size = new Size(210, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        });
        var done = CompletionButton("✓  Завершити", completion.Width - 230, viewportHeight - 60,
            200, delegate { Close(); });
        done.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Also covers the labels made by CompletionTitle, so the backdrop shows through every
        // label.
        foreach (var completionLabel in completion.Controls.OfType<Label>()) completionLabel.BackColor = Color.Transparent;
    }

    /// <summary>
    /// Draws a dark overlay at alpha 222 over the stretched backdrop, then a one-pixel gold border
    /// around the panel's edge.
    /// </summary>
    void PaintCompletion(object sender, PaintEventArgs args) {
        using (var overlay = new SolidBrush(Color.FromArgb(222,13,17,23)))
            args.Graphics.FillRectangle(overlay, completion.ClientRectangle);
        using (var border = new Pen(Color.FromArgb(160,128,62)))
            args.Graphics.DrawRectangle(border, 0, 0, completion.Width - 1, completion.Height - 1);
    }

    /// <summary>
    /// Outline-style button in the accent color. Its height of 50 replaces the 44 set by
    /// CompletionButton.
    /// </summary>
    void StyleChannel(Button button, Color accent)
    {
        LauncherTheme.Button(button, false);
        button.FlatAppearance.BorderColor = accent;
        button.ForeColor = accent;
        // The hover fill is the accent with each channel divided by 5, at alpha 48. For example,
        // (255,79,79) becomes (51,15,15).
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(48,
            accent.R / 5, accent.G / 5, accent.B / 5);
        button.Height = 50;
    }

    Font LayoutFont(FontFamily family, float size, FontStyle style)
    {
        // Formatting the size with the invariant culture gives one key per font regardless of
        // locale, for example "Segoe UI:10.5:Bold".
        var key = family.Name + ":" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + style;
        Font font;
        // Fonts are created once for each key and stay owned by the cache, so callers must not
        // dispose them.
        if (!layoutFonts.TryGetValue(key, out font))
        {
            font = new Font(family, size, style);
            layoutFonts.Add(key, font);
        }
        return font;
    }

    /// <summary>
    /// Throws if an installation or another utility operation is running. Otherwise it records each
    /// input control's Enabled state and disables them all.
    /// </summary>
    Action BeginUtility(string message)
    {
        if (installing || utilityBusy) throw new InvalidOperationException("Інша операція ще триває.");
        var states = AllControls(this).Where(control => control is Button || control is TextBox || control is TreeView ||
            control is LauncherCard).ToDictionary(control => control, control => control.Enabled);
        utilityBusy = true;
        hoverTimer.Stop();
        hoverPreview = false;
        updateHoverState();
        foreach (var control in states.Keys) control.Enabled = false;
        UseWaitCursor = true;
        status.Text = message;
        // The returned action puts back each recorded Enabled state, skipping controls disposed in
        // the meantime. It then clears busy mode and refreshes the compatibility state.
        return delegate {
            foreach (var pair in states) if (!pair.Key.IsDisposed) pair.Key.Enabled = pair.Value;
            utilityBusy = false;
            UseWaitCursor = false;
            RefreshGameCompatibility();
        };
    }

    void OpenLink(string url)
    {
        // Shell execution opens the address with the system's default handler. If that fails, the
        // message goes to the status bar instead of raising an exception.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { status.Text = "Не вдалося відкрити посилання: " + url; }
    }

}
