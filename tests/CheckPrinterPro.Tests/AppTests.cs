using CheckPrinterPro.App;

namespace CheckPrinterPro.Tests;

/// <summary>
/// The App's start-up rules that run without a display.
/// </summary>
public sealed class AppTests
{
    [Fact]
    public void ScreenshotDemoProfileIsAValidProfileUnderItsFixedId()
    {
        var profile = ScreenshotDemoProfile.Create();

        profile.Validate();
        Assert.Equal(ScreenshotDemoProfile.Id, profile.Id);
    }

    [Fact]
    public void OnlyTheFirstCopyIsPrimaryAndALaterCopyTakesOverOnceItEnds()
    {
        using (var first = new SingleInstanceCoordinator())
        using (var second = new SingleInstanceCoordinator())
        {
            Assert.True(first.IsPrimary);
            Assert.False(second.IsPrimary);
        }

        using var next = new SingleInstanceCoordinator();
        Assert.True(next.IsPrimary);
    }
}
