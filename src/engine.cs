/*
 * Connects eight stereo inputs to two stereo outputs through one Ring per input–output pair.
 * Capture workers hand each block to Push, which runs the input DSP, updates meters and writes to
 * the ring of every running, routed, non-blocked output. Render workers call Mix, which reads
 * those rings, applies input and output faders, runs the output DSP and hard-clips to ±1.
 * SetSource and SetOutput detach a channel's worker before stopping it and start a replacement;
 * SetSource also clears that input's rings.
 */
using System;

namespace TelviRia {
internal class Engine {
  public const int IN = 8;
  public const int OUT = 2;
  public readonly InChan[] Ins = new InChan[IN];
  public readonly OutChan[] Outs = new OutChan[OUT];
  readonly Ring[,] rings = new Ring[IN, OUT];

  // Fader: 0..1 position -> linear gain, piecewise in dB (-120 dB ... +10 dB, 0 dB at 0.75)
  static readonly float[] FP = { 0f, 0.125f, 0.25f, 0.375f, 0.5f, 0.625f, 0.75f, 0.875f, 1f };
  /// <summary>
  /// Pairs fader position FP[i] with level FD[i]; between breakpoints the level is interpolated in
  /// dB.
  /// </summary>
  static readonly float[] FD = { -120f, -40f, -30f, -20f, -10f, -5f, 0f, 5f, 10f };

  public Engine() {
    for (int i = 0; i < IN; i++) { Ins[i] = new InChan(); Ins[i].Index = i; }
    for (int o = 0; o < OUT; o++) {
      Outs[o] = new OutChan(); Outs[o].Index = o;
      Outs[o].Dsp.LimOn = true;
    }
    for (int i = 0; i < IN; i++) for (int o = 0; o < OUT; o++) rings[i, o] = new Ring(48000);
  }
  public static float FaderGain(float p) {
    // Positions at or below 0.001 are fully off. Below 0.125 the gain ramps linearly up to -40 dB,
    // so 0.06 gives 0.48·0.01 = 0.0048. Above that, 0.8 lies 0.4 of the way from 0 to 5 dB, giving
    // 2 dB ≈ 1.259.
    if (p <= 0.001f) return 0f;
    if (p < FP[1]) return p / FP[1] * DbToGain(-40f);   // linear ramp at the bottom
    for (int i = 1; i < FP.Length; i++)
      if (p <= FP[i]) { float t = (p - FP[i - 1]) / (FP[i] - FP[i - 1]); return DbToGain(FD[i - 1] + t * (FD[i] - FD[i - 1])); }
    return DbToGain(10f);
  }
  public static float DbToGain(float db) { return (float)Math.Pow(10, db / 20.0); }
  public static string FaderText(float p) {
    float g = FaderGain(p);
    // Gains at or below 1e-5 (-100 dB) display as minus infinity, and only values above 0.05 dB
    // get an explicit plus sign.
    if (g <= 0.00001f) return "-∞ dB";
    double db = 20 * Math.Log10(g);
    return (db > 0.05 ? "+" : "") + db.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";
  }

  // Loopback guard: input device may not be the current output virtual cable (feedback)
  public bool Blocked(InChan ic, OutChan oc) {
    // Empty device IDs or adapter names never match. Loopback inputs are blocked when capturing
    // the very device this output plays to. Mic inputs are blocked when they share an adapter with
    // the output and VirtualMic.IsVirtual accepts that adapter.
    string a = ic.ActiveDeviceId;
    if (ic.Src.Type == SrcType.Loopback && a.Length > 0 && a == oc.ActiveDeviceId) return true;
    string ad = ic.Adapter;
    if (ic.Src.Type == SrcType.Mic && ad.Length > 0 && ad == oc.Adapter && VirtualMic.IsVirtual(ad)) return true;
    return false;
  }

  // ---------- engine-side services used by workers ----------
  public void ClearOutRings(int o) { for (int i = 0; i < IN; i++) rings[i, o].Clear(); }
  public float RingMs(int i, int o) { return rings[i, o].FillMs; }
  public int RingUnderruns(int i, int o) { return rings[i, o].Underruns; }

  // Latency estimate: input chunk + ring fill + output buffer + both processing delays
  public float InputLatency(int i) {
    InChan ic = Ins[i];
    // Returns -1 unless the worker reports LIVE. The estimate uses the first output, in index
    // order, that is running, routed and not blocked, and is -1 if there is none.
    if (ic.Worker == null || ic.Worker.Status != "LIVE") return -1;
    for (int o = 0; o < OUT; o++) {
      OutChan oc = Outs[o];
      if (oc.Running && ic.Dsp.Route[o] && !Blocked(ic, oc))
        return ic.PeriodMs + rings[i, o].FillMs + oc.BufferMs + ic.Dsp.DelayMs + oc.Dsp.DelayMs;
    }
    return -1;
  }

  /// <summary>
  /// Clearing the ring drops audio buffered under the old routing, and Touch marks the input DSP as
  /// changed.
  /// </summary>
  public void SetRoute(int i, int o, bool on) { Ins[i].Dsp.Route[o] = on; rings[i, o].Clear(); Ins[i].Dsp.Touch(); }

  // Called from input worker: DSP -> peaks -> route to active outputs' rings
  public void Push(InChan ic, float[] buf, int n) {
    // Processing is in place, so the peaks and the rings both see the post-DSP signal, before any
    // fader.
    ic.Proc.Process(ic.Dsp, buf, n, false);
    float pk = 0, v;
    for (int i = 0; i < n; i++) { v = buf[i] < 0 ? -buf[i] : buf[i]; if (v > pk) pk = v; }
    // Peaks are only raised here. PeakPre is pre-fader, while Peak scales the same block peak by
    // the fader, since the fader itself is applied later in Mix. A block peak of 0.999 or more
    // counts as one clip.
    if (pk > ic.PeakPre) ic.PeakPre = pk;
    if (pk >= 0.999f) ic.Clips++;
    float postPk = pk * (ic.Mute ? 0f : ic.Gain);
    if (postPk > ic.Peak) ic.Peak = postPk;
    for (int o = 0; o < OUT; o++) {
      OutChan oc = Outs[o];
      if (!oc.Running || !ic.Dsp.Route[o] || Blocked(ic, oc)) continue;
      rings[ic.Index, o].Write(buf, n);
    }
  }

  // Called from output worker with the actual pull length: per-input pulls + fader + processing + limiter
  public void Mix(OutChan oc, float[] mix, float[] tmp, int frames) {
    // frames counts stereo frames, so len counts floats; mix and tmp must hold at least that many.
    int len = frames * 2;
    Array.Clear(mix, 0, len);
    for (int i = 0; i < IN; i++) {
      InChan ic = Ins[i];
      // An input contributes only while it has a worker and is routed here. Muted inputs and empty
      // reads are skipped, and only the got values actually read are summed.
      if (ic.Worker == null || !ic.Dsp.Route[oc.Index]) continue;
      int got = rings[i, oc.Index].Read(tmp, frames);
      if (got <= 0 || ic.Mute) continue;
      float g = ic.Gain;
      for (int k = 0; k < got; k++) mix[k] += tmp[k] * g;
    }
    float og = oc.Mute ? 0f : oc.Gain;
    float pl = 0, pr = 0, v;
    if (og != 1f) for (int i = 0; i < len; i++) mix[i] *= og;
    // The output DSP, including its limiter when enabled, runs after the output fader and before
    // the hard clip below.
    oc.Proc.Process(oc.Dsp, mix, len, true);
    bool clipped = false;
    for (int i = 0; i < len; i += 2) {
      float l = mix[i], r = mix[i + 1];
      // Any sample beyond ±0.999 flags the block, and it counts once per block. Samples are then
      // clamped to ±1.
      if (l > 0.999f || l < -0.999f || r > 0.999f || r < -0.999f) clipped = true;
      if (l > 1f) l = 1f; else if (l < -1f) l = -1f;
      if (r > 1f) r = 1f; else if (r < -1f) r = -1f;
      mix[i] = l; mix[i + 1] = r;
      v = l < 0 ? -l : l; if (v > pl) pl = v;
      v = r < 0 ? -r : r; if (v > pr) pr = v;
    }
    if (pl > oc.PeakL) oc.PeakL = pl;
    if (pr > oc.PeakR) oc.PeakR = pr;
    if (clipped) oc.Clips++;
  }

  // ---------- graph changes ----------
  public void SetSource(int i, SourceSpec s) {
    InChan ic = Ins[i];
    // The worker field is cleared before Stop, so Mix and InputLatency treat the input as inactive
    // while the old worker shuts down.
    CaptureWorker old = ic.Worker;
    ic.Worker = null;
    if (old != null) old.Stop();
    ic.Src = s ?? new SourceSpec();
    ic.ActiveDeviceId = ""; ic.Resolved = ""; ic.Adapter = ""; ic.Peak = 0; ic.PeriodMs = 0; ic.LowLatency = false;
    for (int o = 0; o < OUT; o++) rings[i, o].Clear();
    if (ic.Src.Type != SrcType.None) {
      CaptureWorker w = new CaptureWorker(this, ic, ic.Src);
      ic.Worker = w;
      w.Start("ZV-In" + (i + 1));
    }
  }
  public void SetOutput(int o, string id, string name) {
    OutChan oc = Outs[o];
    RenderWorker old = oc.Worker;
    oc.Worker = null;
    if (old != null) old.Stop();
    oc.DeviceId = id; oc.DeviceName = name ?? "";
    oc.ActiveDeviceId = ""; oc.Resolved = ""; oc.Adapter = "";
    oc.Running = false; oc.PeakL = oc.PeakR = 0; oc.BufferMs = 0; oc.LowLatency = false;
    // A null id leaves the output stopped with no worker.
    if (id != null) {
      RenderWorker w = new RenderWorker(this, oc, id);
      oc.Worker = w;
      w.Start("ZV-Out" + (o + 1));
    }
  }
  public string InStatus(int i) { CaptureWorker w = Ins[i].Worker; return w == null ? "OFF" : w.Status; }
  public string InError(int i) { CaptureWorker w = Ins[i].Worker; return w == null ? "" : w.Error; }
  public string OutStatus(int o) { RenderWorker w = Outs[o].Worker; return w == null ? "OFF" : w.Status; }
  public string OutError(int o) { RenderWorker w = Outs[o].Worker; return w == null ? "" : w.Error; }
  public void Shutdown() {
    // Each worker is detached before it is stopped, in the same order as SetSource and SetOutput.
    for (int i = 0; i < IN; i++) { CaptureWorker w = Ins[i].Worker; Ins[i].Worker = null; if (w != null) w.Stop(); }
    for (int o = 0; o < OUT; o++) { RenderWorker w = Outs[o].Worker; Outs[o].Worker = null; if (w != null) w.Stop(); }
  }
}
}
