using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenraNor
{
    /// <summary>
    /// Sends JSON requests to the native engine through CSEngine.ProcessEngineRequest. A request is
    /// the text {"category":..,"command":..,"data":..}; the engine replies {"result":..} to a
    /// request that yields a value and "" to any other.
    /// </summary>
    internal static class JsonInteropUtils
    {
        /// <summary>
        /// Any reply is ignored.
        /// </summary>
        public static void SendRequest(string category, string command, JsonNode value)
        {
            CSEngine.ProcessEngineRequest(ToRequest(category, command, value));
        }

        /// <summary>
        /// Returns defaultValue when the reply is empty or not JSON, has no result, holds an empty
        /// string, or the result does not convert to T. An args of "" sends no data.
        /// </summary>
        public static T GetFromRequest<T>(string category, string command, T defaultValue, JsonNode args = null)
        {
            if (args is JsonValue text && text.TryGetValue(out string s) && s.Length == 0)
                args = null;

            string reply = CSEngine.ProcessEngineRequest(ToRequest(category, command, args));
            if (string.IsNullOrEmpty(reply))
                return defaultValue;

            try
            {
                JsonNode result = (JsonNode.Parse(reply) as JsonObject)?["result"];
                if (result == null)
                    return defaultValue;

                T value = result.Deserialize<T>();
                if (value == null || value is string str && str.Length == 0)
                    return defaultValue;
                return value;
            }
            catch (JsonException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The data node is copied, because a node that already sits in the caller's object can't
        /// take a second parent.
        /// </summary>
        private static string ToRequest(string category, string command, JsonNode data)
        {
            return new JsonObject
            {
                ["category"] = category,
                ["command"] = command,
                ["data"] = data?.DeepClone()
            }.ToJsonString();
        }
    }
}
