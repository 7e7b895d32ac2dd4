namespace DirtyRaster.Tests;

public class SmokeTests
{
    /// <summary>The program's own smoke check: header artwork, every editor command and the exports.</summary>
    [Fact]
    public void SmokeRunPasses() => Smoke.Run(null);
}
