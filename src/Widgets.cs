/*
 * Supplies themed WinForms pieces for a launcher: two picture boxes that draw their image scaled
 * to fit, a dialog for browsing to a folder or file, a one-button notice dialog, and an
 * owner-drawn dropdown. The browse dialog keeps the listed directory in `current`, where an empty
 * string means the drive list. `Navigate` is the single place that refills the list, the path box
 * and the hint line. The dropdown keeps its own item list and opens a `ToolStripDropDown` hosting
 * a `ListBox`; a pick is committed through `SelectedIndex`, which raises `SelectedIndexChanged`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
class PreviewPicture : PictureBox
{
 protected override void OnPaint(PaintEventArgs e)
 {
  if (Image == null) return;

  // Uniform scale that fits both sides. For example, a 400x300 control and an 800x400 image give
  // min(0.5, 0.75) = 0.5, so the image is drawn at 400x200. It is centred horizontally and pinned
  // to the top edge.
  float scale = Math.Min(Width / (float)Image.Width, Height / (float)Image.Height);
  int w = Math.Max(1, (int)Math.Round(Image.Width * scale));
  int h = Math.Max(1, (int)Math.Round(Image.Height * scale));

  e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
  e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
  using (ImageAttributes attributes = new ImageAttributes())
  {
   // Flipped tiling makes bicubic sampling at the image border reuse edge pixels instead of
   // blending in empty space, so scaled edges get no faint halo.
   attributes.SetWrapMode(WrapMode.TileFlipXY);
   e.Graphics.DrawImage(Image, new Rectangle((Width - w) / 2, 0, w, h), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, attributes);
  }
 }
 public PreviewPicture()
 {
  BackColor = Color.Transparent;
  SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
 }
 // A PictureBox is not selectable; one in the tab order takes focus, so its KeyDown runs.
 public new bool TabStop {get {return base.TabStop;} set {base.TabStop = value; SetStyle(ControlStyles.Selectable, value);}}
 /// <summary>
 /// Always fills with the panel colour, so the transparent BackColor set in the constructor never
 /// shows through here.
 /// </summary>
 protected override void OnPaintBackground(PaintEventArgs e)
 {
  e.Graphics.Clear(LauncherTheme.Panel);
 }
}
class BrandPicture : PictureBox
{
 public BrandPicture()
 {
  BackColor = Color.Transparent;
  SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
 }
 protected override void OnPaint(PaintEventArgs e)
 {
  if (Image == null) return;
  // Keeps a 2px margin on each side, and Math.Max keeps the scale positive on tiny controls. For a
  // 100x50 control and a 200x200 image: min(96/200, 46/200) = 0.23, giving 46x46 drawn at (27, 2),
  // centred on both axes.
  float scale = Math.Min(Math.Max(1, Width - 4) / (float)Image.Width, Math.Max(1, Height - 4) / (float)Image.Height);
  int w = Math.Max(1, (int)Math.Round(Image.Width * scale));
  int h = Math.Max(1, (int)Math.Round(Image.Height * scale));
  Rectangle target = new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
  e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
  e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
  e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
  using (ImageAttributes attributes = new ImageAttributes())
  {
   attributes.SetWrapMode(WrapMode.TileFlipXY);
   e.Graphics.DrawImage(Image, target, 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, attributes);
  }
 }
}
/// <summary>
/// Folder picker with two file modes. A null name means folders only. Otherwise `save` true asks
/// for a new .zip name, and `save` false lists PNG/JPG files to pick one.
/// </summary>
class GameFolderDialog : LauncherWindow
{
 readonly bool fileMode, saveMode;
 readonly TextBox path = new TextBox(), fileName = new TextBox();
 readonly ListBox folders = new ListBox();
 readonly Label notice = new Label();
 /// <summary>
 /// Directory currently listed; an empty string stands for the list of logical drives.
 /// </summary>
 string current = "";
 public string SelectedPath {get {return current;}}
 /// <summary>
 /// Only meaningful in file mode; it joins the listed folder with the trimmed name box.
 /// </summary>
 public string FileName {get {return Path.Combine(current, fileName.Text.Trim());}}
 public GameFolderDialog(string initial): this(initial, null, false)
 {
 }
 public GameFolderDialog(string initial, string name, bool save)
 {
  fileMode = name != null;
  saveMode = save;
  Text = "Папка World of Tanks"; ClientSize = new Size(760, 550); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = LauncherTheme.Panel; Font = new Font("Segoe UI", 11f);
  Controls.Add(new Label {Text = "Вибери папку гри", ForeColor = LauncherTheme.Gold, Font = new Font("Segoe UI", 18f, FontStyle.Bold), Location = new Point(24, 20), Size = new Size(710, 40)});
  Controls.Add(new Label {Text = "Папка має містити WorldOfTanks.exe та version.xml", ForeColor = LauncherTheme.Muted, Location = new Point(24, 66), Size = new Size(710, 26)});
  path.SetBounds(24, 108, 590, 30); path.BackColor = LauncherTheme.Secondary; path.ForeColor = LauncherTheme.Text; path.BorderStyle = BorderStyle.FixedSingle; Controls.Add(path);
  LauncherButton go = new LauncherButton {Text = "Перейти", Location = new Point(626, 103), Size = new Size(110, 38)}; LauncherTheme.Button(go, false); go.Click += delegate {Navigate(path.Text);}; Controls.Add(go);
  // At a drive root GetParent returns null, so going up from there shows the drive list again.
  LauncherButton up = new LauncherButton {Text = "↑ Вище", Location = new Point(24, 153), Size = new Size(125, 36)}; LauncherTheme.Button(up, false); up.Click += delegate {if (current.Length == 0) return; DirectoryInfo parent = Directory.GetParent(current); Navigate(parent == null ? "" : parent.FullName);}; Controls.Add(up);
  LauncherButton drives = new LauncherButton {Text = "Диски", Location = new Point(159, 153), Size = new Size(125, 36)}; LauncherTheme.Button(drives, false); drives.Click += delegate {Navigate("");}; Controls.Add(drives);
  folders.SetBounds(24, 201, 712, 230); folders.BackColor = LauncherTheme.Background; folders.ForeColor = LauncherTheme.Text; folders.BorderStyle = BorderStyle.None; folders.DrawMode = DrawMode.OwnerDrawFixed; folders.ItemHeight = 34; LauncherTheme.DarkScroll(folders);
  Controls.Add(folders);
  folders.DrawItem += delegate (object sender, DrawItemEventArgs e)
  {
   if (e.Index < 0) return;
   bool selected = (e.State & DrawItemState.Selected) != 0;
   // Не дозволяти ListBox перемалювати власний білий рядок після selection.
   using (SolidBrush background = new SolidBrush(selected ? LauncherTheme.Secondary : LauncherTheme.Background))
    e.Graphics.FillRectangle(background, e.Bounds);
   string value = (string)folders.Items[e.Index];
   // At drive level the items are drive roots and are shown whole; inside a folder only the last
   // path segment is shown.
   TextRenderer.DrawText(e.Graphics, (current == "" ? "▣  " + value : "▣  " + Path.GetFileName(value)), Font, new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 20, e.Bounds.Height), selected ? LauncherTheme.Hover : LauncherTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
  };
  folders.DoubleClick += delegate {OpenSelected();};
  folders.KeyDown += delegate (object sender, KeyEventArgs e) {if (e.KeyCode == Keys.Return && folders.SelectedItem != null) {OpenSelected(); e.Handled = true;}};
  // Selecting an existing file copies its name into the name box, so double-clicking is not needed
  // to pick it.
  folders.SelectedIndexChanged += delegate {string value = folders.SelectedItem as string; if (fileMode && value != null && File.Exists(value)) fileName.Text = Path.GetFileName(value);};
  notice.SetBounds(24, 440, 710, 30); notice.ForeColor = LauncherTheme.Muted; Controls.Add(notice);
  LauncherButton cancel = new LauncherButton {Text = "Скасувати", Location = new Point(416, 488), Size = new Size(145, 40), DialogResult = DialogResult.Cancel}; LauncherTheme.Button(cancel, false); Controls.Add(cancel); CancelButton = cancel;
  LauncherButton ok = new LauncherButton {Text = "Вибрати папку", Location = new Point(576, 488), Size = new Size(160, 40)}; LauncherTheme.Button(ok, true);
  ok.Click += delegate
  {
   // A path typed but not yet visited is navigated first; the user confirms with a second click
   // once the list matches.
   if (path.Text.Trim() != current) {Navigate(path.Text); return;}
   if (!Directory.Exists(current)) {notice.Text = "Вибери папку або введи її шлях."; return;}
   if (fileMode)
   {
    string entered = fileName.Text.Trim();
    if (entered.Length == 0 || entered.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
    {
     notice.Text = "Введи правильну назву файлу.";
     return;
    }
    if (saveMode && !entered.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
    {
     notice.Text = "Назва архіву має закінчуватися на .zip.";
     return;
    }
    // Save mode refuses to overwrite an existing archive and asks for another name instead.
    if (saveMode && File.Exists(FileName))
    {
     notice.Text = "Такий архів уже є. Введи іншу назву, щоб зберегти його.";
     return;
    }
    if (!saveMode && (!File.Exists(FileName) || !IsImage(FileName)))
    {
     notice.Text = "Вибери зображення PNG або JPG.";
     return;
    }
   }
   DialogResult = DialogResult.OK; Close();
  };
  Controls.Add(ok);
  if (fileMode)
  {
   Text = save ? "Зберегти повідомлення" : "Додати скриншот";
   // Relies on the title and hint being the first two Labels in Controls; the notice label is
   // added after them.
   Controls.OfType<Label>().First().Text = save ? "Збереження ZIP-архіву" : "Вибери скриншот";
   Controls.OfType<Label>().Skip(1).First().Text = save ? "Вибери папку й назву архіву." : "PNG / JPG — необов’язково";
   // The taller window makes room for the name box, and the buttons move below it.
   ClientSize = new Size(760, 620);
   fileName.SetBounds(24, 477, 712, 30); fileName.BackColor = LauncherTheme.Secondary; fileName.ForeColor = LauncherTheme.Text; fileName.Text = name; Controls.Add(fileName);
   cancel.Top = ok.Top = 558;
   ok.Text = save ? "Зберегти" : "Додати";
  }
  path.KeyDown += delegate (object sender, KeyEventArgs e) {if (e.KeyCode == Keys.Return) {Navigate(path.Text); e.SuppressKeyPress = true;}};
  // A missing or invalid initial folder falls back to the drive list.
  Navigate(Directory.Exists(initial) ? initial : "");
 }
 /// <summary>
 /// The extension compare is case-insensitive, so ".JPG" is accepted.
 /// </summary>
 static bool IsImage(string value) {return Array.Exists(new[] {".png", ".jpg", ".jpeg"}, delegate (string extension) {return extension == Path.GetExtension(value).ToLowerInvariant();});}
 /// <summary>
 /// Enter and double-click share this: a folder is opened, while a file only fills the name box.
 /// </summary>
 void OpenSelected()
 {
  if (folders.SelectedItem == null) return;
  string value = (string)folders.SelectedItem;
  if (Directory.Exists(value)) Navigate(value); else fileName.Text = Path.GetFileName(value);
 }
 /// <summary>
 /// On any of the caught errors the notice explains the problem, and `current`, the path box and
 /// the list keep their old values.
 /// </summary>
 public void Navigate(string target)
 {
  try
  {
   // Strips surrounding quotes, so a pasted quoted path still works.
   target = target.Trim().Trim('"');
   if (target != "") target = Path.GetFullPath(target);
   // Folders come first, then, only in open mode, image files; each group is sorted by name
   // ignoring case.
   string[] items = target == "" ? Directory.GetLogicalDrives() : Directory.GetDirectories(target).OrderBy(delegate (string value) {return value;}, StringComparer.CurrentCultureIgnoreCase).Concat(
    fileMode && !saveMode ? Directory.GetFiles(target).Where(IsImage).OrderBy(delegate (string value) {return value;}, StringComparer.CurrentCultureIgnoreCase) : Enumerable.Empty<string>()).ToArray();
   // The list is cleared only after the listing above succeeded, so a failed navigation leaves the
   // old entries visible.
   folders.BeginUpdate(); folders.Items.Clear(); folders.Items.AddRange(items); folders.EndUpdate();
   current = target; path.Text = target;
   notice.Text = target == "" ? "Вибери диск, потім відкрий папку подвійним кліком." : "Відкрий папку подвійним кліком або підтвердь поточну.";
  }
  catch (IOException) {notice.Text = "Папка недоступна. Перевір шлях або вибери іншу.";}
  catch (UnauthorizedAccessException) {notice.Text = "Немає доступу до цієї папки.";}
  catch (ArgumentException) {notice.Text = "Перевір правильність шляху.";}
  catch (NotSupportedException) {notice.Text = "Перевір правильність шляху.";}
 }
}
class LauncherNotice : LauncherWindow
{
 public LauncherNotice(string message, string title)
 {
  Text = title; ClientSize = new Size(650, 280); BackColor = LauncherTheme.Panel; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
  Controls.Add(new Label {Text = title, ForeColor = LauncherTheme.Gold, Font = new Font("Segoe UI", 18f, FontStyle.Bold), Bounds = new Rectangle(24, 22, 600, 48)});
  Controls.Add(new Label {Text = message, ForeColor = LauncherTheme.Text, Font = new Font("Segoe UI", 11f), Bounds = new Rectangle(24, 84, 600, 130)});
  LauncherButton ok = new LauncherButton {Text = "Зрозуміло", DialogResult = DialogResult.OK, Bounds = new Rectangle(454, 224, 170, 40)};
  LauncherTheme.Button(ok, true); Controls.Add(ok); CancelButton = ok; AcceptButton = ok;
 }
 /// <summary>
 /// With no owner the dialog is made topmost and centred on screen, so it cannot open hidden behind
 /// other windows.
 /// </summary>
 public static void ShowNotice(string message, string title, IWin32Window owner = null)
 {
  using (LauncherNotice dialog = new LauncherNotice(message, title))
  {
   // Without an owner, CenterParent has no parent to centre on, so screen centring is used
   // instead.
   if (owner == null) {dialog.TopMost = true; dialog.StartPosition = FormStartPosition.CenterScreen;}
   dialog.ShowDialog(owner);
  }
 }
}
/// <summary>
/// Dropdown built on a button: it paints the selected item with an arrow, and a click opens a popup
/// list.
/// </summary>
class LauncherCombo : LauncherButton
{
 public readonly List<object> Items = new List<object>();
 /// <summary>
 /// -1 means nothing is selected yet; the setter cannot return to -1.
 /// </summary>
 int selected = -1;
 EventHandler selectionChanged;
 /// <summary>
 /// Popup that is open now; a second click closes it, and disposing the combo disposes it too.
 /// </summary>
 ToolStripDropDown activePopup;
 protected override AccessibleObject CreateAccessibilityInstance() {return new ComboAccessible(this);}
 /// <summary>
 /// Reports the control to screen readers as a combo box whose value is the selected item's text.
 /// </summary>
 sealed class ComboAccessible : Control.ControlAccessibleObject
 {
  readonly LauncherCombo owner;
  public ComboAccessible(LauncherCombo control): base(control) {owner = control;}
  public override AccessibleRole Role {get {return AccessibleRole.ComboBox;}}
  public override string Value {get {return Convert.ToString(owner.SelectedItem);}}
 }
 public event EventHandler SelectedIndexChanged {add {selectionChanged += value;} remove {selectionChanged -= value;}}
 public int SelectedIndex
 {
  get {return selected;}
  set
  {
   // Any index outside the items throws, including -1, so a selection cannot be cleared through
   // this property.
   if (value < 0 || value >= Items.Count) throw new ArgumentOutOfRangeException();
   // Setting the same index again raises no event and repaints nothing.
   if (selected == value) return;
   selected = value;
   Text = Convert.ToString(Items[value]);
   AccessibleDescription = Text;
   AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
   Invalidate();
   if (selectionChanged != null) selectionChanged(this, EventArgs.Empty);
  }
 }
 public object SelectedItem {get {return selected < 0 ? null : Items[selected];}}
 public LauncherCombo()
 {
  AccessibleRole = AccessibleRole.ComboBox;
  SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
  Cursor = Cursors.Hand;
  BackColor = LauncherTheme.Secondary; ForeColor = LauncherTheme.Text;
 }
 protected override void OnPaint(PaintEventArgs e)
 {
  e.Graphics.Clear(StateFill(LauncherTheme.Secondary));
  using (Pen pen = new Pen(StateBorder(LauncherTheme.Border))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
  // Leaves 40px on the right free for the arrow glyph drawn next.
  TextRenderer.DrawText(e.Graphics, Convert.ToString(SelectedItem), Font, new Rectangle(10, 0, Width - 40, Height), Enabled ? LauncherTheme.Text : LauncherTheme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
  TextRenderer.DrawText(e.Graphics, "⌄", Font, new Rectangle(Width - 28, 0, 24, Height), Enabled ? LauncherTheme.Gold : LauncherTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
 }
 protected override void OnClick(EventArgs e)
 {
  base.OnClick(e);
  if (!Enabled || IsDisposed || Items.Count == 0) return;
  // A click while the popup is open closes it instead of opening a second one.
  if (activePopup != null && !activePopup.IsDisposed) {activePopup.Close(); return;}
  // The popup shows at most 8 rows of 34px. For example, 3 items give 102px, while 12 items give
  // 272px and scroll.
  ListBox list = new ListBox {DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 34, Font = Font, BackColor = LauncherTheme.Secondary, ForeColor = LauncherTheme.Text, BorderStyle = BorderStyle.None, Size = new Size(Math.Max(1, Width - 2), Math.Min(34 * 8, Items.Count * 34))};
  // A selection of -1 simply leaves the popup list with no highlighted row.
  list.Items.AddRange(Items.ToArray()); list.SelectedIndex = selected;
  LauncherTheme.DarkScroll(list);
  list.DrawItem += delegate (object sender, DrawItemEventArgs args) {
   if (list.IsDisposed || args.Index < 0 || args.Index >= list.Items.Count) return;
   using (SolidBrush background = new SolidBrush((args.State & DrawItemState.Selected) != 0 ? Color.FromArgb(57, 46, 25) : LauncherTheme.Secondary)) args.Graphics.FillRectangle(background, args.Bounds);
   TextRenderer.DrawText(args.Graphics, Convert.ToString(list.Items[args.Index]), Font, new Rectangle(8, args.Bounds.Y, list.Width - 16, args.Bounds.Height), LauncherTheme.Text, TextFormatFlags.VerticalCenter);
  };
  ToolStripDropDown popup = new ToolStripDropDown {Padding = new Padding(1), BackColor = LauncherTheme.Border};
  activePopup = popup;
  popup.Items.Add(new ToolStripControlHost(list) {Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = list.Size});
  // The index is read before the popup closes, then committed through SelectedIndex so the change
  // event fires once.
  Action choose = delegate {
   if (list.IsDisposed) return;
   int index = list.SelectedIndex;
   popup.Close();
   // A dialog may close both the combo and its popup while
   // SelectedIndex is still being committed. Never fire a bound
   // callback against a disposed WinForms control.
   if (!IsDisposed && index >= 0 && index < Items.Count) SelectedIndex = index;
  };
  // Any click in the list picks the item under the pointer, because the ListBox has already moved
  // its selection.
  list.MouseClick += delegate {choose();};
  list.KeyDown += delegate(object sender, KeyEventArgs args) {
   if (args.KeyCode == Keys.Return) {choose(); args.Handled = true;}
   else if (args.KeyCode == Keys.Escape) {popup.Close(); args.Handled = true;}
  };
  popup.Closed += delegate
  {
   // Dispose after WinForms finishes handling the close/focus stack. The
   // ListBox may receive a final focus/layout message when the ToolStrip
   // host is still active; disposing synchronously in Closed leaves those
   // destructors without a valid control handle.
   LauncherTheme.ReleaseKeyboard(popup);
   // The field is cleared only if it still points at this popup, so a newer popup opened in the
   // meantime is not forgotten.
   if (IsHandleCreated && !IsDisposed) BeginInvoke((Action) delegate {if (ReferenceEquals(activePopup, popup)) activePopup = null; popup.Dispose();});
  };
  popup.Show(this, new Point(0, Height));
  // Focus moves into the list so the arrow keys, Enter and Escape act on the popup at once.
  if (!list.IsDisposed && popup.Visible) list.Focus();
 }
 protected override void Dispose(bool disposing)
 {
  // The field is cleared before disposing, so the popup's Closed handler no longer matches it and
  // does not reset it again.
  if (disposing && activePopup != null) {ToolStripDropDown popup = activePopup; activePopup = null; popup.Dispose();}
  base.Dispose(disposing);
 }
 protected override void OnKeyDown(KeyEventArgs e)
 {
  if (Items.Count > 0 && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
  {
   // Steps one item and clamps to the ends. With 5 items at index 4, Down gives min(4, 5) = 4, so
   // nothing changes and no event fires. From -1, both Up and Down land on 0.
   SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1)));
   e.Handled = true;
  }
  base.OnKeyDown(e);
 }
}
