using System;
using System.Drawing;

namespace TelviRia {
  // один класс для всех контролов: кнопка / LED /
  // MUTE / ручка / фейдер / ЖК-дисплей.
  class Ctl {
    /// <summary>
    /// Kind holds one of these codes; a single class covers every control type, so fields below
    /// apply only to some kinds.
    /// </summary>
    public const int BTN = 0, LED = 1, MUTE = 2, KNOB = 3, FADER = 4, LCD = 5;
    public int Kind;
    public string Label = "";
    /// <summary>
    /// Ch of -1 targets the master bus instead of a channel.
    /// </summary>
    public int Ch = -1;          // -1 = мастер
    public int Idx = -1;         // page index of a tab on the main display
    public int Pid;              // id of the panel the control sits on
    public RectangleF R;
    public float Val = 0.5f;     // ручка/фейдер
    public string Caption; public bool On; public bool Big; // btn/led
    public Color Accent = Color.Empty;                       // led/mute/tinted btn
    public float Radius = 4; public int Band = -1;           // btn shape (angled = feq band)
    // generic hooks: the panel owns the data, the control only paints + routes.
    public Func<float> GetN;        // slider 0..1
    public Action<float> SetN;      // 0..1; mouse-wheel uses this too
    public Action Reset;            // dbl-click / right-click
    /// <summary>
    /// GetOn and SetOn let the panel own toggle state, so the control never caches On itself.
    /// </summary>
    public Func<bool> GetOn;        // button / led / lcd / togg
    public Action<bool> SetOn;      // left-click toggles
    public Func<int> PageOf;
    public Func<string> ValText;    // numeric value display
    public Func<bool> Active;       // label/ring: lit when overlay/panel active
  }
}
