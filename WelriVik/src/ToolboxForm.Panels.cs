/*
 * Paints the toolbox window's panels with GDI+ and hit-tests its card strip. The Draw methods take
 * the caller's Graphics and read form state such as theme or UiTheme, hover amounts, tipAlpha,
 * status text and settings flags. Each picks one of two palettes by whether that theme value is 1,
 * and none of them writes form fields. DrawSettings builds its rows from DrawToggle,
 * DrawSeasonChip and DrawUpdateChip. DrawButtons builds on DrawGear and BrushArm, and DrawFooter
 * uses Fit to shorten status text. IndexAt maps a point to one card by undoing each card's tilt,
 * and InCard reuses it.
 */
using System;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Media;
using System.Security.Principal;
using System.Windows.Forms;

namespace WelriVik
{
    internal partial class ToolboxForm : Form
    {
        /// <summary>
        /// Draws the usage card for the hovered card, or for tipIndex when nothing is hovered. The
        /// card fades and slides in with tipAlpha, and tipAlpha is applied to the icon as well as
        /// to the card's colours.
        /// </summary>
        private void DrawTipCard(Graphics g)
        {
            // Below this threshold the card would be close to invisible, so nothing is drawn at
            // all.
            if (tipAlpha <= 0.05f)
            {
                return;
            }

            // fr selects the theme-1 palette. Every colour below has the same role in both
            // palettes, and each colour's alpha goes through TA.
            bool fr = theme == 1;
            Color tipShadow = fr ? C(TA(64), 2, 14, 16) : C(TA(64), 8, 4, 1);
            Color tipBg = fr ? C(TA(224), 5, 22, 25) : C(TA(224), 36, 23, 9);
            Color washTop = fr ? C(TA(58), 28, 78, 80) : C(TA(58), 255, 217, 141);
            Color washBottom = fr ? C(TA(14), 8, 34, 37) : C(TA(14), 236, 191, 112);
            Color topLine = fr ? C(TA(62), 190, 255, 240) : C(TA(62), 255, 236, 181);
            Color cardEdge = fr ? C(TA(122), 105, 220, 205) : C(TA(122), 245, 205, 120);
            Color detailFrame = fr ? C(TA(150), 190, 245, 230) : C(TA(150), 255, 226, 160);
            Color paper = fr ? C(TA(238), 5, 20, 22) : C(TA(238), 22, 13, 5);
            Color detailEdge = fr ? C(TA(110), 105, 225, 210) : C(TA(110), 244, 207, 132);
            Color tipTitle = fr ? C(TA(242), 238, 255, 250) : C(TA(242), 255, 247, 228);
            Color tipMeta = fr ? C(TA(165), 160, 220, 205) : C(TA(165), 232, 205, 160);
            Color badgeBg = fr ? C(TA(44), 60, 170, 150) : C(TA(44), 255, 186, 78);
            Color badgeSt = fr ? C(TA(90), 105, 225, 210) : C(TA(90), 245, 205, 120);
            Color badgeTx = fr ? C(TA(210), 220, 255, 245) : C(TA(210), 255, 233, 184);
            Color desc = fr ? C(TA(212), 200, 235, 224) : C(TA(212), 232, 219, 182);
            // The card sits lower while it is still transparent and rises into place as it becomes
            // opaque. For example, tipAlpha 0.6 gives round(0.4 × 10) = 4 px of drop, and tipAlpha
            // 1 gives 0.
            float rise = (float)Math.Round((1f - tipAlpha) * 10f);
            RectangleF tip = new RectangleF(440f, TIP_Y + rise, TIP_W, TIP_H);
            // The shadow's rectangle is 10 px wider on each side and starts 8 px below the card
            // top, so the shadow spills mostly downward.
            Radial(g, new RectangleF(tip.X - 10f, tip.Y + 8f, tip.Width + 20f, tip.Height + 20f), tipShadow, 0);
            GraphicsPath tipPath = RP(tip.X, tip.Y, tip.Width, tip.Height, 16f);
            Fill(g, tipPath, tipBg);
            // The vertical wash is painted over the solid fill. Both colours are translucent, so
            // the solid fill sets the base tone and the wash only tints it.
            using (LinearGradientBrush wash = new LinearGradientBrush(tip, washTop, washBottom, LinearGradientMode.Vertical))
            {
                g.FillPath(wash, tipPath);
            }
            using (Pen topGlow = new Pen(topLine, 1.10f))
            {
                topGlow.StartCap = LineCap.Round;
                topGlow.EndCap = LineCap.Round;
                g.DrawLine(topGlow, tip.X + 28f, tip.Y + 2.2f, tip.X + tip.Width - 28f, tip.Y + 2.2f);
            }
            // The edge is stroked after both fills so neither fill covers it. The path is disposed
            // only once no later call needs it.
            Stroke(g, tipPath, cardEdge, 1f);
            tipPath.Dispose();
            // The hovered card takes priority over tipIndex, and a negative result falls back to
            // card 0. This needs cards to be non-empty and the chosen index to be below
            // cards.Length.
            int vi = hovered >= 0 ? hovered : tipIndex;
            if (vi < 0)
            {
                vi = 0;
            }

            Card v = cards[vi];
            float px = tip.X + 20f;
            float py = tip.Y + 30f;
            float pz = 32f;
            string guide = "使 用 说 明";
            float guideW;
            TxtTracked(g, guide, FTipLabel, detailFrame, tip.X + 20f, tip.Y + 9f, 1.2f, out guideW);
            GraphicsPath icon = RP(px, py, pz, pz, 10f);
            Fill(g, icon, paper);
            Stroke(g, icon, detailEdge, 0.9f);
            if (v.Icon != null)
            {
                // Scales the icon's alpha by tipAlpha while leaving the colour channels unchanged.
                // This lets the bitmap fade together with the vector parts of the card.
                ImageAttributes fade = new ImageAttributes();
                ColorMatrix fadeMatrix = new ColorMatrix();
                fadeMatrix.Matrix00 = 1f;
                fadeMatrix.Matrix11 = 1f;
                fadeMatrix.Matrix22 = 1f;
                fadeMatrix.Matrix33 = tipAlpha;
                fadeMatrix.Matrix44 = 1f;
                fade.SetColorMatrix(fadeMatrix);
                // The icon is inset 2 px inside the 32 px frame, so it is drawn at 28×28 and
                // scaled from its full source size.
                g.DrawImage(v.Icon, new Rectangle((int)(px + 2f), (int)(py + 2f), (int)(pz - 4f), (int)(pz - 4f)), 0, 0, v.Icon.Width, v.Icon.Height,
                    GraphicsUnit.Pixel, fade);
                fade.Dispose();
            }
            icon.Dispose();
            Txt(g, v.Name, FTipName, tipTitle, tip.X + 62f, tip.Y + 28f);
            // The version text starts 8 px after the measured name, so a longer name pushes the
            // version to the right.
            float nameW = TW(g, v.Name, FTipName);
            Txt(g, v.Version, FMeta, tipMeta, tip.X + 62f + nameW + 8f, tip.Y + 32f);
            string text = v.NoAdmin ? "无需权限" : "需管理员权限";
            // The badge is 10 px wider than its text on each side. The badge is right-aligned 20
            // px from the card's right edge, and its text starts 10 px inside the badge.
            float bw = TW(g, text, FMeta) + 20f;
            GraphicsPath badge = RP(tip.X + tip.Width - 20f - bw, tip.Y + 24f, bw, 20f, 10f);
            Fill(g, badge, badgeBg);
            Stroke(g, badge, badgeSt, 0.8f);
            Txt(g, text, FMeta, badgeTx, tip.X + tip.Width - 20f - bw + 10f, tip.Y + 27f);
            badge.Dispose();
            // The description box is 32 px tall. DrawString wraps the text inside it and ends with
            // an ellipsis when the text runs past the box.
            RectangleF description = new RectangleF(tip.X + 20f, tip.Y + 66f, tip.Width - 40f, 32f);
            using (SolidBrush qb = new SolidBrush(desc))
            {
                StringFormat f = new StringFormat();
                f.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(v.Desc, FTipBody, qb, description, f);
                f.Dispose();
            }
        }

        /// <summary>
        /// Returns s shortened so that its width under TW fits maxW. It returns s unchanged when s
        /// already fits, and the empty string when there is no room even for the ellipsis alone.
        /// Otherwise it returns the longest prefix plus "…" that fits, or just "…".
        /// </summary>
        private string Fit(Graphics g, string s, Font f, float maxW)
        {
            if (s == null || s.Length == 0)
            {
                return "";
            }

            if (maxW <= 0f)
            {
                return "";
            }

            if (TW(g, s, f) <= maxW)
            {
                return s;
            }

            string e = "…";
            // The ellipsis width is subtracted from the budget before the prefix search. This
            // guarantees that prefix plus ellipsis stays within maxW.
            float ew = TW(g, e, f);
            if (maxW <= ew)
            {
                return "";
            }

            // The search covers prefix lengths 0 to Length−1, because the whole string is already
            // known not to fit. It assumes that a longer prefix is never narrower than a shorter
            // one.
            int lo = 0, hi = s.Length - 1;
            while (lo < hi)
            {
                // Rounding the midpoint up ensures progress when lo = mid. For example, with lo =
                // 3 and hi = 4, mid is 4; rounding down would give 3 and the loop would never end.
                int mid = (lo + hi + 1) / 2;
                if (TW(g, s.Substring(0, mid), f) + ew <= maxW)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            // Not even one character fits beside the ellipsis, so only the ellipsis is returned.
            if (lo <= 0)
            {
                return e;
            }

            return s.Substring(0, lo) + e;
        }

        /// <summary>
        /// Draws the bottom status bar. It has a status dot coloured by statusKind, a version and
        /// season label right-aligned to HEADER_RIGHT, and status text with an optional dimmer
        /// sub-status shortened to fit between the two.
        /// </summary>
        private void DrawFooter(Graphics g)
        {
            float by = 506f;
            bool fr = theme == 1;
            RectangleF bar = new RectangleF(434f, by - 8f, 452f, 27f);
            GraphicsPath barPath = PP(bar.X, bar.Y, bar.Width, bar.Height, 4f);
            using (LinearGradientBrush barFill = new LinearGradientBrush(bar,
                       fr ? C(196, 6, 34, 36) : C(196, 39, 25, 8),
                       fr ? C(208, 2, 18, 22) : C(208, 22, 12, 3),
                       LinearGradientMode.Vertical))
            {
                g.FillPath(barFill, barPath);
            }
            Stroke(g, barPath, fr ? C(95, 118, 230, 220) : C(95, 245, 205, 125), 0.8f);
            using (Pen barTop = new Pen(fr ? C(85, 150, 244, 236) : C(85, 255, 229, 165), 1f))
            {
                g.DrawLine(barTop, bar.X + 8f, bar.Y + 2f, bar.Right - 8f, bar.Y + 2f);
            }
            barPath.Dispose();

            // statusKind 0, 1 and 2 each have their own colour per theme. Any other value uses one
            // shared colour in both themes.
            Color sc = (statusKind == 0 ?
                    (fr ? C(255, 158, 238, 228) : C(255, 235, 169, 100)) :
                    (statusKind == 1 ? (fr ? C(255, 190, 250, 242) : C(255, 255, 205, 126)) :
                    (statusKind == 2 ? (fr ? C(255, 120, 240, 215) : C(255, 190, 222, 142)) : C(255, 245, 151, 94))));
            // The glow behind the dot reuses the dot's RGB at alpha 70, so it always matches the
            // status colour.
            Radial(g, new RectangleF(436f, by - 1f, 22f, 22f), C(70, sc.R, sc.G, sc.B), 0);
            using (GraphicsPath dot = RP(443f, by + 2f, 7f, 7f, 3.5f)) Fill(g, dot, sc);

            float textY = bar.Y + 3f;
            // The label is measured before the status text is laid out, because the label's left
            // edge vx limits how wide the status may be.
            string vs = "WelriVik · v2.0.2 · " + SeasonName(season);
            float vw = TW(g, vs, FFooter);
            float vx = HEADER_RIGHT - vw;
            TxtMid(g, vs, FFooter,
                fr ? C(245, 208, 252, 246) : C(245, 253, 240, 214), vx, textY, vw + 2f, bar.Height);
            string infoText = status;
            string subText = statusSub;
            float infoX = 458f;
            // Space for status text runs from infoX up to the version label, minus a 16 px
            // margin. The version label is measured first because it sets this limit.
            float avail = vx - 16f - infoX;
            float gap = 10f;
            // When a sub-status exists, it is shortened before the main status text. For example,
            // with avail 300, main text 200 and sub-status 150, the total is 360. subAvail is 90,
            // so only the sub-status is cut to 90 px. If the main text were 280, subAvail would be
            // 10, so the sub-status is dropped. Fit then returns the 280 px main text unchanged.
            if (subText.Length > 0)
            {
                float needTwo = TW(g, infoText, FFooter) + gap + TW(g, subText, FFooter);
                if (needTwo > avail)
                {
                    float subAvail = avail - TW(g, infoText, FFooter) - gap;
                    // A sub-status is kept only when more than 30 px remain for it. If Fit cannot
                    // fit even the ellipsis there, the main text is refitted to the full width.
                    if (subAvail > 30f)
                    {
                        subText = Fit(g, subText, FFooter, subAvail);
                        if (subText.Length == 0)
                        {
                            infoText = Fit(g, infoText, FFooter, avail);
                        }
                    }
                    else
                    {
                        subText = "";
                        infoText = Fit(g, infoText, FFooter, avail);
                    }
                }
            }
            else
            {
                // This path, and the one that drops the sub-status, calls subText.Length, so
                // statusSub must not be null.
                infoText = Fit(g, infoText, FFooter, avail);
            }
            TxtMid(g, infoText, FFooter,
                fr ? C(240, 232, 255, 250) : C(240, 255, 242, 218), infoX, textY, avail, bar.Height);
            if (subText.Length > 0)
            {
                // The sub-status starts right after the drawn main text, which may have been
                // shortened, plus the gap. Its width is kept at no less than 4 px.
                TxtMid(g, subText, FFooter,
                    fr ? C(145, 170, 232, 222) : C(145, 218, 190, 132), infoX + TW(g, infoText, FFooter) + gap, textY,
                    Math.Max(4f, avail - TW(g, infoText, FFooter) - gap), bar.Height);
            }
        }

        /// <summary>
        /// Draws the settings gear, minimize and close buttons. A hovered button gets an
        /// accent-coloured radial glow whose alpha grows with its hover value, up to 125, or 140
        /// for the close button.
        /// </summary>
        private void DrawButtons(Graphics g)
        {
            float cy = BTN_CY, xMin = BTN_MIN_X, xClose = BTN_CLOSE_X;
            bool fr = UiTheme == 1;
            Color accent = fr ? C(255, 110, 236, 224) : C(255, 255, 196, 88);
            if (hoverBtnGear > 0.02f)
            {
                Radial(g, new RectangleF(BTN_GEAR_X - 25f, cy - 25f, 50f, 50f), C((int)(125f * hoverBtnGear), accent.R, accent.G, accent.B), 0);
            }
            if (hoverBtnMin > 0.02f)
            {
                Radial(g, new RectangleF(xMin - 25f, cy - 25f, 50f, 50f), C((int)(125f * hoverBtnMin), accent.R, accent.G, accent.B), 0);
            }
            if (hoverBtnClose > 0.02f)
            {
                Radial(g, new RectangleF(xClose - 27f, cy - 27f, 54f, 54f), C((int)(140f * hoverBtnClose), accent.R, accent.G, accent.B), 0);
            }
            DrawGear(g, BTN_GEAR_X, cy, hoverBtnGear);
            // The close cross is drawn as two diagonals. Both ink passes come before both paint
            // passes, so neither diagonal's dark outline covers the other's paint where they
            // cross. The fixed seeds make the brush jitter identical on every frame.
            BrushArm(g, xClose - 11.8f, cy - 11.8f, xClose + 11.8f, cy + 11.8f, 4.2f, 17, true, hoverBtnClose);   // ink underdraw
            BrushArm(g, xClose + 11.8f, cy - 11.8f, xClose - 11.8f, cy + 11.8f, 4.2f, 71, true, hoverBtnClose);   // ink underdraw
            BrushArm(g, xClose - 11.8f, cy - 11.8f, xClose + 11.8f, cy + 11.8f, 4.2f, 17, false, hoverBtnClose);  // paint on top
            BrushArm(g, xClose + 11.8f, cy - 11.8f, xClose - 11.8f, cy + 11.8f, 4.2f, 71, false, hoverBtnClose);
            // The minimize button is a single horizontal stroke, drawn first in ink and then in
            // paint like the cross.
            BrushArm(g, xMin - 9.8f, cy + 0.4f, xMin + 9.8f, cy + 0.4f, 3.8f, 33, true, hoverBtnMin);
            BrushArm(g, xMin - 9.8f, cy + 0.4f, xMin + 9.8f, cy + 0.4f, 3.8f, 33, false, hoverBtnMin);
        }

        /// <summary>
        /// Draws a pixel-style gear: eight square teeth on a circle plus alternating dark and light
        /// concentric discs. bright moves the light tones toward white, so the gear brightens on
        /// hover. The caller's SmoothingMode is restored at the end.
        /// </summary>
        private void DrawGear(Graphics g, float cx, float cy, float bright)
        {
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool fr = UiTheme == 1;
            Color ink = fr ? C(205, 4, 28, 32) : C(205, 22, 44, 46);
            // At bright 0, haloA is 2 % of the way to white, and at bright 1 it is 24 %. haloB
            // ranges from 4 % to 36 %, so the inner highlight always stays the lighter of the two.
            Color haloA = fr ?
                LerpC(C(255, 74, 206, 190), Color.White, 0.02f + 0.22f * bright) :
                LerpC(C(255, 214, 138, 52), Color.White, 0.02f + 0.22f * bright);
            Color haloB = fr ?
                LerpC(C(255, 186, 255, 242), Color.White, 0.04f + 0.32f * bright) :
                LerpC(C(255, 244, 190, 124), Color.White, 0.04f + 0.32f * bright);
            using (SolidBrush sh = new SolidBrush(ink))
            using (SolidBrush ha = new SolidBrush(haloA))
            using (SolidBrush hb = new SolidBrush(haloB))
            {
                // The teeth sit at 45° steps on a radius of 11.2. Each tooth is a dark 5.4 px
                // square with a 2.9 px light square inside, and the light squares alternate
                // between the two halo tones.
                for (int i = 0; i < 8; i++)
                {
                    float ang = i * (float)Math.PI / 4f;
                    float qx = cx + (float)Math.Cos(ang) * 11.2f;
                    float qy = cy + (float)Math.Sin(ang) * 11.2f;
                    g.FillRectangle(sh, qx - 2.7f, qy - 2.7f, 5.4f, 5.4f);
                    g.FillRectangle(i % 2 == 0 ? hb : ha, qx - 1.45f, qy - 1.45f, 2.9f, 2.9f);
                }
                // The discs are drawn largest first, so each smaller disc shows on top of the
                // previous one: dark ring, light body, dark hub, light centre.
                g.FillEllipse(sh, cx - 9.4f, cy - 9.4f, 18.8f, 18.8f);
                g.FillEllipse(ha, cx - 7.2f, cy - 7.2f, 14.4f, 14.4f);
                g.FillEllipse(sh, cx - 3.4f, cy - 3.4f, 6.8f, 6.8f);
                g.FillEllipse(hb, cx - 2.1f, cy - 2.1f, 4.2f, 4.2f);
            }
            g.SmoothingMode = old;
        }

        /// <summary>
        /// Draws a 44×20 pill switch. When on, it has a gradient fill and the knob on the right.
        /// When off, it is flat and dim with the knob on the left.
        /// </summary>
        private void DrawToggle(Graphics g, float x, float y, bool on, float hov)
        {
            bool fr = theme == 1;
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath pill = RP(x, y, 44f, 20f, 10f))
            {
                if (on)
                {
                    using (LinearGradientBrush a = new LinearGradientBrush(new RectangleF(x, y, 44f, 20f),
                        fr ? C(245, 120, 247, 236) : C(245, 255, 205, 104),
                        fr ? C(226, 24, 140, 136) : C(226, 150, 48, 26),
                        LinearGradientMode.Vertical))
                    {
                        g.FillPath(a, pill);
                    }
                }
                else
                {
                    using (SolidBrush off = new SolidBrush(fr ? C(210, 10, 38, 42) : C(210, 56, 34, 13)))
                    {
                        g.FillPath(off, pill);
                    }
                }
                Stroke(g, pill, on ? (fr ? C(235, 170, 255, 246) : C(235, 255, 230, 158)) : (fr ? C(170, 96, 176, 180) : C(170, 168, 116, 64)), 1.15f);
                float knobSize = 16f;
                // The 16 px knob sits 2 px from either end. When on, its x is x + 44 − 16 − 2 = x
                // + 26; when off, it is x + 2.
                float wx = on ? x + 44f - knobSize - 2f : x + 2f;
                using (SolidBrush knob = new SolidBrush(on ? (fr ? C(250, 236, 255, 254) : C(250, 255, 246, 202)) : (fr ? C(205, 34, 82, 86) : C(205, 144, 102, 46)))) g.FillEllipse(knob, wx, y + 2f, knobSize, knobSize);
                using (SolidBrush dot = new SolidBrush(on ? C(255, 255, 255, 242) : (fr ? C(190, 94, 174, 178) : C(190, 196, 146, 82)))) g.FillEllipse(dot, wx + 2.8f, y + 4.8f, 7f, 7f);
            }
            g.SmoothingMode = old;
        }

        /// <summary>
        /// Draws a 58×24 rounded chip with centered text. As hv goes from 0 to 1, both gradient
        /// stops blend toward brighter hover colours.
        /// </summary>
        private void DrawSeasonChip(Graphics g, float x, float y, string text, float hv)
        {
            bool fr = theme == 1;
            const float w = 58f, h = 24f;
            using (GraphicsPath chip = RP(x, y, w, h, 8f))
            {
                Color fillA = fr ? C(225, 12, 54, 58) : C(225, 48, 36, 22);
                Color fillB = fr ? C(225, 7, 35, 38) : C(225, 28, 20, 12);
                if (hv > 0.02f)
                {
                    fillA = fr ? LerpC(fillA, C(245, 34, 96, 96), hv) : LerpC(fillA, C(245, 96, 68, 34), hv);
                    fillB = fr ? LerpC(fillB, C(245, 18, 66, 68), hv) : LerpC(fillB, C(245, 64, 44, 24), hv);
                }
                using (LinearGradientBrush a = new LinearGradientBrush(new RectangleF(x, y, w, h), fillA, fillB, LinearGradientMode.Vertical))
                {
                    g.FillPath(a, chip);
                }
                Stroke(g, chip, fr ? C(230, 150, 236, 226) : C(230, 255, 204, 112), 1.1f);
            }
            TxtCenter(g, text, FCardSub, fr ? C(255, 224, 252, 246) : C(255, 255, 238, 190), new RectangleF(x, y, w, h), 4.2f);
        }

        /// <summary>
        /// Same chip look as DrawSeasonChip, but the caller passes the width and height.
        /// </summary>
        private void DrawUpdateChip(Graphics g, float x, float y, float w, float h, string text, float hv)
        {
            bool fr = theme == 1;
            using (GraphicsPath chip = RP(x, y, w, h, 8f))
            {
                Color fillA = fr ? C(225, 12, 54, 58) : C(225, 48, 36, 22);
                Color fillB = fr ? C(225, 7, 35, 38) : C(225, 28, 20, 12);
                if (hv > 0.02f)
                {
                    fillA = fr ? LerpC(fillA, C(245, 34, 96, 96), hv) : LerpC(fillA, C(245, 96, 68, 34), hv);
                    fillB = fr ? LerpC(fillB, C(245, 18, 66, 68), hv) : LerpC(fillB, C(245, 64, 44, 24), hv);
                }
                using (LinearGradientBrush a = new LinearGradientBrush(new RectangleF(x, y, w, h), fillA, fillB, LinearGradientMode.Vertical))
                {
                    g.FillPath(a, chip);
                }
                Stroke(g, chip, fr ? C(230, 150, 236, 226) : C(230, 255, 204, 112), 1.1f);
            }
            TxtCenter(g, text, FCardSub, fr ? C(255, 224, 252, 246) : C(255, 255, 238, 190), new RectangleF(x, y, w, h), 4.2f);
        }

        /// <summary>
        /// Draws the settings popup: a drop shadow, the panel, a header with the publish and update
        /// chips, and five rows of 32 px. Each row has a hover highlight taken from hoverSet1 to
        /// hoverSet5 and its own mix of toggles and chips.
        /// </summary>
        private void DrawSettings(Graphics g)
        {
            bool fr = theme == 1;
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The shadow is filled before the panel so the panel covers it. Only the part of the
            // shadow that lies outside the panel stays visible.
            using (GraphicsPath sh = RP(610f, 300f, 294f, SET_H, 18f))
            using (SolidBrush shb = new SolidBrush(fr ? C(105, 2, 10, 12) : C(105, 18, 8, 2)))
            {
                g.FillPath(shb, sh);
            }
            using (GraphicsPath panel = RP(SET_X, 294f, 294f, SET_H, 18f))
            {
                using (LinearGradientBrush grad = new LinearGradientBrush(new RectangleF(SET_X, 294f, 294f, SET_H),
                           fr ? C(249, 8, 40, 44) : C(249, 35, 27, 19),
                           fr ? C(246, 3, 22, 26) : C(246, 14, 11, 8),
                           LinearGradientMode.Vertical))
                {
                    g.FillPath(grad, panel);
                }
                Stroke(g, panel, fr ? C(226, 118, 232, 220) : C(226, 255, 198, 96), 1.35f);
            }
            Txt(g, "设置", FCard, fr ? C(255, 210, 252, 244) : C(255, 249, 213, 142), 624f, 302f);
            // When the publish chip is shown, it takes the place of the header subtitle, so both
            // are never drawn at once.
            if (PublishChipVisible)
            {
                DrawUpdateChip(g, SET_PUB_X, SET_CHIP_Y, SET_PUB_W, 24f, "发布", hoverPublishChip);
            }
            else
            {
                Txt(g, "启动行为 / 界面 / 地区", FMeta, fr ? C(190, 170, 226, 216) : C(190, 226, 198, 150), 676f, 309f);
            }
            // The update chip's label switches while updateChecking is true, so the chip shows
            // that a check is in progress.
            DrawUpdateChip(g, SET_CHIP_X, SET_CHIP_Y, SET_CHIP_W, 24f, updateChecking ? "检查中" : "检查更新", hoverUpdateChip);
            using (Pen dv = new Pen(fr ? C(90, 120, 220, 210) : C(90, 220, 178, 92), 1f))
            {
                g.DrawLine(dv, 622f, 327f, 884f, 327f);
            }
            Color title = fr ? C(240, 224, 252, 246) : C(240, 255, 242, 205);
            Color sub = fr ? C(175, 168, 220, 210) : C(175, 210, 190, 145);
            for (int i = 0; i < 5; i++)
            {
                // Rows start at the divider line y = 327 and repeat every 32 px. The hover
                // highlight is 30 px tall, which leaves a gap between rows.
                float rowY = 327f + i * 32f;
                float hov = i == 0 ? hoverSet1 : (i == 1 ? hoverSet2 : (i == 2 ? hoverSet3 : (i == 3 ? hoverSet4 : hoverSet5)));
                if (hov > 0.02f)
                {
                    using (GraphicsPath hp = RP(614f, rowY - 1f, 278f, 30f, 9f))
                    using (SolidBrush hb = new SolidBrush(fr ? C((int)(40f * hov), 120, 232, 220) : C((int)(34f * hov), 255, 198, 92)))
                    {
                        g.FillPath(hb, hp);
                    }
                }
                if (i == 0)
                {
                    Txt(g, "打开时自动播放音乐", FCardSub, title, 624f, rowY + 1f);
                    Txt(g, "关闭后静默进入，仍可手动播放", FMeta, sub, 624f, rowY + 16f);
                }
                else if (i == 1)
                {
                    Txt(g, "开机自动启动工具箱", FCardSub, title, 624f, rowY + 1f);
                    Txt(g, "只写当前用户启动项，不弹 UAC", FMeta, sub, 624f, rowY + 16f);
                }
                else if (i == 2)
                {
                    Txt(g, theme == 0 ? "切换界面：黄金麦田" : "切换界面：青汁果园", FCardSub, title, 624f, rowY + 1f);
                    Txt(g, "叠加横向旋转，软件排布不变", FMeta, sub, 624f, rowY + 16f);
                }
                else if (i == 3)
                {
                    // The season row has its toggle at x = 784, next to a chip at x = 832. The
                    // toggle at x = 840 that the first three rows use would overlap that chip.
                    Txt(g, seasonOn ? "四季特效：" + SeasonLabel() : "四季特效：关闭", FCardSub, title, 624f, rowY + 1f);
                    Txt(g, seasonOn ? (seasonMode == 0 ? "跟电脑月份自动走，右侧循环" : "手动选择，右侧循环") : "已关闭 · 季节动画与季节歌单停用", FMeta, sub, 624f, rowY + 16f);
                    DrawToggle(g, 784f, rowY + 4f, seasonOn, hov);
                    DrawSeasonChip(g, 832f, rowY + 4f, SeasonChipText(), hov);
                }
                else
                {
                    // An empty weatherPlace changes the row's text to the automatic, IP-based
                    // wording. A non-empty value is shown after the prefix.
                    Txt(g, weatherPlace.Length == 0 ? "天气地区：自动识别 IP" : "天气地区：" + weatherPlace, FCardSub, title, 624f, rowY + 1f);
                    Txt(g, weatherPlace.Length == 0 ? "识别失败时可手动选择城市" : "已手动指定，登录后优先播报这里", FMeta, sub, 624f, rowY + 16f);
                    DrawSeasonChip(g, 832f, rowY + 4f, "选择", hov);
                }
                // Only rows 0 to 2 use the shared toggle position. Row 2 reflects theme == 1, row
                // 1 autoStart, and row 0 autoPlayMusic.
                if (i < 3)
                {
                    DrawToggle(g, 840f, rowY + 4f,
                        i == 2 ? (theme == 1) : (i == 1 ? autoStart : autoPlayMusic), hov);
                }
            }
            g.SmoothingMode = old;
        }

        /// <summary>
        /// Blends each ARGB channel linearly from a to b, with t clamped to [0, 1]. The cast
        /// truncates. For example, R 100 to 255 at t = 0.5 gives (int)177.5 = 177.
        /// </summary>
        private static Color LerpC(Color a, Color b, float t)
        {
            if (t < 0f)
            {
                t = 0f;
            }
            if (t > 1f)
            {
                t = 1f;
            }
            return Color.FromArgb((int)(a.A + (b.A - a.A) * t),
                                                 (int)(a.R + (b.R - a.R) * t),
                                                 (int)(a.G + (b.G - a.G) * t),
                                                 (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Paints one brush stroke from (x0,y0) to (x1,y1) as a run of overlapping discs. With ink
        /// true it lays a slightly wider dark pass. With ink false it lays the coloured paint and
        /// then adds accent lines and a highlight. w is the stroke's half-width.
        /// </summary>
        private void BrushArm(Graphics g, float x0, float y0, float x1, float y1, float w, int seed, bool ink, float bright)
        {
            float dx = x1 - x0, dy = y1 - y0, len = (float)Math.Sqrt(dx * dx + dy * dy);
            // A near-zero length would divide by len in the normal below, so such strokes are
            // skipped.
            if (len < 0.1f)
            {
                return;
            }
            // (nx, ny) is the unit normal. The wobble, the lead lines and the glaze are all offset
            // along it.
            float nx = -dy / len, ny = dx / len;
            // Seeding with a fixed value gives the same jitter on every call, so the stroke does
            // not flicker between repaints.
            Random r = new Random(seed);
            bool fr = UiTheme == 1;
            Color halo = fr ?
                LerpC(C(255, 154, 250, 240), Color.White, 0.08f + 0.34f * bright) :
                LerpC(C(255, 246, 208, 128), Color.White, 0.08f + 0.34f * bright);
            Color core = fr ?
                LerpC(C(255, 42, 178, 172), Color.White, 0.02f + 0.16f * bright) :
                LerpC(C(255, 199, 130, 42), Color.White, 0.02f + 0.16f * bright);
            Color inkColor = fr ? C(212, 4, 28, 32) : C(212, 22, 44, 46);
            // Discs are spaced about 0.46 px apart. For the close diagonal, dx = dy = 23.6 and len
            // ≈ 33.38, so steps = (int)72.6 + 1 = 73 and 74 discs are drawn for i = 0 to 73.
            int steps = (int)(len / 0.46f) + 1;
            float yTop = Math.Min(y0, y1);
            // Clamping to at least 0.6 avoids dividing by zero in the depth below when the stroke
            // is horizontal.
            float ySpan = Math.Max(0.6f, Math.Abs(y1 - y0));
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float wob = (float)Math.Sin(t * 5.4f + seed * 0.7f) * 0.38f;
                float j = (float)(r.NextDouble() - 0.5) * 0.34f;
                // This is a taper profile: sin over 5 %–95 % of a half period, square-rooted to
                // flatten the middle. It is about 0.39 at the ends and 1 at the centre, so the
                // radius runs from about 0.64·w to w.
                float f = (float)Math.Pow(Math.Sin(Math.PI * (0.05f + 0.90f * t)), 0.5);
                // The random term adds up to ±0.17 px. The result is then clamped to at least 1 px
                // and at most 1.05·w.
                float rad = w * (0.46f + 0.54f * f) + j;
                if (rad < 1f)
                {
                    rad = 1f;
                }
                if (rad > w * 1.05f)
                {
                    rad = w * 1.05f;
                }
                float cx = x0 + dx * t + nx * wob;
                float cy = y0 + dy * t + ny * wob;
                if (ink)
                {
                    float shake = (float)(r.NextDouble() - 0.5) * 0.55f;
                    // An ink disc is about 1.05 px larger than the paint disc (±0.275 px shake).
                    // This leaves a dark rim when the paint pass is drawn on top.
                    float rr = rad + 1.05f + shake;
                    using (SolidBrush s = new SolidBrush(inkColor))
                    {
                        g.FillEllipse(s, cx - rr, cy - rr, rr * 2f, rr * 2f);
                    }
                }
                else
                {
                    // depth is 0 at the stroke's highest point and 1 at its lowest. The paint
                    // moves from mostly halo at the top to core at the bottom, so even the bottom
                    // never uses pure halo.
                    float depth = (cy - yTop) / ySpan;
                    if (depth < 0f)
                    {
                        depth = 0f;
                    }
                    if (depth > 1f)
                    {
                        depth = 1f;
                    }
                    Color blend = LerpC(halo, core, 0.24f + 0.76f * depth);
                    using (SolidBrush s = new SolidBrush(blend))
                    {
                        g.FillEllipse(s, cx - rad, cy - rad, rad * 2f, rad * 2f);
                    }
                }
            }
            if (ink)
            {
                return;
            }
            // Four thin lead lines sit alternately on either side of the stroke. k / 2 is integer
            // division, so the offsets are ±0.7 and ±1.15. The first pair runs from 80 % to 97 %
            // of the stroke and the second from 20 % back to 3 %.
            for (int k = 0; k < 4; k++)
            {
                float side = k % 2 == 0 ? 1f : -1f;
                float off = side * (0.7f + 0.45f * (k / 2));
                float ua = k < 2 ? 0.80f : 0.20f, ub = k < 2 ? 0.97f : 0.03f;
                using (Pen lead = new Pen(fr ? C(105, 26, 120, 120) : C(105, 172, 104, 26), 0.8f))
                {
                    g.DrawLine(lead, x0 + dx * ua + nx * off, y0 + dy * ua + ny * off, x0 + dx * ub + nx * off, y0 + dy * ub + ny * off);
                }
            }
            // The glaze sits 1 px to the negative-normal side, from 18 % to 62 % along the stroke.
            // Its alpha rises from 70 to 140 with bright.
            using (Pen glaze = new Pen(fr ? C((int)(70f + 70f * bright), 224, 255, 250) : C((int)(70f + 70f * bright), 255, 255, 240), 0.7f))
            {
                g.DrawLine(glaze, x0 + dx * 0.18f - nx * 1.0f, y0 + dy * 0.18f - ny * 1.0f,
                    x0 + dx * 0.62f - nx * 1.0f, y0 + dy * 0.62f - ny * 1.0f);
            }
        }

        /// <summary>
        /// Returns the card under p, or −1. Each card is tested as a 134×150 box centred at
        /// (CardX+66, CardY+74), raised by its hover lift and tilted like the drawn card. When
        /// tilted boxes overlap, the card whose centre is nearest the strip centre wins.
        /// </summary>
        private int IndexAt(PointF p)
        {
            // Quick reject against the card strip's bounding box before the per-card rotated test.
            // The right edge allows 16 units of slack past the visible width.
            if (p.X < 424f || p.X > 440f + VisibleW + 16f)
            {
                return -1;
            }
            if (p.Y < 286f || p.Y > 470f)
            {
                return -1;
            }
            float center = 440f + VisibleW * 0.5f;
            int best = -1; float bestDist = float.MaxValue;
            for (int i = 0; i < cards.Length; i++)
            {
                float x = CardX(i);
                // Hovered cards are drawn 2 px higher per unit of hover, so the hit box moves with
                // them. A missing hover entry counts as no lift.
                float baseY = CardY(i) - (i < hover.Length ? hover[i] : 0f) * 2f;
                float cx = x + 66f, cy = baseY + 74f; // 圆心（布局中心）
                // sNorm is the card's offset from the strip center measured in card steps. It
                // drives the tilt: each step adds 7 degrees, as DrawList tilts the card, and the
                // clamp to ±1.6 caps the tilt at ±11.2 degrees.
                float sNorm = (cx - center) / CardStep;
                // A card that is effectively centered snaps its center to the S grid.
                // This keeps hit-testing in line with a centered card drawn at snapped
                // coordinates.
                if (Math.Abs(sNorm) < 0.004f)
                {
                    cx = (float)Math.Round(cx * S) / S;
                    cy = (float)Math.Round(cy * S) / S;
                }
                if (sNorm < -1.6f) sNorm = -1.6f;
                if (sNorm > 1.6f) sNorm = 1.6f;
                // Example: a card one CardStep right of centre has sNorm 1 and is tilted 7°.
                float rotZ = sNorm * 7f;
                float dx = p.X - cx, dy = p.Y - cy;
                // Rotating the offset by −rotZ turns it into the card's unrotated frame. There the
                // card is a plain box with half-sizes 67 and 75.
                float ang = -rotZ * (float)Math.PI / 180f;
                float cosA = (float)Math.Cos(ang), sinA = (float)Math.Sin(ang);
                float lx = dx * cosA - dy * sinA, ly = dx * sinA + dy * cosA;
                if (Math.Abs(lx) <= 67f && Math.Abs(ly) <= 75f)
                {
                    float dist = Math.Abs(cx - center);
                    if (dist < bestDist)
                    {
                        bestDist = dist; best = i;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// A point inside overlapping cards counts only for the card IndexAt picks, so at most one
        /// card is ever "in" at any point.
        /// </summary>
        private bool InCard(PointF p, int i)
        {
            return IndexAt(p) == i;
        }
    }
}
