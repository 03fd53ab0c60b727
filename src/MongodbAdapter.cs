using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenbeno.Connectors.SelriTo.Configuration;

namespace Fenbeno.Connectors.SelriTo
{
    /// <summary>
    /// Stores the records of the configured tables in the local MongoDB database, one collection per
    /// table. One request handler is kept per table, so a later fetch continues where the last one
    /// stopped.
    /// </summary>
    public class MongodbAdapter : IDisposable
    {
        private readonly ConfigParser config;
        private readonly Dictionary<string, RestRequestHandler> handlers = new Dictionary<string, RestRequestHandler>(StringComparer.OrdinalIgnoreCase);
        private RestExecutionContext authenticatedContext;

        public MongodbAdapter(ConfigParser config)
        {
            this.config = config;
            Helper = new MongodbHelper($"mongodb://localhost:{Settings.MongodbPort}", DbName);
        }

        public string DbName => config.RestConfig.Settings.Provider;

        public int MaxDocs => config.RestConfig.Settings.MaxDocs;

        internal MongodbHelper Helper { get; }

        /// <summary>
        /// Runs the auth call when it has not run in the current context, then stores about
        /// numOfDocs more records of the table; an unknown table has nothing to fetch.
        /// </summary>
        public async Task FetchActionData(string table, int numOfDocs, CancellationToken? cancellation)
        {
            var actionConfig = config.RestConfig.Tables?.FirstOrDefault(t => string.Equals(t.Name, table, StringComparison.OrdinalIgnoreCase));
            if (actionConfig == null)
            {
                return;
            }
            var auth = config.RestConfig.Credentials?.Auth;
            if (auth != null && authenticatedContext != RestExecutionContext.Current)
            {
                await new RestRequestHandler(auth, false).ExecuteActionAsync(1, cancellation ?? CancellationToken.None);
                authenticatedContext = RestExecutionContext.Current;
            }
            if (!handlers.TryGetValue(actionConfig.Name, out var handler))
            {
                handler = new RestRequestHandler(actionConfig, false) { OnNewDocument = Helper.InsertOneAsync };
                handlers[actionConfig.Name] = handler;
            }
            await handler.ExecuteActionAsync(numOfDocs, cancellation ?? CancellationToken.None);
        }

        /// <summary>
        /// True once the table's source is exhausted, or when the table has no handler to fetch
        /// with.
        /// </summary>
        public bool IsExhausted(string table) => !handlers.TryGetValue(table, out var handler) || handler.IsClosed;

        public async Task FetchRestDataToMongoDb(int numOfDocs, CancellationToken? cancellation)
        {
            foreach (var table in config.RestConfig.Tables?.Where(t => t.Public) ?? Enumerable.Empty<ActionConfig>())
            {
                await FetchActionData(table.Name, numOfDocs, cancellation);
            }
        }

        /// <summary>
        /// Drops the table's collection, so a table with no records is not in the store, and
        /// restarts its handler.
        /// </summary>
        public void CleanTable(string table)
        {
            Helper.DropCollection(table);
            handlers.Remove(table);
        }

        public void CleanAll()
        {
            Helper.DropDatabase(DbName);
            handlers.Clear();
        }

        public void Dispose()
        {
            handlers.Clear();
            authenticatedContext = null;
        }
    }
}
