/*
 * Draws blocky seasonal decorations and runs small particle systems on the toolbox form's painted
 * surface. Each Draw method turns GDI+ smoothing off so the axis-aligned rectangles keep hard
 * edges, then restores the earlier mode before returning. SpawnSeasonParticle fills seasonFx,
 * either in one burst from SpawnSeasonBurst or on a timer in UpdateSeasonFx. UpdateSeasonFx also
 * moves each particle by dt and removes it once it ends its life or drops past y 604, and
 * DrawSeasonFx paints whatever remains. Dirt particles use their own SpawnDirt/UpdateDirt pair
 * with stronger gravity. All of these read the shared season, seasonOn and t fields, so spawning,
 * moving and drawing must agree on the same season number.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelriVik
{
    internal partial class ToolboxForm : Form
    {
        // 绘制飘落的枫叶卡片 / 树叶
        private void DrawFall(Graphics g)
        {
            // With nothing to draw, return before touching the smoothing mode, so there is nothing
            // to restore.
            if (fall.Count == 0) return;
            SmoothingMode prev = g.SmoothingMode;
            // Smoothing is off so every rectangle keeps crisp pixel edges. The saved mode is put
            // back at the end so later painting is not affected.
            g.SmoothingMode = SmoothingMode.None;
            foreach (FallP p in fall)
            {
                int a = 255;
                // a stays 255 for the first 72% of life, then falls linearly to 0 at Max. For
                // example, Max 10 and Life 8.6 give 255 * 1.4 / 2.8 = 127. Math.Max holds a at 0
                // if Life has already passed Max.
                if (p.Life > p.Max * 0.72f) a = (int)(255 * Math.Max(0f, (p.Max - p.Life) / (p.Max * 0.28f)));
                // Kind 0 is built as a card from stacked rectangles, and any other Kind as a leaf.
                // The card's sizes scale from the fixed unit w.
                if (p.Kind == 0)
                {
                    float w = 3.1f;
                    // A shadow strip under the card, with its fade value capped at 90 so it never
                    // gets as strong as the body.
                    g.FillRectangle(new SolidBrush(C(Math.Min(a, 90), 60, 20, 10)), p.X - w * 3, p.Y + w * 4, w * 6, w * 1.2f);
                    // The order matters: dark frame, then brighter face, then highlight, then the
                    // stem on top. Reordering these calls would hide the inner layers.
                    g.FillRectangle(new SolidBrush(C(a, 132, 34, 22)), p.X - w * 3.6f, p.Y - w * 4, w * 7.2f, w * 6.4f);
                    g.FillRectangle(new SolidBrush(C(a, 224, 52, 40)), p.X - w * 3, p.Y - w * 3.4f, w * 6, w * 5.2f);
                    g.FillRectangle(new SolidBrush(C(a, 255, 144, 112)), p.X - w * 2, p.Y - w * 2.4f, w * 1.6f, w * 1.2f);
                    g.FillRectangle(new SolidBrush(C(a, 92, 58, 22)), p.X - w * 0.5f, p.Y - w * 5.4f, w * 1.1f, w * 1.8f);
                }
                else
                {
                    // Seed above 0.55 picks the first leaf colour and any other value picks the
                    // second.
                    Color leafCol = p.Seed > 0.55 ? C(a, 198, 170, 62) : C(a, 78, 146, 58);
                    g.FillRectangle(new SolidBrush(leafCol), p.X - 8, p.Y - 3, 16, 5);
                    g.FillRectangle(new SolidBrush(leafCol), p.X - 3, p.Y + 2, 9, 4);
                    // The highlight's fade value is capped at 220, so it stays slightly
                    // translucent even at full life.
                    g.FillRectangle(new SolidBrush(C(Math.Min(a, 220), 238, 210, 126)), p.X - 5, p.Y - 1, 5, 2);
                }
            }
            g.SmoothingMode = prev;
        }

        // 在 [a, b) 区间内取随机浮点数
        private float SR(float a, float b)
        {
            // Maps NextDouble's [0, 1) linearly onto [a, b). For example, SR(-16, 16) with a draw
            // of 0.25 gives -8. If b < a, the range simply runs the other way.
            return a + (float)srnd.NextDouble() * (b - a);
        }

        // 冬季面板顶部覆盖积雪装饰
        private void DrawSeasonTreeSnow(Graphics g)
        {
            // The snow caps appear only when seasonOn is set, season is 3 and theme is 1, all at
            // once.
            if (!seasonOn || season != 3 || theme != 1) return;
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            // hx, hy and hw are parallel arrays. Index i gives one patch's centre x, top y and
            // width. The loop is bounded by hx.Length, so all three arrays must stay the same
            // length.
            float[] hx = { 930f, 975f, 1025f, 1062f, 940f, 995f, 1040f, 906f, 1075f };
            float[] hy = { 286f, 282f, 294f, 302f, 330f, 318f, 342f, 360f, 356f };
            float[] hw = { 30f, 24f, 34f, 22f, 28f, 34f, 24f, 18f, 20f };
            for (int i = 0; i < hx.Length; i++)
            {
                float x = hx[i], y = hy[i], w = hw[i];
                // Four layers per patch: a shadow strip, a body inset 3 px on each side, a bright
                // cap half as wide, and a thin sliver. With x 930 and w 30, the shadow spans
                // 915–945, the body 918–942 and the cap 922.5–937.5.
                using (SolidBrush b = new SolidBrush(C(155, 150, 180, 195))) g.FillRectangle(b, x - w / 2f, y + 4f, w, 4f);
                using (SolidBrush b = new SolidBrush(C(232, 214, 236, 246))) g.FillRectangle(b, x - w / 2f + 3f, y + 1f, w - 6f, 5f);
                using (SolidBrush b = new SolidBrush(C(250, 244, 251, 255))) g.FillRectangle(b, x - w / 4f, y - 2f, w / 2f, 4f);
                using (SolidBrush b = new SolidBrush(C(210, 188, 218, 234))) g.FillRectangle(b, x - w / 3f, y + 5f, w / 3f, 2f);
            }
            g.SmoothingMode = prev;
        }

        // 面板底部地面的季节装饰（花草 / 向日葵 / 落叶 / 积雪）
        private void DrawSeasonGround(Graphics g)
        {
            // A negative season disables the ground. Any value above 2 reaches the final else
            // branch.
            if (!seasonOn || season < 0) return;
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            if (season == 0)
            {
                for (int i = 0; i < 9; i++)
                {
                    // Flowers are about 74 px apart, with a small offset that repeats every three.
                    // For i = 4 this gives 500 + 296 + 10 = 806. y alternates between 570 and 575.
                    float x = 500 + i * 74 + (i % 3) * 10;
                    float y = 570 + (i % 2 ) * 5;
                    using (var b = new SolidBrush(C(210, 56, 112, 62))) g.FillRectangle(b, x - 1, y, 2, 9);
                    using (var b = new SolidBrush(C(220, 88, 154, 76))) g.FillRectangle(b, x - 5, y + 5, 5, 3);
                    using (var b = new SolidBrush(C(230, 196, 132, 74))) g.FillRectangle(b, x + 1, y + 2, 4, 3);
                    // The petal square is drawn after the stem and leaves so it covers their tops.
                    // The lighter top and the centre dot then go over the petal.
                    using (var b = new SolidBrush(C(255, 246, 186, 205))) g.FillRectangle(b, x - 4, y - 5, 8, 8);
                    using (var b = new SolidBrush(C(255, 255, 220, 235))) g.FillRectangle(b, x - 2, y - 7, 4, 4);
                    using (var b = new SolidBrush(C(230, 226, 126, 170))) g.FillRectangle(b, x - 1, y - 3, 2, 2);
                }
                for (int i = 0; i < 6; i++)
                {
                    // Six two-leaf sprouts, 95 px apart starting at 545, share the fixed stem top
                    // at 578.
                    float x = 545 + i * 95;
                    using (var b = new SolidBrush(C(210, 70, 138, 74))) g.FillRectangle(b, x, 578, 3, 12);
                    using (var b = new SolidBrush(C(235, 112, 180, 98))) g.FillRectangle(b, x - 3, 582, 4, 3);
                    using (var b = new SolidBrush(C(235, 112, 180, 98))) g.FillRectangle(b, x + 3, 576, 4, 3);
                }
            }
            else if (season == 1)
            {
                for (int i = 0; i < 10; i++)
                {
                    float x = 500 + i * 66 + (i % 4) * 8;
                    // Stem heights cycle through 9, 13 and 17. Drawing from 582 - h keeps every
                    // stem base on y 582.
                    float h = 9 + (i % 3) * 4;
                    using (var b = new SolidBrush(C(210, 54, 132, 70))) g.FillRectangle(b, x, 582 - h, 2, h);
                    using (var b = new SolidBrush(C(225, 92, 176, 84))) g.FillRectangle(b, x - 4, 582 - h + 3, 5, 2);
                    using (var b = new SolidBrush(C(225, 92, 176, 84))) g.FillRectangle(b, x + 2, 582 - h + 6, 4, 2);
                }
                for (int i = 0; i < 4; i++)
                {
                    // Four small blossoms, 132 px apart, each made of a stem and three overlapping
                    // squares.
                    float x = 590 + i * 132;
                    using (var b = new SolidBrush(C(215, 54, 112, 58))) g.FillRectangle(b, x, 580, 2, 11);
                    using (var b = new SolidBrush(C(235, 240, 204, 92))) g.FillRectangle(b, x - 4, 574, 4, 4);
                    using (var b = new SolidBrush(C(235, 255, 236, 146))) g.FillRectangle(b, x + 2, 578, 4, 4);
                    using (var b = new SolidBrush(C(235, 255, 250, 190))) g.FillRectangle(b, x - 1, 577, 3, 3);
                }
                for (int i = 0; i < 5; i++)
                {
                    float x = 548 + i * 122 + (i % 2) * 6;
                    float y = 546 + (i % 3) * 5;
                    // The stem height 586 - y - 12 makes every stem end at 586 whatever y is. For
                    // example, y 556 gives a stem from 568 that is 18 px tall.
                    using (var b = new SolidBrush(C(230, 42, 118, 54))) g.FillRectangle(b, x + 5, y + 12, 3, 586 - y - 12);
                    using (var b = new SolidBrush(C(235, 70, 154, 72))) g.FillRectangle(b, x + 1, y + 20, 8, 3);
                    using (var b = new SolidBrush(C(235, 88, 176, 82))) g.FillRectangle(b, x + 10, y + 25, 7, 3);
                    // Four rectangles frame the centre and form the petal ring. The two-tone
                    // centre is drawn last so it sits inside the ring.
                    using (var b = new SolidBrush(C(240, 246, 188, 46))) g.FillRectangle(b, x, y + 6, 12, 4);
                    using (var b = new SolidBrush(C(240, 246, 188, 46))) g.FillRectangle(b, x, y + 16, 12, 4);
                    using (var b = new SolidBrush(C(240, 246, 188, 46))) g.FillRectangle(b, x - 3, y + 9, 4, 8);
                    using (var b = new SolidBrush(C(240, 246, 188, 46))) g.FillRectangle(b, x + 11, y + 9, 4, 8);
                    using (var b = new SolidBrush(C(245, 172, 102, 34))) g.FillRectangle(b, x + 3, y + 9, 6, 8);
                    using (var b = new SolidBrush(C(250, 222, 126, 44))) g.FillRectangle(b, x + 4, y + 10, 4, 6);
                }
            }
            else if (season == 2)
            {
                for (int i = 0; i < 9; i++)
                {
                    float x = 505 + i * 72 + (i % 3) * 12;
                    float y = 573 + (i % 2) * 8;
                    // Leaf colour cycles through three tones with i % 3.
                    Color leafCol = (i % 3 == 0) ? C(220, 190, 70, 42) : (i % 3 == 1) ? C(220, 226, 126, 50) : C(220, 158, 82, 46);
                    using (var b = new SolidBrush(leafCol)) g.FillRectangle(b, x - 7, y - 5, 14, 5);
                    using (var b = new SolidBrush(leafCol)) g.FillRectangle(b, x - 3, y, 8, 4);
                    using (var b = new SolidBrush(C(190, 110, 54, 38))) g.FillRectangle(b, x - 1, y - 7, 2, 5);
                }
                for (int i = 0; i < 3; i++)
                {
                    // Three small mushroom-like shapes, 146 px apart starting at 720, each stacked
                    // as a base, a cap and a dot.
                    float x = 720 + i * 146;
                    using (var b = new SolidBrush(C(195, 86, 46, 34))) g.FillRectangle(b, x - 5, 576, 10, 6);
                    using (var b = new SolidBrush(C(240, 216, 122, 94))) g.FillRectangle(b, x - 3, 572, 6, 5);
                    using (var b = new SolidBrush(C(255, 240, 186, 176))) g.FillRectangle(b, x - 1, 570, 2, 3);
                }
            }
            else // WINTER
            {
                for (int i = 0; i < 4; i++)
                {
                    // Four snow mounds about 168 px apart, with every second one moved 10 px. For
                    // i = 1 this gives 548 + 168 + 10 = 726.
                    float x = 548 + i * 168 + (i % 2) * 10;
                    float y = 580;
                    // The layers narrow from 88 px down to 16 px and get brighter going up. Each
                    // later call overdraws the one before, which builds the mound shape.
                    using (var b = new SolidBrush(C(180, 142, 176, 196))) g.FillRectangle(b, x - 44, y, 88, 10);
                    using (var b = new SolidBrush(C(235, 214, 236, 248))) g.FillRectangle(b, x - 40, y - 4, 80, 14);
                    using (var b = new SolidBrush(C(245, 226, 243, 252))) g.FillRectangle(b, x - 30, y - 10, 60, 14);
                    using (var b = new SolidBrush(C(252, 250, 254, 255))) g.FillRectangle(b, x - 20, y - 15, 40, 9);
                    using (var b = new SolidBrush(C(255, 255, 255, 255))) g.FillRectangle(b, x - 8, y - 18, 16, 5);
                    using (var b = new SolidBrush(C(195, 166, 200, 214))) g.FillRectangle(b, x - 40, y + 8, 80, 3);
                }
                for (int i = 0; i < 7; i++)
                {
                    // Seven posts, 92 px apart. Each gets a snow cap on top and a small ledge to
                    // its right.
                    float x = 512 + i * 92;
                    using (var b = new SolidBrush(C(178, 168, 204, 226))) g.FillRectangle(b, x, 570, 3, 11);
                    using (var b = new SolidBrush(C(248, 238, 251, 255))) g.FillRectangle(b, x, 566, 3, 6);
                    using (var b = new SolidBrush(C(214, 202, 230, 240))) g.FillRectangle(b, x + 3, 576, 5, 2);
                }
            }
            g.SmoothingMode = prev;
        }

        private void SpawnSeasonBurst()
        {
            if (!seasonOn) return;
            // Burst size per season: 16, 12, 16, or 28 for any other value.
            int burst = season == 0 ? 16 : season == 1 ? 12 : season == 2 ? 16 : 28;
            // Scatter is true so the burst spreads over the whole height instead of starting in
            // one band. SpawnSeasonParticle refuses to add past its cap, so a burst never
            // overfills the list.
            for (int i = 0; i < burst; i++) SpawnSeasonParticle(true);
        }

        // 生成一个新粒子；scatter=true 时随机化 Y 与进度，避免切换瞬间集中爆发。
        private void SpawnSeasonParticle(bool scatter)
        {
            // The same cap table is repeated in UpdateSeasonFx, so a change here must be made
            // there too.
            int cap = season == 0 ? 46 : season == 1 ? 32 : season == 2 ? 46 : 72;
            if (seasonFx.Count >= cap) return;
            SeasonP fp = new SeasonP();
            // Seed is a phase of up to about 2π. It is added inside Sin in UpdateSeasonFx and
            // DrawSeasonFx, so particles sway and twinkle out of step with each other.
            fp.Seed = SR(0, 6.283f);
            if (season == 0)
            {
                // With scatter the particle can start anywhere from 120 to 560. Otherwise it
                // starts in the band from 88 to 160 and drifts down from there.
                fp.X = SR(260, 1160); fp.Y = scatter ? SR(120, 560) : SR(88, 160);
                fp.VX = SR(-16, 16); fp.VY = SR(12, 28); fp.Size = SR(3, 6);
                // Next(0, 4) gives 0 to 3. Kind 0 becomes the four-bar shape in DrawSeasonFx, and
                // Kinds 1–3 become the small shape with varying colour.
                fp.Max = SR(8, 12); fp.Kind = srnd.Next(0, 4);
            }
            else if (season == 1)
            {
                // VY can be negative here, so season-1 particles may drift upward. Their spawn
                // bands sit mid-panel instead of at the top.
                fp.X = SR(470, 1140); fp.Y = scatter ? SR(190, 520) : SR(170, 500); fp.VX = SR(-7, 7); fp.VY = SR(-4, 5);
                // Lifetimes are short, from 3.4 to 6.4, compared with 8 to 14 for the other
                // seasons.
                fp.Size = SR(2.5f, 5); fp.Max = SR(3.4f, 6.4f); fp.Kind = srnd.Next(0, 2);
            }
            else if (season == 2)
            {
                fp.X = SR(260, 1160); fp.Y = scatter ? SR(115, 560) : SR(88, 150);
                fp.VX = SR(-22, 22); fp.VY = SR(24, 50); fp.Size = SR(4.5f, 8);
                fp.Max = SR(8, 12); fp.Kind = srnd.Next(0, 3);
            }
            else // WINTER
            {
                fp.X = SR(260, 1160); fp.Y = scatter ? SR(110, 560) : SR(86, 145);
                fp.VX = SR(-10, 10); fp.VY = SR(18, 48); fp.Size = SR(2, 5);
                fp.Max = SR(9, 14); fp.Kind = srnd.Next(0, 3);
            }
            // Life starts at 0 so the particle begins fully opaque and fades only near Max.
            fp.Life = 0; seasonFx.Add(fp);
        }

        // 更新 / 生成季节粒子；返回 true 表示需要重绘
        private bool UpdateSeasonFx(float dt)
        {
            if (!seasonOn)
            {
                // When the effect is switched off, the list is cleared and true is returned once,
                // so one repaint wipes the particles. Later calls return false and ask for no
                // repaint.
                if (seasonFx.Count > 0) { seasonFx.Clear(); return true; }
                return false;
            }
            bool any = false;
            // seasonSpawn is a countdown in dt's units. Spawning happens only when it reaches
            // zero.
            seasonSpawn -= dt;
            if (seasonSpawn <= 0f)
            {
                int cap = season == 0 ? 46 : season == 1 ? 32 : season == 2 ? 46 : 72;
                float iv = season == 0 ? SR(0.15f, 0.28f) : season == 1 ? SR(0.28f, 0.55f) : season == 2 ? SR(0.17f, 0.32f) : SR(0.06f, 0.14f);
                // Each tick spawns 2 or 3 particles for season 3, 1 or 2 for season 2, and 1
                // otherwise, since Next's upper bound is exclusive.
                int spawnCount = season == 3 ? srnd.Next(2, 4) : (season == 2 ? srnd.Next(1, 3) : 1);
                if (seasonFx.Count < cap)
                {
                    // The cap is checked again inside the loop, so a multi-spawn tick stops at the
                    // cap.
                    for (int i = 0; i < spawnCount && seasonFx.Count < cap; i++) SpawnSeasonParticle(false);
                    any = true;
                }
                // The timer resets to a new random interval even when the list was full. A full
                // list therefore waits a whole interval before trying again, instead of retrying
                // every frame.
                seasonSpawn = iv;
            }
            // Walking backwards lets RemoveAt drop items without skipping the next one.
            for (int i = seasonFx.Count - 1; i >= 0; i--)
            {
                SeasonP p = seasonFx[i];
                p.Life += dt;
                if (season == 1)
                {
                    // Season 1 wobbles on both axes, with sine amplitudes 7 and 4 at different
                    // rates, so particles wander instead of falling.
                    p.X += (p.VX + (float)Math.Sin(t * 1.7f + p.Seed) * 7) * dt;
                    p.Y += (p.VY + (float)Math.Sin(t * 1.1f + p.Seed) * 4) * dt;
                }
                else
                {
                    // Sideways sway amplitude: 12 for season 0, 16 for season 2, 5 otherwise.
                    float sw = season == 0 ? 12 : season == 2 ? 16 : 5;
                    p.X += (p.VX + (float)Math.Sin(t * 1.5f + p.Seed) * sw) * dt;
                    p.Y += p.VY * dt;
                    // VY grows each frame by 18 per unit of dt for season 2 and by 4 for season 3,
                    // so those particles fall faster over time. Season 0 keeps a constant fall
                    // speed.
                    if (season == 2) p.VY += 18f * dt;
                    else if (season == 3) p.VY += 4f * dt;
                }
                // A particle leaves when it drops below y 604 or lives past Max.
                if (p.Y > 604f || p.Life > p.Max) { seasonFx.RemoveAt(i); any = true; }
            }
            // any is set only by a spawn or a removal. Movement alone leaves it false.
            return any;
        }

        private void SpawnDirt(int n)
        {
            for (int i = 0; i < n; i++)
            {
                DirtP p = new DirtP();
                // Dirt starts at x 350–469 and y 508–529, since Next's upper bound is exclusive.
                p.X = 350 + drnd.Next(0, 120);
                p.Y = 508 + drnd.Next(0, 22);
                // VX runs from -150 to 149. VY runs from -230 to -111, so every piece is thrown
                // upward.
                p.VX = -150 + drnd.Next(0, 300);
                p.VY = -230 + drnd.Next(0, 120);
                // Lifetime runs from 0.70 to 1.49 in steps of 0.01.
                p.Max = 0.7f + drnd.Next(0, 80) / 100f;
                p.Life = 0f;
                p.Size = 3 + drnd.Next(0, 6);
                dirts.Add(p);
            }
        }

        private bool UpdateDirt(float dt)
        {
            // The method returns false only when the list is empty. A frame that removes the last
            // pieces still returns true, so their removal gets repainted.
            if (dirts.Count == 0) return false;
            for (int i = dirts.Count - 1; i >= 0; i--)
            {
                DirtP p = dirts[i];
                p.Life += dt;
                p.X += p.VX * dt;
                p.Y += p.VY * dt;
                // Gravity of 280 per unit of dt, applied after the position step, bends each throw
                // into an arc.
                p.VY += 280 * dt;
                // A piece is removed when its life ends or it falls below y 554.
                if (p.Life > p.Max || p.Y > 554) dirts.RemoveAt(i);
            }
            return true;
        }

        // 绘制季节粒子：节庆花瓣、夏季光点、秋季落叶、冬季雪花。
        private void DrawSeasonFx(Graphics g)
        {
            if (!seasonOn || seasonFx.Count == 0) return;
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            foreach (SeasonP p in seasonFx)
            {
                int a = 255;
                // Full strength lasts until 78% of Max, then a fades linearly. Max 10 with Life
                // 8.9 gives 255 * 1.1 / 2.2 = 127.
                if (p.Life > p.Max * 0.78f) a = (int)(255 * Math.Max(0f, (p.Max - p.Life) / (p.Max * 0.22f)));
                float w = p.Size;
                if (season == 0)
                {
                    Color glow = C(Math.Min(a, 210), 178, 86, 112);
                    Color bar = p.Kind == 0 ? C(a, 255, 174, 196) : p.Kind == 1 ? C(a, 255, 218, 226) : C(a, 238, 144, 168);
                    Color core = C(a, 255, 242, 246);
                    // Kind 0 is four bars around the centre. Each is first drawn in glow 1 px
                    // larger on every side, which leaves an outline. With w 4, h is 3.12, and the
                    // top bar spans X ± 3.12 from Y - 5.8 with height 3.8.
                    if (p.Kind == 0)
                    {
                        float h = w * 0.78f;
                        g.FillRectangle(new SolidBrush(glow), p.X - h - 1, p.Y - w * 1.45f - 1, h * 2 + 2, w * 0.95f + 2);
                        g.FillRectangle(new SolidBrush(glow), p.X - h - 1, p.Y + w * 0.5f - 1, h * 2 + 2, w * 0.95f + 2);
                        g.FillRectangle(new SolidBrush(glow), p.X - w * 1.45f - 1, p.Y - h - 1, w * 0.95f + 2, h * 2 + 2);
                        g.FillRectangle(new SolidBrush(glow), p.X + w * 0.5f - 1, p.Y - h - 1, w * 0.95f + 2, h * 2 + 2);
                        g.FillRectangle(new SolidBrush(bar), p.X - h, p.Y - w * 1.45f, h * 2, w * 0.95f);
                        g.FillRectangle(new SolidBrush(bar), p.X - h, p.Y + w * 0.5f, h * 2, w * 0.95f);
                        g.FillRectangle(new SolidBrush(bar), p.X - w * 1.45f, p.Y - h, w * 0.95f, h * 2);
                        g.FillRectangle(new SolidBrush(bar), p.X + w * 0.5f, p.Y - h, w * 0.95f, h * 2);
                        g.FillRectangle(new SolidBrush(C(a, 245, 210, 86)), p.X - 2, p.Y - 2, 4, 4);
                        g.FillRectangle(new SolidBrush(core), p.X - 1, p.Y - 1, 2, 2);
                    }
                    else
                    {
                        // For other Kinds the glow is drawn first, then the bar body and a small
                        // top notch, then a thin bright streak.
                        g.FillRectangle(new SolidBrush(glow), p.X - w - 1, p.Y - w * 0.55f - 1, w * 2 + 2, w * 1.1f + 2);
                        g.FillRectangle(new SolidBrush(bar), p.X - w, p.Y - w * 0.55f, w * 2, w * 1.1f);
                        g.FillRectangle(new SolidBrush(bar), p.X - w * 0.25f, p.Y - w * 1.15f, w * 0.5f, w * 0.7f);
                        g.FillRectangle(new SolidBrush(core), p.X - w + 1, p.Y - w * 0.55f + 1, w * 0.7f, 1.4f);
                    }
                }
                else if (season == 1)
                {
                    // al moves between 0.33a and 0.77a with time and Seed. The two halo layers use
                    // al/3 and al/2, capped at a, so they pulse while the core stays steady.
                    int al = (int)(a * (0.55f + 0.22f * (float)Math.Sin(t * 2.2f + p.Seed)));
                    g.FillRectangle(new SolidBrush(C(Math.Min(a, al / 3), 255, 208, 74)), p.X - w * 4, p.Y - w * 4, w * 8, w * 8);
                    g.FillRectangle(new SolidBrush(C(Math.Min(a, al / 2), 247, 194, 52)), p.X - w * 2.2f, p.Y - w * 2.2f, w * 4.4f, w * 4.4f);
                    // A darker square 1.5 px wider on each side sits under the core and acts as
                    // its outline.
                    g.FillRectangle(new SolidBrush(C(Math.Min(a, 190), 164, 112, 26)), p.X - w - 1.5f, p.Y - w - 1.5f, w * 2 + 3, w * 2 + 3);
                    g.FillRectangle(new SolidBrush(C(a, 250, 212, 64)), p.X - w, p.Y - w, w * 2, w * 2);
                    g.FillRectangle(new SolidBrush(C(a, 255, 246, 158)), p.X - w * 0.4f, p.Y - w * 0.4f, w * 0.8f, w * 0.8f);
                    g.FillRectangle(new SolidBrush(C(a, 255, 255, 244)), p.X - 1, p.Y - 1, 2, 2);
                }
                else if (season == 2)
                {
                    Color orange = p.Kind == 0 ? C(a, 224, 124, 46) : p.Kind == 1 ? C(a, 244, 184, 64) : C(a, 184, 74, 50);
                    Color dark = C(Math.Min(a, 205), 94, 48, 30);
                    // Kind 2 is a square leaf with top and bottom lobes. Other Kinds form a
                    // cross-shaped leaf. Both end with a dark stem.
                    if (p.Kind == 2)
                    {
                        g.FillRectangle(new SolidBrush(dark), p.X - w - 1, p.Y - 1, w * 2 + 2, w * 2 + 2);
                        g.FillRectangle(new SolidBrush(orange), p.X - w, p.Y, w * 2, w * 2);
                        g.FillRectangle(new SolidBrush(orange), p.X - w * 0.7f, p.Y - w * 1.1f, w * 1.4f, w * 1.2f);
                        g.FillRectangle(new SolidBrush(orange), p.X - w * 0.7f, p.Y + w * 0.9f, w * 1.4f, w * 0.6f);
                        g.FillRectangle(new SolidBrush(dark), p.X - 1, p.Y + w * 1.5f, 2, w * 0.55f);
                        g.FillRectangle(new SolidBrush(C(a, 255, 226, 154)), p.X - w + 1, p.Y + 1, w * 0.8f, 1.2f);
                    }
                    else
                    {
                        float h = w * 0.55f;
                        // Dark rectangles are drawn first, one pixel wider or taller, and orange
                        // is drawn over them. The dark edges left showing form the leaf's outline.
                        g.FillRectangle(new SolidBrush(dark), p.X - w * 0.55f, p.Y - w - 1, w * 1.1f + 2, h + 1);
                        g.FillRectangle(new SolidBrush(dark), p.X - w - 1, p.Y - w * 0.45f, w * 2 + 2, w * 0.9f);
                        g.FillRectangle(new SolidBrush(dark), p.X - w * 0.55f, p.Y + w * 0.45f, w * 1.1f, h);
                        g.FillRectangle(new SolidBrush(orange), p.X - w * 0.55f + 1, p.Y - w, w * 1.1f, h);
                        g.FillRectangle(new SolidBrush(orange), p.X - w, p.Y - w * 0.45f + 1, w * 2, w * 0.9f - 1);
                        g.FillRectangle(new SolidBrush(orange), p.X - w * 0.55f + 1, p.Y + w * 0.45f, w * 1.1f - 2, h);
                        g.FillRectangle(new SolidBrush(C(a, 255, 226, 154)), p.X - w + 2, p.Y - w * 0.45f + 2, w * 0.8f, 1.5f);
                        g.FillRectangle(new SolidBrush(dark), p.X - 1, p.Y + w * 0.9f, 2, w * 0.55f);
                    }
                }
                else // WINTER
                {
                    // The blue edge's fade value is capped at 190, so the outline stays lighter
                    // than the white body.
                    Color blue = C(Math.Min(a, 190), 150, 184, 200);
                    Color white = C(a, 246, 252, 255);
                    // Kind 0 is a square with thin arms reaching 3 px past it, Kind 1 is a plain
                    // outlined square, and any other Kind is a plus sign drawn blue first and
                    // white over it.
                    if (p.Kind == 0)
                    {
                        g.FillRectangle(new SolidBrush(blue), p.X - w - 1, p.Y - w - 1, w * 2 + 2, w * 2 + 2);
                        g.FillRectangle(new SolidBrush(white), p.X - w, p.Y - w, w * 2, w * 2);
                        g.FillRectangle(new SolidBrush(C(a, 208, 232, 244)), p.X - w - 3, p.Y - 1, w * 2 + 6, 2);
                        g.FillRectangle(new SolidBrush(C(a, 208, 232, 244)), p.X - 1, p.Y - w - 3, 2, w * 2 + 6);
                    }
                    else if (p.Kind == 1)
                    {
                        g.FillRectangle(new SolidBrush(blue), p.X - w - 1, p.Y - w - 1, w * 2 + 2, w * 2 + 2);
                        g.FillRectangle(new SolidBrush(white), p.X - w, p.Y - w, w * 2, w * 2);
                    }
                    else
                    {
                        g.FillRectangle(new SolidBrush(blue), p.X - 1, p.Y - w - 2, 2, w * 2 + 4);
                        g.FillRectangle(new SolidBrush(blue), p.X - w - 2, p.Y - 1, w * 2 + 4, 2);
                        g.FillRectangle(new SolidBrush(white), p.X - 1, p.Y - w - 1, 2, w * 2 + 2);
                        g.FillRectangle(new SolidBrush(white), p.X - w - 1, p.Y - 1, w * 2 + 2, 2);
                    }
                }
            }
            g.SmoothingMode = prev;
        }
    }
}
