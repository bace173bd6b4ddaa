/*
 * Checks that a headless window created with an explicit Position reports exactly that point as
 * its position.
 */
using JalleDor.Platform;

namespace JalleDor.Headless.Tests;

public class WindowPlacementTests
{
    [Fact]
    public void AnExplicitPositionIsTheWindowsTopLeftCorner()
    {
        var window = new HeadlessPlatform().CreateWindow(new WindowOptions { Position = new Point(40, 50) });
        Assert.Equal(new Point(40, 50), window.Position);
    }
}
