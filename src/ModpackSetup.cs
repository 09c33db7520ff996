/*
 * Builds themed Windows Forms pieces for a mod installer: a scrolling changelog panel that turns
 * release-note text into labels, a hand-painted checkbox with an optional hint line, an install
 * confirmation dialog and a notice shown after a log archive is saved. Colours come from
 * LauncherTheme. Both dialogs derive from LauncherWindow and report the user's choice through
 * DialogResult. The detailed confirmation constructor first runs the message-based one to get the
 * title and buttons, then replaces its text box with fixed labels and exposes the cache checkbox
 * through ClearCache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
/// <summary>
/// Assigning Text rebuilds every child control, and resizing lays the same children out again.
/// </summary>
sealed class ChangeLogView : Panel {
  public ChangeLogView() { AutoScroll = true; BackColor = LauncherTheme.Panel; LauncherTheme.DarkScroll(this); }
  /// <summary>
  /// Sizes come from control type and font alone, so this must match the order OnTextChanged adds
  /// controls in. A non-Label child is a 1px separator and advances 35. A 15pt heading is 32 high
  /// plus a 4 gap, and a 10pt subtitle is 24 plus 6. Any other label is measured with word wrap.
  /// Example: client width 400 gives a wrap width of 352, and a two-line bullet gets its measured
  /// height plus 8.
  /// </summary>
  protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); int y = 12; SuspendLayout(); foreach (Control c in Controls) { Label l = c as Label; if (l == null) { c.SetBounds(12, y + 10, Math.Max(100, ClientSize.Width - 48), 1); y += 35; continue; } int h = l.Font.Size >= 14F ? 32 : l.Font.Size <= 10F ? 24 : TextRenderer.MeasureText(l.Text, l.Font, new Size(Math.Max(100, ClientSize.Width - 48), 0), TextFormatFlags.WordBreak).Height + 8; l.SetBounds(12, y, Math.Max(100, ClientSize.Width - 48), h); y += h + (l.Font.Size >= 14F ? 4 : l.Font.Size <= 10F ? 6 : 0); } ResumeLayout(); }
  /// <summary>
  /// Copying to an array first is needed because disposing a child removes it from Controls during
  /// the loop.
  /// </summary>
  protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); foreach (Control c in Controls.Cast<Control>().ToArray()) c.Dispose();
    // The lookahead split is zero-width, so each header line starting with three dotted numbers,
    // whitespace and an em dash stays with its own block. Reverse puts the block written last in
    // the text first. Example: "1.0.0 — a" followed later by "1.1.0 — b" shows 1.1.0 on top,
    // tagged NEW.
    string[] chunks = Regex.Split(Text ?? "", @"(?m)(?=^\d+\.\d+\.\d+\s+—)").Where(value => !string.IsNullOrWhiteSpace(value)).Reverse().ToArray();
    // Empty lines are dropped. The first remaining line is the header, split only at its first em
    // dash into version and remainder.
    int y = 12; for (int i = 0; i < chunks.Length; i++) { string[] p = chunks[i].Trim().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); string[] title = p[0].Trim().Split(new[] { '—' }, 2);
      var head = new Label { Text = "v" + title[0].Trim() + (i == 0 ? "   NEW" : ""), Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = LauncherTheme.Gold, Bounds = new Rectangle(12, y, Width - 48, 32), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; Controls.Add(head); y += 36;
      // A header with no em dash gets an empty subtitle. Otherwise commas in the remainder become
      // bullet separators.
      Controls.Add(new Label { Text = title.Length > 1 ? title[1].Trim().Replace(",", " •") : "", ForeColor = LauncherTheme.Muted, Font = new Font("Segoe UI", 10F), Bounds = new Rectangle(12, y, Width - 48, 24) }); y += 30;
      // Any bullet already in the source line is stripped before one is added, so bullets never
      // double.
      foreach (string raw in p.Skip(1)) { string text = "• " + raw.Trim().TrimStart('•').Trim(); Font font = new Font("Segoe UI", 11F); int h = TextRenderer.MeasureText(text, font, new Size(Math.Max(100, Width - 48), 0), TextFormatFlags.WordBreak).Height + 8; Controls.Add(new Label { Text = text, Font = font, ForeColor = LauncherTheme.Text, Bounds = new Rectangle(12, y, Width - 48, h), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }); y += h; }
      // The separator sits 10px below the last bullet. Its 35px advance matches the non-Label case
      // in OnSizeChanged.
      Controls.Add(new Panel { BackColor = LauncherTheme.Border, Bounds = new Rectangle(12, y + 10, Math.Max(100, Width - 48), 1), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }); y += 35; } }
}
/// <summary>
/// Owner-drawn checkbox. Setting Checked always repaints, and clicking or pressing Space toggles
/// it.
/// </summary>
sealed class LauncherCheck : Control {
  bool isChecked, hover; public bool Checked { get { return isChecked; } set { isChecked = value; Invalidate(); } } public string Hint = "";
  public LauncherCheck() { SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); TabStop = true; Cursor = Cursors.Hand; }
  /// <summary>
  /// Taking focus on click makes the focus highlight colour appear at once.
  /// </summary>
  protected override void OnClick(EventArgs e) { Checked = !Checked; Focus(); base.OnClick(e); }
  protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { Checked = !Checked; e.Handled = true; } base.OnKeyDown(e); }
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
  protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
  /// <summary>
  /// With a hint, the 18px box is centred on the first text line (top 2 plus half of font height
  /// minus 18). Without one, it is centred in the whole control.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e) { Graphics g = e.Graphics; g.Clear(BackColor); LauncherTheme.DrawCheck(g, new Rectangle(1, Hint.Length > 0 ? 2 + (Font.Height - 18) / 2 : (Height - 18) / 2, 18, 18), Checked, false, false, Enabled);
    // The label starts at x 30, clear of the box. Hover or focus switches it to the hover colour.
    // The hint is drawn 1.5pt smaller below the label, and its temporary font is disposed right
    // away.
    TextRenderer.DrawText(g, Text, Font, new Point(30, Hint.Length > 0 ? 2 : (Height - Font.Height) / 2), hover || Focused ? LauncherTheme.Hover : LauncherTheme.Text); if (Hint.Length > 0) using (Font f = new Font(Font.FontFamily, Font.Size - 1.5F)) TextRenderer.DrawText(g, Hint, f, new Point(30, Font.Height + 4), LauncherTheme.Muted); }
}
/// <summary>
/// Modal install confirmation. Callers read DialogResult and ClearCache after it closes.
/// </summary>
sealed class InstallConfirmation : LauncherWindow {
  private readonly LauncherCheck cacheCheck = new LauncherCheck { Text = "Також очистити кеш гри", Hint = "Лише якщо гра глючить після оновлення. Перший запуск буде довшим.", BackColor = LauncherTheme.Panel, Font = new Font("Segoe UI", 11F) };
  public bool ClearCache { get { return cacheCheck.Checked; } }
  /// <summary>
  /// Chaining to the message constructor with an empty string reuses its title and buttons. The
  /// TextBox it created is then removed and disposed.
  /// </summary>
  public InstallConfirmation(string folder, int count, bool clean, List<string> conflicts) : this("") { foreach (TextBox box in Controls.OfType<TextBox>().ToArray()) { Controls.Remove(box); box.Dispose(); } ClientSize = new Size(700, 475);
    Controls.Add(new Label { Text = "Папка гри", ForeColor = LauncherTheme.Muted, Font = new Font("Segoe UI", 10F), Bounds = new Rectangle(24, 82, 650, 24) });
    Controls.Add(new Label { Text = folder, ForeColor = LauncherTheme.Text, Font = new Font("Segoe UI", 11F), Bounds = new Rectangle(24, 109, 650, 48), AutoEllipsis = true });
    Controls.Add(new Label { Text = "Вибрано модів: " + count, ForeColor = LauncherTheme.Text, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Bounds = new Rectangle(24, 168, 650, 30) });
    Controls.Add(new Label { Text = clean ? "Буде очищено папки mods і res_mods." : "Попередні версії вибраних модів буде замінено.", ForeColor = LauncherTheme.Gold, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Bounds = new Rectangle(24, 215, 650, 32) });
    // Mentions the conflict count only when conflicts is non-empty, and the settings line only in
    // clean mode.
    Controls.Add(new Label { Text = "Резервна копія буде створена автоматично." + (clean ? "\r\nНалаштування попередніх модів також очищаються." : "") + (conflicts.Count > 0 ? "\r\nЗнайдено інших версій: " + conflicts.Count : ""), ForeColor = LauncherTheme.Muted, Font = new Font("Segoe UI", 11F), Bounds = new Rectangle(24, 252, 650, 75) });
    Controls.Add(new Label { Text = "Інсталятор надсилає анонімний список вибраних модів (без ніка й даних ПК), щоб ми знали, які моди популярні.", ForeColor = LauncherTheme.Muted, Font = new Font("Segoe UI", 10F), Bounds = new Rectangle(24, 398, 650, 52) });
    // The final height is set after the checkbox is placed. Both buttons are then moved to y 471
    // so they sit below the extra labels.
    cacheCheck.Bounds = new Rectangle(24, 334, 650, 50); Controls.Add(cacheCheck); ClientSize = new Size(700, 535); foreach (Button b in Controls.OfType<Button>()) b.Top = 471; }
  public InstallConfirmation(string message) { Text = "Підтвердження встановлення"; ClientSize = new Size(700, 350); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = LauncherTheme.Panel; ForeColor = LauncherTheme.Text;
    Controls.Add(new Label { Text = "Встановити вибрані моди?", Font = new Font("Segoe UI", 18F, FontStyle.Bold), ForeColor = LauncherTheme.Gold, Location = new Point(24, 22), Size = new Size(650, 45) });
    var body = new TextBox { Text = message, TabStop = false, HideSelection = true, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None, BackColor = LauncherTheme.Panel, ForeColor = LauncherTheme.Text, Font = new Font("Segoe UI", 11F), Location = new Point(24, 84), Size = new Size(650, 180) };
    Controls.Add(body);
    var cancel = new LauncherButton { Text = "Скасувати", DialogResult = DialogResult.Cancel, Location = new Point(360, 288), Size = new Size(145, 40) }; LauncherTheme.Button(cancel, false); Controls.Add(cancel); CancelButton = cancel;
    var accept = new LauncherButton { Text = "Встановити", DialogResult = DialogResult.OK, Location = new Point(520, 288), Size = new Size(155, 40) }; LauncherTheme.Button(accept, true); Controls.Add(accept); AcceptButton = accept;
    // The IsDisposed check covers the detailed constructor, which has already disposed body.
    // Giving Cancel focus means a stray Enter presses Cancel rather than starting the install.
    Shown += (sender, e) => { if (!body.IsDisposed) body.Select(0, 0); if (cancel.CanSelect) ActiveControl = cancel; }; }
}
sealed class LogNotice : LauncherWindow {
  /// <summary>
  /// Notice dialog with a single button that is both AcceptButton and CancelButton, so Enter and
  /// Esc both close it with OK.
  /// </summary>
  public LogNotice(string message) { Text = "Повідомлення готове"; ClientSize = new Size(690, 300); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; BackColor = LauncherTheme.Panel;
    Controls.Add(new Label { Text = "Архів повідомлення збережено", ForeColor = LauncherTheme.Gold, Font = new Font("Segoe UI", 18F, FontStyle.Bold), Location = new Point(24, 22), Size = new Size(640, 45) });
    Controls.Add(new Label { Text = message, ForeColor = LauncherTheme.Text, Font = new Font("Segoe UI", 11F), Location = new Point(24, 85), Size = new Size(640, 145) });
    var button = new LauncherButton { Text = "Зрозуміло", DialogResult = DialogResult.OK, Location = new Point(490, 245), Size = new Size(170, 40) }; LauncherTheme.Button(button, true); Controls.Add(button); AcceptButton = button; CancelButton = button; }
}
