/*
 * Holds the state that configuration expressions read, keyed by an action's ConfigPath such as
 * Tables.Orders. Callers push bodies, extracted results and documents in through the Add methods,
 * and GetResult turns one MatchDetail into text. Executable matches read that runtime state
 * through GetExecResult and Walk. Other matches that are not in memory walk the loaded
 * configuration through GetConfigValue and Step. In-memory matches read connection parameters, the
 * OAuth2 token or configured defaults, optionally as a counter that advances with each body stored
 * for the table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Fenbeno.Connectors.Base.OAuth2;
using Fenbeno.Connectors.SelriTo.Configuration;

namespace Fenbeno.Connectors.SelriTo
{
    /// <summary>
    /// Runtime state of one open connector: the connection parameters and, per ConfigPath, the last
    /// body, the last extracted data, the current document and every document. Configuration
    /// expressions are resolved against it.
    /// </summary>
    public class RestExecutionContext : IDisposable
    {
        /// <summary>
        /// Set from outside. Dispose clears it only when it still points at this instance, so
        /// disposing an older context leaves a newer one in place.
        /// </summary>
        public static RestExecutionContext Current { get; set; }

        private readonly ConfigParser config;
        private readonly RestOAuth2Client oauth2;
        private readonly IDictionary<string, object> parameters;
        private readonly Dictionary<string, BsonDocument> contents = new Dictionary<string, BsonDocument>();
        /// <summary>
        /// Number of bodies stored per ConfigPath, used as the page index by numbered expressions.
        /// </summary>
        private readonly Dictionary<string, int> contentCounts = new Dictionary<string, int>();
        private readonly Dictionary<string, BsonValue> results = new Dictionary<string, BsonValue>();
        private readonly Dictionary<string, BsonDocument> currentDocs = new Dictionary<string, BsonDocument>();
        /// <summary>
        /// Every document registered per ConfigPath, in order, read by AllDocs paths.
        /// </summary>
        private readonly Dictionary<string, List<BsonDocument>> allDocs = new Dictionary<string, List<BsonDocument>>();

        public RestExecutionContext(ConfigParser config, RestOAuth2Client oauth2, IDictionary<string, object> parameters)
        {
            this.config = config;
            this.oauth2 = oauth2;
            this.parameters = parameters;
        }

        public int MaxDocs { get; set; }

        public void AddContentToContext(string configPath, BsonDocument content)
        {
            contents[configPath] = content;
            // Counts calls, not distinct bodies: storing twice under one path gives a count of 2.
            contentCounts[configPath] = ContentCount(configPath) + 1;
        }

        public void AddCurrentResultsToContext(string configPath, BsonValue data)
        {
            results[configPath] = data;
        }

        /// <summary>
        /// The same document registered twice in a row (before and after its linked tables) is
        /// kept once.
        /// </summary>
        public void AddCurrentDocToContext(string configPath, BsonDocument doc)
        {
            // Identity, not content, is compared, so an equal but separate document is added
            // again.
            if (currentDocs.TryGetValue(configPath, out var current) && ReferenceEquals(current, doc))
            {
                return;
            }
            currentDocs[configPath] = doc;
            if (!allDocs.ContainsKey(configPath))
            {
                allDocs[configPath] = new List<BsonDocument>();
            }
            allDocs[configPath].Add(doc);
        }

        /// <summary>
        /// Returns the text of one expression; what is not found gives an empty string.
        /// </summary>
        public string GetResult(MatchDetail match, object target)
        {
            // Executable matches key runtime state by Section.Action, the same form ConfigParser
            // gives ConfigPath.
            if (match.IsExecutable)
            {
                return GetExecResult($"{match.Section}.{match.Action}", match.Path);
            }
            if (!match.IsInMemory)
            {
                return ToText(GetConfigValue(match.Section, match.Action, match.Path));
            }
            var table = TableOf(target);
            // The OAuth2 client supplies AccessToken only when one was given; otherwise the name
            // is looked up like any parameter.
            var value = match.Section == "AccessToken" && oauth2 != null ? oauth2.AccessToken : GetParameter(match.Section, table.Name);
            if (string.IsNullOrWhiteSpace(match.Numbers))
            {
                return value;
            }
            // An empty or unparsable value leaves start at 0.
            long.TryParse(value, out var start);
            // Spaces are removed first, so "+ 100" parses as 100; any other non-numeric text
            // throws.
            var step = long.Parse(match.Numbers.Replace(" ", string.Empty));
            // With value 1, Numbers 10 and two bodies stored for the table, the result is 1 + 10 *
            // 2 = 21.
            return (start + step * ContentCount(table.ConfigPath)).ToString();
        }

        public void Dispose()
        {
            contents.Clear();
            results.Clear();
            currentDocs.Clear();
            allDocs.Clear();
            if (Current == this)
            {
                Current = null;
            }
        }

        private int ContentCount(string configPath)
        {
            // A null path (a target that is neither action nor paging config) and a path never
            // stored both count as 0.
            return configPath != null && contentCounts.TryGetValue(configPath, out var count) ? count : 0;
        }

        private string GetExecResult(string configPath, string path)
        {
            // The appended dot makes the test match AllDocs alone or followed by a dot, but not a
            // longer name that merely starts with it.
            if ((path + ".").StartsWith(RegExConstants.AllDocs + "."))
            {
                // The field keeps its leading dot, and Walk drops empty segments, so a bare
                // AllDocs yields each whole document as text.
                var field = path.Substring(RegExConstants.AllDocs.Length);
                // One value per document, joined by commas, with empty text where a document lacks
                // the field.
                return allDocs.TryGetValue(configPath, out var docs) ? string.Join(",", docs.Select(d => ToText(Walk(d, field)))) : string.Empty;
            }
            if (path.StartsWith(RegExConstants.CurrentDoc))
            {
                return ToText(Walk(currentDocs.TryGetValue(configPath, out var doc) ? doc : null, path.Substring(RegExConstants.CurrentDoc.Length)));
            }
            if (path.StartsWith(RegExConstants.Results))
            {
                return ToText(Walk(results.TryGetValue(configPath, out var data) ? data : null, path.Substring(RegExConstants.Results.Length)));
            }
            // A path matching none of the prefixes above is read from the last stored body, after
            // dropping as many characters as the Content prefix has.
            return ToText(Walk(contents.TryGetValue(configPath, out var content) ? content : null, path.Substring(RegExConstants.Content.Length)));
        }

        /// <summary>
        /// Each segment descends one level, and null stays null through later segments. For
        /// example, ".items.0.id" on {items:[{id:5}]} gives 5.
        /// </summary>
        private static BsonValue Walk(BsonValue value, string path)
        {
            foreach (var segment in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value is BsonDocument doc)
                {
                    // The name is checked first because the BsonDocument indexer throws for a
                    // missing name.
                    value = doc.Contains(segment) ? doc[segment] : null;
                }
                else
                {
                    // A non-numeric segment, an index at or past the end, or a step into a scalar
                    // gives null.
                    value = value is BsonArray array && int.TryParse(segment, out var index) && index < array.Count ? array[index] : null;
                }
            }
            return value;
        }

        /// <summary>
        /// Section Tables picks the table named action, Credentials its Auth call and Settings the
        /// property, parameter or UI parameter named action; the path then follows properties or
        /// keys.
        /// </summary>
        private object GetConfigValue(string section, string action, string path)
        {
            var restConfig = config.RestConfig;
            object value;
            switch (section)
            {
                case nameof(RestConfig.Tables):
                    // The table is matched by name, ignoring case.
                    value = restConfig.Tables?.FirstOrDefault(t => string.Equals(t.Name, action, StringComparison.OrdinalIgnoreCase));
                    break;
                case nameof(RestConfig.Credentials):
                    value = restConfig.Credentials?.Auth;
                    break;
                case nameof(RestConfig.Settings):
                    // The first non-null of the Settings property, then Parameters, then
                    // UIParameters wins.
                    value = Step(restConfig.Settings, action) ?? Step(restConfig.Settings?.Parameters, action) ?? Step(restConfig.Settings?.UIParameters, action);
                    break;
                default:
                    // An unknown section gives null, which ToText turns into an empty string.
                    return null;
            }
            foreach (var segment in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                value = Step(value, segment);
            }
            return value;
        }

        /// <summary>
        /// A dictionary is read by key, a JObject by property, and anything else by its public
        /// property with a case-sensitive name. A missing name gives null.
        /// </summary>
        private static object Step(object value, string name)
        {
            switch (value)
            {
                case null:
                    return null;
                case IDictionary dictionary:
                    return dictionary.Contains(name) ? dictionary[name] : null;
                case JObject json:
                    return json[name];
                default:
                    return value.GetType().GetProperty(name)?.GetValue(value);
            }
        }

        /// <summary>
        /// BsonNull counts as missing, and a BsonString gives its raw value without JSON quotes.
        /// </summary>
        private static string ToText(object value)
        {
            switch (value)
            {
                case null:
                case BsonNull _:
                    return string.Empty;
                case BsonString text:
                    return text.Value;
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// A connection parameter first (an accumulative map gives the entry of the table being
        /// read), then the configured parameters and UI parameters; TODAY is today's date.
        /// </summary>
        private string GetParameter(string name, string tableName)
        {
            // A parameter present with a null value falls through to the configured defaults.
            if (parameters != null && parameters.TryGetValue(name, out var value) && value != null)
            {
                if (value is IDictionary<string, string> map)
                {
                    // A map without an entry for the table, or no table at all, gives an empty
                    // string rather than falling through to the defaults.
                    return tableName != null && map.TryGetValue(tableName, out var entry) ? entry : string.Empty;
                }
                return value.ToString();
            }
            var settings = config.RestConfig.Settings;
            if (settings?.Parameters != null && settings.Parameters.TryGetValue(name, out var parameter))
            {
                return parameter;
            }
            if (settings?.UIParameters != null && settings.UIParameters.TryGetValue(name, out var uiParameter))
            {
                return uiParameter;
            }
            // TODAY is only a fallback, so a parameter named TODAY in any source wins. A null
            // TodayFormat uses the general date format.
            return name == "TODAY" ? DateTime.Today.ToString(settings?.TodayFormat) : string.Empty;
        }

        /// <summary>
        /// The table an expression belongs to: an action's own name and path, or the action a
        /// paging config names.
        /// </summary>
        private static (string Name, string ConfigPath) TableOf(object target)
        {
            switch (target)
            {
                case ActionConfig action:
                    return (action.Name, action.ConfigPath);
                case PagingConfig paging:
                    // A paging config has no path of its own, so Tables.<action> is rebuilt to
                    // match the path ConfigParser gives that table.
                    return (paging.Action, $"{nameof(RestConfig.Tables)}.{paging.Action}");
                default:
                    return (null, null);
            }
        }
    }
}
