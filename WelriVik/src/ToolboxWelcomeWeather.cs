/*
 * Builds a login welcome message that reports the current weather, and provides a dialog for
 * choosing the city it uses. Fetch takes a manually chosen place, or derives one from the text of
 * an IP lookup, and keeps the last space-separated word as the city. It requests the weather reply
 * for that city and pulls the temperature, description and area name out with regular expressions
 * instead of a JSON parser. The description is mapped to a Chinese weather category, and advice is
 * added based on temperature. Any failure produces the generic Fallback greeting. WeatherPlaceForm
 * is a borderless, DPI-scaled dialog whose empty SelectedPlace means automatic detection, the same
 * meaning Fetch gives an empty manualPlace.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;

namespace WelriVik
{
internal static class WelcomeWeather
{
  /// <summary>
  /// Returns four lines: the greeting with the name, the place and temperature, the weather
  /// category and the advice. Everything from the weather request onward sits inside one catch, so
  /// errors in that part end in Fallback instead of escaping.
  /// </summary>
  public static string Fetch(string username, string manualPlace)
  {
      string place = (manualPlace ?? "").Trim();
      // A manual place is usually a single city name, so LastPlace returns it unchanged.
      string city = LastPlace(place);
      if (place.Length == 0)
      {
          try
          {
              // Any failure here is swallowed, leaving place and city empty, so the weather
              // request below is still attempted with no place in its path.
              place = ParseLocation(GetText("https://myip.ipip.net/", 4500));
              city = LastPlace(place);
          }
          catch { }
      }
      try
      {
          // The city is escaped because it is usually Chinese text, and format=j1 asks the weather
          // service for a JSON reply.
          string url = "https://wttr.in/" + (city.Length > 0 ? Uri.EscapeDataString(city) : "") + "?format=j1";
          string reply = GetText(url, 5500);
          // Takes the first temp_C value in the reply as a possibly negative integer; if it is
          // missing, the exception leads to Fallback.
          var mTemp = Regex.Match(reply, "\"temp_C\"\\s*:\\s*\"(-?\\d+)\"");
          if (!mTemp.Success) throw new Exception("weather temp missing");
          int temp = int.Parse(mTemp.Groups[1].Value);
          // A missing description becomes "", which WeatherCn maps to its generic category.
          var mDesc = Regex.Match(reply, "\"weatherDesc\"\\s*:\\s*\\[\\s*\\{\\s*\"value\"\\s*:\\s*\"([^\"]*)\"");
          string weather = WeatherCn(mDesc.Success ? mDesc.Groups[1].Value : "");
          // The reply's area name becomes the displayed place only when neither the manual entry
          // nor the IP lookup supplied one.
          if (place.Length == 0)
          {
              var mArea = Regex.Match(reply, "\"areaName\"\\s*:\\s*\\[\\s*\\{\\s*\"value\"\\s*:\\s*\"([^\"]*)\"");
              if (mArea.Success) place = mArea.Groups[1].Value.Trim();
          }
          // Without a place name the generic greeting is used, even though a temperature was
          // parsed.
          if (place.Length == 0) return Fallback(username);
          return "欢迎 " + Short(username, 10) + " 用户～\n当前天气：" + place + " " + temp + "°C\n" + weather + "\n" + Advice(temp, weather);
      }
      catch { return Fallback(username); }
  }
  /// <summary>
  /// Same as calling Fetch with no manual place, so the location is always detected automatically.
  /// </summary>
  public static string Fetch(string username)
  {
      return Fetch(username, "");
  }
  public static string Fallback(string username)
  {
      return "欢迎 " + Short(username, 10) + " 用户～\n今天天气变化较快\n出门前看看天气，注意保暖～";
  }
  /// <summary>
  /// Takes the text after the marker, which may use an ASCII or full-width colon, up to the end of
  /// that line. It keeps the part before the first run of two or more whitespace characters and
  /// drops a leading country prefix. For example, "来自于：中国 河南 郑州  extra" gives "河南 郑州".
  /// </summary>
  private static string ParseLocation(string text)
  {
      var m = Regex.Match(text ?? "", "来自于[:：]\\s*(.+)");
      if (!m.Success) return "";
      string loc = m.Groups[1].Value.Trim();
      var parts = Regex.Split(loc, "\\s{2,}");
      loc = parts[0].Trim();
      if (loc.StartsWith("中国 ")) loc = loc.Substring(3).Trim();
      return loc;
  }
  private static string LastPlace(string location)
  {
      if (string.IsNullOrEmpty(location)) return "";
      // Splits on single spaces, so "河南 郑州" yields "郑州".
      var toks = location.Split(' ');
      return toks[toks.Length - 1].Trim();
  }
  /// <summary>
  /// The first matching check wins, so order matters. "Thundery showers" gives 雷雨, not 有雨. "Light
  /// sleet showers" gives 有雪, because the sleet check comes before the rain check. "Partly cloudy"
  /// gives 多云.
  /// </summary>
  private static string WeatherCn(string desc)
  {
      string d = (desc ?? "").ToLowerInvariant();
      if (d.Contains("thunder")) return "雷雨";
      if (d.Contains("snow") || d.Contains("blizzard") || d.Contains("sleet")) return "有雪";
      if (d.Contains("rain") || d.Contains("drizzle") || d.Contains("shower")) return "有雨";
      if (d.Contains("haze") || d.Contains("smoke") || d.Contains("smog")) return "有霾";
      if (d.Contains("fog") || d.Contains("mist")) return "有雾";
      if (d.Contains("overcast")) return "阴天";
      if (d.Contains("cloud")) return "多云";
      if (d.Contains("sun") || d.Contains("clear")) return "晴";
      if (d.Contains("wind")) return "大风";
      return "天气多变";
  }
  /// <summary>
  /// The description must already be one of WeatherCn's Chinese categories. An umbrella, anti-slip
  /// or mask prefix comes first, followed by a temperature band: up to 5, 6–12, 13–18, 19–26, or
  /// above. For example, 15 with 有雨 gives the umbrella prefix followed by the cool-mornings text.
  /// </summary>
  private static string Advice(int temp, string desc)
  {
      string pre = "";
      if (desc.Contains("雨") || desc.Contains("雷")) pre = "出门带伞；";
      else if (desc.Contains("雪")) pre = "注意防滑；";
      else if (desc.Contains("霾") || desc.Contains("雾")) pre = "戴口罩；";
      string text;
      if (temp <= 5) text = "天气很冷，注意保暖～";
      else if (temp <= 12) text = "天气偏冷，注意添衣～";
      else if (temp <= 18) text = "早晚偏凉，注意添衣～";
      else if (temp <= 26) text = "温度舒适，记得多喝水～";
      else text = "注意防晒补水～";
      return pre + text;
  }
  /// <summary>
  /// A blank name becomes a default word. A name longer than max keeps its first max characters
  /// plus an ellipsis, so a 12-character name shows 10 characters and "…".
  /// </summary>
  private static string Short(string s, int max)
  {
      s = (s ?? "").Trim();
      if (s.Length == 0) s = "朋友";
      return s.Length <= max ? s : s.Substring(0, max) + "…";
  }
  /// <summary>
  /// The timeout applies to both the connection and the read, in milliseconds. The body is always
  /// decoded as UTF-8, and any network or HTTP error is thrown to the caller's catch.
  /// </summary>
  private static string GetText(string url, int timeoutMs)
  {
      var req = (HttpWebRequest)WebRequest.Create(url);
      req.Timeout = timeoutMs;
      req.ReadWriteTimeout = timeoutMs;
      req.UserAgent = "WelriVik/2.0.2 (welcome weather)";
      req.Accept = "application/json, text/plain, */*";
      req.KeepAlive = false;
      // Disabling Expect100Continue is attempted on a best-effort basis; a failure here does not
      // stop the request.
      try { req.ServicePoint.Expect100Continue = false; } catch { }
      using (var resp = (HttpWebResponse)req.GetResponse())
      using (var stm = resp.GetResponseStream())
      using (var sr = new StreamReader(stm, Encoding.UTF8)) return sr.ReadToEnd();
  }
}


internal class WeatherPlaceForm : Form
{
  /// <summary>
  /// These follow the automatic-detection entry, which the constructor adds as item 0.
  /// </summary>
  private static readonly string[] Cities = new string[] {
  "北京", "上海", "天津", "重庆",
  "石家庄", "太原", "呼和浩特", "沈阳", "长春", "哈尔滨",
  "南京", "杭州", "合肥", "福州", "南昌", "济南",
  "郑州", "武汉", "长沙", "广州", "南宁", "海口",
  "成都", "贵阳", "昆明", "拉萨",
  "西安", "兰州", "西宁", "银川", "乌鲁木齐",
  "深圳", "苏州", "青岛", "洛阳", "开封", "新乡", "南阳", "信阳", "周口",
  "驻马店", "漯河", "许昌", "平顶山", "商丘", "安阳", "焦作", "濮阳", "三门峡", "鹤壁", "济源"};
  private ComboBox cmb;
  private Button close;
  private Font fTitle;
  private Font fSub;
  private Font fInput;
  /// <summary>
  /// The screen DPI scale, never below 1, which multiplies every layout size and position.
  /// </summary>
  private float S;
  /// <summary>
  /// Empty means automatic detection; only the Save click changes it.
  /// </summary>
  private string picked;
  private bool dragging;
  private Point dragAt;
  public string SelectedPlace { get { return picked; } }
  public WeatherPlaceForm(string current)
  {
      S = 1f;
      picked = "";
      Text = "天气地区";
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.CenterParent;
      ShowInTaskbar = false;
      KeyPreview = true;
      DoubleBuffered = true;
      BackColor = Color.FromArgb(12, 17, 19);
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      // The scale is DpiX / 96. At 144 dpi S is 1.5, so the 420-unit width becomes 630 pixels.
      using (var g = Graphics.FromHwnd(IntPtr.Zero)) S = g.DpiX / 96f;
      if (S < 1f) S = 1f;
      int w = (int)Math.Round(420f * S), h = (int)Math.Round(234f * S);
      ClientSize = new Size(w, h);
      // Clips the window to rounded corners; if that fails, the window simply stays rectangular.
      try { Region = new Region(RoundPath(0, 0, w, h, (int)Math.Round(16f * S))); } catch { }
      fTitle = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
      fSub = new Font("Microsoft YaHei UI", 8.8f, FontStyle.Regular);
      fInput = new Font("Microsoft YaHei UI", 10.2f, FontStyle.Regular);
      cmb = new ComboBox();
      cmb.DropDownStyle = ComboBoxStyle.DropDownList;
      cmb.FlatStyle = FlatStyle.Flat;
      cmb.DrawMode = DrawMode.OwnerDrawFixed;
      cmb.ItemHeight = (int)Math.Round(26f * S);
      cmb.Font = fInput;
      cmb.BackColor = Color.FromArgb(30, 38, 40);
      cmb.ForeColor = Color.FromArgb(240, 245, 242);
      cmb.Bounds = new Rectangle((int)Math.Round(22f * S), (int)Math.Round(70f * S), w - (int)Math.Round(44f * S), (int)Math.Round(32f * S));
      // Items are owner-drawn so the dropdown list matches the dark theme; an index of -1 means
      // there is nothing to draw.
      cmb.DrawItem += delegate (object sender, DrawItemEventArgs e) {
          if (e.Index < 0) return;
          bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
          using (var bg = new SolidBrush(sel ? Color.FromArgb(62, 82, 78) : Color.FromArgb(30, 38, 40))) e.Graphics.FillRectangle(bg, e.Bounds);
          string txt = cmb.Items[e.Index].ToString();
          TextRenderer.DrawText(e.Graphics, txt, e.Font, e.Bounds, Color.FromArgb(240, 245, 242), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
          if ((e.State & DrawItemState.Focus) == DrawItemState.Focus) e.DrawFocusRectangle();
      };
      cmb.Items.Add("自动识别（推荐）");
      for (int i = 0; i < Cities.Length; i++) cmb.Items.Add(Cities[i]);
      string cur = (current ?? "").Trim();
      // A current place missing from the list is appended, using a case-insensitive match, so it
      // can still be shown as selected.
      if (cur.Length > 0)
      {
          bool found = false;
          for (int i = 0; i < cmb.Items.Count; i++) if (string.Equals(cmb.Items[i].ToString(), cur, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
          if (!found) cmb.Items.Add(cur);
          // With DropDownList, setting Text selects the item with matching text.
          cmb.Text = cur;
      }
      else cmb.Text = "自动识别（推荐）";
      Controls.Add(cmb);
      var desc = new Label();
      desc.Text = "自动识别失败时，可在这里选择城市；选第一项恢复自动识别。";
      desc.ForeColor = Color.FromArgb(150, 175, 168, 152);
      desc.BackColor = Color.Transparent;
      desc.Font = fSub;
      desc.AutoSize = false;
      desc.Bounds = new Rectangle((int)Math.Round(22f * S), (int)Math.Round(112f * S), w - (int)Math.Round(44f * S), (int)Math.Round(34f * S));
      Controls.Add(desc);
      var b1 = MakeButton("取消", false);
      b1.Bounds = new Rectangle((int)Math.Round(206f * S), (int)Math.Round(174f * S), (int)Math.Round(86f * S), (int)Math.Round(34f * S));
      b1.DialogResult = DialogResult.Cancel;
      Controls.Add(b1);
      var b2 = MakeButton("保存", true);
      b2.Bounds = new Rectangle((int)Math.Round(302f * S), (int)Math.Round(174f * S), (int)Math.Round(96f * S), (int)Math.Round(34f * S));
      // Runs on a mouse click and on Enter through AcceptButton, so SelectedPlace is already set
      // when the dialog returns OK. Choosing the automatic entry stores "".
      b2.Click += delegate {
          string v = cmb.Text.Trim();
          if (v.Length == 0 || v.StartsWith("自动识别")) picked = "";
          else picked = v;
      };
      b2.DialogResult = DialogResult.OK;
      Controls.Add(b2);
      AcceptButton = b2;
      CancelButton = b1;
      // This button gets its own font, separate from fInput, and OnFormClosed disposes that font.
      close = MakeButton("×", false);
      close.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
      close.Bounds = new Rectangle(w - (int)Math.Round(34f * S), (int)Math.Round(8f * S), (int)Math.Round(26f * S), (int)Math.Round(24f * S));
      close.FlatAppearance.BorderSize = 0;
      close.BackColor = Color.FromArgb(28, 39, 40);
      close.ForeColor = Color.FromArgb(210, 190, 184, 166);
      close.Text = "×";
      close.DialogResult = DialogResult.Cancel;
      Controls.Add(close);
      // Storing the grab offset in client coordinates lets the window move so that point stays
      // under the cursor. Dragging only works on the form's own surface, not on its child
      // controls.
      MouseDown += delegate (object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { dragging = true; dragAt = e.Location; } };
      MouseMove += delegate (object sender, MouseEventArgs e) { if (dragging) { Point p = PointToScreen(e.Location); Location = new Point(p.X - dragAt.X, p.Y - dragAt.Y); } };
      MouseUp += delegate { dragging = false; };
  }
  private Button MakeButton(string text, bool primary)
  {
      return new Button { Text = text, Font = fInput, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, UseVisualStyleBackColor = false, BackColor = primary ? Color.FromArgb(178, 132, 48) : Color.FromArgb(38, 46, 45), ForeColor = primary ? Color.FromArgb(28, 24, 16) : Color.FromArgb(220, 230, 224), Cursor = Cursors.Hand };
  }
  /// <summary>
  /// The title and subtitle are painted over the gradient instead of being placed in labels, so
  /// they use S-scaled positions.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e)
  {
      base.OnPaint(e);
      using (var bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(28, 39, 40), Color.FromArgb(11, 16, 18), LinearGradientMode.Vertical)) e.Graphics.FillRectangle(bg, ClientRectangle);
      using (var pen = new Pen(Color.FromArgb(150, 226, 185, 96), 1.2f)) e.Graphics.DrawRectangle(pen, 0.5f, 0.5f, ClientSize.Width - 1f, ClientSize.Height - 1f);
      e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
      using (var title = new SolidBrush(Color.FromArgb(249, 240, 218, 168))) e.Graphics.DrawString("选择天气地区", fTitle, title, 22f * S, 14f * S);
      using (var sub = new SolidBrush(Color.FromArgb(172, 202, 192, 168))) e.Graphics.DrawString("用于登录后的天气欢迎气泡；不影响工具箱其他功能。", fSub, sub, 22f * S, 45f * S);
  }
  /// <summary>
  /// Frees the fonts created in the constructor; the controls themselves are disposed along with
  /// the form.
  /// </summary>
  protected override void OnFormClosed(FormClosedEventArgs e)
  {
      base.OnFormClosed(e);
      if (fTitle != null) fTitle.Dispose();
      if (fSub != null) fSub.Dispose();
      if (fInput != null) fInput.Dispose();
      if (close != null) close.Font.Dispose();
  }
  /// <summary>
  /// r is the size of each arc's bounding square, so the actual corner radius is r/2. At S=1 the
  /// 16-pixel value gives 8-pixel rounded corners.
  /// </summary>
  internal static GraphicsPath RoundPath(float x, float y, float w, float h, float r)
  {
      var path = new GraphicsPath();
      path.AddArc(x, y, r, r, 180, 90);
      path.AddArc(x + w - r, y, r, r, 270, 90);
      path.AddArc(x + w - r, y + h - r, r, r, 0, 90);
      path.AddArc(x, y + h - r, r, r, 90, 90);
      path.CloseFigure();
      return path;
  }
}

}
