/*
 * Implements the per-channel audio chain for interleaved stereo float buffers at a fixed 48 kHz.
 * BqCoef computes normalized biquad coefficients for shelves, peaks and Linkwitz-Riley crossover
 * sections, and Biquad runs one section over a buffer while keeping its state between calls.
 * ChanDsp holds the editable parameters, serializes them to a key:value string, and signals
 * changes by bumping Version through Touch. ChanProc belongs to one channel's worker and rebuilds
 * coefficients and time constants only when it sees a new Version. On each block it runs trim,
 * HPF, gate, crossover, EQ, compressor, delay and limiter in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviRia {

// One biquad section's coefficients (a0-normalized)
internal struct BqCoef {
  public double b0, b1, b2, a1, a2;
  public static BqCoef Identity() { return new BqCoef { b0 = 1, b1 = 0, b2 = 0, a1 = 0, a2 = 0 }; }
  /// <summary>
  /// Divides every coefficient by a0 so Biquad's difference equation and MagDb can both assume a
  /// leading denominator term of exactly 1.
  /// </summary>
  static BqCoef Norm(double b0, double b1, double b2, double a0, double a1, double a2) {
    return new BqCoef { b0 = b0 / a0, b1 = b1 / a0, b2 = b2 / a0, a1 = a1 / a0, a2 = a2 / a0 };
  }
  /// <summary>
  /// Clamps the frequency to between 10 Hz and 0.45·fs, and Q to at least 0.1, before computing
  /// cos(w0) and alpha. This keeps w0 below Nyquist and alpha finite; for example, f = 30000 at fs
  /// = 48000 becomes 21600 Hz.
  /// </summary>
  static void Prep(double fs, double f, double q, out double cs, out double alpha) {
    f = Math.Max(10, Math.Min(f, fs * 0.45));
    double w0 = 2 * Math.PI * f / fs;
    cs = Math.Cos(w0);
    alpha = Math.Sin(w0) / (2 * Math.Max(0.1, q));
  }
  public static BqCoef Peaking(double fs, double f, double q, double db) {
    double cs, al; Prep(fs, f, q, out cs, out al);
    // A is the square root of the linear gain: 6 dB gives A ≈ 1.413. At 0 dB A = 1, so numerator
    // and denominator match and the section passes audio unchanged.
    double A = Math.Pow(10, db / 40);
    return Norm(1 + al * A, -2 * cs, 1 - al * A, 1 + al / A, -2 * cs, 1 - al / A);
  }
  public static BqCoef LowShelf(double fs, double f, double q, double db) {
    double cs, al; Prep(fs, f, q, out cs, out al);
    double A = Math.Pow(10, db / 40);
    // t = 2·sqrt(A)·alpha is the shelf-shape term shared by numerator and denominator. HighShelf
    // mirrors this formula with the signs of the cs terms flipped.
    double t = 2 * Math.Sqrt(A) * al;
    return Norm(A * ((A + 1) - (A - 1) * cs + t), 2 * A * ((A - 1) - (A + 1) * cs), A * ((A + 1) - (A - 1) * cs - t),
      (A + 1) + (A - 1) * cs + t, -2 * ((A - 1) + (A + 1) * cs), (A + 1) + (A - 1) * cs - t);
  }
  public static BqCoef HighShelf(double fs, double f, double q, double db) {
    double cs, al; Prep(fs, f, q, out cs, out al);
    double A = Math.Pow(10, db / 40);
    double t = 2 * Math.Sqrt(A) * al;
    return Norm(A * ((A + 1) + (A - 1) * cs + t), -2 * A * ((A - 1) + (A + 1) * cs), A * ((A + 1) + (A - 1) * cs - t),
      (A + 1) - (A - 1) * cs + t, 2 * ((A - 1) - (A + 1) * cs), (A + 1) - (A - 1) * cs - t);
  }
  public static BqCoef HighPass(double fs, double f, double q) {     // RBJ: -3 dB at f for Q=0.7071
    double cs, al; Prep(fs, f, q, out cs, out al);
    return Norm((1 + cs) / 2, -(1 + cs), (1 + cs) / 2, 1 + al, -2 * cs, 1 - al);
  }
  public static BqCoef LowPass(double fs, double f, double q) {
    double cs, al; Prep(fs, f, q, out cs, out al);
    return Norm((1 - cs) / 2, 1 - cs, (1 - cs) / 2, 1 + al, -2 * cs, 1 - al);
  }
  // Linkwitz-Riley section Qs (cascaded Butterworth sections)
  public static double[] XoQs(int slope) {
    // Each returned Q becomes one second-order section. A single Q=0.5 section gives 12 dB/oct,
    // two Butterworth sections give 24 dB/oct, and two cascaded fourth-order Butterworth pairs
    // give 48 dB/oct. Any slope above 24 falls into the 48 case.
    if (slope <= 12) return new double[] { 0.5 };
    if (slope <= 24) return new double[] { 0.70710678, 0.70710678 };
    return new double[] { 0.5411961, 1.30656296, 0.5411961, 1.30656296 };
  }
  // Magnitude response in dB at freq f (for EQ curve display)
  public double MagDb(double f, double fs) {
    // Evaluates H(e^jw) directly: numerator and denominator are expanded with e^-jw = cos w - j
    // sin w, and their squared magnitudes are divided. The 1e-30 floors keep the division and the
    // log finite, and the identity section yields 0 dB.
    double w = 2 * Math.PI * f / fs;
    double c1 = Math.Cos(w), s1 = Math.Sin(w), c2 = Math.Cos(2 * w), s2 = Math.Sin(2 * w);
    double nr = b0 + b1 * c1 + b2 * c2, ni = -(b1 * s1 + b2 * s2);
    double dr = 1 + a1 * c1 + a2 * c2, di = -(a1 * s1 + a2 * s2);
    double m = ((nr * nr + ni * ni) / Math.Max(1e-30, dr * dr + di * di));
    return 10 * Math.Log10(Math.Max(1e-30, m));
  }
}

// One biquad stage (stereo interleaved buffers); denormal-flushed states
internal class Biquad {
  /// <summary>
  /// Starts as pass-through. Callers replace C wholesale, and the filter state is kept, so swapping
  /// coefficients does not by itself clear history.
  /// </summary>
  public BqCoef C = BqCoef.Identity();
  double z1L, z2L, z1R, z2R;
  public void Reset() { z1L = z2L = z1R = z2R = 0; }
  /// <summary>
  /// Runs transposed direct form II separately on the L and R samples of each interleaved pair. n
  /// counts floats, so it must be even and no larger than buf. Coefficients and state are copied to
  /// locals for the loop and written back at the end.
  /// </summary>
  public void Process(float[] buf, int n) {
    double b0 = C.b0, b1 = C.b1, b2 = C.b2, a1 = C.a1, a2 = C.a2;
    double l1 = z1L, l2 = z2L, r1 = z1R, r2 = z2R;
    for (int i = 0; i < n; i += 2) {
      double xl = buf[i];
      double y = b0 * xl + l1; l1 = b1 * xl - a1 * y + l2; l2 = b2 * xl - a2 * y;
      buf[i] = (float)y;
      double xr = buf[i + 1];
      y = b0 * xr + r1; r1 = b1 * xr - a1 * y + r2; r2 = b2 * xr - a2 * y;
      buf[i + 1] = (float)y;
    }
    // States smaller than 1e-20 are zeroed once per block, so a decaying tail settles to exactly 0
    // instead of lingering as subnormal values.
    if (Math.Abs(l1) < 1e-20) l1 = 0; if (Math.Abs(l2) < 1e-20) l2 = 0;
    if (Math.Abs(r1) < 1e-20) r1 = 0; if (Math.Abs(r2) < 1e-20) r2 = 0;
    z1L = l1; z2L = l2; z1R = r1; z2R = r2;
  }
}

// Per-channel (input or output) DSP parameters, shared with the UI (Version counter)
internal class ChanDsp {
  /// <summary>
  /// Defaults used by FlatEq, and by Load when a band key is missing; the instance EQ arrays start
  /// with the same values.
  /// </summary>
  public static readonly float[] DefHz = { 100f, 400f, 2500f, 8000f };
  public static readonly float[] DefQ = { 0.7f, 1f, 1f, 0.7f };
  /// <summary>
  /// Route[o] selects whether this channel feeds output o, one entry per output.
  /// </summary>
  public readonly bool[] Route = { true, true };
  public float TrimDb, HpfHz = 80f;
  public bool Invert, HpfOn;
  public bool EqOn = true;
  public readonly bool[] BandOn = { true, true, true, true };
  public readonly float[] EqHz = { 100f, 400f, 2500f, 8000f };
  public readonly float[] EqDb = new float[4];
  public readonly float[] EqQ = { 0.7f, 1f, 1f, 0.7f };
  public bool GateOn, CompOn;
  public float GateThr = -50f, GateRelMs = 150f;
  public float CompThr = -18f, CompRatio = 3f, CompAttMs = 10f, CompRelMs = 150f, CompMakeup;
  public bool LimOn;
  public float LimCeil = -1f, LimRelMs = 80f;
  public int XoMode;                 // 0 Off, 1 HP, 2 LP, 3 BP
  public float XoHpHz = 100f, XoLpHz = 100f;
  public int XoSlope = 24;           // 12 / 24 / 48 dB/oct
  public float DelayMs;
  /// <summary>
  /// ChanProc rebuilds its derived values only when Version differs from its cached copy. Trim,
  /// filters, time constants and delay therefore change only after a Touch. Invert, the on/off
  /// switches and the compressor threshold, ratio and makeup are read live on every block.
  /// </summary>
  public volatile int Version;
  public void Touch() { Version++; }
  public void FlatEq() { for (int i = 0; i < 4; i++) { EqDb[i] = 0; EqHz[i] = DefHz[i]; EqQ[i] = DefQ[i]; BandOn[i] = true; } Touch(); }
  /// <summary>
  /// Writes each parameter as key:value; with invariant-culture numbers of up to three decimals and
  /// bools as 1 or 0, e.g. trim:-3.5;inv:0;r0:1;. Int fields go through the float writer.
  /// </summary>
  public string Save() {
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    Action<string, float> f = (k, v) => { sb.Append(k).Append(':').Append(v.ToString("0.###", CultureInfo.InvariantCulture)).Append(';'); };
    Action<string, bool> b = (k, v) => { sb.Append(k).Append(':').Append(v ? '1' : '0').Append(';'); };
    f("trim", TrimDb); b("inv", Invert); b("r0", Route[0]); b("r1", Route[1]);
    b("hpf", HpfOn); f("hpfhz", HpfHz); b("eq", EqOn);
    for (int i = 0; i < 4; i++) { b("bon" + i, BandOn[i]); f("f" + i, EqHz[i]); f("g" + i, EqDb[i]); f("q" + i, EqQ[i]); }
    b("gate", GateOn); f("gthr", GateThr); f("grel", GateRelMs);
    b("comp", CompOn); f("cthr", CompThr); f("crat", CompRatio); f("catt", CompAttMs); f("crel", CompRelMs); f("cmk", CompMakeup);
    b("lim", LimOn); f("lceil", LimCeil); f("lrel", LimRelMs);
    f("xo", XoMode); f("xhp", XoHpHz); f("xlp", XoLpHz); f("xsl", XoSlope); f("dly", DelayMs);
    return sb.ToString();
  }
  /// <summary>
  /// Parses the Save format leniently. Segments without a colon after the first character, or with
  /// unparsable numbers, are skipped, and a repeated key keeps its last value. Missing keys fall
  /// back to defaults rather than keeping current values, except lim, which keeps LimOn. Numbers
  /// are clamped to fixed ranges, NaN counts as missing, and any nonzero value reads as true.
  /// </summary>
  public void Load(string s) {
    if (string.IsNullOrEmpty(s)) return;
    Dictionary<string, float> kv = new Dictionary<string, float>();
    foreach (string part in s.Split(';')) {
      int ci = part.IndexOf(':');
      float v;
      if (ci > 0 && float.TryParse(part.Substring(ci + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) kv[part.Substring(0, ci)] = v;
    }
    Func<string, float, float, float, float> f = (key, def, min, max) => { float v; return kv.TryGetValue(key, out v) && !float.IsNaN(v) ? Math.Max(min, Math.Min(max, v)) : def; };
    Func<string, bool, bool> b = (key, def) => { float v; return kv.TryGetValue(key, out v) ? v != 0 : def; };
    TrimDb = f("trim", 0, -24, 24); Invert = b("inv", false); Route[0] = b("r0", true); Route[1] = b("r1", true);
    HpfOn = b("hpf", false); HpfHz = f("hpfhz", 80, 20, 400);
    EqOn = b("eq", true);
    for (int i = 0; i < 4; i++) {
      BandOn[i] = b("bon" + i, true); EqHz[i] = f("f" + i, DefHz[i], 20, 20000); EqDb[i] = f("g" + i, 0, -15, 15); EqQ[i] = f("q" + i, DefQ[i], 0.3f, 8);
    }
    GateOn = b("gate", false); GateThr = f("gthr", -50, -80, 0); GateRelMs = f("grel", 150, 10, 1000);
    CompOn = b("comp", false); CompThr = f("cthr", -18, -60, 0); CompRatio = f("crat", 3, 1, 20); CompAttMs = f("catt", 10, 0.1f, 100);
    CompRelMs = f("crel", 150, 10, 1000); CompMakeup = f("cmk", 0, 0, 24);
    LimOn = b("lim", LimOn); LimCeil = f("lceil", -1, -24, 0); LimRelMs = f("lrel", 80, 10, 1000);
    XoMode = (int)f("xo", 0, 0, 3); XoHpHz = f("xhp", 100, 20, 2000); XoLpHz = f("xlp", 100, 40, 20000);
    // The slope snaps to 12, 24 or 48: a stored 13 becomes 24, and 30 becomes 48.
    int sl = (int)f("xsl", 24, 12, 48); XoSlope = sl <= 12 ? 12 : (sl <= 24 ? 24 : 48);
    DelayMs = f("dly", 0, 0, 1000);
    Touch();
  }
  // Biquad chain built from current EQ (+ optional input HPF)
  public List<BqCoef> EqChain(bool output, bool withHpf) {
    // Builds the list at a fixed 48 kHz, in the same order ChanProc applies HPF and EQ. Unlike
    // ChanProc, it keeps enabled bands even at 0 dB gain. The HPF is included only for inputs, and
    // only when withHpf is set.
    List<BqCoef> l = new List<BqCoef>();
    double fs = 48000;
    if (!output && withHpf && HpfOn) l.Add(BqCoef.HighPass(fs, HpfHz, 0.70710678));
    if (EqOn) for (int i = 0; i < 4; i++) if (BandOn[i]) {
      // Band 0 is always a low shelf, band 3 a high shelf, and bands 1 and 2 peaking filters.
      BqCoef c = i == 0 ? BqCoef.LowShelf(fs, EqHz[0], EqQ[0], EqDb[0]) : i == 3 ? BqCoef.HighShelf(fs, EqHz[3], EqQ[3], EqDb[3]) : BqCoef.Peaking(fs, EqHz[i], EqQ[i], EqDb[i]);
      l.Add(c);
    }
    return l;
  }
  public List<BqCoef> XoChain() {
    List<BqCoef> l = new List<BqCoef>();
    double fs = 48000, q;
    // Mode 1 adds only the high-pass sections, mode 2 only the low-pass ones, and mode 3 both, so
    // a 48 dB/oct band-pass yields eight sections. Any other mode returns an empty list.
    if (XoMode == 1 || XoMode == 3) foreach (double qq in BqCoef.XoQs(XoSlope)) { q = qq; l.Add(BqCoef.HighPass(fs, XoHpHz, q)); }
    if (XoMode == 2 || XoMode == 3) foreach (double qq in BqCoef.XoQs(XoSlope)) { q = qq; l.Add(BqCoef.LowPass(fs, XoLpHz, q)); }
    return l;
  }
}

// All per-channel processing state (EQ, HPF, gate, comp, limiter, delay...)
// Runs on that channel's worker thread; refreshes coefficients when Version changes.
internal class ChanProc {
  const double FS = 48000;
  const int DELAY_FRAMES = 48064;   // ~1 s buffer => max delay 1000 ms (allocation fixed)
  /// <summary>
  /// Starts at -1 so the first Process call always runs Update, since a fresh ChanDsp has Version
  /// 0.
  /// </summary>
  int ver = -1;
  float trim = 1;
  readonly Biquad hpf = new Biquad();
  readonly Biquad[] eq = { new Biquad(), new Biquad(), new Biquad(), new Biquad() };
  readonly bool[] eqAct = new bool[4];
  readonly Biquad[] xo = new Biquad[8];
  bool hpfAct;
  int xoN;
  /// <summary>
  /// Signature of the current crossover topology, mode·100 + slope (e.g. 324 for band-pass at 24
  /// dB/oct); filter state is reset only when it changes.
  /// </summary>
  int xoSig = -1;
  // gate
  float gateG = 1, gateAtt, gateRel, gateThr;
  int gateHold;
  public volatile bool GateOpen = true;
  // comp + limiter
  double compEnv, compAtt, compRel;
  float limG = 1, limRel, limCeil;
  public volatile float GrComp, GrLim;
  // delay
  float[] dl;
  int dlW, dlN;
  public ChanProc() { for (int i = 0; i < xo.Length; i++) xo[i] = new Biquad(); }
  static float DbLin(double db) { return (float)Math.Pow(10, db / 20); }
  /// <summary>
  /// One-pole smoothing coefficient per stereo frame for a time constant in ms. For example, 10 ms
  /// is 480 frames, giving exp(-1/480) ≈ 0.99792; times under 0.01 ms are raised to 0.01.
  /// </summary>
  static float Coef(double ms) { return (float)Math.Exp(-1.0 / (Math.Max(0.01, ms) * 0.001 * FS)); }
  /// <summary>
  /// Stores the Version before reading anything else, so a Touch that lands mid-update triggers
  /// another Update on the next block.
  /// </summary>
  void Update(ChanDsp p, bool output) {
    ver = p.Version;
    trim = DbLin(p.TrimDb);
    hpfAct = !output && p.HpfOn;
    if (hpfAct) hpf.C = BqCoef.HighPass(FS, p.HpfHz, 0.70710678);
    for (int i = 0; i < 4; i++) {
      // Bands within ±0.05 dB of flat are bypassed entirely, and their Biquad state is left as it
      // was.
      eqAct[i] = p.EqOn && p.BandOn[i] && Math.Abs(p.EqDb[i]) > 0.05f;
      if (eqAct[i]) {
        Biquad b = eq[i];
        if (i == 0) b.C = BqCoef.LowShelf(FS, p.EqHz[0], p.EqQ[0], p.EqDb[0]);
        else if (i == 3) b.C = BqCoef.HighShelf(FS, p.EqHz[3], p.EqQ[3], p.EqDb[3]);
        else b.C = BqCoef.Peaking(FS, p.EqHz[i], p.EqQ[i], p.EqDb[i]);
      }
    }
    int sig = output ? p.XoMode * 100 + p.XoSlope : 0;
    List<BqCoef> cs = output ? p.XoChain() : new List<BqCoef>();
    // Resetting only on a topology change lets frequency edits take effect without clearing state,
    // while a mode or slope change restarts the sections from zero.
    if (sig != xoSig) { for (int k = 0; k < xo.Length; k++) xo[k].Reset(); xoSig = sig; }
    xoN = Math.Min(cs.Count, xo.Length);
    for (int k = 0; k < xoN; k++) xo[k].C = cs[k];
    gateThr = DbLin(p.GateThr);
    gateAtt = Coef(1);                  // ~1 ms open
    // Dividing by ln(10^4) ≈ 9.21 makes the gain fall by a factor of about 0.0001 within
    // GateRelMs, which is the closed-gate target used in Gate.
    gateRel = Coef(p.GateRelMs / 9.21); // -80 dB over release time
    compAtt = Coef(p.CompAttMs); compRel = Coef(p.CompRelMs);
    limCeil = DbLin(p.LimCeil);
    limRel = Coef(p.LimRelMs);
    // Delay in frames: 10 ms rounds to 480. The buffer is allocated on the first nonzero delay and
    // holds both channels interleaved.
    int df = (int)Math.Round(p.DelayMs * FS / 1000);
    if (df > 0 && dl == null) dl = new float[DELAY_FRAMES * 2];
    if (df > 0 && dlN == 0 && dl != null) Array.Clear(dl, 0, dl.Length);   // enabling from 0 -> clear stale samples
    // The delay is capped at DELAY_FRAMES - 1 = 48063 frames, so the read slot never coincides
    // with the write slot; 1000 ms needs 48000.
    dlN = Math.Min(df, DELAY_FRAMES - 1);   // clamp to buffer
  }
  public void Process(ChanDsp p, float[] buf, int n, bool output) {
    // Derived values refresh at the start of a block, so parameter changes take effect at block
    // granularity.
    if (p.Version != ver) Update(p, output);
    float g = p.Invert ? -trim : trim;
    // Trim and polarity are folded into one gain, and the multiply is skipped when that gain is
    // exactly 1.
    if (g != 1) for (int i = 0; i < n; i++) buf[i] *= g;
    if (hpfAct) hpf.Process(buf, n);
    // GateOpen is forced true whenever the gate is not running, so it never reports a stale closed
    // state.
    if (!output && p.GateOn) Gate(buf, n); else GateOpen = true;
    for (int k = 0; k < xoN; k++) xo[k].Process(buf, n);
    for (int i = 0; i < 4; i++) if (eqAct[i]) eq[i].Process(buf, n);
    if (p.CompOn) Comp(buf, n, p); else GrComp = 0;
    if (dlN > 0) Delay(buf, n);
    if (output && p.LimOn) Limit(buf, n); else GrLim = 0;
  }
  void Gate(float[] buf, int n) {
    float g = gateG, thr = gateThr, att = gateAtt, rel = gateRel;
    int hold = gateHold;
    const int holdMax = 2400;   // 50 ms
    // Detection uses the louder of L and R in each frame, and both channels get the same gain, so
    // the stereo balance is not shifted.
    for (int i = 0; i < n; i += 2) {
      float a = buf[i] < 0 ? -buf[i] : buf[i];
      float b = buf[i + 1] < 0 ? -buf[i + 1] : buf[i + 1];
      if (b > a) a = b;
      // Any frame above threshold re-arms a 2400-frame hold (50 ms at 48 kHz); the gate starts
      // closing only after the hold counts down to zero.
      if (a > thr) hold = holdMax; else if (hold > 0) hold--;
      float tg = hold > 0 ? 1f : 0.0001f;
      // Rising gain glides toward the target with the fast attack coefficient, and falling gain
      // with the release coefficient.
      g = tg > g ? tg + (g - tg) * att : tg + (g - tg) * rel;
      buf[i] *= g; buf[i + 1] *= g;
    }
    gateG = g; gateHold = hold; GateOpen = g > 0.5f;
  }
  void Comp(float[] buf, int n, ChanDsp p) {
    // slope is the fraction of the overshoot that is removed: ratio 3 gives 2/3, and a ratio of 1
    // or below gives 0, meaning no compression.
    double thr = p.CompThr, slope = 1 - 1.0 / Math.Max(1, (double)p.CompRatio);
    double knee = 6, makeup = p.CompMakeup;
    double env = compEnv, at = compAtt, re = compRel;
    double maxGr = 0;
    for (int i = 0; i < n; i += 2) {
      float la = buf[i] < 0 ? -buf[i] : buf[i];
      float lb = buf[i + 1] < 0 ? -buf[i + 1] : buf[i + 1];
      if (lb > la) la = lb;
      double x = la > 1e-6f ? 20 * Math.Log10(la) : -120;
      double over = x - thr;
      double gr;   // reduction in dB (positive)
      // Uses a 6 dB soft knee centred on the threshold. With threshold -18 and ratio 3, a -6 dB
      // peak is 12 dB over and gets 8 dB of reduction. Exactly at threshold, t = 3 gives 2/3·9/12
      // = 0.5 dB, and the quadratic meets the straight line at the knee edges.
      if (over <= -knee / 2) gr = 0;
      else if (over >= knee / 2) gr = over * slope;
      else { double t = over + knee / 2; gr = slope * t * t / (2 * knee); }
      // Rising reduction follows the attack coefficient and falling reduction the release
      // coefficient, with smoothing done in the dB domain.
      env = gr > env ? at * env + (1 - at) * gr : re * env + (1 - re) * gr;   // env = gain reduction dB
      // 0.11512925464970229 is ln(10)/20, so exp(x·ln10/20) equals 10^(x/20).
      float gl = (float)Math.Exp((makeup - env) * 0.11512925464970229);      // makeup - GR, in dB -> linear
      buf[i] *= gl; buf[i + 1] *= gl;
      if (env > maxGr) maxGr = env;
    }
    // Residual reduction below 1e-9 dB is zeroed. GrComp reports the largest reduction in the
    // block, not the final one.
    compEnv = env < 1e-9 ? 0 : env;
    GrComp = (float)maxGr;
  }
  void Delay(float[] buf, int n) {
    int cap = DELAY_FRAMES, w = dlW, dmax = dlN;
    for (int i = 0; i < n; i += 2) {
      // Reads the frame written dlN frames earlier, wrapping at DELAY_FRAMES, before overwriting
      // the write slot with the current input.
      int r = w - dmax; if (r < 0) r += cap;
      float l = dl[r * 2], rr = dl[r * 2 + 1];
      dl[w * 2] = buf[i]; dl[w * 2 + 1] = buf[i + 1];
      buf[i] = l; buf[i + 1] = rr;
      if (++w >= cap) w = 0;
    }
    dlW = w;
  }
  void Limit(float[] buf, int n) {
    float ceil = limCeil, g = limG, rel = limRel;
    float minG = 1f;
    for (int i = 0; i < n; i += 2) {
      float a = buf[i] < 0 ? -buf[i] : buf[i];
      float b = buf[i + 1] < 0 ? -buf[i + 1] : buf[i + 1];
      if (b > a) a = b;
      // Target gain brings the louder channel exactly to the ceiling. Reductions apply instantly
      // with no look-ahead, while recovery follows the release coefficient. For example, a 2.0
      // peak with a -1 dB ceiling (≈0.891) needs a gain of about 0.446.
      float tg = a > ceil ? ceil / a : 1f;
      g = tg < g ? tg : tg + (g - tg) * rel;
      buf[i] *= g; buf[i + 1] *= g;
      if (g < minG) minG = g;
    }
    limG = g;
    // Reports the deepest reduction in the block in positive dB, or 0 when the gain stayed within
    // 0.9999 of unity.
    GrLim = minG < 0.9999f ? (float)(-20 * Math.Log10(minG)) : 0;
  }
}
}
