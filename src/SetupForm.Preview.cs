/*
 * Window event handlers that switch a hover preview of the picture on and off, keep the layout in
 * step with resizing, and start the update and compatibility checks, plus small helpers for
 * filtering controls and reading XML attributes. The preview handlers share the hoverPreview flag
 * and hoverTimer, and each change of the flag is followed by updateHoverState.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;

internal partial class SetupForm : LauncherWindow
{
	void PreviewKey(object sender, KeyEventArgs args)
	{
		// SuppressKeyPress keeps Return or Space from also reaching the control's own key-press
		// handling.
		if (args.KeyCode == Keys.Return || args.KeyCode == Keys.Space) { hoverTimer.Stop(); hoverPreview = !hoverPreview; updateHoverState(); args.Handled = true; args.SuppressKeyPress = true; }
		else if (args.KeyCode == Keys.Escape) { hoverPreview = false; updateHoverState(); args.Handled = true; }
	}

	/// <summary>
	/// The visible update panel is raised again after layout, so it stays above the other controls.
	/// </summary>
	void Resized(object sender, EventArgs args) { updateLayout(); if (updatePanel != null && updatePanel.Visible) updatePanel.BringToFront(); }
	void ClientResized(object sender, EventArgs args) { updateLayout(); }

	void CheckPreviewHover(object sender, EventArgs args)
	{
		hoverTimer.Stop();
		// Cursor.Position is in screen coordinates, so it is converted to the picture's client
		// coordinates before the hit test.
		bool under = picture.Visible && picture.ClientRectangle.Contains(picture.PointToClient(Cursor.Position));
		bool wanted = under && picture.Image != null;
		// Returns early when nothing changed, so updateHoverState runs only on a real toggle.
		if (wanted == hoverPreview) return;
		hoverPreview = wanted;
		updateHoverState();
	}

	void DelayedPreviewHover(object sender, EventArgs args)
	{
		// No preview is shown while an install or utility task is running.
		if (installing || utilityBusy) return;
		hoverTimer.Stop();
		hoverPreview = picture.Image != null;
		updateHoverState();
	}

	void LeavePreview(object sender, EventArgs args) { hoverTimer.Stop(); hoverPreview = false; updateHoverState(); }
	void FolderChanged(object sender, EventArgs args) { ScheduleCompatibility(); }
	void CheckUpdatesFromStatus(object sender, EventArgs args) { if (!gameCompatible) CheckForUpdateAsync(true); }
	void StartChecks(object sender, EventArgs args) { CheckForUpdateAsync(false); ScheduleCompatibility(); }

	static ModpackUpdate FetchManualUpdate()
	{
		return ModpackUpdates.Fetch();
	}

	static bool InfoButton(Button item) { return item.Text.StartsWith("Що нового"); }
	static bool EditableControl(Control c) { return c is Button || c is TextBox || c is TreeView || c is LauncherCard; }
	static Control AnchoredControl(Control c) { return c; }
	static bool EnabledControl(Control c) { return c.Enabled; }
	/// <summary>
	/// The cast throws unless Tag holds an XElement, and a missing id attribute gives null.
	/// </summary>
	static string NodeId(TreeNode n) { return (string)((XElement)n.Tag).Attribute("id"); }
	/// <summary>
	/// Item1 must lie within the progress bar's range, or setting Value throws.
	/// </summary>
	void RunUpdate(Tuple<int, string> update) { progressBar.Value = update.Item1; status.Text = update.Item2; }
	static string BulletedName(XElement c) { return "• " + (string)c.Attribute("name"); }
}
