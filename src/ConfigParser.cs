/*
 * Deserializes the JSON config at the given path and stamps each table and the auth call with its
 * ConfigPath (a table named Orders gets Tables.Orders). It then exposes a proxy generated from the
 * stamped object.
 */
using System.IO;
using Newtonsoft.Json;
using Fenbeno.Connectors.SelriTo.Configuration;

namespace Fenbeno.Connectors.SelriTo
{
    /// <summary>
    /// Reads the JSON config file; RestConfig is its proxy, whose strings resolve expressions when
    /// read.
    /// </summary>
    public class ConfigParser
    {
        public RestConfig RestConfig { get; }

        public ConfigParser(string path)
        {
            var config = JsonConvert.DeserializeObject<RestConfig>(File.ReadAllText(path));
            // A config without Tables skips stamping instead of throwing.
            foreach (var table in config.Tables ?? new ActionConfig[0])
            {
                table.ConfigPath = $"{nameof(RestConfig.Tables)}.{table.Name}";
            }
            if (config.Credentials?.Auth != null)
            {
                config.Credentials.Auth.ConfigPath = $"{nameof(RestConfig.Credentials)}.{config.Credentials.Auth.Name}";
            }
            RestConfig = config.GenerateProxy();
        }
    }
}
