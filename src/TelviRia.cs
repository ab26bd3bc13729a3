/*
 * Handles the mouse input and text entry for a mixer window made of panels that can be dragged and
 * resized, and binds its controls to per-channel DSP settings. OnMouseDown picks one action in a
 * fixed order: the layout and lock buttons, the close and float buttons, edge or header drags,
 * display areas, then controls. It records one kind of drag in shared fields (dragPanel,
 * dragParam, dragEqBand, drag). OnMouseMove applies that drag, and OnMouseUp clears it and saves.
 * Rename collects text through the Prompt dialog. The binding classes route reads and writes
 * either to the selected channel's DSP or to the engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelviRia {
  internal partial class MixerForm : Form {
    static readonly RectangleF BaseArea = new RectangleF(6, 52, 1388, 872);
    static readonly string[] PageNames = { "SUMBER", "ROUTING", "GAIN", "EQ", "CROSSOVER", "DELAY", "PHASE", "DYNAMICS" };
    static readonly string[] BandNames = { "LF", "LM", "HM", "HF" };
    static readonly Color[] BandColors = { Hex(0xFF9F43), Hex(0x39D86A), Hex(0x3FA9FF), Hex(0xFF6BB5) };
    static readonly Color cBg = Hex(0x0C0D0F), cText = Hex(0xC9CED6), cDim = Hex(0x7F8691);
    static readonly Color cTeal = Hex(0x27D3C3), cGreen = Hex(0x39D86A), cRed = Hex(0xFF3D3D), cAmber = Hex(0xFFB020);
    static readonly String[] scaleTxt = { "∞", "40", "30", "20", "10", "5", "0", "5", "10" };
    static readonly float[] scalePos = { 0f, .125f, .25f, .375f, .5f, .625f, .75f, .875f, 1f };

    /// <summary>
    /// Records the panel's rect at the start of the drag. For an edge drag it also collects each
    /// visible neighbour whose facing edge sits about one GAP away (within 4 units) and which
    /// overlaps on the other axis. For example, with a.X = 300 and a neighbour whose Right + GAP =
    /// 298, the gap error is 2, so that neighbour is linked on the left.
    /// </summary>
    void StartDockDrag(int pid, int edges, PointF p) {
      dragPanel = pid; dragEdges = edges; dragStart = p; dragRect0 = panels[pid].Rect;
      lnk.Clear(); lnkSide.Clear(); lnk0.Clear();
      if (edges != 0) {
        RectangleF a = dragRect0;
        foreach (Panel nb in panels) {
          if (nb.Id == pid || !nb.Visible) continue;
          RectangleF r = nb.Rect;
          // The 1-unit inset keeps panels that only touch at a corner from counting as
          // overlapping.
          bool vOverlap = r.Y < a.Bottom - 1 && r.Bottom > a.Y + 1;
          bool hOverlap = r.X < a.Right - 1 && r.Right > a.X + 1;
          int side = 0;
          // Because of the else-if chain, a neighbour links on at most one side, tested in the
          // order left, right, top, bottom.
          if ((edges & EL) != 0 && vOverlap && Math.Abs(r.Right + GAP - a.X) <= 4f) side = EL;
          else if ((edges & ER) != 0 && vOverlap && Math.Abs(a.Right + GAP - r.X) <= 4f) side = ER;
          else if ((edges & ET) != 0 && hOverlap && Math.Abs(r.Bottom + GAP - a.Y) <= 4f) side = ET;
          else if ((edges & EB) != 0 && hOverlap && Math.Abs(a.Bottom + GAP - r.Y) <= 4f) side = EB;
          // lnk, lnkSide and lnk0 are parallel lists. Keeping each neighbour's starting rect lets
          // every mouse move rebuild it from the start instead of adding to it.
          if (side != 0) { lnk.Add(nb); lnkSide.Add(side); lnk0.Add(r); }
        }
      }
      // Removing and then adding puts pid at the end of zOrder exactly once, even if it was
      // already present.
      zOrder.Remove(pid); zOrder.Add(pid);
      // Capture keeps mouse-move and mouse-up events arriving while the pointer is outside the
      // form.
      Capture = true;
      Cursor = edges == 0 ? Cursors.SizeAll : EdgeCursor(edges);
      dirty = true; Invalidate();
    }

    /// <summary>
    /// The order of checks decides what a click does. Buttons outside the panels come first, then
    /// the panel under the pointer, then its close, float, edge and header areas, and finally its
    /// contents.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      PointF p = ToLogical(e.Location);
      // A right click opens the layout menu wherever it lands, before any hit test.
      if (e.Button == MouseButtons.Right) { ShowLayoutMenu(e.Location); return; }
      if (e.Button != MouseButtons.Left) return;

      if (btnLayout.Contains(p)) { ShowLayoutMenu(new Point(e.X, e.Y + 10)); return; }
      if (btnLock.Contains(p)) {
        // Clearing hoverPanel drops any resize highlight when the lock state changes.
        locked = !locked; hoverPanel = -1; MarkSave(); dirty = true; Invalidate();
        return;
      }
      // This button is live only while leakDevice is non-empty, which is the same condition
      // OnMouseMove uses for the hand cursor.
      if (leakDevice.Length > 0 && btnFixDefault.Contains(p)) { OpenSoundSettings(); return; }

      int pid = PanelAt(p);
      if (pid < 0) return;
      Panel pa = panels[pid];
      if (pa.CloseBtn.Contains(p)) {
        pa.Visible = false;
        hoverPanel = -1;
        MarkSave(); dirty = true; Invalidate();
        return;
      }
      if (pa.HasFloat && pa.FloatBtn.Contains(p)) {
        // Float restores the panel's default normalized rect and converts it back to form units
        // against Area.
        pa.N = pa.DefaultN; pa.Rect = Denorm(pa.N, Area); LayoutPanel(pa);
        MarkSave(); dirty = true; Invalidate();
        return;
      }

      // ขอบ / มุม = ลากปรับขนาด, แถบหัว = ลากย้าย
      if (!locked) {
        // Edges are tested before the header, so an edge that borders the header resizes rather
        // than moves.
        int ed = Edges(pa, p);
        if (ed != 0 || pa.Header.Contains(p)) { StartDockDrag(pid, ed, p); return; }
      }
      // When locked, a header click stops here instead of reaching the controls below it.
      if (pa.Header.Contains(p)) return;

      PointF lc = pa.ToLocal(p);
      // The main display holds the footer channel cells, the source list on page 0 and the parameter page
      // on every other page. Those areas are checked before the general control hit test.
      if (pid == P_DISP) {
        for (int i = 0; i < NCH; i++) if (FooterCell(i).Contains(lc)) { SelectChannel(i); return; }
        if (page != PG_SRC) {                  // กดหน้าอุปกรณ์ = เปลี่ยนพารามิเตอร์
          if (pageRect.Contains(lc)) { PageMouseDown(lc, e.Clicks); return; }
        } else {
          if (listRect.Contains(lc)) {
            foreach (ListItem it in items) if (!it.Header && it.Visible && it.R.Contains(lc)) { ChooseItem(it); break; }
            return;
          }
          if (btnRefresh.Contains(lc)) { RefreshSources(); BuildList(); dirty = true; Invalidate(); return; }
          if (btnRename.Contains(lc)) { Rename(sel); return; }
          // Selections from 8 upward map to a zero-based index, so sel = 10 passes 2.
          if (sel >= 8 && btnExcl.Contains(lc)) { ToggleExclusive(sel - 8); return; }
          if (sel >= 8 && btnWinName.Contains(lc)) { OpenRenameInWindows(sel - 8); return; }
        }
      }

      Ctl c = HitCtl(pid, lc);
      // Clicking empty space inside an unlocked panel moves the whole panel.
      if (c == null) { if (!locked) StartDockDrag(pid, 0, p); return; }
      switch (c.Kind) {
        case Ctl.BTN: case Ctl.LED:              // toggle
          // Toggles on the main display that carry an index are page tabs. They switch the page rather than
          // flipping a value.
          if (c.Pid == P_DISP && c.Idx >= 0) { SetPage(c.Idx); MarkSave(); return; }
          // TouchProcessing runs before the value flips. Toggles with no setter only flip their
          // local On flag and are not saved.
          if (c.SetOn != null) { TouchProcessing(c); c.SetOn(!c.GetOn()); MarkSave(); }
          else c.On = !c.On;
          break;
        case Ctl.MUTE: SetMute(c.Ch, !GetMute(c.Ch)); MarkSave(); break;   // INn / PHn
        case Ctl.KNOB:                             // TRIM / P0-P4 parameter knob
          if (c.SetN != null) {
            TouchProcessing(c);
            // The first click of a double click has already started a drag. OnMouseUp ends that
            // drag.
            if (e.Clicks == 2) { if (c.Reset != null) c.Reset(); MarkSave(); }
            else { drag = c; dragY0 = lc.Y; dragV0 = c.GetN(); Capture = true; }
            break;
          }
          // A double click on an unbound knob centres it at 0.5 and still starts a drag.
          if (e.Clicks == 2) c.Val = 0.5f;
          drag = c; dragY0 = lc.Y; dragV0 = c.Val; Capture = true; break;
        case Ctl.FADER:                            // FADER
          if (e.Clicks == 2) { SetFader(c.Ch, 0.75f); MarkSave(); break; }
          float ky = FaderY(c.Ch, GetFader(c.Ch));
          // Grabbing within 14 units of the fader knob keeps the offset so the knob does not jump.
          // With the knob at y = 200 and a click at 210, dragOff is 10 and later moves use y − 10.
          // A click further away jumps the knob to the pointer.
          if (Math.Abs(lc.Y - ky) <= 14) dragOff = lc.Y - ky;
          else { dragOff = 0; SetFader(c.Ch, FaderVal(c.Ch, lc.Y)); }
          drag = c; Capture = true; break;
        case Ctl.LCD:                              // channel name
          if (e.Clicks == 2) { Rename(c.Ch); return; }
          SelectChannel(c.Ch);
          return;
      }
      // Reached by toggles, mute, knobs and faders. LCD clicks and early returns skip this
      // repaint.
      dirty = true; Invalidate();
    }
    /// <summary>
    /// Only one drag is served per move, in priority order: panel, parameter slider, EQ band, then
    /// control. With no drag, only the cursor and hover highlight are updated.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      PointF p = ToLogical(e.Location);
      if (dragPanel >= 0) {
        Panel pa = panels[dragPanel];
        // dx and dy are totals since the press, not per-move steps.
        float dx = p.X - dragStart.X, dy = p.Y - dragStart.Y;
        RectangleF nr = dragEdges == 0 ? MoveRect(pa, dx, dy) : ResizeRect(pa, dragEdges, dx, dy);
        // The rect and its normalized copy N are updated together.
        pa.Rect = nr; pa.N = Norm(nr, Area); LayoutPanel(pa);
        // panel ที่ติดกันอยู่จะตามการดึง -- มันจะย่อ/ขยายความกว้างของตัวเอง แทนที่จะลอยทับ
        for (int i = 0; i < lnk.Count; i++) {
          Panel nb = lnk[i]; RectangleF r = lnk0[i], nr2;
          switch (lnkSide[i]) {
            // Only the linked neighbour's facing edge moves, and it stays GAP away from the
            // dragged panel's new edge. For example, if nr.X becomes 320, a left neighbour's right
            // edge becomes 320 − GAP.
            case EL: nr2 = RectangleF.FromLTRB(r.X, r.Y, nr.X - GAP, r.Bottom); break;       // อยู่ซ้าย: ขยับขอบขวา
            case ER: nr2 = RectangleF.FromLTRB(nr.Right + GAP, r.Y, r.Right, r.Bottom); break; // อยู่ขวา: ขยับขอบซ้าย
            case ET: nr2 = RectangleF.FromLTRB(r.X, r.Y, r.Right, nr.Y - GAP); break;        // อยู่บน: ขยับขอบล่าง
            // default handles EB, the only remaining side StartDockDrag stores.
            default: nr2 = RectangleF.FromLTRB(r.X, nr.Bottom + GAP, r.Right, r.Bottom); break; // อยู่ล่าง: ขยับขอบบน
          }
          nb.Rect = nr2; nb.N = Norm(nr2, Area); LayoutPanel(nb);
        }
        dirty = true; Invalidate(); return;
      }
      if (dragParam != null) {
        SliderFromX(dragParam, panels[P_DISP].ToLocal(p).X);
        dirty = true; Invalidate(); return;
      }
      if (dragEqBand >= 0) {
        EqDragTo(dragEqBand, panels[P_DISP].ToLocal(p));
        dirty = true; Invalidate(); return;
      }
      if (drag != null) {
        PointF lp = panels[drag.Pid].ToLocal(p);
        if (drag.Kind == Ctl.KNOB) {
          // Shift makes the knob four times finer. 80 units of upward travel change the value by
          // 0.5 normally, or by 0.125 with Shift.
          float span = (Control.ModifierKeys & Keys.Shift) != 0 ? 640f : 160f;
          // Start Y minus current Y, because screen Y grows downward, so dragging up raises the
          // value. Clamp01 caps the result.
          float n = Clamp01(dragV0 + (dragY0 - lp.Y) / span);
          if (drag.SetN != null) drag.SetN(n); else drag.Val = n;
        } else SetFader(drag.Ch, FaderVal(drag.Ch, lp.Y - dragOff));
        dirty = true; Invalidate(); return;
      }
      Cursor cur = Cursors.Default; int ph = -1;
      if (btnLayout.Contains(p) || btnLock.Contains(p)
          || (leakDevice.Length > 0 && btnFixDefault.Contains(p))) cur = Cursors.Hand;
      else {
        int pid = PanelAt(p);
        if (pid >= 0) {
          Panel pa = panels[pid];
          // When locked, edges are ignored, so no resize cursor or hover highlight appears.
          int eg = locked ? 0 : Edges(pa, p);
          if (pa.CloseBtn.Contains(p) || (pa.HasFloat && pa.FloatBtn.Contains(p))) cur = Cursors.Hand;
          else if (eg != 0) { cur = EdgeCursor(eg); ph = pid; }
          else if (pa.Header.Contains(p)) { if (!locked) { cur = Cursors.SizeAll; ph = pid; } }
          else {
            PointF lc = pa.ToLocal(p);
            if (HitCtl(pid, lc) != null || OverDisplayItem(pid, lc)) cur = Cursors.Hand;
            else if (!locked && !(pid == P_DISP && (page == PG_SRC ? listRect.Contains(lc) : pageRect.Contains(lc)))) { cur = Cursors.SizeAll; ph = pid; }
          }
        }
      }
      if (Cursor != cur) Cursor = cur;
      // Repaints only when the hovered panel changes, not on every move.
      if (ph != hoverPanel) { hoverPanel = ph; dirty = true; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e);
      // During a panel drag the hover is kept, because Capture still routes events to the form.
      if (hoverPanel >= 0 && dragPanel < 0) { hoverPanel = -1; dirty = true; Invalidate(); }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      if (dragPanel >= 0) { dragPanel = -1; MarkSave(); dirty = true; Invalidate(); }
      if (dragParam != null || dragEqBand >= 0) { dragParam = null; dragEqBand = -1; MarkSave(); }
      // Unbound knobs are never saved, which matches how they behave on a click.
      if (drag != null && (drag.Kind == Ctl.FADER || drag.SetN != null)) MarkSave();   // save a finished drag
      drag = null; Capture = false;
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
      base.OnMouseWheel(e);
      PointF p = ToLogical(e.Location);
      int pid = PanelAt(p);
      if (pid < 0 || panels[pid].Header.Contains(p)) return;
      PointF lp = panels[pid].ToLocal(p);
      // One notch is 120, and integer division sends smaller deltas to 0 steps. For example, Delta
      // −240 gives −2.
      int steps = e.Delta / 120;
      if (pid == P_DISP && page != PG_SRC && pageRect.Contains(lp)) { PageWheel(lp, steps); return; }
      // The list scrolls 40 units per notch, opposite to the wheel direction, and ClampScroll
      // keeps it in range.
      if (pid == P_DISP && page == PG_SRC && listRect.Contains(lp)) { listScroll -= steps * 40; ClampScroll(); dirty = true; Invalidate(); return; }      // mouse wheel
      Ctl c = HitCtl(pid, lp);
      if (c == null) return;
      // Faders move 0.02 per notch with no clamp here. Bound knobs move 0.02 and are clamped.
      // Unbound knobs move 0.04 and are not saved.
      if (c.Kind == Ctl.FADER) { SetFader(c.Ch, GetFader(c.Ch) + steps * 0.02f); MarkSave(); }
      else if (c.Kind == Ctl.KNOB && c.SetN != null) { TouchProcessing(c); c.SetN(Clamp01(c.GetN() + steps * 0.02f)); MarkSave(); }
      else if (c.Kind == Ctl.KNOB) c.Val = Clamp01(c.Val + steps * 0.04f);
      else return;
      dirty = true; Invalidate();
    }

    void Rename(int ch) {
      string cur = GetLabel(ch);
      // With no custom label, the box is pre-filled with the automatic name, or left empty when
      // that name is the dash.
      if (String.IsNullOrEmpty(cur)) cur = (ChName(ch) == "—" ? "" : ChName(ch));
      string v = Prompt.Show(this, "Ganti nama " + ChTag(ch), "Nama channel (kosongkan untuk nama otomatis):", cur);
      // Null means the dialog was dismissed, and the label stays as it was. An empty string still
      // goes to SetLabel.
      if (v == null) return;
      SetLabel(ch, v);
      MarkSave(); dirty = true; Invalidate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      // The timer is stopped before the state is saved and the engine is shut down.
      if (timer != null) timer.Stop();
      SaveState();
      eng.Shutdown();
      base.OnFormClosing(e);
    }

    /// <summary>
    /// Reads the route flag straight from the input's DSP but writes through eng.SetRoute.
    /// </summary>
    sealed class RouteBinding { public int In, Out; public MixerForm Owner; public bool Get() { return Owner.eng.Ins[In].Dsp.Route[Out]; } public void Set(bool v) { Owner.eng.SetRoute(In, Out, v); } }
    /// <summary>
    /// Every call reads Owner.eqBand again, so one binding follows whichever band is current. Each
    /// setter calls Touch after writing.
    /// </summary>
    sealed class EqBinding {   // current EQ band, in Hz/dB/Q terms
      public ChanDsp dsp; public MixerForm Owner;
      public float GetHz() { return dsp.EqHz[Owner.eqBand]; }
      public void SetHz(float v) { dsp.EqHz[Owner.eqBand] = v; dsp.Touch(); }
      public float GetDb() { return dsp.EqDb[Owner.eqBand]; }
      public void SetDb(float v) { dsp.EqDb[Owner.eqBand] = v; dsp.Touch(); }
      public float GetQ() { return dsp.EqQ[Owner.eqBand]; }
      public void SetQ(float v) { dsp.EqQ[Owner.eqBand] = v; dsp.Touch(); }
      public bool GetEqOn() { return dsp.EqOn; }
      public void SetEqOn(bool v) { dsp.EqOn = v; dsp.Touch(); }
      public bool GetBandOn() { return dsp.BandOn[Owner.eqBand]; }
      public void SetBandOn(bool v) { dsp.BandOn[Owner.eqBand] = v; dsp.Touch(); }
      public void Flat() { dsp.FlatEq(); }
      public bool GetHpfOn() { return dsp.HpfOn; }
      public void SetHpfOn(bool v) { dsp.HpfOn = v; dsp.Touch(); }
      public float GetHpfHz() { return dsp.HpfHz; }
      public void SetHpfHz(float v) { dsp.HpfHz = v; dsp.Touch(); }
    }
    /// <summary>
    /// Band is fixed, but every call looks up Owner.sel again, so the binding follows the selected
    /// channel. IsActive needs both the channel EQ and this band switched on. The N getters and
    /// setters convert values to and from normalized knob positions.
    /// </summary>
    sealed class BandBinding {   // one EQ band, set from the parameter page
      public MixerForm Owner; public int Band;
      public bool IsActive() { return Owner.Dsp(Owner.sel).EqOn && Owner.Dsp(Owner.sel).BandOn[Band]; }
      public bool GetOn() { return Owner.Dsp(Owner.sel).BandOn[Band]; }
      public void SetOn(bool v) { ChanDsp d = Owner.Dsp(Owner.sel); d.BandOn[Band] = v; d.Touch(); }
      public float GetQN() { return LogN(Owner.Dsp(Owner.sel).EqQ[Band], 0.3f, 8f); }
      public void SetQN(float n) { ChanDsp d = Owner.Dsp(Owner.sel); d.EqQ[Band] = LogV(n, 0.3f, 8f); d.Touch(); }
      public void ResetQ() { ChanDsp d = Owner.Dsp(Owner.sel); d.EqQ[Band] = ChanDsp.DefQ[Band]; d.Touch(); }
      public string QText() { return "Q " + Owner.Dsp(Owner.sel).EqQ[Band].ToString("0.00", CultureInfo.InvariantCulture); }
      public float GetHzN() { return LogN(Owner.Dsp(Owner.sel).EqHz[Band], 20f, 20000f); }
      public void SetHzN(float n) { ChanDsp d = Owner.Dsp(Owner.sel); d.EqHz[Band] = LogV(n, 20f, 20000f); d.Touch(); }
      public void ResetHz() { ChanDsp d = Owner.Dsp(Owner.sel); d.EqHz[Band] = ChanDsp.DefHz[Band]; d.Touch(); }
      public string HzText() { return FmtHz(Owner.Dsp(Owner.sel).EqHz[Band]); }
      public float GetDbN() { return LinN(Owner.Dsp(Owner.sel).EqDb[Band], -15f, 15f); }
      public void SetDbN(float n) { ChanDsp d = Owner.Dsp(Owner.sel); d.EqDb[Band] = LinV(n, -15f, 15f, 0.5f); d.Touch(); }
      public void ResetDb() { ChanDsp d = Owner.Dsp(Owner.sel); d.EqDb[Band] = 0f; d.Touch(); }
      public string DbText() { return FmtDb(Owner.Dsp(Owner.sel).EqDb[Band]); }
    }
  }

  static class Prompt {
    public static string Show(IWin32Window owner, string title, string text, string value) {
      using (Font font = new Font("Segoe UI", 9))
      using (Form f = new Form()) {
        f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
        f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
        f.AutoScaleDimensions = new SizeF(96, 96); f.AutoScaleMode = AutoScaleMode.Dpi; f.Font = font;
        f.BackColor = Color.FromArgb(0x1E, 0x20, 0x23); f.ForeColor = Color.White;
        f.ClientSize = new Size(340, 118);
        Label l = new Label { Text = text, Left = 12, Top = 12, Width = 316, ForeColor = Color.FromArgb(0xC8, 0xCD, 0xD4) };
        // MaxLength caps typed input at 28 characters. The value passed in is assigned through
        // Text.
        TextBox t = new TextBox {
          Left = 12, Top = 36, Width = 316, Text = value, MaxLength = 28,
          BackColor = Color.FromArgb(0x0E, 0x10, 0x13), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle
        };
        Button ok = new Button { Text = "Simpan", DialogResult = DialogResult.OK, Left = 168, Top = 76, Width = 76, Height = 28 };
        Button no = new Button { Text = "Batal", DialogResult = DialogResult.Cancel, Left = 252, Top = 76, Width = 76, Height = 28 };
        foreach (Button b in new Button[] { ok, no }) {
          b.FlatStyle = FlatStyle.Flat; b.BackColor = Color.FromArgb(0x3A, 0x3D, 0x42);
          b.ForeColor = Color.White; b.FlatAppearance.BorderColor = Color.FromArgb(0x14, 0x15, 0x17);
        }
        ok.BackColor = Color.FromArgb(0x27, 0xA0, 0x96);
        f.Controls.AddRange(new Control[] { l, t, ok, no });
        // Enter triggers Simpan and Esc triggers Batal through these properties.
        f.AcceptButton = ok; f.CancelButton = no;
        // Cancel, Esc and closing the window all return null. The form, its controls and its
        // font are disposed by the using blocks.
        return f.ShowDialog(owner) == DialogResult.OK ? t.Text.Trim() : null;
      }
    }
  }
}
