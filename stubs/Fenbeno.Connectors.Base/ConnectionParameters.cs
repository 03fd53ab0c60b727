// Stand-in for the analytics host SDK: the parameters the host passes when it opens a connector.
using System.Collections.Generic;
using System.Linq;

namespace Fenbeno.Connectors.Base
{
    public class ConnectionParameters
    {
        public IDictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();

        public string GetDescription() => string.Join(", ", Parameters.Keys.Select(k => k + "=***"));
    }
}
