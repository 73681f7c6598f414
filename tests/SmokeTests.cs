using IndoorPositioningSystem;
using Xunit;

namespace Tests
{
    public class SmokeTests
    {
        [Fact]
        public void NewSite() => Assert.Equal(VariantType.Vips, new Site(VariantType.Vips).Variant);
    }
}
