/*
 * Fills a local MongoDB store with data fetched over REST, then reads that store through ODBC and
 * hands rows back one at a time. OpenMetadata and OpenQuery both call OpenConnection. It parses
 * the JSON connection parameters, builds an OAuth2 client when tokens are given and installs a new
 * RestExecutionContext. It then adds the incremental-load value, wipes and refetches the stored
 * data, and opens the data and metadata ODBC connections. Metadata calls go to MetadataHelper over
 * those connections. After OpenQuery, the first Read builds a select statement and a
 * MongoDB-backed reader, and GetValues puts each row into the query's column order through
 * SchemaMapper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Utils;
using Fenbeno.Connectors.Base.OAuth2;
using Fenbeno.Connectors.SelriTo.Configuration;

namespace Fenbeno.Connectors.SelriTo
{
	/// <summary>
	/// An instance holds the state of one open session; Close or Dispose releases the reader, the
	/// MongoDB adapter and both connections.
	/// </summary>
	public class RestConnector : IConnectorDataReader, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger("Connector.FenbenoAnalytics");

		private const string tag = "FenbenoAnalytics";

		/// <summary>
		/// Folder of the connector assembly; the main config file and the OAuth2 config path are
		/// resolved against it rather than against the working directory.
		/// </summary>
		private readonly string appBase = Path.GetDirectoryName(new Uri(typeof(RestConnector).Assembly.CodeBase).LocalPath);
		private readonly string configFileName = "config.json";

		/// <summary>
		/// Created by the first Read after OpenQuery; null before that and after Close.
		/// </summary>
		private IDataReader reader;
		private OdbcConnection connection;
		private OdbcConnection metadataConnection;
		private MetadataHelper metadataHelper;
		private OdbcCommand cmd;

		private Query query;
		private string sqlExpression;

		/// <summary>
		/// True from OpenQuery until the first Read, which uses it to build the reader exactly
		/// once.
		/// </summary>
		private bool first;
		private bool isClosed;

		private RestOAuth2Client oauth2;

		/// <summary>
		/// Deserialized from the ParametersJson connection parameter; stays null when that
		/// parameter is missing or blank, and then no OAuth2 client and no incremental value is set
		/// up.
		/// </summary>
		private IDictionary<string, object> restParameters;

		private SchemaMapper schemaMapper;

		/// <summary>
		/// Maps each column position of the real result set to the position the query expects, so
		/// rows come back in query order even when the stored schema differs. Example: query
		/// columns A (order 0) and B (order 1), with real columns B, C, A at ordinals 0, 1, 2, give
		/// the map [1, -1, 0].
		/// </summary>
		private class SchemaMapper
		{
			public int ColumnsCount { get; }

			private readonly int existingColumnsCount;
			private readonly int[] columnMap;

			public SchemaMapper(Query query, DataTable schemaTable)
			{
				this.ColumnsCount = schemaTable.Rows.Count;
				this.existingColumnsCount = query.Columns.Count;
				this.columnMap = new int[ColumnsCount];

				if (ColumnsCount != existingColumnsCount)
				{
					log.Info(string.Format("Existing schema (columns count = {0}) differ from the real one (columnns count = {1}).", existingColumnsCount, ColumnsCount));
				}

				var colNameIndex = schemaTable.Columns.IndexOf("ColumnName");
				var colOrdinalIndex = schemaTable.Columns.IndexOf("ColumnOrdinal");

				if (colNameIndex == -1 || colOrdinalIndex == -1)
				{
					throw new Exception("Wrong format of table schema.");
				}

				// ToDictionary throws on duplicate query column names; each ColumnOrder is later
				// an index into an array of query.Columns.Count slots, so it must lie between zero
				// and that count minus one.
				var existingColumns = query.Columns.ToDictionary(c => c.ColumnName, c => c.ColumnOrder);

				foreach (DataRow row in schemaTable.Rows)
				{
					var realColumnOrdinal = (int)row.ItemArray[colOrdinalIndex];
					var columnName = (string)row.ItemArray[colNameIndex];

					int existingColumnOrdinal;
					// Real columns the query does not name get -1 and are dropped; each
					// ColumnOrdinal must be below the real column count to fit the map.
					columnMap[realColumnOrdinal] = existingColumns.TryGetValue(columnName, out existingColumnOrdinal) ? existingColumnOrdinal : -1;
				}
			}

			/// <summary>
			/// With the map [1, -1, 0], the row [b, c, a] becomes [a, b]; a query column missing
			/// from the real schema stays null.
			/// </summary>
			public object[] Translate(object[] values)
			{
				var newValues = new object[this.existingColumnsCount];

				for (var i = 0; i < ColumnsCount; i++)
				{
					var existingColumnOrdinal = this.columnMap[i];
					if (existingColumnOrdinal == -1)
					{
						continue;
					}
					newValues[existingColumnOrdinal] = values[i];
				}

				return newValues;
			}
		}

		public MongodbAdapter MongodbAdapter { get; }
		public ConfigParser Config { get; }

		/// <summary>
		/// A null file name falls back to config.json in the assembly folder; the MongoDB adapter
		/// is built from the parsed config.
		/// </summary>
		public RestConnector(string fileName = null)
		{
			if (fileName == null)
			{
				fileName = configFileName;
			}

			Config = new ConfigParser(Path.Combine(appBase, fileName));
			this.MongodbAdapter = new MongodbAdapter(this.Config);
		}

		public void OpenMetadata(ConnectionParameters connectionParameters)
		{
			log.Info($"{tag}: OpenMetadata , Connection parameters = {connectionParameters.GetDescription()} ");

			OpenConnection(connectionParameters);
		}

        public Dictionary<string, string> GetConnectorDetails()
        {
            return null;
        }

		/// <summary>
		/// Exposes a single database, named after the configured provider.
		/// </summary>
		public List<string> GetDatabaseNames()
		{
			log.Info($"{tag}: GetDatabaseNames ");

			return new List<string> { Config.RestConfig.Settings.Provider };
		}

		public List<TableSchema> GetAllTablesSchema(string schemaName)
		{
			log.Info(string.Format("{0}: GetAllTablesSchema for schema ={1}", tag, schemaName));

			// Needs an earlier OpenMetadata or OpenQuery, because metadataHelper is only set in
			// OpenConnection.
			return this.metadataHelper.GetAllTablesSchema();
		}

		public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				throw new ArgumentException($"'{nameof(tableName)}' cannot be empty.", nameof(tableName));
			}

			return this.metadataHelper.GetTableSchema(tableName);
		}

		public IDataReader GetPreviewData(Query previewQuery, int rowCount)
		{
			if (previewQuery == null)
			{
				throw new Exception("Query can't be empty.");
			}

			log.Info(string.Format("{0}: GetPreviewData for table= {1}", tag, previewQuery.Table));
			
			// Tables that are not dynamic get a reader built from the query's columns alone,
			// without querying the store.
			if (!metadataHelper.IsDynamicTable(previewQuery.Table))
			{
				return new DataReaderWrapper(previewQuery.Columns);
			}
			
			// Only columns found in both the dynamic store schema and the requested list are
			// selected.
			var resultColumns = metadataHelper.DynamicAndPredefinedColumnSchemaIntersection(previewQuery.Table, previewQuery.Columns);

			cmd = connection.CreateCommand();
			cmd.CommandText = BuildPreviewSql(previewQuery.Table, resultColumns, rowCount);
			log.Info(string.Format("{0}: GetPreviewData:: sql = {1}", tag, cmd.CommandText));

            return new DataReaderWrapper(cmd.ExecuteReader(), previewQuery.Columns, resultColumns);
		}

		public void OpenQuery(ConnectionParameters cp, Query myQuery)
		{
			if (myQuery == null)
			{
				throw new ArgumentNullException(nameof(myQuery));
			}

			log.Info($"{tag}: OpenQuery , Connection parameters : {cp?.GetDescription()} ; {myQuery.GetDescription()} ");

			// Assigned before OpenConnection so that it cleans and fetches only this table and
			// computes its incremental value.
			this.query = myQuery;
			this.OpenConnection(cp);
			this.first = true;
		}

		/// <summary>
		/// The first call builds the reader and later calls just advance it; for a table that is
		/// not dynamic the first call returns false, so the result is empty.
		/// </summary>
		public bool Read()
		{
			if (!first)
			{
				return reader.Read();
			}

			var isDynamicTable = metadataHelper.IsDynamicTable(query.Table);
			if (!isDynamicTable)
			{
				return false;
			}

			var resultColumns = metadataHelper.DynamicAndPredefinedColumnSchemaIntersection(query.Table, query.Columns);

			sqlExpression = BuildTableSql(query.Table, resultColumns);

			log.Info($"{tag}: Reading data from mongodb");

			// The stored collection is named by Schema when given, otherwise by Table, the same
			// rule OpenConnection uses when fetching.
			var schema = string.IsNullOrWhiteSpace(query.Schema) ? query.Table : query.Schema;

			reader = new MongodbRestDataReader(connection, sqlExpression, schema, this.MongodbAdapter);

			// Built once from the reader's real schema and reused by every GetValues call.
			schemaMapper = new SchemaMapper(query, reader.GetSchemaTable());

			first = false;

			return reader.Read();
		}

		/// <summary>
		/// Valid only after Read has returned true, because reader and schemaMapper are created
		/// there.
		/// </summary>
		public object[] GetValues()
		{
			var values = new object[schemaMapper.ColumnsCount];
			reader.GetValues(values);
			return schemaMapper.Translate(values);
		}

		/// <summary>
		/// Setting the flag first means a later Dispose does not run Close again.
		/// </summary>
		public void Close()
		{
			isClosed = true;

			CloseDataReader();

			MongodbAdapter?.Dispose();
			connection?.Close();
			metadataConnection?.Close();
		}

		public void Dispose()
		{
			if (!isClosed)
			{
				Close();
			}
		}

		#region Private

		private void CloseDataReader()
		{
			reader?.Dispose();

			reader = null;
		}

		private void OpenConnection(ConnectionParameters connectionParameters)
		{
			if (connectionParameters == null)
			{
				throw new ArgumentNullException(nameof(connectionParameters));
			}

			// A context left from an earlier open is disposed before a new one replaces it.
			RestExecutionContext.Current?.Dispose();

			this.ExtractRestParameters(connectionParameters);
			// Runs after parameter extraction because it reads tokens and client credentials from
			// restParameters.
			this.CreateOAuth2Client();
			RestExecutionContext.Current = new RestExecutionContext(Config, this.oauth2, restParameters);

			if (Config.RestConfig.Settings.IsAccumulativeSupported)
			{
				ExtractAccumulativeParameters();
			}

			var maxDocs = this.MongodbAdapter.MaxDocs;

			// A query refreshes one collection, while a metadata open clears every collection and
			// refetches them all, capped at MaxDocs; both block until the async fetch completes.
			if (this.query != null)
			{
				var schema = string.IsNullOrWhiteSpace(this.query.Schema) ? this.query.Table : this.query.Schema;

				this.MongodbAdapter.CleanTable(schema);
				this.MongodbAdapter.FetchActionData(schema, maxDocs, null).Wait();
			}
			else
			{
				RestExecutionContext.Current.MaxDocs = maxDocs;

				this.MongodbAdapter.CleanAll();
				this.MongodbAdapter.FetchRestDataToMongoDb(maxDocs, null).Wait();
			}

			// The ODBC connections are opened only after the store has been refilled.
			connection = new OdbcConnection(this.BuildGenericRestConnectionString());
			connection.Open();

			metadataConnection = new OdbcConnection(this.BuildMetadataConnectionString());
			metadataConnection.Open();

			metadataHelper = new MetadataHelper(connection, metadataConnection);

			isClosed = false;
		}

		private void ExtractRestParameters(ConnectionParameters connectionParameters)
		{
			// Missing or empty parameters leave restParameters as it was.
			if (connectionParameters.Parameters == null || connectionParameters.Parameters.Count == 0)
			{
				return;
			}

			if (!connectionParameters.Parameters.TryGetValue("ParametersJson", out string parametersJson) || string.IsNullOrWhiteSpace(parametersJson))
			{
				return;
			}

			restParameters = JsonParamsExtractor.Deserialize(parametersJson);
		}

		/// <summary>
		/// Adds an "accumulative" entry holding the last-seen value for incremental loads. For a
		/// metadata open it is a map from table name to configured default. For a query with no
		/// WHERE column it is that table's default. Otherwise it is the WHERE value written out
		/// according to the column type.
		/// </summary>
		private void ExtractAccumulativeParameters()
		{
			if (this.restParameters == null)
			{
				log.Warn($"{tag}: ExtractAccumulativeParameters - restParameters dictionary is empty.");
				return;
			}

			if (this.query == null)
			{
				var defaultAccumulativeParameters = Config.RestConfig.Tables
					.Where(t => t.AccumulativeSettings != null)
					.ToDictionary(t => t.Name, t => t.AccumulativeSettings.DefaultValue);

				this.restParameters.Add("accumulative", defaultAccumulativeParameters);
				log.Debug($"{tag}: ExtractAccumulativeParameters - Metadata API is using (accumulative tables count is {defaultAccumulativeParameters.Count}).");
				return;
			}

			// The table config is matched case-insensitively on Schema, or on Table when Schema is
			// blank; tables without accumulative settings get no entry.
			var tableConfig = this.Config.RestConfig.Tables.FirstOrDefault(t => String.Equals(t.Name, string.IsNullOrWhiteSpace(this.query.Schema) ? this.query.Table : this.query.Schema, StringComparison.OrdinalIgnoreCase));
			if (tableConfig?.AccumulativeSettings == null)
			{
				return;
			}

			var accumulativeSettings = tableConfig.AccumulativeSettings;
			var whereColumn = this.query.WhereColumn;
			if (whereColumn == null)
			{
				if (string.IsNullOrEmpty(accumulativeSettings.DefaultValue))
				{
					throw new Exception($"Default accumulative value for '{tableConfig.Name}' table is not provided.");
				}

				this.restParameters.Add("accumulative", accumulativeSettings.DefaultValue);
				log.Debug($"{tag}: ExtractAccumulativeParameters - Query API is using (WhereColumn not provided). Default value is using: {accumulativeSettings.DefaultValue}.");
				return;
			}

			// Only > and >= state a lower bound, so any other operator is rejected.
			if (whereColumn.Operator != ComparisonOperator.Greater && whereColumn.Operator != ComparisonOperator.GreaterOrEqual)
			{
				throw new Exception($"Unsupported accumulative operator '{whereColumn.Operator}'.");
			}

			var accumulativeColumn = this.query.Columns.FirstOrDefault(c => c.ColumnName.Equals(whereColumn.ColumnName, StringComparison.OrdinalIgnoreCase));
			if (accumulativeColumn == null)
			{
				throw new Exception($"Column '{whereColumn.ColumnName}' is not part of a query.");
			}

			// Numbers default to 0 when the expected value is null, so an integer column with no
			// value yields "0". A null text value or a type not listed leaves the string empty,
			// which triggers the exception below.
			var accumulativeParamValue = string.Empty;
			switch (DbTypeConvertions.Normalize(accumulativeColumn.DbType))
			{
				case SqlDbType.BigInt:
				case SqlDbType.Int:
				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					accumulativeParamValue = $"{whereColumn.ExpectedValueLong ?? 0}";
					break;
				case SqlDbType.Decimal:
					accumulativeParamValue = $"{whereColumn.ExpectedValueDecimal ?? 0}";
					break;
				case SqlDbType.Text:
					accumulativeParamValue = whereColumn.ExpectedValueString ?? string.Empty;
					break;
				// With no DateTimeFormat the invariant-culture default format is used, "UNIX"
				// gives whole seconds since the Unix epoch, and any other value is used as a
				// format string.
				case SqlDbType.Timestamp:
					var date = whereColumn.ExpectedValueTimeStamp ?? DateTime.MinValue;
					accumulativeParamValue = string.IsNullOrEmpty(accumulativeSettings.DateTimeFormat)
						? date.ToString(System.Globalization.CultureInfo.InvariantCulture)
						: accumulativeSettings.DateTimeFormat.Equals("UNIX", StringComparison.OrdinalIgnoreCase)
							? ((int)date.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString()
							: date.ToString(accumulativeSettings.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
					break;
			}

			if (string.IsNullOrEmpty(accumulativeParamValue))
			{
				throw new Exception($"Unsupported accumulative value data type - '${accumulativeColumn.DbType}'.");
			}

			log.Debug($"{tag}: ExtractAccumulativeParameters - Query API is using. Accumulative value is '{accumulativeParamValue}'.");
			restParameters.Add("accumulative", accumulativeParamValue);
		}

		/// <summary>
		/// Builds a client only when an access or refresh token is passed. Client id and secret
		/// come from the OAuth2 config file. If either is blank there, both must come from the
		/// clientid and clientsecret parameters, or an ArgumentException is thrown.
		/// </summary>
		private void CreateOAuth2Client()
		{
			if(restParameters == null || restParameters.Count == 0)
            {
				return;
            }

			var accessToken = JsonParamsExtractor.TryGet(restParameters, "AccessToken", (string)null);
			var refreshToken = JsonParamsExtractor.TryGet(restParameters, "RefreshToken", (string)null);
			var expireAt = JsonParamsExtractor.TryGet(restParameters, "ExpireAt", (string)null);
			// ExpireAt is parsed as a JSON date and converted to local time; a blank value leaves
			// default(DateTime).
			var expiredUntil = string.IsNullOrWhiteSpace(expireAt) ? default(DateTime) : JsonConvert.DeserializeObject<DateTime>(expireAt).ToLocalTime();

			if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(refreshToken))
			{
				return;
			}

			var oAuth2ConfigPath = Path.Combine(appBase, this.Config.RestConfig.Settings.OAuth2Config);
			var oAuth2Config = OAuth2ClientBuilder.Parse(oAuth2ConfigPath);

			if (string.IsNullOrWhiteSpace(oAuth2Config.ClientId) || string.IsNullOrWhiteSpace(oAuth2Config.ClientSecret))
			{
				if (restParameters.TryGetValue("clientid", out object tmpValue))
				{
					var clientId = (string)tmpValue;
					if (!string.IsNullOrWhiteSpace(clientId))
					{
						if (restParameters.TryGetValue("clientsecret", out tmpValue))
						{
							var clientSecret = (string)tmpValue;
							if (!string.IsNullOrWhiteSpace(clientSecret))
							{
								// A blank access token is passed on as null.
								var builder = OAuth2ClientBuilder.GetOAuth2ClientBuilder(oAuth2ConfigPath, string.IsNullOrWhiteSpace(accessToken) ? null : accessToken, refreshToken, expiredUntil);
								oauth2 = (RestOAuth2Client)builder.Invoke(clientId, clientSecret);
								return;
							}
						}

						var secretMsg = "Parameter 'ClientSecret' is not set.";
						log.Error(secretMsg);
						throw new ArgumentException(secretMsg);
					}
				}

				var msg = "Parameter 'ClientId' is not set.";
				log.Error(msg);
				throw new ArgumentException(msg);
			}

			oauth2 = (RestOAuth2Client)OAuth2ClientBuilder.CreateOAuth2Client(oAuth2Config, string.IsNullOrWhiteSpace(accessToken) ? null : accessToken, refreshToken, expiredUntil);
		}

		/// <summary>
		/// Returns filespec relative to the current working directory, with URI escapes decoded and
		/// forward slashes turned into the platform separator.
		/// </summary>
		private string GetRelativePath(string filespec)
        {
			var folder = Environment.CurrentDirectory;
            var pathUri = new Uri(filespec);
            // Folders must end in a slash
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folder += Path.DirectorySeparatorChar;
            }
            // Without the trailing separator, Uri takes the last folder name as a file, and the
            // relative path would start from its parent.
            var folderUri = new Uri(folder);
			return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

		/// <summary>
		/// Points the MongoDB ODBC driver at the local store's database on this machine, with a
		/// sampling limit equal to MaxDocs and a step size of 1.
		/// </summary>
		private string BuildGenericRestConnectionString()
		{
			var connectionStringBuilder = new OdbcConnectionStringBuilder();
			connectionStringBuilder.Driver = Settings.MongodbOdbcDriver;
			connectionStringBuilder.Add("Server", "localhost");
			connectionStringBuilder.Add("FileDsn", "GRest.dsn");
			connectionStringBuilder.Add("Database", MongodbAdapter.DbName);
			connectionStringBuilder.Add("Port", Settings.MongodbPort);
			connectionStringBuilder.Add("SamplingLimit", this.MongodbAdapter.MaxDocs);
			connectionStringBuilder.Add("SamplingStepSize", 1);

			return connectionStringBuilder.ConnectionString;
		}

		/// <summary>
		/// The metadata connection reads table definitions from schema.json beside the assembly,
		/// through a DSN file whose path is made relative to the working directory; the database
		/// name falls back to TablesSchema.
		/// </summary>
		private string BuildMetadataConnectionString()
		{
			var folder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			if (folder == null)
			{
				throw new Exception("Can't get connector path.");
			}

			var dsnPath = GetRelativePath(Path.Combine(folder, "FenbenoAnalytics.dsn"));
			var connectionStringBuilder = new OdbcConnectionStringBuilder
			{
				{"FileDsn", dsnPath},
				{"LOCALMETADATAFILE", Path.Combine(folder, "schema.json")},
				{"DATABASE", Config.RestConfig.Settings.MetadataDatabaseName ?? "TablesSchema"}
			};

			return connectionStringBuilder.ConnectionString;
		}

		/// <summary>
		/// Columns of unsupported types keep their slot and name but select null. Example: table T
		/// with Id (supported) and Raw (unsupported) and 10 rows gives "select top 10 [Id], null as
		/// [Raw] from [T]".
		/// </summary>
		private static string BuildPreviewSql(string tableName, IList<ColumnSchema> columns, int restrictRows)
		{
			var formattedTableName = $"[{tableName}]";
			var sb = new StringBuilder($"select top {restrictRows} ");

			int columnIndex = 0;
			foreach (var columnSchema in columns)
			{
				if (columnIndex > 0)
				{
					sb.Append(", ");
				}

				if (DbTypeConvertions.IsSupported(columnSchema.DbType))
				{
					sb.Append($"[{columnSchema.ColumnName}]");
				}
				else
				{
					sb.Append("null as ").Append($"[{columnSchema.ColumnName}]");
				}

				columnIndex++;
			}

			sb.Append(" from ").Append(formattedTableName);

			return sb.ToString();
		}

		/// <summary>
		/// Same shape as the preview statement but with no row limit; Read uses it for the full
		/// table.
		/// </summary>
		private static string BuildTableSql(string table, IList<ColumnSchema> columns)
		{
			var formattedTableName = $"[{table}]";
			var sb = new StringBuilder("select ");

			int columnIndex = 0;
			foreach (var columnSchema in columns)
			{
				if (columnIndex > 0)
				{
					sb.Append(", ");
				}

				if (DbTypeConvertions.IsSupported(columnSchema.DbType))
				{
					sb.Append("[" + columnSchema.ColumnName + "]");
				}
				else
				{
					sb.Append("null as ").Append("[" + columnSchema.ColumnName + "]");
				}

				columnIndex++;
			}

			sb.Append(" from ").Append(formattedTableName);

			return sb.ToString();
		}
		#endregion
	}
}
