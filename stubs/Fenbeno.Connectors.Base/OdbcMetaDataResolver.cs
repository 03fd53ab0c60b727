// Stands in for the OdbcMetaData.xml resource that Mono's System.Data lacks: OdbcConnection.GetSchema asks for
// "System.Data.Odbc.OdbcMetaData.xml", and this handler answers with this assembly, which embeds it.
using System;

namespace Fenbeno.Connectors.Base
{
    public static class OdbcMetaDataResolver
    {
        private const string ResourceName = "System.Data.Odbc.OdbcMetaData.xml";
        private static bool registered;

        public static void Register()
        {
            lock (ResourceName)
            {
                if (registered)
                {
                    return;
                }
                registered = true;
                AppDomain.CurrentDomain.ResourceResolve += (sender, args) =>
                    args.Name == ResourceName ? typeof(OdbcMetaDataResolver).Assembly : null;
            }
        }
    }
}
