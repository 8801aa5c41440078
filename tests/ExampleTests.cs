using Xunit;

namespace GridViewNext.Tests
{
    public class ExampleTests : IClassFixture<Site>
    {
        readonly Site site;

        public ExampleTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void FirstViewShowsTheRowsOfTheLinkedSource()
        {
            Assert.Equal("Ann,Oslo;Bob,Rome;Eve,Lima", new Browser(site).Grid());
        }
    }
}
