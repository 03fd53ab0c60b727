/*
 * Tests the adapter that copies fetched REST records into the SampleApi MongoDB database. One test
 * checks collection names and document counts after a full fetch. The other checks how a
 * table-by-table fetch resumes, restarts after CleanTable, and empties with CleanAll. Collections
 * reads names straight from the server rather than through the adapter, so it sees what was
 * actually written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace Fenbeno.Connectors.SelriTo.Tests
{
    public class MongodbAdapterTests
    {
        /// <summary>
        /// Sorted by name so the assertions can compare against a fixed alphabetical list, whatever
        /// order the server lists them in.
        /// </summary>
        private static List<string> Collections() =>
            new MongoClient($"mongodb://localhost:{Settings.MongodbPort}").GetDatabase("SampleApi").ListCollectionNames().ToList().OrderBy(n => n).ToList();

        [Fact]
        public async Task FetchStoresEveryPublicTableNearMaxDocsAfterTheAuthCall()
        {
            // The access token goes into the execution context's parameters; CleanAll runs first
            // because every test shares one server and database.
            var adapter = new MongodbAdapter(TestEnvironment.NewContext(new Dictionary<string, object> { { "AccessToken", "sample-access-token" } }));
            adapter.CleanAll();

            await adapter.FetchRestDataToMongoDb(adapter.MaxDocs, null);

            var store = TestEnvironment.Store;
            Assert.Equal(new[] { "Members", "Orders", "Products", "Users" }, Collections());
            // Counts line up with the names in the same order, for example six Members and four
            // Products.
            Assert.Equal(new long[] { 6, 5, 4, 6 }, new[] { "Members", "Orders", "Products", "Users" }.Select(store.Count));
            var ann = store.GetCollectionData("Users").ToList().First(u => u["id"] == 1);
            Assert.Equal(2, ann["roles"].AsBsonArray.Count);
        }

        [Fact]
        public async Task FetchContinuesCleanTableRestartsAndCleanAllEmpties()
        {
            var adapter = new MongodbAdapter(TestEnvironment.NewContext());
            adapter.CleanAll();
            var store = TestEnvironment.Store;

            // Asking for 2 leaves Users unfinished; asking for 5 more reaches the end with 7
            // stored, and a third call adds nothing, so an exhausted table is not fetched again.
            await adapter.FetchActionData("Users", 2, null);
            Assert.False(adapter.IsExhausted("Users"));
            await adapter.FetchActionData("Users", 5, null);
            Assert.True(adapter.IsExhausted("Users"));
            Assert.Equal(7, store.Count("Users"));
            await adapter.FetchActionData("Users", 5, null);
            Assert.True(adapter.IsExhausted("Users"));
            Assert.Equal(7, store.Count("Users"));

            // After CleanTable the next fetch starts again from the first record; a request for 2
            // stores ids 1, 2 and 3.
            adapter.CleanTable("Users");
            Assert.Empty(Collections());
            await adapter.FetchActionData("Users", 2, null);
            Assert.False(adapter.IsExhausted("Users"));
            Assert.Equal(new[] { 1, 2, 3 }, store.GetCollectionData("Users").ToList().Select(u => u["id"].AsInt32));

            adapter.CleanAll();
            Assert.Empty(Collections());
        }
    }
}
