using System.Drawing;
using Xunit;

namespace TelviRia.Tests {
    public class LayoutTests {
        [Fact]
        public void HeaderDragMovesThePanel() {
            Rig.Card();
            MixerForm f = Rig.Form(false);
            Panel p = Rig.Panels(f)[5];
            RectangleF r0 = p.Rect;
            Rig.Drag(f, new PointF(r0.X + 40, r0.Y + 10), new PointF(r0.X - 200, r0.Y + 310));
            Assert.True(p.Rect.X < r0.X - 150);
            Assert.True(p.Rect.Y > r0.Y + 250);
        }
    }
}
