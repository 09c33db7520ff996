using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class SetupForm : LauncherWindow
{
    private Rectangle searchFrame;
    public static bool NoAnimations;
    private readonly string preferencesPath;
    private readonly ImageList checkImages;
    private PictureBox zoomView;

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
    private string searchQuery = "";
    private Button selectedFilter;
    private FilterChip recentFilter;
    private Action updateLayout;
    private Action updateHoverState;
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
    /// Builds a copy of the backdrop stretched to the current client size, so painting never has to
    /// scale it.
    /// </summary>
    private void RescaleBackdrop()
    {
        // A Bitmap cannot have zero width or height, as when the window is minimized. Skipping
        // when the size is unchanged avoids redrawing on every resize event that keeps the same
        // size.
        if (ClientSize.Width < 1 || ClientSize.Height < 1 || scaledBackdrop != null && scaledBackdrop.Size == ClientSize)
            return;
        var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(backdrop, new Rectangle(Point.Empty, ClientSize));
        }
        // The old bitmap is disposed only after BackgroundImage points to the new one, because the
        // form may still paint from it until then.
        var old = scaledBackdrop;
        scaledBackdrop = bitmap;
        BackgroundImage = bitmap;
        // The bitmap already matches the client area, so it is drawn as is and not scaled again.
        BackgroundImageLayout = ImageLayout.None;
        if (old != null)
            old.Dispose();
    }
}
