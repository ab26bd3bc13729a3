/*
 * A stereo-interleaved float ring shared by one writer and one reader under a single lock, which
 * resamples on read to absorb clock drift. Write appends and, when the ring is full, discards the
 * oldest samples. Read returns nothing until one request plus a safety margin is buffered. After
 * that it interpolates linearly at a ratio adjusted every ~250 ms from the lowest fill seen. An
 * underrun unprimes the ring and widens the margin.
 */
using System;

namespace TelviRia {
    class Ring {
        const int BASE_SAFETY = 48;                // ~1 ms @48k tiap periode - pertahanan klik UWP/exclusive
        /// <summary>
        /// Upper bound for safety in frames.
        /// </summary>
        const int MAX_SAFETY = 480;
        const int WINDOW = 48000 / 4;              // evaluasi drift tiap ~250 ms (terakumulasi, bukan per-buffer)
        readonly float[] buf;
        readonly int cap;
        /// <summary>
        /// r and count are in floats, two per frame.
        /// </summary>
        int r, count;
        /// <summary>
        /// Fractional part of the read position, carried from one Read to the next.
        /// </summary>
        double frac;
        double ratio = 1.0;
        int safety = BASE_SAFETY;
        bool primed;
        int minAfter = int.MaxValue;
        int winFrames;
        float fill;
        readonly object lk = new Object();
        public int Underruns;
        /// <summary>
        /// Capacity is rounded down to an even number so frames never straddle it: 9601 becomes
        /// 9600.
        /// </summary>
        public Ring(int samples) { cap = samples & ~1; buf = new float[cap]; }
        /// <summary>
        /// Smoothed fill at 48 frames per ms; 0 while unprimed.
        /// </summary>
        public float FillMs { get { return primed ? fill / 48f : 0f; } }
        public void Clear() {
            lock (lk) { r = count = 0; frac = 0; ratio = 1; primed = false; safety = BASE_SAFETY; minAfter = int.MaxValue; winFrames = 0; fill = 0; }
        }
        public void Write(float[] src, int n) {
            lock (lk) {
                int skip = 0;
                if (n > cap) { skip = n - cap; n = cap; }       // overrun hard-cap
                int ov = count + n - cap;
                // When the data would overflow, the oldest ov samples are skipped by moving r
                // forward.
                if (ov > 0) { r = (r + ov) % cap; count -= ov; }
                int pos = (r + count) % cap;
                int first = Math.Min(n, cap - pos);
                Array.Copy(src, skip, buf, pos, first);
                if (n > first) Array.Copy(src, skip + first, buf, 0, n - first);
                count += n;
            }
        }
        void Drop(int frames) { r = (r + frames * 2) % cap; count -= frames * 2; }
        public int Read(float[] dst, int frames) {
            lock (lk) {
            int avail = count >> 1;
            if (!primed) {
                // Priming trims any excess above frames + safety to keep latency low: with 1000
                // buffered, 480 requested and safety 48, 472 frames are dropped.
                if (avail < frames + safety) return 0;
                int over = avail - (frames + safety);
                if (over > 0) { Drop(over); avail -= over; }
                primed = true; frac = 0; ratio = 1; minAfter = int.MaxValue; winFrames = 0;
                fill = safety + frames * 0.5f;
            }
            double last = frac + (frames - 1) * ratio;
            // Interpolation also needs the frame after the last position: ratio 1.001, frac 0 and
            // 480 frames give last 479.479 and need 481.
            int need = (int)last + 2;
            if (avail < need) {
                int a = Math.Min(avail, frames);
                int first = Math.Min(a * 2, cap - r);            // bersihkan tail lama agar tak ada PLC berulang
                Array.Copy(buf, r, dst, 0, first);
                if (a * 2 > first) Array.Copy(buf, 0, dst, first, a * 2 - first);
                Drop(a);
                primed = false; Underruns++;
                // Each underrun widens safety by 48, up to 480.
                safety = Math.Min(safety + BASE_SAFETY, MAX_SAFETY);
                return a * 2;                                     // remainder bersih + sisanya sunyi (Mix)
            }
            double x = frac;
            for (int k = 0, p = 0; k < frames; k++, p += 2, x += ratio) {
                int i0 = (int)x, ri = r + i0 * 2;
                if (ri >= cap) ri -= cap;
                int ri1 = ri + 2; if (ri1 >= cap) ri1 -= cap;
                float f = (float)(x - i0);
                float l = buf[ri], rg = buf[ri + 1];
                dst[p] = l + (buf[ri1] - l) * f;
                dst[p + 1] = rg + (buf[ri1 + 1] - rg) * f;
            }
            int consumed = (int)x;
            frac = x - consumed;
            Drop(consumed);
            int after = count >> 1;
            fill = fill * 0.97f + (after + frames * 0.5f) * 0.03f;   // EMA prime-level agregat
            if (after < minAfter) minAfter = after;
            winFrames += frames;
            if (winFrames >= WINDOW) {
                int surplus = minAfter - safety;                  // invarian: sisa > safety terus
                // Over 240 spare frames at the window's lowest point are dropped at once;
                // otherwise the ratio shifts 40 ppm per spare frame, within ±2000 ppm, so a
                // surplus of 25 gives 1.001 and a negative surplus slows reading.
                if (surplus > 240) { Drop(surplus); ratio = 1; }
                else {
                    double rr = 1.0 + Math.Max(-0.002, Math.Min(0.002, surplus * 0.00004));  // ±2000 ppm agregat
                    ratio = rr;
                }
                // After a window with spare data, safety shrinks by 8 frames, but never below 48.
                if (surplus > 24 && safety > BASE_SAFETY) safety -= BASE_SAFETY / 6;
                minAfter = int.MaxValue; winFrames = 0;
            }
            return frames * 2;
            }
        }
    }
}
