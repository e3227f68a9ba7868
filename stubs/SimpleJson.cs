// Stand-in for the SimpleJson source package (not served here): TryDeserializeObject and JsonArray,
// in namespace SLBroker as the package puts them. Parsing and writing are handed on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SLBroker
{
    public static class SimpleJson
    {
        public static bool TryDeserializeObject(string json, out object result)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    result = ToObject(document.RootElement);
                    return true;
                }
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        // integers come back as long, other numbers as double, arrays as JsonArray, objects as dictionaries
        static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        array.Add(ToObject(item));
                    }
                    return array;
                case JsonValueKind.Object:
                    // Objects become a plain Dictionary<string, object> here, while the SimpleJson
                    // package returns its own JsonObject type, so casts to that type fail against
                    // this stub.
                    var obj = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        obj[property.Name] = ToObject(property.Value);
                    }
                    return obj;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long integer;
                    return element.TryGetInt64(out integer) ? (object)integer : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }

    public class JsonArray : List<object>
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public override string ToString()
        {
            return JsonSerializer.Serialize<List<object>>(this, options);
        }
    }
}
