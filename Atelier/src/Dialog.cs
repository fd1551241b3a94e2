/*
 * Runs borderless modal dialogs of four kinds: a text prompt with an optional toggle, a list
 * picker, an info message and a confirmation. DialogRunner builds one Dlg per call, shows it
 * modally, reads its public result fields after ShowDialog returns, and then disposes it. Dlg
 * paints the buttons and checkbox itself in OnPaint, which also records their hit rectangles for
 * the mouse handlers to test through HitId. Only Accept sets Ok to true before closing, so every
 * other way of closing leaves Ok false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Atelier {
  // 替代系统弹窗:纯暗色、青绿描边、强调按钮,和主窗口同一语言
  internal static class DialogRunner {
    /// <summary>
    /// The checkbox state is reported even when the prompt is cancelled, but the typed text is
    /// returned only on acceptance, so a cancel yields an empty string and ok set to false.
    /// </summary>
    public static string Input(string title, string subtitle, string initial, string checkText, out bool check, out bool ok) {
      using (var d = new Dlg(title, subtitle, Dlg.Kind.Input, initial, checkText)) {
        d.ShowDialog(); check = d.Checked; ok = d.Ok; return d.Ok ? d.Value : "";
      }
    }
    /// <summary>
    /// Returns the chosen entry, or an empty string after a cancel, a close, or Return on an empty
    /// list, because Picked keeps its initial value in those cases.
    /// </summary>
    public static string Pick(string title, string subtitle, List<string> items) {
      using (var d = new Dlg(title, subtitle, Dlg.Kind.List, "", "")) {
        d.SetItems(items);
        d.ShowDialog(); return d.Picked;
      }
    }
    public static void Info(string title, string subtitle, string body) {
      using (var d = new Dlg(title, subtitle, Dlg.Kind.Info, "", "")) { d.Body = body; d.ShowDialog(); }
    }
    /// <summary>
    /// True only after the primary button or Return; Escape, the cancel button and the close icon
    /// all give false.
    /// </summary>
    public static bool Confirm(string title, string subtitle, string body) {
      using (var d = new Dlg(title, subtitle, Dlg.Kind.Confirm, "", "")) { d.Body = body; d.ShowDialog(); return d.Ok; }
    }
  }

  internal class Dlg : Form {
    internal enum Kind { Input, List, Info, Confirm }
    public string Value = "";
    public bool Checked = false;
    public string Picked = "";
    public string Body = "";
    public bool Ok = false;
    public List<string> Items = new List<string>();

    private Kind kind;
    private string title, subtitle, checkText;
    private TextBox input;
    private ListBox list;
    /// <summary>
    /// These rectangles stay empty until the first paint assigns them, so no click can match them
    /// before that.
    /// </summary>
    private Rectangle btnOk, btnCancel, closeR, checkR;
    /// <summary>
    /// Holds the HitId of the area under the pointer, so that paint can highlight that area.
    /// </summary>
    private string hover = "";
    private int scroll = 0;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wp, int lp);

    /// <summary>
    /// The size and the child control depend on kind: a list gets a ListBox, a prompt gets a
    /// TextBox, and Info and Confirm get none because their body text is painted. KeyPreview lets
    /// the form see Escape and Return before the focused child does.
    /// </summary>
    public Dlg(string title, string subtitle, Kind kind, string initial, string checkText) {
      this.kind = kind; this.title = title; this.subtitle = subtitle; this.checkText = checkText ?? "";
      Value = initial;
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.CenterParent;
      BackColor = T.Deep;
      DoubleBuffered = true;
      ShowInTaskbar = false;
      KeyPreview = true;

      if (kind == Kind.List) {
        Width = 660; Height = 470;
        list = new ListBox();
        list.BorderStyle = BorderStyle.None;
        list.BackColor = Color.FromArgb(16, 22, 36);
        list.ForeColor = T.Ink;
        list.Font = T.F(12.5f);
        list.IntegralHeight = false;
        list.DoubleClick += (s, e) => Accept();
        // The list fills the area between the subtitle band and the button row. That is 200 pixels
        // less in height than the form, for example 470 - 200 = 270 tall.
        list.Bounds = new Rectangle(28, 108, Width - 56, Height - 200);
        Controls.Add(list);
      } else if (kind == Kind.Input) {
        Width = 560; Height = 258;
        input = new TextBox();
        input.BorderStyle = BorderStyle.FixedSingle;
        input.BackColor = Color.FromArgb(20, 27, 44);
        input.ForeColor = T.Ink;
        input.Font = T.F(14);
        input.MaxLength = 60;
        input.Text = initial;
        input.Bounds = new Rectangle(30, 110, Width - 60, 30);
        Controls.Add(input);
      } else {
        Width = 600; Height = 380;
      }

      // Return accepts, so in a list it takes the selected row and in a prompt it takes the typed
      // text.
      KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); if (e.KeyCode == Keys.Return) Accept(); };
      MouseDown += (s, e) => {
        // A left press within the top 76 pixels releases mouse capture and sends a message to the
        // form's own handle; presses lower down go only to the other handlers.
        if (e.Button == MouseButtons.Left && e.Y < 76) { ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); }
      };
      // Repaints only when the hovered area changes, not on every mouse move.
      MouseMove += (s, e) => { string h = HitId(e.Location); if (h != hover) { hover = h; Invalidate(); } };
      // Actions fire on release and are judged by where the pointer is at that moment, not by
      // where the press began.
      MouseUp += (s, e) => {
        string id = HitId(e.Location);
        if (id == "ok") Accept();
        if (id == "cancel" || id == "close") Close();
        if (id == "check") { Checked = !Checked; Invalidate(); }
      };
      // Focus is set once the form is visible: prompt text is fully selected for overtyping, and
      // the first row of a nonempty list is preselected, so Return accepts at once.
      Shown += (s, e) => {
        if (input != null) { ActiveControl = input; input.Focus(); input.SelectAll(); }
        else if (list != null) { ActiveControl = list; list.Focus(); if (list.Items.Count > 0) list.SelectedIndex = 0; }
      };
    }

    /// <summary>
    /// Items and the ListBox rows keep the same order, because Accept maps the selected row index
    /// back into Items. An empty list hides the ListBox so that the painted placeholder shows.
    /// </summary>
    internal void SetItems(List<string> items) {
      Items = items;
      if (list != null) { list.Items.Clear(); foreach (var it in items) list.Items.Add(it); list.Visible = items.Count > 0; }
    }

    /// <summary>
    /// The check area counts only for a prompt that has check text, because checkR is assigned only
    /// in that case.
    /// </summary>
    private string HitId(Point p) {
      if (closeR.Contains(p)) return "close";
      if (btnOk.Contains(p)) return "ok";
      if (btnCancel.Contains(p)) return "cancel";
      if (kind == Kind.Input && checkText.Length > 0 && checkR.Contains(p)) return "check";
      return "";
    }

    /// <summary>
    /// For a prompt the text is trimmed, so "  plan A " becomes "plan A". A list with no rows
    /// closes without Ok, and a list with no selected row keeps the dialog open.
    /// </summary>
    private void Accept() {
      if (kind == Kind.Input) Value = input.Text.Trim();
      if (kind == Kind.List) {
        if (list == null || list.Items.Count == 0) { Close(); return; }
        if (list.SelectedIndex < 0) return;
        Picked = Items[list.SelectedIndex];
      }
      Ok = true; Close();
    }

    /// <summary>
    /// Each paint also recomputes the hit rectangles from the current Width and Height.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      Rectangle cr = ClientRectangle;
      using (var bg = new SolidBrush(T.Deep)) g.FillRectangle(bg, cr);
      // Shrinking by one pixel on each side keeps the 1-pixel outline inside the client area.
      Rectangle body = Rectangle.Inflate(cr, -1, -1);
      T.FillRound(g, body, 10, Color.FromArgb(14, 19, 32));
      T.StrokeRound(g, body, 10, Color.FromArgb(120, 90, 220, 210), 1f);

      // 标题栏
      T.Txt(g, title, new Rectangle(30, 22, Width - 90, 30), T.FB(18), T.Ink);
      if (subtitle != null && subtitle.Length > 0)
        T.Txt(g, subtitle, new Rectangle(30, 52, Width - 60, 24), T.F(11.5f), Color.FromArgb(120, 134, 168));

      // 关闭
      closeR = new Rectangle(Width - 44, 14, 30, 30);
      T.Icon(g, "close", Rectangle.Inflate(closeR, -6, -6), hover == "close" ? T.Danger : T.InkDim);

      if (kind == Kind.Input) {
        T.Txt(g, "新方案名称", new Rectangle(30, 84, 200, 22), T.F(12.5f), T.InkDim);
        if (checkText.Length > 0) {
          // The hit rectangle spans the whole row, label included, so clicking the text also
          // toggles the box.
          Rectangle cb = new Rectangle(30, 156, Width - 60, 26);
          checkR = cb;
          T.FillRound(g, new Rectangle(cb.X, cb.Y + 3, 18, 18), 5, Checked ? Color.FromArgb(70, 40, 200, 180) : Color.FromArgb(30, 40, 60));
          if (Checked) T.Icon(g, "check", new Rectangle(cb.X + 2, cb.Y + 5, 14, 14), T.Cyan);
          T.Txt(g, checkText, new Rectangle(cb.X + 28, cb.Y, cb.Width - 28, 26), T.F(12.5f), T.InkDim);
        }
      } else if (kind == Kind.Info || kind == Kind.Confirm) {
        // The body area is 200 pixels shorter than the form, so it is 380 - 200 = 180 pixels tall
        // for Info and Confirm.
        T.TxtWrap(g, Body, new Rectangle(30, 96, Width - 60, Height - 200), T.F(13), Color.FromArgb(200, 212, 236));
      } else if (kind == Kind.List && Items.Count == 0) {
        T.Txt(g, "没有找到 .pow 文件", new Rectangle(28, 200, Width - 56, 30), T.F(13), T.InkFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      }

      // 底部按钮
      btnOk = new Rectangle(Width - 30 - 108, Height - 30 - 42, 108, 42);
      // Both buttons are anchored to the bottom-right corner with a 30-pixel margin. For a 560 by
      // 258 prompt, OK starts at (422, 186) and Cancel at x = 422 - 12 - 100 = 310.
      btnCancel = new Rectangle(btnOk.X - 12 - 100, btnOk.Y, 100, 42);
      DrawBtn(g, btnOk, kind == Kind.Confirm ? "确认" : "确定", true, hover == "ok");
      DrawBtn(g, btnCancel, "取消", false, hover == "cancel");
    }

    /// <summary>
    /// The primary button uses a 45-degree gradient that brightens when hot. The secondary button
    /// uses a translucent fill, and its border alpha rises from 70 to 150 on hover.
    /// </summary>
    private void DrawBtn(Graphics g, Rectangle r, string label, bool primary, bool hot) {
      if (primary) {
        using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
          hot ? Color.FromArgb(255, 120, 255, 226) : Color.FromArgb(255, 92, 238, 210),
          hot ? Color.FromArgb(255, 76, 214, 196) : Color.FromArgb(255, 54, 190, 178), 45f))
        using (GraphicsPath p = T.Round(r, 10)) g.FillPath(lg, p);
        T.Txt(g, label, r, T.FB(13.5f), Color.FromArgb(255, 8, 26, 30), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      } else {
        T.FillRound(g, r, 10, hot ? Color.FromArgb(64, 50, 78, 120) : Color.FromArgb(34, 28, 38, 58));
        T.StrokeRound(g, r, 10, Color.FromArgb(hot ? 150 : 70, 130, 190, 235), 1f);
        T.Txt(g, label, r, T.F(13), T.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      }
    }
  }
}
