/*
 * Draws the toolbox window's animated theme switch, its title and its card carousel. The switch is
 * driven by the shared progress value themeAnimT, and its key segments are shaped by the cubic
 * ease-out EaseT. DrawThemeTransition slides, tilts and fades a snapshot of the old panel, then
 * calls DrawCharTransition and DrawDirt so the character and dirt particles are painted over it.
 * The title is drawn as a glyph path with a shadow, an outline, a gradient and a highlight. The
 * carousel places cards from scrollF, and ClampScroll keeps scrollF and scrollTarget inside
 * MaxScroll after each scroll change. Routines that rotate or translate wrap that work in Graphics
 * Save/Restore so later passes start from the untouched transform.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelriVik
{
    partial class ToolboxForm : Form
    {
        /// <summary>
        /// Fades each particle as its Life approaches Max: with Life 3 and Max 4, alpha is 255 ×
        /// 0.25 = 63, and it stays at 0 once Life passes Max. Size picks the shade: over 6 gives
        /// the darkest brown, over 4 the middle one, and anything else the lightest.
        /// </summary>
        void DrawDirt(Graphics g)
        {
            if (dirts.Count == 0) return;
            SmoothingMode ssm = g.SmoothingMode;
            // Antialiasing is turned off so the particles stay hard-edged pixel squares; the
            // previous mode is restored after the loop.
            g.SmoothingMode = SmoothingMode.None;
            foreach (DirtP p in dirts)
            {
                int a = (int)(255 * Math.Max(0f, 1f - p.Life / p.Max));
                Color dirtCol = p.Size > 6f ? C(a, 92, 58, 22) : (p.Size > 4f ? C(a, 139, 91, 34) : C(a, 190, 138, 62));
                using (SolidBrush b = new SolidBrush(dirtCol)) g.FillRectangle(b, p.X, p.Y, p.Size, p.Size);
                // A 1.4-high light strip is inset by one unit; its width is kept at 1 or more so
                // even the smallest particles get a highlight.
                using (SolidBrush b = new SolidBrush(C(a, 238, 192, 94))) g.FillRectangle(b, p.X + 1, p.Y + 1, Math.Max(1f, p.Size - 2f), 1.4f);
            }
            g.SmoothingMode = ssm;
        }

        /// <summary>
        /// Builds a pixel-art shovel around (cx, cy), with both values multiplied by S. The handle
        /// runs up the negative y axis and the blade sits around the origin, so ang (in degrees)
        /// turns the whole tool about the blade. sc scales every part, and an alpha of zero or less
        /// draws nothing.
        /// </summary>
        void DrawPixelShovel(Graphics g, float cx, float cy, float ang, float sc, int alpha)
        {
            if (alpha <= 0) return;
            GraphicsState st = g.Save();
            g.TranslateTransform(cx * S, cy * S);
            g.RotateTransform(ang);
            // This change happens inside the saved state, so the Restore at the end brings the
            // caller's smoothing mode back.
            g.SmoothingMode = SmoothingMode.None;

            g.FillRectangle(new SolidBrush(C(alpha, 104, 62, 26)), -8f * sc * S, -108f * sc * S, 16f * sc * S, 92f * sc * S);
            g.FillRectangle(new SolidBrush(C(alpha, 166, 112, 48)), -5f * sc * S, -105f * sc * S, 6f * sc * S, 84f * sc * S);
            g.FillRectangle(new SolidBrush(C(alpha, 236, 184, 92)), 2f * sc * S, -102f * sc * S, 3f * sc * S, 70f * sc * S);

            PointF[] ts = {
                new PointF(-26f*sc*S, 0), new PointF(-16f*sc*S, -30f*sc*S), new PointF(18f*sc*S, -34f*sc*S),
                new PointF(30f*sc*S, -6f*sc*S), new PointF(18f*sc*S, 10f*sc*S), new PointF(-10f*sc*S, 8f*sc*S)
            };
            g.FillPolygon(new SolidBrush(C(alpha, 44, 34, 24)), ts);
            PointF[] hs = {
                new PointF(-20f*sc*S, -2f*sc*S), new PointF(-12f*sc*S, -24f*sc*S), new PointF(16f*sc*S, -27f*sc*S),
                new PointF(24f*sc*S, -5f*sc*S), new PointF(14f*sc*S, 5f*sc*S), new PointF(-7f*sc*S, 4f*sc*S)
            };
            g.FillPolygon(new SolidBrush(C(alpha, 188, 160, 88)), hs);
            g.FillRectangle(new SolidBrush(C(alpha, 240, 220, 150)), -10f*sc*S, -21f*sc*S, 22f*sc*S, 5f*sc*S);
            g.Restore(st);
        }

        /// <summary>
        /// Cubic ease-out, 1 − (1 − k)³, with input clamped to [0, 1]. It starts fast and settles
        /// gently: k = 0.5 gives 0.875.
        /// </summary>
        float EaseT(float k)
        {
            if (k <= 0f) return 0f;
            if (k >= 1f) return 1f;
            return 1f - (1f - k) * (1f - k) * (1f - k);
        }

        /// <summary>
        /// Needs Res.Char and the phase images prepared by EnsureCharCache, and returns quietly if
        /// either is missing. Progress is split into four eased segments that chain end to start,
        /// so the pose never jumps. The sprite lifts and tilts back to (−14°, −4, −26) by t = 0.24,
        /// swings to (18°, 16, 18) by 0.48, to (−18°, −16, −16) by 0.74, and settles to zero at 1.
        /// Example: t = 0.12 gives k = EaseT(0.5) = 0.875, so rotation is −12.25° and the lift is
        /// −22.75.
        /// </summary>
        void DrawCharTransition(Graphics g)
        {
            if (Res.Char == null) return;
            EnsureCharCache();
            if (charPhases == null) return;

            float t = Math.Min(1f, themeAnimT);
            float rotDeg = 0f;
            float dxLogical = 0f;
            float dyLogical = 0f;

            if (t < 0.24f)
            {
                float k = EaseT(t / 0.24f);
                rotDeg = -14f * k;
                dxLogical = -4f * k;
                dyLogical = -26f * k;
            }
            else if (t < 0.48f)
            {
                float k = EaseT((t - 0.24f) / 0.24f);
                rotDeg = -14f + 32f * k;
                dxLogical = -4f + 20f * k;
                dyLogical = -26f + 44f * k;
            }
            else if (t < 0.74f)
            {
                float k = EaseT((t - 0.48f) / 0.26f);
                rotDeg = 18f - 36f * k;
                dxLogical = 16f - 32f * k;
                dyLogical = 18f - 34f * k;
            }
            else
            {
                float k = EaseT((t - 0.74f) / 0.26f);
                rotDeg = -18f + 18f * k;
                dxLogical = -16f + 16f * k;
                dyLogical = -16f + 16f * k;
            }

            GraphicsState st = g.Save();
            // Translate, rotate, translate back turns the sprite about a point at PANEL_X and a
            // logical y of 560. The later offset is prepended, so it moves the sprite before that
            // rotation is applied.
            float pivotX = PANEL_X * S;
            float pivotY = (540f + 20f) * S;
            g.TranslateTransform(pivotX, pivotY);
            g.RotateTransform(rotDeg);
            g.TranslateTransform(-pivotX, -pivotY);
            g.TranslateTransform(dxLogical * S, dyLogical * S);
            // 配合瘦版小人：未缩放像素站位上沿 top=96；角坐标 = top + lastBob
            float v = (96f + lastBob) * S;
            // Sub-pixel vertical placement: the integer row comes from the floor, and the fraction
            // picks one of eight pre-shifted images. Example: v = 101.95 gives phase round(7.6) =
            // 8, which rolls over to phase 0 on row 102. Indices 0 to 7 are used, so charPhases
            // must hold at least eight images.
            int iy = (int)Math.Floor(v);
            float fy = v - iy;
            int phase = (int)Math.Round(fy * 8f);
            if (phase >= 8) { phase -= 8; iy++; }
            if (phase < 0) phase = 0;
            g.DrawImageUnscaled(charPhases[phase], (int)Math.Round(6f * S), iy);
            g.Restore(st);
        }

        /// <summary>
        /// Runs only while themeSwitching is set and an old-panel image exists. The panel stays
        /// still until t = 0.3 and then moves with an eased curve over the remaining 0.7. It stays
        /// fully opaque until 0.8 and then fades linearly, so t = 0.9 gives alpha 0.5.
        /// </summary>
        void DrawThemeTransition(Graphics g)
        {
            if (!themeSwitching || themeOldPanel == null) return;
            float t = Math.Min(1f, themeAnimT);
            float shiftT = Math.Max(0f, Math.Min(1f, (t - 0.3f) / 0.7f));
            float shiftK = EaseT(shiftT);
            float alpha = t < 0.8f ? 1f : Math.Max(0f, (1f - t) / 0.2f);

            // Half a sine wave: zero before t = 0.28 and after 0.86, peaking at 42 logical units
            // at t = 0.57. Subtracting it below gives the sliding panel an upward hop.
            float lift = 42f * (float)Math.Sin(Math.PI * Math.Max(0f, Math.Min(1f, (t - 0.28f) / 0.58f)));
            float panelRot = -18f * shiftK;
            float slideX = -310f * shiftK;
            float slideY = (100f * shiftK) - lift;

            GraphicsState st = g.Save();
            float pivotX = (PANEL_X + 325f) * S;
            float pivotY = (540f - 150f) * S;
            g.TranslateTransform(pivotX, pivotY);
            g.RotateTransform(panelRot);
            g.TranslateTransform(-pivotX, -pivotY);
            g.TranslateTransform(slideX * S, slideY * S);

            // An identity colour matrix with Matrix33 set to alpha scales only the alpha channel,
            // which fades the whole bitmap evenly.
            System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes();
            System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
            cm.Matrix33 = alpha;
            ia.SetColorMatrix(cm);
            int pw = themeOldPanel.Width;
            int ph = themeOldPanel.Height;
            // The destination rectangle uses the bitmap's own pixel size, so the snapshot is drawn
            // unscaled with its top edge at (540 − PANEL_H) × S.
            g.DrawImage(themeOldPanel, new Rectangle((int)(PANEL_X * S), (int)((540f - PANEL_H) * S), pw, ph), 0, 0, pw, ph, GraphicsUnit.Pixel, ia);
            ia.Dispose();
            g.Restore(st);

            // Both calls come after Restore, so the character and dirt do not inherit the panel's
            // tilt and slide. Dirt is drawn last and lands on top.
            DrawCharTransition(g);
            DrawDirt(g);
        }

        
        /// <summary>
        /// Tries the font families in order. A family that cannot be created throws and is skipped,
        /// and a path with no points is disposed before the next try. Returns null when no family
        /// yields outlines. Style 1 is FontStyle.Bold, and GenericTypographic drops layout padding
        /// so the path bounds fit the glyphs.
        /// </summary>
        GraphicsPath TitlePath(string s, float em)
        {
            string[] fams = { "Noto Sans SC Black", "Noto Sans SC", "Microsoft YaHei UI", "微软雅黑", "黑体" };
            for (int i = 0; i < fams.Length; i++)
            {
                try
                {
                    FontFamily ff = new FontFamily(fams[i]);
                    GraphicsPath gp = new GraphicsPath();
                    gp.FillMode = FillMode.Winding;
                    StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
                    sf.FormatFlags |= StringFormatFlags.NoWrap;
                    gp.AddString(s, ff, 1, em, new PointF(0f, 0f), sf);
                    sf.Dispose(); ff.Dispose();
                    if (gp.PointCount > 0) return gp;
                    gp.Dispose();
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// When no font gives a path, the title falls back to plain text at (440, 178). Otherwise
        /// the path is painted in layers: offset shadow, outline, five-stop vertical gradient, a
        /// faint highlight over the top 58%, and a sparkle.
        /// </summary>
        void DrawTitle(Graphics g)
        {
            bool light = (UiTheme == 1);
            GraphicsPath gp = TitlePath("Sylvaの工具箱", 46f);
            if (gp == null) {
                Txt(g, "Sylvaの工具箱", FTitle, light ? C(255, 232, 255, 250) : C(255, 250, 235, 205), 440f, 178f);
                return;
            }
            RectangleF b = gp.GetBounds();
            // Shifts the path so its left edge lands on x = 440 and its bottom on HEADER_Y_BOTTOM.
            // The gradient and sparkle below use the shifted bounds fb.
            using (Matrix mv = new Matrix()) { mv.Translate(440f - b.X, HEADER_Y_BOTTOM - b.Bottom); gp.Transform(mv); }
            RectangleF fb = gp.GetBounds();
            using (GraphicsPath shadow = (GraphicsPath)gp.Clone())
            {
                shadow.FillMode = FillMode.Winding;
                // The shadow is filled before the outline and the fill, so the 0.8 × 4.5 offset
                // copy shows only below and beside the glyphs.
                using (Matrix mv = new Matrix()) { mv.Translate(0.8f, 4.5f); shadow.Transform(mv); }
                Fill(g, shadow, C(88, 0, 6, 12));
            }
            Stroke(g, gp, light ? C(255, 3, 26, 32) : C(255, 12, 24, 12), 2.2f);
            // The brush rectangle extends 6 units above and below the glyph bounds, so the first
            // and last gradient stops fall just outside the letters.
            using (LinearGradientBrush gr = new LinearGradientBrush(new RectangleF(fb.X, fb.Y - 6f, fb.Width, fb.Height + 12f), light ? C(255, 246, 255, 255) : C(255, 255, 251, 222), light ? C(255, 8, 96, 108) : C(255, 197, 108, 34), LinearGradientMode.Vertical))
            {
                ColorBlend cb = new ColorBlend(5);
                cb.Colors = light ? new[]{
                    C(255,246,255,255), C(255,196,252,248), C(255,108,230,224), C(255,34,172,174), C(255,8,96,108)
                } : new[]{
                    C(255,255,250,214), C(255,255,230,150), C(255,246,186,84), C(255,231,150,50), C(255,203,112,32)
                };
                cb.Positions = new[] { 0f, 0.22f, 0.50f, 0.76f, 1f };
                gr.InterpolationColors = cb;
                g.FillPath(gr, gp);
            }
            // 在标题的渐变上叠加一面极细的奶油白高光面，制造“发光”的错觉
            using (LinearGradientBrush hl = new LinearGradientBrush(new RectangleF(fb.X, fb.Y - 2f, fb.Width, fb.Height * 0.58f), C(34, 255, 255, 248), C(0, 255, 255, 248), LinearGradientMode.Vertical))
                g.FillPath(hl, gp);
            // Places the sparkle 46 units past the title's right edge and 11 units below its top.
            DrawSparkle(g, fb.X + fb.Width + 46f, fb.Y + 11f, 6.5f, 160);
            gp.Dispose();
        }

        /// <summary>
        /// Two mirrored Béziers form a lens-shaped leaf lying along +x from the origin, with width
        /// set by wid. The rotation is applied first and the translation appended, so the leaf
        /// pivots about its base before moving to (x, y). The outline alpha is 62% of a.
        /// </summary>
        void DrawLeaf(Graphics g, float x, float y, float len, float wid, float ang, int a)
        {
            GraphicsPath gp = new GraphicsPath();
            gp.AddBezier(0, 0, len * 0.34f, -wid, len * 0.72f, -wid, len, 0);
            gp.AddBezier(len, 0, len * 0.72f, wid, len * 0.34f, wid, 0, 0);
            using (Matrix mv = new Matrix()) { mv.Rotate(ang); mv.Translate(x, y, MatrixOrder.Append); gp.Transform(mv); }
            Fill(g, gp, C(a, 255, 214, 118));
            Stroke(g, gp, C((int)(a * 0.62f), 150, 96, 30), 0.9f);
            gp.Dispose();
        }

        /// <summary>
        /// Draws a curved stem within an s-by-s box, from its bottom-left (x, y + s) to its
        /// top-right (x + s, y). Three leaves sit at about 26%, 52% and 76% along its width, with
        /// angles stepping from −40° to 4°.
        /// </summary>
        void DrawSprig(Graphics g, float x, float y, float s, int a)
        {
            using (GraphicsPath p = new GraphicsPath()) {
                p.AddBezier(x, y + s, x + s * 0.26f, y + s * 0.64f, x + s * 0.62f, y + s * 0.32f, x + s, y);
                Stroke(g, p, C(a, 255, 222, 132), s * 0.075f);
            }
            DrawLeaf(g, x + s * 0.26f, y + s * 0.66f, s * 0.30f, s * 0.115f, -40f, a);
            DrawLeaf(g, x + s * 0.52f, y + s * 0.40f, s * 0.30f, s * 0.105f, -18f, a);
            DrawLeaf(g, x + s * 0.76f, y + s * 0.19f, s * 0.26f, s * 0.095f, 4f, a);
        }

        /// <summary>
        /// Two thin diamonds cross to form a four-point star. The vertical arm reaches s and the
        /// horizontal arm 0.72 s; the colour follows UiTheme.
        /// </summary>
        void DrawSparkle(Graphics g, float x, float y, float s, int a)
        {
            Color c = UiTheme == 1 ? C(a, 210, 255, 250) : C(a, 255, 246, 200);
            GraphicsPath gp = new GraphicsPath();
            gp.AddPolygon(new[] { new PointF(x, y - s), new PointF(x + s * 0.16f, y), new PointF(x, y + s), new PointF(x - s * 0.16f, y) });
            Fill(g, gp, c); gp.Dispose();
            GraphicsPath gq = new GraphicsPath();
            gq.AddPolygon(new[] { new PointF(x - s * 0.72f, y), new PointF(x, y - s * 0.16f), new PointF(x + s * 0.72f, y), new PointF(x, y + s * 0.16f) });
            Fill(g, gq, c); gq.Dispose();
        }

        /// <summary>
        /// Cards are spaced exactly one card width apart, with no gap between them.
        /// </summary>
        float CardStep { get { return CARD_W; } }

        float VisibleW { get { return 396f; } }

        /// <summary>
        /// Card i starts i steps right of x = 440, shifted left by the current scroll.
        /// </summary>
        float CardX(int i)
        {
            return 440f + i * CardStep - scrollF;
        }
        float CardY(int i)
        {
            return LIST_Y;
        }
        float CardCenter(int i) { return CardX(i) + 66f; }
        float ContentH { get { return 148f; } }

        /// <summary>
        /// Scrolling stops once the last three cards fill the view. Five cards allow 2 steps, and
        /// three or fewer allow none.
        /// </summary>
        float MaxScroll { get { return Math.Max(0f, (cards.Length - 3) * CardStep); } }

        /// <summary>
        /// Clamps both the animated value and the target, so neither can sit outside [0, MaxScroll]
        /// even when the card count shrinks.
        /// </summary>
        void ClampScroll()
        {
            float maxS = MaxScroll;
            if (scrollTarget < 0) scrollTarget = 0;
            if (scrollTarget > maxS) scrollTarget = maxS;
            if (scrollF < 0) scrollF = 0;
            if (scrollF > maxS) scrollF = maxS;
        }

        void SnapScroll()
        {
            float step = CardStep;
            // Rounds the current position to the nearest whole card: a scroll of 1.6 steps snaps
            // the target to 2 steps.
            scrollTarget = (float)Math.Round(scrollF / step) * step;
            ClampScroll();
            glassDirty = true;
        }

        void ScrollBy(float dx)
        {
            // Only the target moves here; scrollF is left as is. glassDirty is set so dependent
            // drawing is marked for refresh.
            scrollTarget += dx;
            ClampScroll();
            glassDirty = true;
        }

        void DrawList(Graphics g)
        {
            // 可视区：中心卡 + 左右各 132px 可见，两侧溢出裁剪
            float visW = VisibleW;
            // The clip adds 12 units on each side and 18 above so tilted cards and their glow are
            // not cut off too early.
            g.SetClip(new RectangleF(440f - 12f, LIST_Y - 18f, visW + 24f, 184f), CombineMode.Intersect);
            // 绘制顺序：远离中心的先画，保证中心卡压在最上层
            float centerX = 440f + visW * 0.5f;
            int[] order = new int[cards.Length];
            for (int k = 0; k < order.Length; k++) order[k] = k;
            // 插入式按距离中心的降序排序
            for (int i = 1; i < order.Length; i++) {
                int idx = order[i];
                float di = Math.Abs(CardCenter(idx) - centerX);
                int j = i - 1;
                while (j >= 0 && Math.Abs(CardCenter(order[j]) - centerX) < di) { order[j + 1] = order[j]; j--; }
                order[j + 1] = idx;
            }
            for (int k = 0; k < order.Length; k++)
            {
                int i = order[k];
                float cx = CardCenter(i), cy = CardY(i) + 74f;
                // Distance is measured in card widths and clamped to ±1.6, giving a tilt of at
                // most ±11.2°.
                float dist = (cx - centerX) / CardStep;
                // 对小于 0.004 的视差（几乎正卡）像素对齐，
                // 消除 TranslateTransform+RotateTransform(0) 导致的抗锯齿毛边
                if (Math.Abs(dist) < 0.004f) {
                    cx = (float)Math.Round(cx * S) / S;
                    cy = (float)Math.Round(cy * S) / S;
                }
                if (dist < -1.6f) dist = -1.6f; if (dist > 1.6f) dist = 1.6f;
                float rot = dist * 7f;
                GraphicsState st = g.Save();
                g.TranslateTransform(cx, cy);
                g.RotateTransform(rot);
                g.TranslateTransform(-cx, -cy);
                DrawCard(g, i);
                g.Restore(st);
            }
            g.ResetClip();
            // One dot per scroll stop, at least one: five cards give 3 dots, 12 units apart and
            // centred on the visible area. The dot nearest scrollF is drawn larger (7 versus 5)
            // and more opaque.
            int positions = Math.Max(1, cards.Length - 3 + 1);
            float dotGap = 12f;
            float dotY = 464f;
            float totalW = (positions - 1) * dotGap;
            float dotStart = 440f + visW * 0.5f - totalW * 0.5f;
            int activeIdx = (int)Math.Round(scrollF / CardStep);
            if (activeIdx < 0) activeIdx = 0;
            if (activeIdx > positions - 1) activeIdx = positions - 1;
            for (int di = 0; di < positions; di++)
            {
                bool act = (di == activeIdx);
                Color dc = (theme == 1)
                    ? C(act ? 220 : 85, 190, 255, 235)
                    : C(act ? 220 : 85, 255, 224, 150);
                using (SolidBrush db = new SolidBrush(dc))
                    g.FillEllipse(db, dotStart + di * dotGap - (act ? 3.5f : 2.5f), dotY - (act ? 3.5f : 2.5f), act ? 7f : 5f, act ? 7f : 5f);
            }
        }

        /// <summary>
        /// Hover h lifts the card by up to 2h units, and the pressed card drops by 1. An index
        /// beyond the hover array counts as no hover. Several alphas grow with h, so the glow and
        /// border brighten as hover rises.
        /// </summary>
        void DrawCard(Graphics g, int i)
        {
            Card c = cards[i];
            float h = (i < hover.Length ? hover[i] : 0f);
            float x = CardX(i), y = CardY(i) - h * 2f + (pressed == i ? 1f : 0f);
            RectangleF r = new RectangleF(x, y, CARD_W, 148f);
            bool light = theme == 1;
            Color shadowCol = light ? C(58, 2, 14, 16) : C(58, 8, 4, 1);
            Color edgeGlowCol = light ? C((int)(80f * h), 122, 240, 220) : C((int)(80f * h), 255, 222, 138);
            Color glassFillTop = light ? C((int)(238f + 8f * h), 28, 84, 82) : C((int)(238f + 8f * h), 72, 46, 17);
            Color glassFillBot = light ? C(250, 9, 38, 41) : C(250, 36, 22, 8);
            Color pixelGrid = light ? C(22, 112, 222, 202) : C(22, 255, 213, 132);
            Color pixelDot = light ? C(20, 2, 20, 20) : C(20, 58, 33, 9);
            Color borderBase = light ? C((int)(220f + 25f * h), 108, 226, 208) : C((int)(220f + 25f * h), 224, 175, 92);
            Color edgeH1 = light ? C(84, 212, 255, 244) : C(84, 255, 231, 167);
            Color edgeH2 = light ? C(95, 2, 16, 18) : C(95, 47, 25, 5);
            Color sparkleCol = light ? C(90, 160, 255, 230) : C(90, 255, 223, 143);
            Color btnGlassTop = light ? C(245, 5, 22, 24) : C(245, 22, 13, 5);
            Color btnBorder = light ? C((int)(110f + 60f * h), 104, 226, 208) : C((int)(110f + 60f * h), 236, 190, 106);
            Color btnHighlight = light ? C(55, 188, 255, 235) : C(55, 255, 226, 154);
            Color txtMain = light ? C(255, 236, 255, 250) : C(255, 250, 244, 236);
            Color txtMeta = light ? C(240, 200, 240, 226) : C(240, 244, 228, 198);
            Color txtSub = light ? C(228, 178, 224, 208) : C(228, 232, 220, 182);
            Color btnGlow = light ? C((int)(40f + 110f * h), 112, 234, 210) : C((int)(40f + 110f * h), 255, 215, 132);

            using (GraphicsPath sp = PP(x + 2, y + 4, CARD_W, 148f, 8)) Fill(g, sp, shadowCol);
            // The outer glow is drawn only above a tiny hover value, which skips an invisible
            // stroke.
            if (h > 0.02f) { GraphicsPath gp = PP(x - 2f, y - 2f, 136f, 152f, 10f); Stroke(g, gp, edgeGlowCol, 1.2f); gp.Dispose(); }
            GraphicsPath gp2 = PP(x, y, CARD_W, 148f, 8);
            using (LinearGradientBrush gf = new LinearGradientBrush(r, glassFillTop, glassFillBot, LinearGradientMode.Vertical))
                g.FillPath(gf, gp2);
            // The grid is drawn without antialiasing to keep crisp 1-unit lines: horizontal rules
            // every 8 units from 8 to 136, vertical ones every 12 from 8 to 122.
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush sb = new SolidBrush(pixelGrid)) {
                for (int yy = 8; yy < 140; yy += 8) g.FillRectangle(sb, x + 4, y + yy, 124f, 1f);
            }
            using (SolidBrush sb2 = new SolidBrush(pixelDot)) {
                for (int xx = 8; xx < 126; xx += 12) g.FillRectangle(sb2, x + xx, y + 4, 1f, 140f);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Stroke(g, gp2, borderBase, 1.0f); gp2.Dispose();
            using (Pen pen = new Pen(edgeH1, 1f))
                g.DrawLine(pen, x + 10f, y + 2.6f, x + CARD_W - 10f, y + 2.6f);
            using (Pen pen2 = new Pen(edgeH2, 1f))
                g.DrawLine(pen2, x + 10f, y + 148f - 2f, x + CARD_W - 10f, y + 148f - 2f);
            using (SolidBrush sb = new SolidBrush(sparkleCol)) {
                g.FillRectangle(sb, x + 4f, y + 4f, 3f, 3f);
                g.FillRectangle(sb, x + CARD_W - 7f, y + 4f, 3f, 3f);
                g.FillRectangle(sb, x + 4f, y + 148f - 7f, 3f, 3f);
                g.FillRectangle(sb, x + CARD_W - 7f, y + 148f - 7f, 3f, 3f);
            }

            float sz = 50f, ix = x + (CARD_W - sz) / 2f, iy = y + 12f; RectangleF ir = new RectangleF(ix, iy, sz, sz);
            GraphicsPath btn = PP(ix, iy, sz, sz, 4f);
            Fill(g, btn, btnGlassTop);
            Stroke(g, btn, btnBorder, 1f);
            using (Pen pen = new Pen(btnHighlight, 1f))
                g.DrawLine(pen, ix + 3f, iy + 2.2f, ix + sz - 3f, iy + 2.2f);
            // The icon is clipped to the rounded button and inset by 4 on each side; the saved
            // state removes that clip again.
            GraphicsState st = g.Save(); g.SetClip(btn, CombineMode.Intersect);
            if (c.Icon != null) { float pad = 4f; g.DrawImage(c.Icon, new RectangleF(ir.X + pad, ir.Y + pad, ir.Width - pad * 2, ir.Height - pad * 2)); }
            g.Restore(st); btn.Dispose();

            // Each label is shortened by Fit to a 116 width and then centred using its measured
            // width.
            string nameStr = Fit(g, c.Name, FCard, 116f); float ww = TW(g, nameStr, FCard);
            Txt(g, nameStr, FCard, txtMain, x + (CARD_W - ww) / 2f, y + 70f);
            string verStr = Fit(g, c.Version, FMeta, 116f); float vw = TW(g, verStr, FMeta);
            Txt(g, verStr, FMeta, txtMeta, x + (CARD_W - vw) / 2f, y + 94f);
            string tagStr = Fit(g, c.Tag, FMeta, 116f); float tw = TW(g, tagStr, FMeta);
            Txt(g, tagStr, FMeta, txtSub, x + (CARD_W - tw) / 2f, y + 111f);
            using (SolidBrush bg = new SolidBrush(btnGlow))
                g.FillRectangle(bg, x + 66f - 12f, y + 148f - 14f, 24f, 2f);
        }

        /// <summary>
        /// Scales a base alpha by tipAlpha and truncates: 200 at 0.5 gives 100.
        /// </summary>
        int TA(int baseA) { return (int)(baseA * tipAlpha); }
    }
}
