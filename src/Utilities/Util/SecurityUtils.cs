/*
 * Masks the values of a fixed list of top-level token keys in JSON, working on a deep copy so the
 * caller's object is left unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Box.Utilities.Util
{
    /// <summary>
    /// This class offers utilities for obfuscation
    /// </summary>
    public static class SecurityUtils
    {
        private const char ObfuscateCharacter = '*';

        public static readonly string[] SensitiveJsonKeys =
        {
            "auth_token",
            "auth_code",
            "refresh_token",
            "access_token",
            "eauth_code"
        };

        /// <summary>
        /// Obfuscate sensitive string values on a JSON
        /// </summary>
        public static string Obfuscate(JObject jsonObject)
        {
            var copyJsonObject = (JObject)jsonObject.DeepClone();
            foreach (var key in SensitiveJsonKeys)
            {
                // Missing keys and empty values are skipped, and keys inside nested objects are
                // not searched.
                if (!string.IsNullOrEmpty(copyJsonObject.Value<string>(key)))
                {
                    // For example "abcdef123" (9 chars) becomes five asterisks followed by "f123";
                    // values of four characters or fewer stay as they are.
                    copyJsonObject[key] = ObfuscateString(copyJsonObject.Value<string>(key));
                }
            }
            // JToken.ToString emits indented JSON, so the layout of the result can differ from the
            // input text.
            return copyJsonObject.ToString();
        }

        /// <summary>
        /// Obfuscate sensitive string values on a JSON
        /// </summary>
        public static string Obfuscate(string jsonString)
        {
            try
            {
                var jsonObject = JObject.Parse(jsonString);
                if (jsonObject != null)
                {
                    return Obfuscate(jsonObject);
                }
            }
            catch (JsonReaderException)
            {
                // Value is not JSON, nothing to obfuscate then
            }

            // Text that cannot be parsed as a JSON object is returned unchanged.
            return jsonString;
        }

        private static string ObfuscateString(string str, int visibleCharacters = 4)
        {
            var length = str.Length;
            if (str.Length <= visibleCharacters)
            {
                return str;
            }
            return new string(ObfuscateCharacter, length - visibleCharacters) + str.Substring(length - visibleCharacters, visibleCharacters);
        }
    }
}
