/*
 * Shared fixture for every test class. It starts the sample API and a Mongo server once through
 * static initialisers, builds config parsers and execution contexts, opens connectors, and runs
 * single actions through the request handler. Parallel test execution is switched off for the
 * whole assembly because all tests share those servers, the one SampleApi database and the static
 * RestExecutionContext.Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Xunit;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.SelriTo.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenbeno.Connectors.SelriTo.Tests
{
    /// <summary>
    /// Starts the sample API on the port the shipped config names, once for the whole run, and
    /// installs execution contexts over the shipped config.
    /// </summary>
    public static class TestEnvironment
    {
        /// <summary>
        /// Static initialisers start both servers; the GC.KeepAlive calls below read these fields,
        /// which forces them to start before any request is made.
        /// </summary>
        private static readonly SampleApi.ApiServer api = StartApi();
        private static readonly MongoStandIn.MongoServer mongo = StartMongo();

        public static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        /// <summary>
        /// Writes the shipped config, as the given action changes it, to a new temporary file.
        /// </summary>
        public static string ConfigWith(Action<JObject> change)
        {
            var json = JObject.Parse(File.ReadAllText(ConfigPath));
            change(json);
            var path = Path.GetTempFileName();
            File.WriteAllText(path, json.ToString());
            return path;
        }

        private static SampleApi.ApiServer StartApi()
        {
            var server = new SampleApi.ApiServer(5080);
            server.Start();
            return server;
        }

        private static MongoStandIn.MongoServer StartMongo()
        {
            var server = new MongoStandIn.MongoServer(Settings.MongodbPort);
            server.Start();
            return server;
        }

        /// <summary>
        /// Each access builds a new helper over the SampleApi database on the port the Mongo server
        /// uses.
        /// </summary>
        public static MongodbHelper Store => new MongodbHelper($"mongodb://localhost:{Settings.MongodbPort}", "SampleApi");

        public static ConfigParser NewContext(Dictionary<string, object> parameters = null, string configPath = null)
        {
            GC.KeepAlive(api);
            GC.KeepAlive(mongo);
            var config = new ConfigParser(configPath ?? ConfigPath);
            // The previous context is disposed before the static one is replaced; a null parameter
            // map becomes an empty dictionary.
            RestExecutionContext.Current?.Dispose();
            RestExecutionContext.Current = new RestExecutionContext(config, null, parameters ?? new Dictionary<string, object>());
            return config;
        }

        public const string OAuth2Parameters = "{\"AccessToken\":\"sample-access-token\",\"clientid\":\"sample-client\",\"clientsecret\":\"sample-secret\"}";

        /// <summary>
        /// The host passes connection parameters as one JSON string under the ParametersJson key.
        /// </summary>
        public static ConnectionParameters Parameters(string json) =>
            new ConnectionParameters { Parameters = { { "ParametersJson", json } } };

        /// <summary>
        /// A connector as the host opens it, over the shipped config, or the given one, and its store.
        /// </summary>
        public static RestConnector OpenConnector(string json = OAuth2Parameters, string configPath = null)
        {
            GC.KeepAlive(api);
            GC.KeepAlive(mongo);
            // Registration runs on every open; a null configPath is handed on unchanged to
            // RestConnector.
            OdbcMetaDataResolver.Register();
            var connector = new RestConnector(configPath);
            connector.OpenMetadata(Parameters(json));
            return connector;
        }

        /// <summary>
        /// Finds an action by exact name; First throws if no table has that name.
        /// </summary>
        public static ActionConfig Table(this ConfigParser config, string name) => config.RestConfig.Tables.First(t => t.Name == name);

        public static async Task<List<BsonDocument>> Fetch(ActionConfig action, int numOfDocs = 100)
        {
            var docs = new List<BsonDocument>();
            // Each emitted document is collected in order; the bool from ExecuteActionAsync is
            // discarded, so one call fetches up to numOfDocs, 100 by default.
            var handler = new RestRequestHandler(action, false) { OnNewDocument = (name, doc) => { docs.Add(doc); return Task.CompletedTask; } };
            await handler.ExecuteActionAsync(numOfDocs, CancellationToken.None);
            return docs;
        }

        /// <summary>
        /// Runs the auth action as a fetch and discards its documents; the tests rely on later
        /// table requests succeeding afterwards.
        /// </summary>
        public static Task Login(ConfigParser config) => Fetch(config.RestConfig.Credentials.Auth);
    }
}
