/*
 * Flattens a JSON object into a JObject whose values are all strings, reading tokens one by one
 * and tracking the last property name and whether the reader is inside an array. JSON nulls are
 * skipped entirely, and a repeated property name makes JObject.Add throw.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Box.Utilities.Serialization
{
    public class FastJsonConverter
    {
        /// <summary>
        /// Reads a flat JSON object into a JObject whose values are all strings.
        /// Array values are returned as a single comma separated string
        /// </summary>
        public static JObject Deserialize(string rawJson)
        {
            var jsonObject = new JObject();
            // Dates stay as written, and values are formatted the same on every culture.
            using (var reader = new JsonTextReader(new StringReader(rawJson)) { DateParseHandling = DateParseHandling.None })
            {
                var lastPropertyName = string.Empty;
                var isArray = false;
                var arrayValue = string.Empty;
                while (reader.Read())
                {
                    // Null literals and structural tokens carry no Value, so only property names
                    // and primitive values pass this test.
                    if (reader.Value != null)
                    {
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            lastPropertyName = reader.Value.ToString();
                        }
                        else
                        {
                            // Inside an array each element is appended with a trailing comma; for
                            // example {"a":[1,2],"b":true} yields a = "1,2" and b = "True".
                            if (isArray)
                                arrayValue += Convert.ToString(reader.Value, CultureInfo.InvariantCulture) + ",";
                            else
                                jsonObject.Add(lastPropertyName, Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
                        }
                    }
                    else if (reader.TokenType == JsonToken.StartArray || reader.TokenType == JsonToken.EndArray)
                    {
                        isArray = !isArray;
                        if (reader.TokenType == JsonToken.EndArray)
                        {
                            // Drops the final comma; an empty array has no comma and is stored as
                            // an empty string.
                            var arrayValueTrimmed = arrayValue.Length > 0 ? arrayValue.Substring(0,arrayValue.Length - 1) : arrayValue;
                            jsonObject.Add(lastPropertyName, arrayValueTrimmed);
                            // Cleared so that the next array starts from nothing.
                            arrayValue = string.Empty;
                        }
                    }
                }
                return jsonObject;
            }
        }
    }
}
