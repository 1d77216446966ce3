/*
 * Checks how VisibleBounds.Recover keeps, clamps or recentres window bounds against two screen
 * areas, the third argument being the primary area's index.
 */
using System.Windows;
using Xunit;

namespace WorkMonitor.Tests {
public class ScreenTests {
    [Fact]
    public void VisibleBoundsRecover() {
        Rect[] areas = { new Rect(-1280, 0, 1280, 720), new Rect(0, 0, 1600, 860) };
        Assert.True(VisibleBounds.Recover(new Rect(-1200, 50, 600, 400), areas, 1) == new Rect(-1200, 50, 600, 400), "bounds inside an area are kept");
        // Overlap is 400×260 with the second area versus 200×120 with the first, so y is clamped
        // to 860−400=460.
        Assert.True(VisibleBounds.Recover(new Rect(-200, 600, 600, 400), areas, 1) == new Rect(0, 460, 600, 400), "partly visible bounds are clamped into the area they overlap most");
        // Centred: (1600−600)/2=500 and (860−400)/2=230.
        Assert.True(VisibleBounds.Recover(new Rect(5000, 5000, 600, 400), areas, 1) == new Rect(500, 230, 600, 400), "wholly off-screen bounds are centred on the primary area");
        Assert.True(VisibleBounds.Recover(Rect.Empty, areas, 1) == new Rect(250, 0, 1100, 860), "invalid bounds are centred on the primary area");
    }
}
}
