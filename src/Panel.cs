using System.Drawing;

namespace TelviRia {
  // One app window: title strip + body rect.
  class Panel {
    public const float HDR = 22f;
    public int Id;
    public string Title;
    public bool Flex;               // design=Sx*Sy content size (auto-fit by window rect)
    public SizeF Design;            // meaningful when Flex
    public SizeF MinBody;           // optional design-body control bounds for Reset 100%
    /// <summary>
    /// Rect is the full window in pixels, header strip included; the body starts HDR below Rect.Y.
    /// </summary>
    public RectangleF N, DefaultN, OldN, Rect;      // Rect = body px (header is above N.Y)
    public bool Visible = true;
    /// <summary>
    /// Content maps to canvas as px = T + cont * S, so S must stay nonzero for ToLocal; at Tx=10,
    /// S=2, content x 5 lands at 20.
    /// </summary>
    public float Tx, Ty, S = 1;      // px = T+cont*S
    public RectangleF Header { get { return new RectangleF(Rect.X, Rect.Y, Rect.Width, HDR); } }
    public RectangleF Body   { get { return new RectangleF(Rect.X, Rect.Y + HDR, Rect.Width, Rect.Height - HDR); } }
    public RectangleF CloseBtn { get { return new RectangleF(Rect.Right - 20, Rect.Y + 3, 16, 16); } }
    public RectangleF FloatBtn { get { return new RectangleF(Rect.Right - 40, Rect.Y + 3, 16, 16); } }
    /// <summary>
    /// Below 130 px wide the float button would crowd the close button, so it is hidden.
    /// </summary>
    public bool HasFloat { get { return Rect.Width >= 130; } }
    /// <summary>
    /// ToLocal inverts ToCanvas: canvas 20 with Tx=10, S=2 gives content 5.
    /// </summary>
    public PointF ToLocal(PointF p) { return new PointF((p.X - Tx) / S, (p.Y - Ty) / S); }
    public RectangleF ToCanvas(RectangleF r) { return new RectangleF(Tx + r.X * S, Ty + r.Y * S,
      r.Width * S, r.Height * S); }
  }
}
