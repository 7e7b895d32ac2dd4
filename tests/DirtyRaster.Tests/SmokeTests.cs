namespace DirtyRaster.Tests;

public class SmokeTests
{
    [Fact]
    public void BuildsAndLoads() => Assert.Equal("DirtyRaster.Header.png", Brand.ArtworkResourceName);
}
