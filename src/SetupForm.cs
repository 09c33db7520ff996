/*
 * Builds the modpack setup window: each catalog component becomes a tree node, and the search box,
 * filter chips, preview card and action buttons are wired to handlers that share flags such as
 * installing, utilityBusy, historyOpen and hoverPreview. Placement is done by hand in the
 * updateLayout delegate, which scales fonts against a 1320×920 design size. The updateHoverState
 * delegate decides whether the full-window zoom view or the changelog takes over the preview area.
 * The constructor creates the controls, runs the layout, filters with an empty query, restores the
 * saved selection or the preset, and finally fills the card. RescaleBackdrop keeps a single copy
 * of the backdrop stretched to the client size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class SetupForm : LauncherWindow
{
    /// <summary>
    /// The Paint handler fills and outlines this rectangle behind the borderless search box. It is
    /// set a little larger than the box (the box starts at margin+10, 144 and the frame at margin,
    /// 138, 38 high), so the box looks framed, with a gold border while it has focus.
    /// </summary>
    private Rectangle searchFrame;
    public static bool NoAnimations;
    private readonly string preferencesPath;
    private readonly ImageList checkImages;
    private PictureBox zoomView;

    /// <summary>
    /// Holds one node per catalog component, in catalog order, built once here; saved preferences
    /// are matched against this full set by selection key.
    /// </summary>
    private readonly List<TreeNode> allNodes;
    private readonly LauncherProgress progressBar;
    private bool installing;
    private bool utilityBusy;
    private bool cleanPrevious;
    private readonly Panel completion;
    private readonly TextBox folder;
    private readonly ModTree list;
    private bool changingChecks;
    private readonly TextBox description;
    private readonly Button install;
    private readonly Label status;
    private readonly List<XElement> components;
    private readonly PictureBox picture;
    private readonly Label previewLabel;
    private readonly System.Windows.Forms.Timer hoverTimer;
    private bool hoverPreview;
    private readonly Button nextPicture;
    private readonly Button previousPicture;
    private readonly Image brandLogo;
    private readonly Image backdrop;
    private Bitmap scaledBackdrop;
    private List<XElement> previews;
    private int previewIndex;
    private bool onlySelected;
    private bool onlyRecent;
    private bool historyOpen;
    private bool filteringActive;
    private readonly Dictionary<string, bool> expandedGroups;
    private readonly Label emptyMods;
    /// <summary>
    /// The chip clicks pass this value to FilterMods, so toggling a chip reapplies the current
    /// query instead of reading the text box.
    /// </summary>
    private string searchQuery = "";
    private Button selectedFilter;
    private FilterChip recentFilter;
    private Action updateLayout;
    private Action updateHoverState;
    /// <summary>
    /// Set only while updateLayout runs, so resize events raised by its own SetBounds calls return
    /// at once instead of nesting.
    /// </summary>
    private bool layoutBusy;
    private Button resetFilters;
    private bool gameCompatible = true;
    private string compatibilityMessage = "";
    private int compatibilityRequest;
    private ModpackUpdate availableUpdate;
    private Panel updatePanel;
    private bool checkingUpdates;
    private bool manualUpdateRequested;
    private Dictionary<Control, bool> updateStates;
    private bool finding;
    private readonly Dictionary<string, Font> layoutFonts = new Dictionary<string, Font>();

    /// <summary>
    /// A null path means the user's own preferences file. A missing file is a first run, which
    /// starts from the preset.
    /// </summary>
    public SetupForm(string preferencesPath)
    {
        // The path is readonly, so the same file is read here and used when preferences are saved
        // on closing.
        this.preferencesPath = preferencesPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renrenor", "Modpack", "preferences.xml");
        Text = "Модпак GarmeTix"; Icon = Engine.BrandIcon(); ClientSize = new Size(1320, 920); MinimumSize = new Size(1000, 640); StartPosition = FormStartPosition.CenterScreen;
        BackColor = LauncherTheme.Background; ForeColor = LauncherTheme.Text; Font = new Font("Segoe UI", 10f); DoubleBuffered = true;
        brandLogo = Engine.BrandLogo();
        backdrop = Engine.Background();
        components = Engine.Catalog.Root.Elements("component").ToList();
        allNodes = components.Select(CreateComponentNode).ToList();
        expandedGroups = new Dictionary<string, bool>();
        previews = new List<XElement>();
        // The preview's MouseEnter starts this timer, so the pointer must rest for 450 ms before
        // DelayedPreviewHover runs; a click on the picture stops it.
        hoverTimer = new System.Windows.Forms.Timer { Interval = 450 };
        hoverTimer.Tick += DelayedPreviewHover;

        var logo = new BrandPicture { Image = brandLogo };
        var title = new Label { Text = "Модпак GarmeTix", Tag = "main-title", ForeColor = LauncherTheme.Gold, BackColor = Color.Transparent, AutoEllipsis = true };
        folder = new TextBox { BackColor = LauncherTheme.Secondary, ForeColor = LauncherTheme.Text, BorderStyle = BorderStyle.FixedSingle, TabIndex = 1 };
        folder.TextChanged += FolderChanged;
        var gameButton = new LauncherButton { Text = "Вибрати клієнт", AccessibleName = "Вибрати клієнт гри", TabIndex = 0 };
        LauncherTheme.Button(gameButton, false);
        gameButton.Click += BrowseGameClick;
        var search = new HintTextBox { Hint = "Пошук модів...", BackColor = LauncherTheme.Secondary, ForeColor = LauncherTheme.Text, BorderStyle = BorderStyle.None, TabIndex = 3 };
        // Every keystroke refilters the tree with the box's current text.
        search.TextChanged += delegate { FilterMods(search.Text); };
        search.TextChanged += InvalidateOnChange; search.Enter += InvalidateOnChange; search.Leave += InvalidateOnChange;
        selectedFilter = new FilterChip { TabIndex = 4 };
        LauncherTheme.Button(selectedFilter, false);
        // Only flips the flag and refilters with the stored query; the chip's own text is not
        // changed here, unlike the recent chip.
        selectedFilter.Click += delegate { onlySelected = !onlySelected; FilterMods(searchQuery); };
        // The badge is counted once, over all components, when the form is built; it does not
        // follow filtering or later changes.
        recentFilter = new FilterChip { Text = "Нове й оновлене", BadgeCount = components.Count(IsRecentComponent), TabIndex = 5 };
        LauncherTheme.Button(recentFilter, false);
        recentFilter.Click += delegate { onlyRecent = !onlyRecent; recentFilter.Text = (onlyRecent ? "✓ " : "") + "Нове й оновлене"; FilterMods(searchQuery); };
        resetFilters = new LauncherButton { Text = "Скинути", TabIndex = 6 };
        LauncherTheme.Button(resetFilters, false);
        // Setting search.Text raises TextChanged, which already calls FilterMods with the new
        // text, so the filter may run twice on reset.
        resetFilters.Click += delegate { onlySelected = onlyRecent = false; recentFilter.Text = "Нове й оновлене"; search.Text = ""; FilterMods(""); };
        // The blank image only reserves the checkbox column in front of each label.
        checkImages = new ImageList { ImageSize = new Size(26, 20), ColorDepth = ColorDepth.Depth32Bit };
        checkImages.Images.Add(new Bitmap(26, 20));
        list = new ModTree { DrawMode = TreeViewDrawMode.OwnerDrawAll, BackColor = LauncherTheme.Panel, ForeColor = LauncherTheme.Text, BorderStyle = BorderStyle.None, Indent = 20, ShowLines = false, ShowPlusMinus = false, FullRowSelect = true, HideSelection = false, ImageList = checkImages, TabIndex = 7 };
        LauncherTheme.DarkScroll(list);
        // BeforeCheck can cancel a check before either AfterCheck handler sees it; the two
        // AfterCheck handlers run in subscription order, ModChecked first and then
        // ApplyCheckDependencies.
        list.BeforeCheck += CancelUnavailableCheck;
        list.AfterCheck += ModChecked; list.AfterCheck += ApplyCheckDependencies;
        list.AfterSelect += ModSelected;
        list.DrawNode += DrawModNode;
        list.FontChanged += FitTreeRowsOnChange;
        emptyMods = new Label { BackColor = LauncherTheme.Panel, ForeColor = LauncherTheme.Muted, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
        var preset = new LauncherButton { Text = "Набір GarmeTix", TabIndex = 8 };
        LauncherTheme.Button(preset, false);
        preset.Click += PresetClick;
        var clear = new LauncherButton { Text = "Очистити вибір", TabIndex = 9 };
        LauncherTheme.Button(clear, false);
        clear.Click += ClearSelectionClick;

        var historyButton = new LauncherButton { Text = "Що нового", TabIndex = 10 };
        LauncherTheme.Button(historyButton, false);
        var card = new LauncherCard();
        picture = new PreviewPicture { TabStop = true, TabIndex = 11, Cursor = Cursors.Hand };
        previewLabel = new Label { ForeColor = LauncherTheme.Muted, TextAlign = ContentAlignment.MiddleCenter };
        previousPicture = new LauncherButton { Text = "‹", TabIndex = 12 };
        nextPicture = new LauncherButton { Text = "›", TabIndex = 13 };
        LauncherTheme.Button(previousPicture, false); LauncherTheme.Button(nextPicture, false);
        previousPicture.Click += PreviousPreviewClick; nextPicture.Click += NextPreviewClick;
        description = new TextBox { Multiline = true, ReadOnly = true, TabStop = false, BorderStyle = BorderStyle.None, BackColor = LauncherTheme.Panel, ForeColor = LauncherTheme.Text, ScrollBars = ScrollBars.Vertical };
        LauncherTheme.DarkScroll(description);
        var labels = new PillBadge { Visible = false };
        var history = new ChangeLogView { Tag = "inline-history", Visible = false };
        history.Text = Engine.ChangeLog;
        card.Controls.AddRange(new Control[] { labels, picture, previewLabel, previousPicture, nextPicture, history, description });
        zoomView = new PreviewPicture { Visible = false, Cursor = Cursors.Hand };
        // The zoom only turns on when an image is loaded, and a second click turns it off;
        // stopping the timer keeps a pending delayed hover from reopening the view right after.
        picture.Click += delegate { picture.Focus(); hoverTimer.Stop(); hoverPreview = !hoverPreview && picture.Image != null; updateHoverState(); };
        picture.KeyDown += PreviewKey;
        // No hover preview starts while an install or a utility task is running.
        picture.MouseEnter += delegate { if (!installing && !utilityBusy) hoverTimer.Start(); };
        picture.MouseLeave += CheckPreviewHover;
        // A window that appears under a still pointer gets a MouseMove, which would close a view
        // opened with Enter or Space at once; only a move from where it opened counts.
        Point opened = Point.Empty;
        zoomView.VisibleChanged += delegate { opened = Cursor.Position; };
        zoomView.MouseMove += delegate (object sender, MouseEventArgs args) { if (Cursor.Position != opened) CheckPreviewHover(sender, args); };
        zoomView.MouseLeave += LeavePreview; zoomView.Click += LeavePreview;
        historyButton.Click += delegate
        {
            // After an update was found this button names it, and a click shows its notes again.
            if (availableUpdate != null) { ShowUpdatePanel(); return; }
            // Opening or closing the changelog also drops the zoom view, and ShowPicture refreshes
            // the card for the new state.
            historyOpen = !historyOpen; hoverPreview = false; ShowPicture();
        };

        var cache = new LauncherButton { Text = "Очистити кеш гри", TabIndex = 14 };
        LauncherTheme.Button(cache, false);
        cache.Click += ClearCacheClick;
        var cleanToggle = new LauncherToggle { Text = "Очистити попередні моди", Checked = true, TabIndex = 15 };
        // Mirrors the toggle's initial Checked value; each click copies the toggle's new state.
        cleanPrevious = true;
        cleanToggle.Click += delegate { cleanPrevious = cleanToggle.Checked; };
        var report = new LauncherButton { Text = "Проблема / ідея", TabIndex = 16 };
        LauncherTheme.Button(report, false);
        report.Click += ExportLogsClick;
        install = new LauncherButton { Text = "Встановити", TabIndex = 17 };
        LauncherTheme.Button(install, true);
        install.Click += OnInstall;
        status = new Label { ForeColor = LauncherTheme.Muted, BackColor = Color.Transparent, AutoEllipsis = true };
        // Clicking the status line starts an update check by hand.
        status.Click += CheckUpdatesFromStatus;
        progressBar = new LauncherProgress { Visible = false };
        completion = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = LauncherTheme.Background };
        // zoomView is added first, so it sits at the top of the z-order; when shown it is also
        // brought to the front and sized to the whole client area.
        Controls.AddRange(new Control[] { zoomView, completion, logo, title, folder, gameButton, search, selectedFilter, recentFilter, resetFilters, emptyMods, list, preset, clear, historyButton, card, cache, cleanToggle, report, install, status, progressBar });

        updateHoverState = delegate
        {
            // The zoom appears only if all four hold. For example, with hoverPreview true but the
            // changelog open, zoom is false and the view is hidden.
            bool zoom = hoverPreview && picture.Image != null && !historyOpen && !completion.Visible;
            zoomView.Image = zoom ? picture.Image : null;
            if (zoom) { zoomView.Bounds = ClientRectangle; zoomView.BringToFront(); }
            zoomView.Visible = zoom;
            // The changelog takes the place of the preview while it is open.
            history.Visible = historyOpen;
            // This only hides these controls; nothing here makes them visible again when the
            // changelog closes.
            if (historyOpen) picture.Visible = previewLabel.Visible = previousPicture.Visible = nextPicture.Visible = false;
        };
        updateLayout = delegate
        {
            // Moving controls raises resize events that would run this again.
            if (layoutBusy || ClientSize.Width < 1 || ClientSize.Height < 1) return;
            layoutBusy = true;
            try
            {
                int width = ClientSize.Width, height = ClientSize.Height;
                // Takes the tighter of the two ratios and clamps it to 0.9–1.25. At 1600×1000 that
                // is min(1.212, 1.087) = 1.087, while at 1000×640 it is min(0.758, 0.696), which
                // the clamp raises to 0.9.
                float scale = Math.Max(0.9f, Math.Min(1.25f, Math.Min(width / 1320f, height / 920f)));
                // Sizes are rounded to half points. For 10.5 at scale 1.087: 11.41 × 2 = 22.83,
                // which rounds to 23, giving 11.5.
                Func<float, FontStyle, Font> font = (size, style) => LayoutFont(Font.FontFamily, (float)Math.Round(size * scale * 2) / 2, style);
                title.Font = font(20, FontStyle.Bold);
                list.Font = font(10.5f, FontStyle.Regular);
                folder.Font = search.Font = description.Font = font(11, FontStyle.Regular);
                emptyMods.Font = status.Font = previewLabel.Font = font(10, FontStyle.Regular);
                labels.Font = font(9, FontStyle.Bold);
                foreach (Button button in new Button[] { gameButton, selectedFilter, recentFilter, resetFilters, preset, clear, historyButton, cache, cleanToggle, report, previousPicture, nextPicture })
                    button.Font = font(10, FontStyle.Regular);
                install.Font = font(12, FontStyle.Bold);
                // At 1320 wide, left = (1320 − 48 − 20) / 2 = 626, right = 670 and rightWidth =
                // 626. At 1000 wide, 466 is raised to 560, so right = 604 and the card column
                // shrinks to 372.
                int margin = 24, left = Math.Max(560, (width - 2 * margin - 20) / 2), right = margin + left + 20, rightWidth = width - margin - right;
                // At 920 high: footerTop 826, actionsTop 770, bodyBottom 756, so the tree runs
                // from 226 to 756.
                int footerTop = height - 94, actionsTop = footerTop - 56, bodyBottom = actionsTop - 14;
                logo.SetBounds(margin, 14, 60, 58);
                title.SetBounds(margin + 72, 18, width - 2 * margin - 72, 50);
                gameButton.SetBounds(width - margin - 210, 94, 210, 38);
                folder.SetBounds(margin, 98, gameButton.Left - margin - 12, 30);
                search.SetBounds(margin + 10, 144, left - 20, 26);
                searchFrame = new Rectangle(margin, 138, left, 38);
                historyButton.SetBounds(width - margin - 190, 138, 190, 38);
                selectedFilter.SetBounds(margin, 184, 190, 32);
                recentFilter.SetBounds(margin + 200, 184, 220, 32);
                resetFilters.SetBounds(margin + 430, 184, 120, 32);
                list.SetBounds(margin, 226, left, bodyBottom - 226);
                emptyMods.SetBounds(list.Left, list.Top + 40, list.Width, 60);
                card.SetBounds(right, 184, rightWidth, bodyBottom - 184);
                int cardWidth = card.ClientSize.Width, cardHeight = card.ClientSize.Height;
                labels.Location = new Point(16, 14);
                // The picture is 16:9 of the card's inner width, capped by 55% of the height left
                // under the header minus 40, and never below 60. With a 626×572 client area: 594 ×
                // 9 / 16 = 334 against (512 × 55 / 100) − 40 = 241, so it is 241 high.
                picture.SetBounds(16, 46, cardWidth - 32, Math.Max(60, Math.Min((cardWidth - 32) * 9 / 16, (cardHeight - 60) * 55 / 100 - 40)));
                int navigation = picture.Bottom + 6;
                previousPicture.SetBounds(16, navigation, 44, 30);
                nextPicture.SetBounds(cardWidth - 60, navigation, 44, 30);
                previewLabel.SetBounds(68, navigation, cardWidth - 136, 30);
                // The changelog covers exactly the picture and the navigation row, from 46 down to
                // navigation + 30, which is why the two are never shown together.
                history.SetBounds(16, 46, cardWidth - 32, navigation + 30 - 46);
                // The description starts 12 below the navigation row and fills the rest of the
                // card, with a floor of 40.
                description.SetBounds(16, navigation + 42, cardWidth - 32, Math.Max(40, cardHeight - navigation - 56));
                preset.SetBounds(margin, actionsTop, 200, 40);
                clear.SetBounds(margin + 212, actionsTop, 180, 40);
                cache.SetBounds(right, actionsTop, 200, 40);
                cleanToggle.SetBounds(width - margin - 320, actionsTop, 320, 40);
                install.SetBounds(width - margin - 300, footerTop, 300, 50);
                report.SetBounds(install.Left - 212, footerTop, 200, 50);
                status.SetBounds(margin, footerTop + 2, report.Left - margin - 24, 28);
                progressBar.SetBounds(margin, footerTop + 36, report.Left - margin - 24, 8);
                // An open zoom view keeps covering the whole window after a resize.
                if (zoomView.Visible) zoomView.Bounds = ClientRectangle;
            }
            finally { layoutBusy = false; }
            // Invalidating after the layout lets the Paint handler redraw the search frame at its
            // new place.
            Invalidate();
        };
        Paint += delegate (object sender, PaintEventArgs args)
        {
            using (var fill = new SolidBrush(LauncherTheme.Secondary)) args.Graphics.FillRectangle(fill, searchFrame);
            using (var border = new Pen(search.Focused ? LauncherTheme.Gold : LauncherTheme.Border)) args.Graphics.DrawRectangle(border, searchFrame);
        };
        SizeChanged += BackdropSizeChanged;
        Resize += Resized;
        // Under Mono the enlarged view got a MouseLeave at once, over and over, while the pointer
        // stayed, when its window was first made by the first hover; so it is made beforehand.
        Shown += delegate { IntPtr created = zoomView.Handle; };
        // The Shown handlers run in this order: tree row heights are fitted, the tree gets focus,
        // the game folder is looked for if empty, and then checks start.
        Shown += FitTreeRowsOnShown; Shown += FocusModList; Shown += FindGameIfEmpty; Shown += StartChecks;
        // Preferences are saved before BlockClosingWhileBusy runs, because handlers run in
        // subscription order.
        FormClosing += SavePreferencesOnClosing; FormClosing += BlockClosingWhileBusy;
        // The backdrop and the layout are prepared before any selection is applied, so the first
        // paint already has both.
        RescaleBackdrop();
        updateLayout();

        // The tree is filled through FilterMods before saved checks are applied to its nodes.
        FilterMods("");
        string savedFolder;
        string[] saved = Engine.ReadPreferences(this.preferencesPath, out savedFolder);
        // A null result is treated as a first run, and the preset selection is applied instead.
        if (saved == null) ApplyPreset();
        else
        {
            // Both the saved ids and the node ids pass through SelectionKey, so they compare in
            // the same form; saved ids with no matching node are skipped, and duplicates collapse
            // in the set.
            var keys = new HashSet<string>(saved.Select(Engine.SelectionKey));
            foreach (TreeNode node in allNodes.Where(node => keys.Contains(Engine.SelectionKey(NodeId(node))))) node.Checked = true;
            // Setting the folder text raises FolderChanged; a missing saved folder leaves the box
            // empty.
            folder.Text = savedFolder ?? "";
        }
        // Called with null event args, so the card shows whatever node is selected (or none) once
        // the form is built.
        ModSelected(list, null);
    }

    private void RescaleBackdrop()
    {
        // Returns when the window has no area (for example, while minimized) or when the current
        // bitmap already matches the client size, so only real size changes redraw the image.
        if (ClientSize.Width < 1 || ClientSize.Height < 1 || scaledBackdrop != null && scaledBackdrop.Size == ClientSize)
            return;
        var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(backdrop, new Rectangle(Point.Empty, ClientSize));
        }
        // The new bitmap is attached before the old one is disposed, so BackgroundImage never
        // points at a disposed image.
        var old = scaledBackdrop;
        scaledBackdrop = bitmap;
        BackgroundImage = bitmap;
        // No stretching or tiling is needed, because the bitmap was drawn at exactly the client
        // size.
        BackgroundImageLayout = ImageLayout.None;
        if (old != null)
            old.Dispose();
    }
}
