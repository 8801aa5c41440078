/*
 * Runs the example page through the shared Site server and, after each sequence of clicks and
 * typing, checks the first two cells of every grid row as the text Browser.Grid returns. Each test
 * starts a fresh Browser with its own cookie container, so it begins in a new session from the
 * rows loaded from the data file. Open inputs appear in brackets.
 */
using Xunit;

namespace GridViewNext.Tests
{
    public class ExampleTests : IClassFixture<Site>
    {
        /// <summary>
        /// Grid text right after loading: three rows, each a name then a city, with no row open.
        /// </summary>
        const string Loaded = "Ann,Oslo;Bob,Rome;Eve,Lima";
        readonly Site site;

        public ExampleTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void RowsOfTheLinkedSourceAreCopiedOncePerViewOfThePage()
        {
            Browser page = new Browser(site);
            Assert.Equal(Loaded, page.Grid());
            // This view is taken before the delete and shares the session cookie, yet the last
            // assert expects Ann still present, so a row deleted in one view stays in the other.
            Browser other = page.NewView();
            page.Click("Delete", 0);
            page.Click("Edit", 0);
            Assert.Equal("[Bob],[Rome];Eve,Lima", page.Grid());
            other.Click("Edit", 0);
            Assert.Equal("[Ann],[Oslo];Bob,Rome;Eve,Lima", other.Grid());
        }

        [Fact]
        public void EditKeepsWhatIsTypedInAnotherOpenRowAndUpdateStoresIt()
        {
            Browser page = new Browser(site);
            page.Click("Edit", 1);
            Assert.Equal("Ann,Oslo;[Bob],[Rome];Eve,Lima", page.Grid());
            // null skips the name input, so only the city of Bob's open row changes.
            page.Type(null, "Pisa");
            // Opening Eve closes Bob's row, and the expected grid shows Pisa kept rather than
            // Rome.
            page.Click("Edit", 2);
            Assert.Equal("Ann,Oslo;Bob,Pisa;[Eve],[Lima]", page.Grid());
            page.Type("Eva");
            page.Click("Update", 2);
            Assert.Equal("Ann,Oslo;Bob,Pisa;Eva,Lima", page.Grid());
        }

        [Fact]
        public void InsertOpensABlankRowThatUpdateKeepsAndCancelRemoves()
        {
            Browser page = new Browser(site);
            page.Click("Insert", 0);
            // Clicking Insert in row 0 appends a blank open row at the end, which is index 3 after
            // the three loaded rows.
            Assert.Equal(Loaded + ";[],[]", page.Grid());
            page.Type("Max", "Kyiv");
            page.Click("Update", 3);
            page.Click("Insert", 0);
            Assert.Equal(Loaded + ";Max,Kyiv;[],[]", page.Grid());
            page.Click("Cancel", 4);
            Assert.Equal(Loaded + ";Max,Kyiv", page.Grid());
        }

        [Fact]
        public void CancelOnAnExistingRowStoresNothingAndRemovesNoExistingRow()
        {
            Browser page = new Browser(site);
            page.Click("Edit", 1);
            page.Type("X", "Y");
            page.Click("Cancel", 1);
            Assert.Equal(Loaded, page.Grid());
            page.Click("Insert", 0);
            // Row 0 is opened while the inserted blank row is open; by the next assert the blank
            // row is gone and nothing was stored.
            page.Click("Edit", 0);
            page.Click("Cancel", 0);
            Assert.Equal(Loaded, page.Grid());
            page.Click("Insert", 0);
            page.Click("Edit", 0);
            // The blank row sits at index 3; deleting it first checks that the Cancel after it
            // removes no loaded row.
            page.Click("Delete", 3);
            page.Click("Cancel", 0);
            Assert.Equal(Loaded, page.Grid());
        }

        [Fact]
        public void RowsNotOpenKeepTheirStoredValuesAcrossActions()
        {
            Browser page = new Browser(site);
            page.Click("Insert", 0);
            // A&B checks that an ampersand survives HTML encoding both ways, and the empty city
            // checks that an empty value is kept.
            page.Type("A&B", "");
            page.Click("Update", 3);
            page.Click("Edit", 0);
            page.Click("Cancel", 0);
            Assert.Equal(Loaded + ";A&B,", page.Grid());
        }

        [Fact]
        public void DeleteRemovesRowsAndAutoInsertOpensOneInAnEmptyTable()
        {
            Browser page = new Browser(site);
            page.Click("Delete", 1);
            Assert.Equal("Ann,Oslo;Eve,Lima", page.Grid());
            page.Click("Delete", 0);
            page.Click("Delete", 0);
            // With no rows left, the grid opens one blank row by itself.
            Assert.Equal("[],[]", page.Grid());
        }

        [Fact]
        public void StopRenewActionInTheExampleHandlersStopsThatActionOnly()
        {
            Browser page = new Browser(site);
            page.Click("Insert", 0);
            page.Type("Max");
            // Insert on the open row holding a name stores Max with an empty city and opens a new
            // blank row at index 4.
            page.Click("Insert", 3);
            Assert.Equal(Loaded + ";Max,;[],[]", page.Grid());
            // With this row's name empty, the asserts expect Insert and later Update to change
            // nothing except the typed city, which stays in the open input.
            page.Click("Insert", 4);
            Assert.Equal(Loaded + ";Max,;[],[]", page.Grid());
            page.Type(null, "Kyiv");
            page.Click("Update", 4);
            Assert.Equal(Loaded + ";Max,;[],[Kyiv]", page.Grid());
            page.Click("Cancel", 4);
            Assert.Equal(Loaded + ";Max,", page.Grid());
        }
    }
}
