using System.Configuration;

namespace Fenbeno.Connectors.SelriTo
{
    /// <summary>
    /// Machine settings read from the appSettings of the assembly's own .config file, with defaults
    /// for a store on this machine.
    /// </summary>
    public static class Settings
    {
        private static readonly KeyValueConfigurationCollection appSettings =
            ConfigurationManager.OpenExeConfiguration(typeof(Settings).Assembly.Location).AppSettings.Settings;

        public static string MongodbOdbcDriver => appSettings["MongodbOdbcDriver"]?.Value ?? "MongoDB ODBC";

        public static int MongodbPort => int.Parse(appSettings["MongodbPort"]?.Value ?? "27017");
    }
}
