/*
 * Holds the app's colour palette and builds WPF brushes, text blocks, bordered panels and global
 * control styles from it. ApplyPalette fills every static colour for light or dark mode, then, if
 * an Application exists, calls ApplyStyles. ApplyStyles bakes the current colours into XAML text
 * and replaces the application's merged dictionaries. LoadMode and SaveMode persist a mode string
 * under the current user's registry, and SystemIsLight reads the Windows app theme flag. The
 * builder helpers read the static colours at call time, so elements created before a palette
 * switch keep the old colours.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

public static class Theme
{
    // 调色板（由 ApplyPalette 按 IsLight 赋值）
    public static Color Ink;
    public static Color Sub;
    public static Color Muted;
    public static Color Accent;
    public static Color Accent2;
    public static Color Cyan;
    public static Color Green;
    public static Color Amber;
    public static Color Red;
    public static Color Panel;
    public static Color PanelBorder;
    public static Color Hair;
    public static Color Hover;
    public static Color Active;

    /// <summary>
    /// Font is used by T for every text block. The same family name is written literally into the
    /// CheckBox and ToolTip styles.
    /// </summary>
    public static readonly FontFamily Font = new FontFamily("Microsoft YaHei UI");
    public static readonly FontFamily Symbol = new FontFamily("Segoe UI Symbol");

    // ---------------- 亮/暗 主题切换 ----------------
    public static bool IsLight = false;
    /// <summary>
    /// Like the group above, these stay default(Color), which is transparent black with all
    /// channels zero, until ApplyPalette first runs. IsLight starts false whatever the system
    /// setting is.
    /// </summary>
    public static Color CardOn;
    public static Color CardOff;
    public static Color CardBorder;
    public static Color OverlayBg;
    public static Color OverlayCardBg;
    public static Color ToastBg;
    public static Color LogBg;
    public static Color ChipBg;
    public static Color ChipBorder;
    public static Color ChipHover;
    public static Color NavGradA;
    public static Color NavGradB;
    public static Color VeilA;
    public static Color VeilB;
    public static Color VeilC;
    public static Color Glow;
    public static Color Rim;

    /// <summary>
    /// Each call creates a fresh brush, so changing one returned brush never affects another
    /// element.
    /// </summary>
    public static SolidColorBrush B(Color c) { return new SolidColorBrush(c); }
    /// <summary>
    /// The colour's own alpha is discarded and replaced by a. For example, Alpha(Accent, 0x18)
    /// keeps Accent's RGB at alpha 24.
    /// </summary>
    public static SolidColorBrush Alpha(Color c, byte a) { return new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B)); }

    public static LinearGradientBrush Grad(Color a, Color b, double angle)
    {
        LinearGradientBrush g = new LinearGradientBrush();
        // The gradient runs diagonally from the top-left corner to the bottom-right corner in
        // relative coordinates, with a at the start and b at the end.
        g.StartPoint = new Point(0, 0);
        g.EndPoint = new Point(1, 1);
        g.GradientStops.Add(new GradientStop(a, 0));
        g.GradientStops.Add(new GradientStop(b, 1));
        return g;
    }

    // 色彩转十六进制字符串（供样式字符串使用）
    static string H(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B); }

    const string RK = "Software\\CalrovoBox";

    // 当前主题模式："light"|"dark"|"auto"
    public static string LoadMode()
    {
        // A missing key, a missing value, any other stored text or a read error all fall back to
        // "auto".
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RK))
            {
                if (k != null)
                {
                    object v = k.GetValue("ThemeMode");
                    if (v != null)
                    {
                        string m = v.ToString();
                        if (m == "light" || m == "dark" || m == "auto") return m;
                    }
                }
            }
        }
        catch (Exception) { }
        return "auto";
    }

    public static void SaveMode(string mode)
    {
        // The key is created if absent, and mode is written as given without checking it. LoadMode
        // filters out unknown values when reading, and write errors are ignored.
        try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RK)) { if (k != null) k.SetValue("ThemeMode", mode); } }
        catch (Exception) { }
    }

    // 检测系统是否为亮色（AppsUseLightTheme=1 表示系统亮色）
    public static bool SystemIsLight()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
            {
                if (k != null)
                {
                    object v = k.GetValue("AppsUseLightTheme");
                    // Any non-1 value reads as dark. If the key or value is missing, or reading
                    // fails, the method also reports dark.
                    if (v != null) return Convert.ToInt32(v) == 1;
                }
            }
        }
        catch (Exception) { }
        return false;
    }

    // 按 isLight 重算当前调色板（深/浅）；若已有 Application 则同步刷新样式
    public static void ApplyPalette(bool light)
    {
        // IsLight is set before the colours so that ApplyStyles and the builders, which branch on
        // it, see the new mode.
        IsLight = light;
        if (light)
        {
            // Several light colours are translucent. For example, PanelBorder has alpha 110 and
            // Hover has 90, so they blend with whatever lies beneath.
            Ink = Color.FromArgb(255, 74, 46, 69);
            Sub = Color.FromArgb(255, 124, 95, 118);
            Muted = Color.FromArgb(255, 162, 140, 160);
            Accent = Color.FromArgb(255, 214, 90, 160);
            Accent2 = Color.FromArgb(255, 255, 160, 200);
            Cyan = Color.FromArgb(255, 40, 120, 140);
            Green = Color.FromArgb(255, 90, 160, 110);
            Amber = Color.FromArgb(255, 200, 140, 60);
            Red = Color.FromArgb(255, 210, 70, 90);
            Panel = Color.FromArgb(255, 255, 252, 251);
            PanelBorder = Color.FromArgb(110, 190, 140, 170);
            Hair = Color.FromArgb(40, 120, 70, 100);
            Hover = Color.FromArgb(90, 255, 200, 220);
            Active = Color.FromArgb(120, 255, 190, 215);
            CardOn = Color.FromArgb(238, 255, 255, 255);
            CardOff = Color.FromArgb(150, 255, 255, 255);
            CardBorder = Color.FromArgb(90, 200, 150, 180);
            OverlayBg = Color.FromArgb(170, 244, 232, 242);
            OverlayCardBg = Color.FromArgb(246, 255, 255, 255);
            ToastBg = Color.FromArgb(235, 255, 255, 255);
            LogBg = Color.FromArgb(255, 253, 246, 250);
            ChipBg = Color.FromArgb(90, 255, 255, 255);
            ChipBorder = Color.FromArgb(80, 190, 140, 170);
            ChipHover = Color.FromArgb(140, 255, 255, 255);
            NavGradA = Color.FromArgb(200, 255, 205, 228);
            NavGradB = Color.FromArgb(160, 255, 235, 243);
            VeilA = Color.FromArgb(60, 255, 252, 250);
            VeilB = Color.FromArgb(80, 255, 240, 246);
            VeilC = Color.FromArgb(110, 255, 248, 252);
            Glow = Color.FromArgb(50, 255, 190, 215);
            Rim = Color.FromArgb(120, 255, 255, 255);
        }
        else
        {
            // The dark set uses lower alphas for overlays such as Hover (22) and ChipBg (12),
            // keeping tints faint on the dark Panel.
            Ink = Color.FromArgb(255, 244, 236, 248);
            Sub = Color.FromArgb(255, 203, 182, 218);
            Muted = Color.FromArgb(255, 154, 133, 172);
            Accent = Color.FromArgb(255, 199, 125, 255);
            Accent2 = Color.FromArgb(255, 255, 158, 207);
            Cyan = Color.FromArgb(255, 134, 217, 236);
            Green = Color.FromArgb(255, 127, 217, 166);
            Amber = Color.FromArgb(255, 242, 190, 122);
            Red = Color.FromArgb(255, 255, 126, 147);
            Panel = Color.FromArgb(255, 18, 11, 26);
            PanelBorder = Color.FromArgb(46, 190, 130, 230);
            Hair = Color.FromArgb(26, 255, 255, 255);
            Hover = Color.FromArgb(22, 190, 130, 255);
            Active = Color.FromArgb(44, 200, 120, 255);
            CardOn = Color.FromArgb(150, 46, 28, 64);
            CardOff = Color.FromArgb(90, 24, 14, 34);
            CardBorder = Color.FromArgb(42, 200, 150, 255);
            OverlayBg = Color.FromArgb(210, 9, 4, 14);
            OverlayCardBg = Color.FromArgb(245, 30, 16, 42);
            ToastBg = Color.FromArgb(240, 36, 20, 50);
            LogBg = Color.FromArgb(255, 16, 8, 24);
            ChipBg = Color.FromArgb(12, 255, 255, 255);
            ChipBorder = Color.FromArgb(34, 200, 160, 255);
            ChipHover = Color.FromArgb(24, 255, 255, 255);
            NavGradA = Color.FromArgb(200, 110, 50, 150);
            NavGradB = Color.FromArgb(165, 60, 24, 90);
            VeilA = Color.FromArgb(100, 12, 6, 18);
            VeilB = Color.FromArgb(90, 38, 16, 52);
            VeilC = Color.FromArgb(150, 10, 4, 16);
            Glow = Color.FromArgb(40, 190, 90, 255);
            Rim = Color.FromArgb(54, 255, 255, 255);
        }
        // Before an Application exists, only the colours change here. ApplyStyles has to be called
        // once one does.
        if (Application.Current != null) ApplyStyles(Application.Current);
    }

    // 应用全局样式（复选框、滚动条、提示框、进度条）
    public static void ApplyStyles(Application app)
    {
        // The styles are built as XAML text, so colours are turned into hex strings first. For
        // example, acc for the dark Accent is "#18C77DFF".
        string acc = H(Alpha(Accent, 0x18).Color);
        string acc2 = H(Alpha(Accent, 0x50).Color);
        string check = H(Accent);
        string white = H(Alpha(Colors.White, 0xE6).Color);
        // These values are fixed literals per mode rather than derived from the palette. In light
        // mode, the progress bar ignores Accent and Accent2.
        string sbThumb = IsLight ? "#33000000" : "#33FFFFFF";
        string ttBg = IsLight ? "#F6FFFFFF" : "#F21E1029";
        string ttFg = H(Ink);
        string ttBorder = IsLight ? "#40C0508A" : "#40FFFFFF";
        string pbA = IsLight ? "#E890B8" : H(Accent);
        string pbB = IsLight ? "#FFC2DC" : H(Accent2);
        string pbBack = IsLight ? "#1FD65AA0" : H(Alpha(Accent, 0x1A).Color);

        // The styles carry no x:Key, so they apply implicitly to every CheckBox, ScrollBar,
        // ToolTip and ProgressBar in the app. In the CheckBox template, the IsMouseOver trigger
        // follows IsChecked, so on a checked box under the mouse its border brush wins. The
        // ScrollBar track is reversed for vertical bars so the top is the minimum. PART_Track and
        // PART_Indicator are the names ProgressBar looks up to size the indicator.
        string x =
        "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
        "<Style TargetType='{x:Type CheckBox}'>" +
        "  <Setter Property='Foreground' Value='" + H(Ink) + "'/>" +
        "  <Setter Property='FontFamily' Value='Microsoft YaHei UI'/>" +
        "  <Setter Property='FontSize' Value='12'/>" +
        "  <Setter Property='Cursor' Value='Hand'/>" +
        "  <Setter Property='Template'>" +
        "    <Setter.Value>" +
        "      <ControlTemplate TargetType='{x:Type CheckBox}'>" +
        "        <StackPanel Orientation='Horizontal' Background='Transparent'>" +
        "          <Grid Width='18' Height='18' VerticalAlignment='Center'>" +
        "            <Border x:Name='box' CornerRadius='5' Background='" + acc + "' BorderBrush='" + acc2 + "' BorderThickness='1'/>" +
        "            <Path x:Name='check' Data='M4,9 L8,13 L15,5' Stroke='#FFFFFF' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' Visibility='Collapsed'/>" +
        "          </Grid>" +
        "          <ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center' RecognizesAccessKey='True'/>" +
        "        </StackPanel>" +
        "        <ControlTemplate.Triggers>" +
        "          <Trigger Property='IsChecked' Value='True'>" +
        "            <Setter TargetName='box' Property='Background' Value='" + check + "'/>" +
        "            <Setter TargetName='box' Property='BorderBrush' Value='" + white + "'/>" +
        "            <Setter TargetName='check' Property='Visibility' Value='Visible'/>" +
        "          </Trigger>" +
        "          <Trigger Property='IsMouseOver' Value='True'>" +
        "            <Setter TargetName='box' Property='BorderBrush' Value='" + H(Alpha(Colors.White, 0x8C).Color) + "'/>" +
        "          </Trigger>" +
        "        </ControlTemplate.Triggers>" +
        "      </ControlTemplate>" +
        "    </Setter.Value>" +
        "  </Setter>" +
        "</Style>" +
        "<Style TargetType='{x:Type ScrollBar}'>" +
        "  <Setter Property='Width' Value='7'/>" +
        "  <Setter Property='Background' Value='Transparent'/>" +
        "  <Setter Property='Template'>" +
        "    <Setter.Value>" +
        "      <ControlTemplate TargetType='{x:Type ScrollBar}'>" +
        "        <Grid Background='Transparent'>" +
        "          <Track x:Name='PART_Track' IsDirectionReversed='true'>" +
        "            <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0'/></Track.DecreaseRepeatButton>" +
        "            <Track.Thumb>" +
        "              <Thumb>" +
        "                <Thumb.Template>" +
        "                  <ControlTemplate TargetType='{x:Type Thumb}'>" +
        "                    <Border Background='" + sbThumb + "' CornerRadius='3.5'/>" +
        "                  </ControlTemplate>" +
        "                </Thumb.Template>" +
        "              </Thumb>" +
        "            </Track.Thumb>" +
        "            <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0'/></Track.IncreaseRepeatButton>" +
        "          </Track>" +
        "        </Grid>" +
        "        <ControlTemplate.Triggers>" +
        "          <Trigger Property='Orientation' Value='Horizontal'>" +
        "            <Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/>" +
        "          </Trigger>" +
        "        </ControlTemplate.Triggers>" +
        "      </ControlTemplate>" +
        "    </Setter.Value>" +
        "  </Setter>" +
        "  <Style.Triggers>" +
        "    <Trigger Property='Orientation' Value='Horizontal'>" +
        "      <Setter Property='Width' Value='Auto'/>" +
        "      <Setter Property='Height' Value='7'/>" +
        "    </Trigger>" +
        "  </Style.Triggers>" +
        "</Style>" +
        "<Style TargetType='{x:Type ToolTip}'>" +
        "  <Setter Property='Background' Value='" + ttBg + "'/>" +
        "  <Setter Property='Foreground' Value='" + ttFg + "'/>" +
        "  <Setter Property='BorderBrush' Value='" + ttBorder + "'/>" +
        "  <Setter Property='FontFamily' Value='Microsoft YaHei UI'/>" +
        "  <Setter Property='FontSize' Value='11'/>" +
        "</Style>" +
        "<Style TargetType='{x:Type ProgressBar}'>" +
        "  <Setter Property='Foreground'>" +
        "    <Setter.Value>" +
        "      <LinearGradientBrush StartPoint='0,0' EndPoint='1,0'>" +
        "        <GradientStop Color='" + pbA + "' Offset='0'/>" +
        "        <GradientStop Color='" + pbB + "' Offset='1'/>" +
        "      </LinearGradientBrush>" +
        "    </Setter.Value>" +
        "  </Setter>" +
        "  <Setter Property='Template'>" +
        "    <Setter.Value>" +
        "      <ControlTemplate TargetType='{x:Type ProgressBar}'>" +
        "        <Grid x:Name='PART_Track'>" +
        "          <Border Background='" + pbBack + "' CornerRadius='3'/>" +
        "          <Border x:Name='PART_Indicator' HorizontalAlignment='Left' Background='{TemplateBinding Foreground}' CornerRadius='3'/>" +
        "        </Grid>" +
        "      </ControlTemplate>" +
        "    </Setter.Value>" +
        "  </Setter>" +
        "</Style>" +
        "</ResourceDictionary>";

        // Parsing errors are not caught here, so malformed XAML throws to the caller of
        // ApplyStyles or ApplyPalette.
        ResourceDictionary rd = (ResourceDictionary)XamlReader.Parse(x);
        // Clearing first removes every merged dictionary, including any added elsewhere. Repeated
        // palette switches therefore replace the styles instead of stacking them.
        app.Resources.MergedDictionaries.Clear();
        app.Resources.MergedDictionaries.Add(rd);
    }

    // ---------------- 文本/几何辅助 ----------------
    public static TextBlock T(string text, double size, Color color, bool bold)
    {
        // Text wraps by default. Callers that need one line, such as Pill and PillButton, switch
        // this off afterwards, and bold means SemiBold, not Bold.
        TextBlock b = new TextBlock();
        b.Text = text;
        b.FontFamily = Font;
        b.FontSize = size;
        b.Foreground = B(color);
        b.TextWrapping = TextWrapping.Wrap;
        if (bold) b.FontWeight = FontWeights.SemiBold;
        return b;
    }

    public static Border Glass(double radius, byte alpha)
    {
        Border bd = new Border();
        bd.CornerRadius = new CornerRadius(radius);
        // The fill and border use white whatever the mode; only the caller's alpha varies the
        // fill, and the border stays at alpha 38.
        bd.Background = Alpha(Colors.White, alpha);
        bd.BorderBrush = Alpha(Colors.White, 38);
        bd.BorderThickness = new Thickness(1);
        return bd;
    }

    // 面板底色玻璃面板
    public static Border GlassDark(double radius, byte alpha)
    {
        Border bd = new Border();
        bd.CornerRadius = new CornerRadius(radius);
        bd.Background = Alpha(Panel, alpha);
        // Passing PanelBorder.A keeps the colour's own alpha, so the border matches PanelBorder
        // exactly: 110 in light mode, 46 in dark.
        bd.BorderBrush = Alpha(PanelBorder, PanelBorder.A);
        bd.BorderThickness = new Thickness(1);
        return bd;
    }

    // 状态药丸（颜色由调用方指定）
    public static Border Pill(string text, Color color, out TextBlock label)
    {
        Border b = new Border();
        b.CornerRadius = new CornerRadius(6);
        b.Padding = new Thickness(6, 1, 6, 2);
        // Light mode uses stronger tints, 34 for the fill and 90 for the border, against 26 and 70
        // in dark mode, so the same status colour stays visible on paler cards.
        b.Background = Alpha(color, IsLight ? (byte)34 : (byte)26);
        b.BorderBrush = Alpha(color, IsLight ? (byte)90 : (byte)70);
        b.BorderThickness = new Thickness(1);
        // The inner TextBlock is handed back through label, and wrapping is disabled so the pill
        // stays on one line.
        label = T(text, 9.5, color, false);
        label.TextWrapping = TextWrapping.NoWrap;
        b.Child = label;
        return b;
    }

    // 主按钮（强调色渐变填充 / 幽灵）
    public static Border PillButton(string text, bool primary, out TextBlock label)
    {
        Border b = new Border();
        b.CornerRadius = new CornerRadius(10);
        b.Padding = new Thickness(16, 8, 16, 9);
        b.Cursor = System.Windows.Input.Cursors.Hand;
        if (primary)
        {
            // A primary button gets the Accent to Accent2 gradient and white text. A ghost button
            // gets a faint tint and the current Ink text colour.
            b.Background = Grad(Accent, Accent2, 45);
            b.BorderBrush = IsLight ? Alpha(Colors.White, 160) : Alpha(Colors.White, 90);
        }
        else
        {
            b.Background = IsLight ? Alpha(Accent, 30) : Alpha(Colors.White, 16);
            b.BorderBrush = IsLight ? Alpha(Accent, 90) : Alpha(Colors.White, 45);
        }
        b.BorderThickness = new Thickness(1);
        // The label is bold and non-wrapping and is returned through label. The Border itself sets
        // only the hand cursor and no input handling.
        label = T(text, 12, primary ? Colors.White : Ink, true);
        label.TextWrapping = TextWrapping.NoWrap;
        b.Child = label;
        return b;
    }
}
