/*
 * Computes panel rectangles for dragging and resizing inside a mixer window and paints the whole
 * window with GDI+. During a drag, MoveRect and ResizeRect start from dragRect0, the panel's
 * rectangle when the drag began. They add the total pointer delta, snap edges to targets gathered
 * by EdgeTargets and chosen by Nearest, and clamp the result to Area. RenderBase paints each
 * frame: it applies the global offset and scale and draws the chassis. Then, for each visible
 * panel in zOrder, it draws the frame, switches to that panel's clip and local transform for its
 * static content, controls and display, and restores state before the next panel. The
 * rounded-rectangle, gradient, line and text helpers are shared by all the drawing methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;

namespace TelviRia
{
    internal partial class MixerForm : Form
    {
        // Snap targets: the mixer area plus the edges (and 6px gaps) of every other visible, unlinked panel.
        private void EdgeTargets(Panel self, out List<float> xl, out List<float> xr, out List<float> yt, out List<float> yb)
        {
            // Each list starts with the matching edge of the mixer area, so an edge can always
            // snap to the area border. xl holds targets for a left edge: another panel's left
            // edge, for alignment, or its right edge plus GAP, for sitting beside it. xr, yt and
            // yb follow the same pattern.
            RectangleF area = Area;
            xl = new List<float> { area.X };
            xr = new List<float> { area.Right };
            yt = new List<float> { area.Y };
            yb = new List<float> { area.Bottom };
            foreach (Panel other in panels)
            {
                // A panel never targets itself. Panels in lnk add no targets, so during a resize
                // an edge is not pulled toward the neighbours whose limits ResizeRect applies
                // separately at its end.
                if (other != self && other.Visible && !lnk.Contains(other))
                {
                    RectangleF r = other.Rect;
                    xl.Add(r.X);
                    xl.Add(r.Right + GAP);
                    xr.Add(r.Right);
                    xr.Add(r.X - GAP);
                    yt.Add(r.Y);
                    yt.Add(r.Bottom + GAP);
                    yb.Add(r.Bottom);
                    yb.Add(r.Y - GAP);
                }
            }
        }

        /// <summary>
        /// Returns the target closest to v and reports its distance in dist. On an empty list it
        /// returns v with dist float.MaxValue, so any SNAP test fails and nothing snaps. Ties keep
        /// the earlier target because the comparison is strict: for v = 103 and targets {0, 100,
        /// 106}, both 100 and 106 are 3 away, and 100 is returned.
        /// </summary>
        private static float Nearest(float v, List<float> ts, out float dist)
        {
            float best = v;
            dist = float.MaxValue;
            foreach (float t in ts)
            {
                float d = Math.Abs(t - v);
                if (d < dist)
                {
                    dist = d;
                    best = t;
                }
            }
            return best;
        }

        private RectangleF MoveRect(Panel p, float dx, float dy)
        {
            // The position is rebuilt from the drag-start rectangle plus the total delta, not from
            // the current rectangle. A snap on one mouse move therefore does not carry into the
            // next, and moving farther than SNAP from a target frees the panel again.
            RectangleF r0 = dragRect0;
            RectangleF area = Area;
            float w = r0.Width;
            float h = r0.Height;
            float x = r0.X + dx;
            float y = r0.Y + dy;
            List<float> xl, xr, yt, yb;
            EdgeTargets(p, out xl, out xr, out yt, out yb);
            float d1, d2;
            // Both the left and the right edge are tested, and the closer one wins, with the left
            // edge winning ties. If the left edge is 3 from a target and the right edge is 5 from
            // another, x becomes the left target. If the right edge wins, x becomes that target
            // minus the width, so the right edge lands on it.
            float snapL = Nearest(x, xl, out d1);
            float snapR = Nearest(x + w, xr, out d2);
            if (Math.Min(d1, d2) <= SNAP)
                x = d1 <= d2 ? snapL : snapR - w;
            // The vertical axis uses the same rule, with the top edge preferred on a tie.
            float snapT = Nearest(y, yt, out d1);
            float snapB = Nearest(y + h, yb, out d2);
            if (Math.Min(d1, d2) <= SNAP)
                y = d1 <= d2 ? snapT : snapB - h;
            // Clamping runs after snapping, so it has the last word. If the panel is wider than
            // the area, the inner Min falls left of area.X and the Max pins the panel at area.X,
            // leaving it overhanging on the right; height behaves the same at area.Y.
            x = Math.Max(area.X, Math.Min(area.Right - w, x));
            y = Math.Max(area.Y, Math.Min(area.Bottom - h, y));
            return new RectangleF(x, y, w, h);
        }

        // edges: 1 = left, 2 = right, 4 = top, 8 = bottom
        private RectangleF ResizeRect(Panel p, int edges, float dx, float dy)
        {
            // Only edges whose bit is set in edges move; the others keep their dragRect0 position.
            // The minimum height is the body minimum plus Panel.HDR.
            RectangleF r0 = dragRect0;
            RectangleF area = Area;
            float left = r0.X;
            float top = r0.Y;
            float right = r0.Right;
            float bottom = r0.Bottom;
            float dist, snap;
            List<float> xl, xr, yt, yb;
            EdgeTargets(p, out xl, out xr, out yt, out yb);
            float minW = p.MinBody.Width;
            float minH = p.MinBody.Height + Panel.HDR;
            // Each moving edge is offset by the total delta, snapped when within SNAP, then
            // clamped between the area border and the opposite edge minus the minimum size. Left
            // is handled before right and top before bottom, so when two edges move together the
            // second clamp uses the already updated first edge.
            if ((edges & EL) != 0)
            {
                left = r0.X + dx;
                snap = Nearest(left, xl, out dist);
                if (dist <= SNAP) left = snap;
                // Example: with right = 500 and minW = 120, the left edge can go no farther right
                // than 380, and no farther left than area.X.
                left = Math.Max(area.X, Math.Min(right - minW, left));
            }
            if ((edges & ER) != 0)
            {
                right = r0.Right + dx;
                snap = Nearest(right, xr, out dist);
                if (dist <= SNAP) right = snap;
                right = Math.Min(area.Right, Math.Max(left + minW, right));
            }
            if ((edges & ET) != 0)
            {
                top = r0.Y + dy;
                snap = Nearest(top, yt, out dist);
                if (dist <= SNAP) top = snap;
                top = Math.Max(area.Y, Math.Min(bottom - minH, top));
            }
            if ((edges & EB) != 0)
            {
                bottom = r0.Bottom + dy;
                snap = Nearest(bottom, yb, out dist);
                if (dist <= SNAP) bottom = snap;
                bottom = Math.Min(area.Bottom, Math.Max(top + minH, bottom));
            }
            // linked neighbours keep their minimum size
            for (int i = 0; i < lnk.Count; i++)
            {
                // lnk, lnk0 and lnkSide are parallel lists holding the linked panel, its rectangle
                // at drag start, and which edge of this panel it borders. These limits apply after
                // the area clamp, whether or not that edge is in edges. Example: a neighbour on
                // the left side starting at X = 100 with minimum width 150 holds left at 250 + GAP
                // or beyond.
                Panel other = lnk[i];
                RectangleF o = lnk0[i];
                float ow = other.MinBody.Width;
                float oh = other.MinBody.Height + Panel.HDR;
                switch (lnkSide[i])
                {
                    case EL:
                        left = Math.Max(left, o.X + ow + GAP);
                        break;
                    case ER:
                        right = Math.Min(right, o.Right - ow - GAP);
                        break;
                    case ET:
                        top = Math.Max(top, o.Y + oh + GAP);
                        break;
                    case EB:
                        bottom = Math.Min(bottom, o.Bottom - oh - GAP);
                        break;
                }
            }
            return new RectangleF(left, top, right - left, bottom - top);
        }

        private void ShowLayoutMenu(Point clientPt)
        {
            // The menu object is created once and reused. Its items are rebuilt on every call, so
            // the check marks show panel visibility and lock state as they are when the menu
            // opens.
            if (layoutMenu == null)
            {
                layoutMenu = new ContextMenuStrip();
                layoutMenu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
                layoutMenu.ShowImageMargin = false;
                layoutMenu.ShowCheckMargin = true;
                layoutMenu.BackColor = Hex(1974307);
                layoutMenu.ForeColor = Color.White;
            }
            // Old items are copied to an array before disposal, so the loop does not walk the live
            // Items collection while disposing its members; Clear then empties whatever remains.
            ToolStripItem[] oldItems = new ToolStripItem[layoutMenu.Items.Count];
            layoutMenu.Items.CopyTo(oldItems, 0);
            foreach (ToolStripItem item in oldItems)
                item.Dispose();
            layoutMenu.Items.Clear();

            ToolStripMenuItem header = new ToolStripMenuItem("TAMPILKAN PANEL");
            // The disabled first item acts as a non-clickable heading.
            header.Enabled = false;
            layoutMenu.Items.Add(header);
            foreach (Panel panel in panels)
            {
                Panel pp = panel;
                ToolStripMenuItem mi = new ToolStripMenuItem(panel.Title);
                mi.Checked = panel.Visible;
                mi.ForeColor = Color.White;
                // Each handler toggles only its own captured panel, then calls MarkSave, sets
                // dirty and invalidates the form so it repaints.
                mi.Click += (s, e) =>
                {
                    pp.Visible = !pp.Visible;
                    MarkSave();
                    dirty = true;
                    Invalidate();
                };
                layoutMenu.Items.Add(mi);
            }
            layoutMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem showAll = new ToolStripMenuItem("Tampilkan semua panel");
            showAll.ForeColor = Color.White;
            showAll.Click += (s, e) =>
            {
                foreach (Panel panel in panels)
                    panel.Visible = true;
                MarkSave();
                dirty = true;
                Invalidate();
            };
            layoutMenu.Items.Add(showAll);

            ToolStripMenuItem lockItem = new ToolStripMenuItem("Kunci layout (panel tidak bisa digeser/diubah ukuran)");
            lockItem.Checked = locked;
            lockItem.ForeColor = Color.White;
            lockItem.Click += (s, e) =>
            {
                // Resetting hoverPanel stops the hover highlight drawn by DrawDock and
                // DrawResizeGrip from lingering after the lock state changes.
                locked = !locked;
                hoverPanel = -1;
                MarkSave();
                dirty = true;
                Invalidate();
            };
            layoutMenu.Items.Add(lockItem);

            ToolStripMenuItem reset = new ToolStripMenuItem("Reset layout ke awal");
            reset.ForeColor = Hex(16757928);
            // This item calls ResetLayout directly, without the MarkSave, dirty and Invalidate
            // sequence the other items run here.
            reset.Click += (s, e) => ResetLayout();
            layoutMenu.Items.Add(reset);

            layoutMenu.Show(this, clientPt);
        }

        // ---- drawing helpers ----
        private static GraphicsPath RR(RectangleF r, float rad)
        {
            // Builds a closed rounded-rectangle path from four quarter arcs, going clockwise from
            // the top-left corner. The corner diameter is twice rad, cut down to the width and
            // height: for a 10 × 6 rectangle with rad 5, d = 10 becomes 6. Below 1 unit, the path
            // is a plain rectangle.
            GraphicsPath path = new GraphicsPath();
            float d = rad * 2f;
            if (d > r.Width) d = r.Width;
            if (d > r.Height) d = r.Height;
            if (d < 1f)
            {
                path.AddRectangle(r);
                return path;
            }
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        private void FillRR(Graphics g, Brush b, RectangleF r, float rad)
        {
            // Empty or negative sizes draw nothing, and the path is disposed after every fill.
            if (r.Width > 0f && r.Height > 0f)
            {
                using (GraphicsPath path = RR(r, rad))
                    g.FillPath(b, path);
            }
        }

        private void StrokeRR(Graphics g, Color c, float w, RectangleF r, float rad)
        {
            if (r.Width > 0f && r.Height > 0f)
            {
                using (GraphicsPath path = RR(r, rad))
                using (Pen pen = new Pen(c, w))
                    g.DrawPath(pen, path);
            }
        }

        private void FillGrad(Graphics g, RectangleF r, float rad, Color top, Color bottom)
        {
            // The brush rectangle extends 1 unit above and below r, so the anti-aliased top and
            // bottom pixels stay inside the gradient instead of taking colour from where the brush
            // wraps. The 90° angle runs from the top colour to the bottom colour.
            if (r.Width < 1f || r.Height < 1f) return;
            using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1f, r.Width, r.Height + 2f), top, bottom, 90f))
                FillRR(g, lg, r, rad);
        }

        private void Line(Graphics g, Color c, float w, float x1, float y1, float x2, float y2)
        {
            using (Pen pen = new Pen(c, w))
                g.DrawLine(pen, x1, y1, x2, y2);
        }

        private void Txt(Graphics g, string s, Font f, Color c, RectangleF r, StringFormat sf)
        {
            // Boxes 1 unit wide or less are skipped, which hides labels in panels shrunk to almost
            // nothing.
            if (r.Width > 1f)
                g.DrawString(s, f, B(c), r, sf);
        }

        private void TxtC(Graphics g, string s, Font f, Color c, float cx, float y, float w)
        {
            // Centres the text in a box w wide around cx, starting at y and one font size plus 4
            // units tall.
            g.DrawString(s, f, B(c), new RectangleF(cx - w / 2f, y, w, f.Size + 4f), sfC);
        }

        private void RenderBase(Graphics g)
        {
            // ox, oy and sc map layout units to window pixels, so everything drawn after these
            // transforms uses layout coordinates such as LW and LH.
            g.Clear(cBg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TranslateTransform(ox, oy);
            g.ScaleTransform(sc, sc);
            DrawChassis(g);
            // Panels are painted in zOrder order, so a panel later in the list covers the earlier
            // ones.
            foreach (int id in zOrder)
            {
                Panel p = panels[id];
                if (!p.Visible) continue;
                DrawDock(g, p);
                // Save captures the clip and transform. The body clip keeps content inside its
                // panel, and Tx, Ty and S place and scale content given in panel-local
                // coordinates. Restore must run before the next panel, or its clip and transform
                // would stack on this one.
                GraphicsState state = g.Save();
                g.SetClip(p.Body, CombineMode.Intersect);
                g.TranslateTransform(p.Tx, p.Ty);
                g.ScaleTransform(p.S, p.S);
                DrawPanelContent(g, id);
                // Each frame scans the whole ctls list and draws only the entries whose Pid
                // matches this panel.
                foreach (Ctl c in ctls)
                {
                    if (c.Pid == id)
                        DrawCtl(g, c);
                }
                // The main display panel also gets the display drawn inside its own clip and transform.
                if (id == P_DISP)
                    DrawDisplay(g);
                g.Restore(state);
                // The grip is drawn after Restore, so it uses layout coordinates and is not cut
                // off by the body clip.
                if (!locked)
                    DrawResizeGrip(g, p);
            }
        }

        private void DrawChassis(Graphics g)
        {
            // Fills the layout-sized background, then a 46-unit top bar with a separator line
            // under it.
            g.FillRectangle(B(Hex(1250070)), 0f, 0f, LW, LH);
            g.FillRectangle(B(Hex(1908258)), 0f, 0f, LW, 46f);
            Line(g, Hex(2895412), 1f, 0f, 46f, LW, 46f);
            // The alignment grid appears only while unlocked: vertical lines every 40 units from x
            // = 40 and horizontal lines every 40 units from y = 80, all below the bar.
            if (!locked)
            {
                using (Pen grid = new Pen(A(Color.White, 6), 1f))
                {
                    for (float x = 40f; x < LW; x += 40f)
                        g.DrawLine(grid, x, 47f, x, LH);
                    for (float y = 80f; y < LH; y += 40f)
                        g.DrawLine(grid, 0f, y, LW, y);
                }
            }
            g.DrawString("TELVILOR", fBrand, B(Hex(15856629)), 18f, 8f);
            // Each brand word is placed by measuring the one before it. 7 units are taken off the
            // first measurement to pull the second word closer, since MeasureString includes
            // padding.
            float brandW = g.MeasureString("TELVILOR", fBrand).Width - 7f;
            g.DrawString("VOICE", fBrand, B(cTeal), 18f + brandW, 8f);
            float voiceW = g.MeasureString("VOICE", fBrand).Width;
            g.DrawString("MIXER", fTiny, B(cDim), 22f + brandW + voiceW, 19f);
            DrawButton(g, btnLayout, "LAYOUT ▾", false, cGreen, cTeal, 4f);
            DrawButton(g, btnLock, locked ? "LAYOUT TERKUNCI" : "KUNCI LAYOUT", locked, cGreen, Color.Empty, 4f);
            // Cleared every frame, so the button rectangle has an area only on frames where the
            // warning is drawn.
            btnFixDefault = RectangleF.Empty;
            if (leakDevice.Length > 0)
            {
                // The warning width is LW − 882, kept between 300 and 640; with LW = 1400 it is
                // 518. The button takes the rightmost 84 units, and the text box stops 100 units
                // short of the right edge so the two don't overlap.
                RectangleF warn = new RectangleF(532f, 9f, Math.Max(300f, Math.Min(640f, LW - 532f - 350f)), 28f);
                FillRR(g, B(Hex(3811848)), warn, 5f);
                StrokeRR(g, cAmber, 1.2f, warn, 5f);
                btnFixDefault = new RectangleF(warn.Right - 84f, warn.Y + 4f, 78f, 20f);
                Txt(g, "! Output default Windows = " + leakDevice + "  →  suara desktop ikut masuk Virtual Mic", fSmall, Hex(16765562), new RectangleF(warn.X + 10f, warn.Y, warn.Width - 100f, warn.Height), sfL);
                DrawButton(g, btnFixDefault, "PERBAIKI", false, cGreen, cAmber, 4f);
            }
            else if (!locked)
            {
                // With no warning and the layout unlocked, the same spot shows the usage hint
                // instead.
                Txt(g, "Seret judul = pindah  ·  tarik tepi/sudut = ubah ukuran  ·  X = sembunyikan  ·  klik kanan = menu", fTiny, cDim, new RectangleF(532f, 12f, LW - 532f - 340f, 22f), sfL);
            }
            Txt(g, "v3.9.24112026", fSmall, A(cTeal, 220), new RectangleF(LW - 330f, 12f, 220f, 22f), sfR);
            Txt(g, "ZV-10", fModel, Hex(15264493), new RectangleF(LW - 180f, 7f, 160f, 32f), sfR);
        }

        private void DrawDock(Graphics g, Panel p)
        {
            RectangleF r = p.Rect;
            RectangleF hdr = p.Header;
            // A panel is highlighted only while unlocked and when hovered or dragged. Its outline
            // is then thicker, and more opaque while dragging (alpha 230) than on hover (160).
            bool hot = !locked && (p.Id == hoverPanel || p.Id == dragPanel);
            g.FillRectangle(B(p.Id == P_OUT ? Hex(1777961) : Hex(1908258)), r);
            g.FillRectangle(B(hot ? Hex(2767421) : Hex(2500397)), hdr);
            Line(g, Hex(1315863), 1f, r.X, hdr.Bottom, r.Right, hdr.Bottom);
            using (Pen outline = new Pen(hot ? A(cTeal, p.Id == dragPanel ? 230 : 160) : Hex(3158585), hot ? 1.5f : 1f))
                g.DrawRectangle(outline, r.X, r.Y, r.Width, r.Height);
            // Titles are left out below 60 units of width. The processing panel's title adds the
            // tag and name of the selected channel sel. The text box leaves 30 units for the close
            // button, or 56 when a float button is also present.
            if (r.Width >= 60f)
            {
                string title = p.Id == P_PROC ? p.Title + "  ·  " + ChTag(sel) + "  " + ChName(sel) : p.Title;
                Txt(g, title, fSmall, Hex(15527666), new RectangleF(hdr.X + 8f, hdr.Y, hdr.Width - (p.HasFloat ? 56 : 30), hdr.Height), sfL);
            }
            RectangleF cb = p.CloseBtn;
            RectangleF fb = p.FloatBtn;
            using (Pen pen = new Pen(Hex(12172998), 1.3f))
            {
                // The close glyph is an X inset 4 units from each corner of CloseBtn.
                g.DrawLine(pen, cb.X + 4f, cb.Y + 4f, cb.Right - 4f, cb.Bottom - 4f);
                g.DrawLine(pen, cb.Right - 4f, cb.Y + 4f, cb.X + 4f, cb.Bottom - 4f);
                if (p.HasFloat)
                {
                    // The float glyph is two overlapping 7-unit squares. The second is filled with
                    // the header colour before its outline is drawn, hiding the part of the first
                    // square behind it.
                    g.DrawRectangle(pen, fb.X + 6f, fb.Y + 3f, 7f, 7f);
                    g.FillRectangle(B(hot ? Hex(2767421) : Hex(2500397)), fb.X + 3f, fb.Y + 6f, 7f, 7f);
                    g.DrawRectangle(pen, fb.X + 3f, fb.Y + 6f, 7f, 7f);
                }
            }
        }

        private void DrawResizeGrip(Graphics g, Panel p)
        {
            RectangleF r = p.Rect;
            // Three diagonal strokes are drawn at 3, 7 and 11 units from the bottom-right corner,
            // brighter when the panel is hovered or dragged.
            using (Pen pen = new Pen(A(Color.White, p.Id == hoverPanel || p.Id == dragPanel ? 120 : 45), 1f))
            {
                for (int i = 0; i < 3; i++)
                    g.DrawLine(pen, r.Right - 3f - 4 * i, r.Bottom - 2f, r.Right - 2f, r.Bottom - 3f - 4 * i);
            }
        }

        private void DrawPanelContent(Graphics g, int id)
        {
            // Draws fixed labels and decorations in panel-local coordinates; the controls drawn
            // after this call paint on top of them.
            switch (id)
            {
                case P_PROC:
                    {
                        // The third heading depends on whether sel is below 8. The four columns
                        // are centred at x = 42, 122, 202 and 282.
                        string[] sections = { "PREAMP", "HPF", sel < 8 ? "GATE" : "LIMIT", "COMP" };
                        for (int i = 0; i < 4; i++)
                        {
                            float x = 42 + i * 80;
                            TxtC(g, sections[i], fTiny, cText, x, 3f, 70f);
                            TxtC(g, BandNames[i], fSmall, cText, x - 6f, 92f, 30f);
                        }
                        StrokeRR(g, Hex(3816771), 1f, new RectangleF(8f, 86f, 324f, 184f), 8f);
                        RectangleF peq = new RectangleF(148f, 80f, 44f, 12f);
                        g.FillRectangle(B(Hex(1908258)), peq);
                        // The label is teal when EqOn is set for the selected channel's Dsp, and
                        // dim otherwise.
                        Txt(g, "PEQ", fTiny, Dsp(sel).EqOn ? cTeal : cDim, peq, sfC);
                        // Each pair holds a row's vertical centre and its label.
                        KeyValuePair<float, string>[] rowLabels =
                        {
                            new KeyValuePair<float, string>(140f, "W"),
                            new KeyValuePair<float, string>(187f, "F"),
                            new KeyValuePair<float, string>(234f, "G")
                        };
                        foreach (KeyValuePair<float, string> kv in rowLabels)
                            Txt(g, kv.Value, fTiny, Hex(5200229), new RectangleF(10f, kv.Key - 6f, 11f, 12f), sfL);
                        break;
                    }
                case P_SOFT:
                    TxtC(g, "PAN", fTiny, cText, 18f, 252f, 36f);
                    break;
                case P_METER:
                    {
                        // Level 0 with litOnly false draws every segment in its unlit colour,
                        // forming a static background.
                        for (int i = 0; i < 4; i++)
                            DrawSegs(g, MeterCol(i), 32, 0f, false);
                        TxtC(g, "OUT 1", fTiny, cDim, 20f, 246f, 40f);
                        TxtC(g, "OUT 2", fTiny, cDim, 51f, 246f, 40f);
                        float[] marks = { 0f, -6f, -12f, -24f, -48f };
                        foreach (float db in marks)
                        {
                            // Maps −60…0 dB linearly onto y = 242…20: 0 dB gives 20, −6 gives
                            // 42.2, −24 gives 108.8 and −48 gives 197.6. The invariant culture
                            // keeps the number format independent of the system locale.
                            float y = 242f - (db + 60f) / 60f * 222f;
                            Txt(g, db == 0f ? "0" : db.ToString(CultureInfo.InvariantCulture), fScale, cDim, new RectangleF(66f, y - 6f, 28f, 12f), sfR);
                        }
                        break;
                    }
                case P_MON:
                    TxtC(g, "USB", fTiny, cDim, 46f, 3f, 60f);
                    FillGrad(g, new RectangleF(18f, 20f, 56f, 18f), 3f, Hex(723982), Hex(1579292));
                    FillRR(g, B(Hex(3108822)), new RectangleF(28f, 26f, 36f, 6f), 1.5f);
                    StrokeRR(g, Hex(4540751), 1f, new RectangleF(18f, 20f, 56f, 18f), 3f);
                    TxtC(g, "PHONES", fTiny, cDim, 46f, 46f, 60f);
                    g.FillEllipse(B(Hex(10133672)), 33, 62, 26, 26);
                    g.FillEllipse(B(Hex(2829875)), 36, 65, 20, 20);
                    g.FillEllipse(B(Hex(328966)), 41, 70, 10, 10);
                    TxtC(g, "LEVEL", fTiny, cDim, 46f, 149f, 60f);
                    break;
                case P_IN1:
                    // The first input panel holds channels 0–3, the second holds 4–7, and the
                    // output panel holds channels 8 and 9.
                    for (int ch = 0; ch < 4; ch++)
                        DrawStripStatic(g, ch);
                    break;
                case P_IN2:
                    for (int ch = 4; ch < 8; ch++)
                        DrawStripStatic(g, ch);
                    break;
                case P_OUT:
                    DrawStripStatic(g, 8);
                    DrawStripStatic(g, 9);
                    break;
                case P_BUS:
                    TxtC(g, "SOFTKEYS", fTiny, cDim, 76f, 458f, 120f);
                    break;
            }
        }

        private void DrawStripStatic(Graphics g, int ch)
        {
            StripGeo geo = Geo(ch);
            // A divider is drawn at the right edge of each strip except the last one in its group:
            // channels 3, 7 and 9.
            if (ch != 3 && ch != 7 && ch != 9)
                Line(g, A(Color.Black, 70), 1f, geo.X0 + geo.W, 26f, geo.X0 + geo.W, geo.H - 10f);
            for (int i = 0; i < scaleTxt.Length; i++)
            {
                // scalePos[i] is a fraction of fader travel: 0 puts the mark at FBot and 1 puts it
                // at FTop. Entry 6 is drawn brighter and in the tiny font.
                float y = geo.FBot - scalePos[i] * (geo.FBot - geo.FTop);
                Color col = i == 6 ? Hex(15132907) : cDim;
                Txt(g, scaleTxt[i], i == 6 ? fTiny : fScale, col, new RectangleF(geo.X0 + 2f, y - 6f, geo.Sx - 22f - (geo.X0 + 2f), 12f), sfR);
                Line(g, A(col, 150), 1f, geo.Sx - 19f, y, geo.Sx - 12f, y);
            }
            // The fader slot runs from y = 204 down to 18 units above the strip bottom.
            float slotH = geo.H - 18f - 204f;
            FillRR(g, B(Hex(328966)), new RectangleF(geo.Sx - 3f, 204f, 6f, slotH), 3f);
            StrokeRR(g, Hex(3422012), 1f, new RectangleF(geo.Sx - 3.5f, 203.5f, 7f, slotH + 1f), 3.5f);
            DrawSegs(g, StripMeter(ch), StripSegN(ch), 0f, false);
            g.FillEllipse(B(Hex(989714)), geo.Cx - 18f, 163f, 9f, 9f);
            g.FillEllipse(B(Hex(2035471)), geo.Cx + 9f, 163f, 9f, 9f);
            TxtC(g, "SIG", fTiny, cDim, geo.Cx - 13.5f, 172f, 30f);
            TxtC(g, "PK", fTiny, cDim, geo.Cx + 13.5f, 172f, 30f);
            // Channels 8 and up get teal tags.
            TxtC(g, ChTag(ch), fSmall, ch >= 8 ? cTeal : cText, geo.Cx, geo.H - 16f, 80f);
        }

        private void DrawSegs(Graphics g, RectangleF r, int n, float level, bool litOnly)
        {
            // Segments stack upward from r.Bottom. Each is r.Height / n tall, with a gap of at
            // least 1.6 units or a quarter of a segment, whichever is larger.
            float segH = r.Height / n;
            float gap = Math.Max(1.6f, segH * 0.25f);
            float lit = level * n;
            for (int i = 0; i < n; i++)
            {
                // Segment i tops out at −60 + 60(i+1)/n dB. Above −3 it is red, above −12 it takes
                // the middle colour, and otherwise the low colour. With n = 32 each step is 1.875
                // dB, so segments 30–31 are red and 25–29 take the middle colour.
                float db = -60f + 60f * (i + 1) / n;
                Color col = db > -3f ? cRed : db > -12f ? Hex(16765503) : Hex(4120683);
                // lit = level × n; with level 0.5 and n = 32, lit is 16 and segments 0–15 are on.
                // A segment lights only when lit exceeds its index by more than 0.01.
                bool on = lit > i + 0.01f;
                // With litOnly set, unlit segments are skipped, so only lit ones are drawn.
                if (!litOnly || on)
                {
                    // Unlit segments use a darkened colour, with each channel divided by 7 and
                    // then raised by 8.
                    Color fill = on ? col : Color.FromArgb(255, col.R / 7 + 8, col.G / 7 + 8, col.B / 7 + 8);
                    g.FillRectangle(B(fill), r.X, r.Bottom - (i + 1) * segH + gap / 2f, r.Width, segH - gap);
                }
            }
        }

        private void DrawCtl(Graphics g, Ctl c)
        {
            // Dispatches on Kind; any kind not listed here draws nothing.
            switch (c.Kind)
            {
                case Ctl.BTN:
                    DrawButton(g, c.R, c.Label, c.On, cGreen, c.Accent, c.Radius);
                    if (c.Caption != null)
                        TxtC(g, c.Caption, fTiny, cText, c.R.X + c.R.Width / 2f, c.R.Bottom + 3f, 70f);
                    break;
                case Ctl.LED:
                    // The lit state comes from the GetOn delegate when it is set, and from the
                    // stored On flag otherwise.
                    DrawLedBtn(g, c.R, c.GetOn != null ? c.GetOn() : c.On, c.Label);
                    break;
                case Ctl.MUTE:
                    // The mute state is read through GetMute for the control's channel on every
                    // frame.
                    DrawButton(g, c.R, "MUTE", GetMute(c.Ch), cRed, Color.Empty, 4f);
                    break;
                case Ctl.KNOB:
                    {
                        // A null Active delegate counts as active. The value comes from GetN when
                        // it is set and from Val otherwise. Inactive knobs get dimmed value text.
                        bool active = c.Active == null || c.Active();
                        float cx = c.R.X + c.R.Width / 2f;
                        DrawKnob(g, cx, c.R.Y + c.R.Height / 2f, c.R.Width / 2f, c.GetN != null ? c.GetN() : c.Val, c.Big, active);
                        if (c.ValText != null)
                            TxtC(g, c.ValText(), fTiny, active ? Hex(14673646) : Hex(6121331), cx, c.R.Bottom + 1f, 76f);
                        break;
                    }
                case Ctl.FADER:
                    // Only the cap is drawn here; the slot and scale come from DrawStripStatic.
                    DrawFaderCap(g, c.Ch);
                    break;
                case Ctl.LCD:
                    DrawLcd(g, c.R, c.Ch);
                    break;
            }
        }

        // Touch button: drop shadow, multi-step glow when on, top highlight, accent bar when off.
        private void DrawButton(Graphics g, RectangleF r, string label, bool on, Color onColor, Color accent, float rad)
        {
            // Rectangles under 2 units in either size draw nothing. The shadow is the same shape
            // shifted 1.8 units down.
            if (r.Width < 2f || r.Height < 2f) return;
            FillRR(g, B(A(Color.Black, 130)), new RectangleF(r.X, r.Y + 1.8f, r.Width, r.Height), rad);
            if (on)
            {
                // Glow layers run from the outermost, inflated 6.6 units with alpha 22, to the
                // innermost, inflated 2.2 units with alpha 50, so the glow builds toward the
                // button edge.
                for (int i = 3; i >= 1; i--)
                    FillRR(g, B(A(onColor, 22 + 14 * (3 - i))), RectangleF.Inflate(r, i * 2.2f, i * 2.2f), rad + i * 2);
                FillGrad(g, r, rad, ControlPaint.Light(onColor, 0.35f), onColor);
            }
            else
            {
                FillGrad(g, r, rad, Hex(5988198), Hex(3816770));
            }
            StrokeRR(g, Hex(1316119), 1.1f, r, rad);
            // The highlight line stops rad units from each side, inside the rounded corners.
            Line(g, A(Color.White, on ? 90 : 45), 1f, r.X + rad, r.Y + 1.2f, r.Right - rad, r.Y + 1.2f);
            // The accent bar appears only on an off button wider than 20 units whose accent is not
            // Color.Empty.
            if (!on && accent != Color.Empty && r.Width > 20f)
                FillRR(g, B(A(accent, 150)), new RectangleF(r.X + 6f, r.Y + 3f, r.Width - 12f, 2.2f), 1f);
            if (!string.IsNullOrEmpty(label))
            {
                // Text is white on a red on-state, dark on other on-states, and light when off.
                // Buttons under 22 units tall use the tiny font.
                Color tc = on ? (onColor == cRed ? Color.White : Hex(401679)) : Hex(15264493);
                Txt(g, label, r.Height < 22f ? fTiny : fBtn, tc, new RectangleF(r.X, r.Y + 1f, r.Width, r.Height), sfC);
            }
        }

        private void DrawLedBtn(Graphics g, RectangleF r, bool on, string label)
        {
            // The button is a pill whose corner radius is half its height. When on, it adds a glow
            // ring inflated by 3 units.
            FillRR(g, B(A(Color.Black, 140)), new RectangleF(r.X, r.Y + 1.2f, r.Width, r.Height), r.Height / 2f);
            if (on)
            {
                FillRR(g, B(A(cGreen, 50)), RectangleF.Inflate(r, 3f, 3f), r.Height / 2f + 3f);
                FillGrad(g, r, r.Height / 2f, Hex(10354616), cGreen);
            }
            else
            {
                FillGrad(g, r, r.Height / 2f, Hex(4145993), Hex(2764081));
            }
            StrokeRR(g, Hex(1184533), 1f, r, r.Height / 2f);
            if (!string.IsNullOrEmpty(label))
                Txt(g, label, fTiny, on ? Hex(401679) : Hex(13225686), new RectangleF(r.X, r.Y - 1f, r.Width, r.Height + 2f), sfC);
        }

        private void DrawKnob(Graphics g, float cx, float cy, float r, float v, bool big)
        {
            // Forwards to the seven-argument overload with active set to true.
            DrawKnob(g, cx, cy, r, v, big, true);
        }
    }
}
