/*
 * Checks how the connector's config resolves values: a fresh context from
 * TestEnvironment.NewContext, then table properties read back after their [@...] references are
 * resolved. The references resolve against config sections, parameter overrides, and response
 * bodies, results and documents fed into RestExecutionContext.Current.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using Xunit;

namespace Fenbeno.Connectors.SelriTo.Tests
{
    public class ConfigParserTests
    {
        [Fact]
        public void ConfigValuesResolveAndWhatIsNotFoundIsEmpty()
        {
            var config = TestEnvironment.NewContext();
            var users = config.Table("Users");

            Assert.Equal("Tables.Users", users.ConfigPath);
            Assert.Equal("Credentials.Login", config.RestConfig.Credentials.Auth.ConfigPath);
            Assert.Equal("http://localhost:5080", users.Base);

            // Each reference is replaced in place while the surrounding text stays as written, so
            // one Path can mix values from tables, credentials and settings.
            users.Path = "[@Tables.Orders.Path]/[@Credentials.Login.Path]?u=[@Settings.Parameters.UserName]&p=[@Settings.Provider.Length]";
            Assert.Equal("orders/login?u=demo&p=9", users.Path);

            // Any reference that finds nothing becomes an empty string rather than failing, so
            // only the literal letters remain.
            users.Path = "a[@Nothing]b[@Tables.Nothing.Path]c[@Settings.Parameters.Nothing]";
            Assert.Equal("abc", users.Path);
        }

        [Fact]
        public void ExecutionValuesComeFromBodyResultsAndDocuments()
        {
            var config = TestEnvironment.NewContext();
            var context = RestExecutionContext.Current;
            var users = config.Table("Users");

            context.AddContentToContext("Tables.Users", BsonDocument.Parse("{ next_page: 2, data: [] }"));
            context.AddCurrentResultsToContext("Tables.Users", BsonDocument.Parse("{ a: [ { id: 1 }, { id: 5 } ] }")["a"]);
            var first = BsonDocument.Parse("{ id: 1, name: 'Ann' }");
            var second = BsonDocument.Parse("{ id: 2, name: 'Bob', Allowed: 'yes' }");
            context.AddCurrentDocToContext("Tables.Users", first);
            context.AddCurrentDocToContext("Tables.Users", second);
            // Adding the same document twice still gives one id per document in the All list below
            // ("1,2", not "1,2,2").
            context.AddCurrentDocToContext("Tables.Users", second);

            Assert.Equal("2", config.RestConfig.Tables[0].PagingConfig.NextToken);
            // @~1 indexes into the current results, so it picks the second element, id 5. @~Doc is
            // the last document added, and @~Doc.All joins a field across all documents with
            // commas.
            users.Path = "[@Tables.Users.@~1.id]|[@Tables.Users.@~Doc.name]|[@Tables.Users.@~Doc.All.id]|[@Tables.Users.@.missing]|[@Tables.Users.@~Doc.Allowed]";
            Assert.Equal("5|Bob|1,2||yes", users.Path);
        }

        [Fact]
        public void NamesComeFromParametersThenSettings()
        {
            // Keys passed to NewContext override config values: ApiBase replaces the base URL, and
            // accumulative gives a per-table value that shows up as the Users since parameter.
            var config = TestEnvironment.NewContext(new Dictionary<string, object>
            {
                { "ApiBase", "http://localhost:1" },
                { "accumulative", new Dictionary<string, string> { { "Users", "7" } } }
            });
            var users = config.Table("Users");

            Assert.Equal("http://localhost:1", users.Base);
            Assert.Equal("7", users.QueryParameters["since"]);
            users.Path = "[@UserName]/[@TODAY]";
            Assert.Equal("demo/" + DateTime.Today.ToString("yyyy-MM-dd"), users.Path);
        }

        [Fact]
        public void StepExpressionsAdvanceWithTheBodiesOfTheirTable()
        {
            var config = TestEnvironment.NewContext(new Dictionary<string, object> { { "page", "1" } });
            var members = config.Table("Members");
            var usersPaging = config.Table("Users").PagingConfig;
            // The expression counts bodies added to its own table: it gives page plus 1 per Users
            // body, so 1 before any body and 3 after two.
            usersPaging.NextToken = "[@page +1]";

            Assert.Equal("0", members.QueryParameters["offset"]);
            Assert.Equal("1", usersPaging.NextToken);

            RestExecutionContext.Current.AddContentToContext("Tables.Members", new BsonDocument());
            RestExecutionContext.Current.AddContentToContext("Tables.Users", new BsonDocument());
            RestExecutionContext.Current.AddContentToContext("Tables.Users", new BsonDocument());

            // Users bodies leave the Members offset alone, and reading it again does not advance
            // it.
            Assert.Equal("2", members.QueryParameters["offset"]);
            Assert.Equal("2", members.QueryParameters["offset"]);
            Assert.Equal("3", usersPaging.NextToken);
        }
    }
}
