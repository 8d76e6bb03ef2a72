using Xunit;

namespace SmartSearch.Tests
{
    public class BuildTests
    {
        [Fact]
        public void Loads() => Assert.NotNull(typeof(SmartSearch.Plugin.Global).Assembly);
    }
}
