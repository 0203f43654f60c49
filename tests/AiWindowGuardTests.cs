/*
 * Checks AiWindowGuard's geometry and style helpers against fixed numbers, so any change to their
 * formulas fails an assertion.
 */
using System.Drawing;
using Xunit;

public class AiWindowGuardTests
{
    [Fact]
    public void OutsideLiesPastTheBottomRightCorner()
    {
        Assert.Equal(new Rectangle(1984, 1144, 0, 0), AiWindowGuard.Outside(new Rectangle(0, 0, 1920, 1080)));
    }

    [Fact]
    public void CenterCapsAtNinetyPercentAndCentres()
    {
        // 2000×1000 is capped to 90% of 1920×1040, giving 1728×936, placed at (96,52) so the
        // margins on each side are equal.
        Assert.Equal(new Rectangle(96, 52, 1728, 936),
            AiWindowGuard.Center(new Rectangle(0, 0, 2000, 1000), new Rectangle(0, 0, 1920, 1040)));
    }

    [Fact]
    public void ParkedStyleHidesFromTheTaskbarAndIsStable()
    {
        Assert.Equal(0x80, AiWindowGuard.ParkedStyle(0x40000));
        var parked = AiWindowGuard.ParkedStyle(0x40000 | 0x100);
        Assert.Equal(parked, AiWindowGuard.ParkedStyle(parked));
    }
}
