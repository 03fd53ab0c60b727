// Stand-in for the analytics host SDK: reads the ParametersJson connection parameter. String values
// are kept as written (no date parsing); numbers and booleans become their CLR values and nested
// JSON stays JSON text.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fenbeno.Connectors.Base.Utils
{
    public static class JsonParamsExtractor
    {
        public static IDictionary<string, object> Deserialize(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader).Properties().ToDictionary(p => p.Name, p => p.Value is JValue value ? value.Value : p.Value.ToString(Formatting.None));
            }
        }

        public static T TryGet<T>(IDictionary<string, object> parameters, string key, T defaultValue)
        {
            return parameters.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
        }
    }
}
