using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelviRia {
// A list row (mic/source/output).
class ListItem {
  public string Text = "", Sub = "";
  public Color SubColor = Color.Gray;
  public bool Header, IsOut, Current;
  public SourceSpec Spec;
  public string OutName = "", OutId;
  public RectangleF R;
  /// <summary>
  /// Act is set on header rows, where a click collapses or expands that section.
  /// </summary>
  public Action Act;                    // Header row click (per-section collapse toggle)
  /// <summary>
  /// Rows with Visible false belong to a collapsed group and are skipped in layout and paint.
  /// </summary>
  public bool Visible;                   // false = группа закрыта -> пропускается layout/paint
}

class DParam {
  public const int SLIDER = 0, TOGGLE = 1, CHOICE = 2, BUTTON = 3, LABEL = 4;
  public int Type; public string Label = ""; public RectangleF R;
  public Color Color = Color.Empty; public string Sub; public bool Center, Wrap;
  /// <summary>
  /// Disabled hides the value and dot since there is no data; Dim only lowers emphasis.
  /// </summary>
  public bool Disabled, Dim;   // схлопывание: Disabled = нет данных (значение/точка не рисуются),
                               // Dim = строка тусклее (нет подсветки/сабтитра/прогресса)
  public float Min, Max = 1, Def, Step, WheelStep; public bool Log;
  public float LabelW = 58, ValueW = 70;  // per-row column widths
  public Func<float> Get; public Action<float> Set;
  public Func<float, string> Fmt;
  public Func<bool> GetB; public Action<bool> SetB;
  public string[] Options; public Func<int> GetI; public Action<int> SetI;
  public Action Click;
  public string OnText, OffText;  // toggle pill text (choice: button labels)
  /// <summary>
  /// RouteIn and RouteOut of -1 mean no route; a routing toggle names its own, so it can show
  /// when the engine blocks that route against echo.
  /// </summary>
  public int RouteIn = -1, RouteOut = -1;   // input/output of a routing toggle
}

// One strip's geometry in its panel body: slot width and left edge, centre, fader x, height,
// fader travel and meter span.
struct StripGeo { public float W, X0, Cx, Sx, H, FTop, FBot, MTop, MBot; }

// Native menu colors (ContextMenuStrip otherwise renders light); Win7 only respects ProfessionalColorTable.
class DarkMenuColors : ProfessionalColorTable {
  /// <summary>
  /// Unpacks 0xRRGGBB into an opaque Color, so every value below needs only six hex digits.
  /// </summary>
  private static Color H(int v) { return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255); }
  public override Color ToolStripDropDownBackground { get { return H(0x1E2023); } }
  public override Color ImageMarginGradientBegin { get { return H(0x1E2023); } }
  public override Color ImageMarginGradientMiddle { get { return H(0x1E2023); } }
  public override Color ImageMarginGradientEnd { get { return H(0x1E2023); } }
  public override Color MenuBorder { get { return H(0x3A3D42); } }
  public override Color MenuItemBorder { get { return H(0x27D3C3); } }
  public override Color MenuItemSelected { get { return H(0x203C3C); } }
  public override Color MenuItemSelectedGradientBegin { get { return H(0x203C3C); } }
  public override Color MenuItemSelectedGradientEnd { get { return H(0x203C3C); } }
  public override Color MenuItemPressedGradientBegin { get { return H(0x203C3C); } }
  public override Color MenuItemPressedGradientEnd { get { return H(0x203C3C); } }
  public override Color SeparatorDark { get { return H(0x3A3D42); } }
  public override Color SeparatorLight { get { return H(0x1E2023); } }
  /// <summary>
  /// Check backgrounds reuse the accent colour of the item border so checked marks match selection.
  /// </summary>
  public override Color CheckBackground { get { return H(0x27D3C3); } }
  public override Color CheckSelectedBackground { get { return H(0x27D3C3); } }
  public override Color CheckPressedBackground { get { return H(0x27D3C3); } }
}

}
