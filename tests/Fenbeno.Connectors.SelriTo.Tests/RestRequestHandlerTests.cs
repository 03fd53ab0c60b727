/*
 * Drives the request handler directly over tables of the shipped config, collecting each document
 * it emits through OnNewDocument. The tests cover next-URL paging, kept-URL paging by a body value
 * or a step expression, and field retyping, exclusion and linked-table fetches. They also cover
 * resuming an incremental fetch and the login request whose token later table requests use. Login
 * runs the config's auth action as an ordinary fetch, and each test builds a fresh execution
 * context through NewContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenbeno.Connectors.SelriTo.Tests
{
    public class RestRequestHandlerTests
    {
        [Fact]
        public async Task NextUrlPagingFetchesEveryPageAndRetypes()
        {
            var config = TestEnvironment.NewContext();

            // Orders is fetched without a login; all five orders arrive across pages, and
            // placed_at is stored as a BSON date rather than a string.
            var orders = await TestEnvironment.Fetch(config.Table("Orders"));

            Assert.Equal(new[] { "A-100", "A-101", "A-102", "A-103", "A-104" }, orders.Select(o => o["order_id"].AsString));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), orders[0]["placed_at"].ToUniversalTime());
        }

        [Fact]
        public async Task KeepUrlPagingByBodyValueTransformsAndLinksEachRecord()
        {
            var config = TestEnvironment.NewContext();
            await TestEnvironment.Login(config);

            var users = await TestEnvironment.Fetch(config.Table("Users"));

            Assert.Equal(Enumerable.Range(1, 7), users.Select(u => u["id"].AsInt32));
            var ann = users[0];
            // roles, built from the linked-table fetch, comes after the record's own fields.
            Assert.Equal(new[] { "id", "name", "email", "created", "tags", "city", "roles" }, ann.Names);
            Assert.Equal("Oslo", ann["city"].AsString);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), ann["created"].ToUniversalTime());
            Assert.Equal(new[] { "admin", "editor" }, ann["roles"].AsBsonArray.Select(r => r["role"].AsString));
        }

        [Fact]
        public async Task TransformationsPassOverFieldsThatRecordsLackOrHoldInScalarArrays()
        {
            // The added rules name fields the records lack, or fields inside the scalar tags
            // array; the fetch still returns all seven users with the same fields and with tags
            // unchanged.
            var config = TestEnvironment.NewContext(null, TestEnvironment.ConfigWith(json =>
            {
                var transformation = json["Tables"][0]["Transformation"];
                ((JArray)transformation["ExcludeList"]).Add("profile.nickname");
                ((JArray)transformation["ExcludeList"]).Add("tags.label");
                ((JArray)transformation["TransformTypes"]).Add(new JObject { ["Name"] = "tags.at", ["Type"] = "DateTime" });
                ((JArray)transformation["LinkedTables"]).Add(new JObject { ["Name"] = "teams", ["FieldId"] = "team_id", ["LinkedTablePath"] = "teams/{team_id}", ["LinkedTableDataPath"] = "teams" });
            }));
            await TestEnvironment.Login(config);

            var users = await TestEnvironment.Fetch(config.Table("Users"));

            Assert.Equal(7, users.Count);
            Assert.Equal(new[] { "id", "name", "email", "created", "tags", "city", "roles" }, users[0].Names);
            Assert.Equal(new[] { "a", "b" }, users[0]["tags"].AsBsonArray.Select(t => t.AsString));
        }

        [Fact]
        public async Task KeepUrlPagingByStepExpressionKeepsIncludedFields()
        {
            var config = TestEnvironment.NewContext();
            await TestEnvironment.Login(config);

            var members = await TestEnvironment.Fetch(config.Table("Members"));

            Assert.Equal(Enumerable.Range(1, 7), members.Select(m => m["id"].AsInt32));
            // The seventh member keeps only id, name and email.
            Assert.Equal(new[] { "id", "name", "email" }, members[6].Names);
        }

        [Fact]
        public async Task HandlerStopsAfterWholePagesAndContinuesOnTheNextCall()
        {
            // With "accumulative" set, the first call asking for 2 returns ids 2 to 4, a whole
            // page, and reports false because more remain. The second call on the same handler
            // continues with 5 to 7 and returns true at the end.
            var config = TestEnvironment.NewContext(new Dictionary<string, object> { { "accumulative", "1" } });
            await TestEnvironment.Login(config);
            var ids = new List<int>();
            var handler = new RestRequestHandler(config.Table("Users"), false) { OnNewDocument = (name, doc) => { ids.Add(doc["id"].AsInt32); return Task.CompletedTask; } };

            Assert.False(await handler.ExecuteActionAsync(2, CancellationToken.None));
            Assert.Equal(new[] { 2, 3, 4 }, ids);
            Assert.True(await handler.ExecuteActionAsync(2, CancellationToken.None));
            Assert.Equal(new[] { 2, 3, 4, 5, 6, 7 }, ids);
        }

        [Fact]
        public async Task DataPathOrPagingWithoutItPicksTheRecordsOfATopLevelArray()
        {
            var token = new Dictionary<string, object> { { "AccessToken", "sample-access-token" } };
            var config = TestEnvironment.NewContext(token);

            var products = await TestEnvironment.Fetch(config.Table("Products"));

            Assert.Equal(4, products.Count);
            Assert.Equal("S1", products[0]["sku"].AsString);

            // Removes DataPath from the fourth table and gives it an empty PagingConfig; the same
            // four records must still be picked from the response.
            config = TestEnvironment.NewContext(token, TestEnvironment.ConfigWith(json =>
            {
                var table = (JObject)json["Tables"][3];
                table.Remove("DataPath");
                table["PagingConfig"] = new JObject();
            }));
            Assert.Equal(new[] { "S1", "S2", "S3", "S4" }, (await TestEnvironment.Fetch(config.Table("Products"))).Select(p => p["sku"].AsString));
        }

        [Fact]
        public async Task StatusFieldRefusesAPage()
        {
            // A wrong password makes the login fail with a plain Exception; the message may be
            // wrapped in JSON quotes, hence the Trim.
            var config = TestEnvironment.NewContext(new Dictionary<string, object> { { "Password", "wrong" } });

            var error = await Assert.ThrowsAsync<Exception>(() => TestEnvironment.Login(config));

            Assert.Equal("Invalid credentials", error.Message.Trim('"'));
        }
    
        [Fact]
        public async Task PostWithJsonBodyOrArrayParametersLogsInAndTheTokenReachesATable()
        {
            // The first config sends the login credentials as a JSON body instead of form post
            // parameters. The second sends password as a one-element ArrayPostParameters entry.
            // Either way Users must return all seven records.
            var config = TestEnvironment.NewContext(null, TestEnvironment.ConfigWith(json =>
            {
                var auth = (JObject)json["Credentials"]["Auth"];
                auth.Remove("PostParameters");
                auth["Body"] = new JObject { ["username"] = "demo", ["password"] = "demo-pass" };
            }));

            await TestEnvironment.Login(config);
            var users = await TestEnvironment.Fetch(config.Table("Users"));

            Assert.Equal(7, users.Count);

            config = TestEnvironment.NewContext(null, TestEnvironment.ConfigWith(json =>
            {
                var auth = (JObject)json["Credentials"]["Auth"];
                ((JObject)auth["PostParameters"]).Remove("password");
                auth["ArrayPostParameters"] = new JObject { ["password"] = new JArray("demo-pass") };
            }));
            await TestEnvironment.Login(config);
            Assert.Equal(7, (await TestEnvironment.Fetch(config.Table("Users"))).Count);
        }
    }
}
