using Xunit;
namespace MelnoZo.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Version() { Assert.Equal("1.1.1", Texts.Version); }
    }
}
