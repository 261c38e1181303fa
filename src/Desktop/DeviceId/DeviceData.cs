using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Box.Desktop.DeviceId
{
    /// <summary>
    /// The machine fingerprint that the checker stores as JSON. Equality compares the fingerprint
    /// only, not Version, so that data of different versions can be compared.
    /// </summary>
    public class DeviceData
    {
        // version of the data this build produces
        private const int CurrentVersion = 1;

        public string ComputerSystemProductUUID { get; set; }

        public int Version { get; set; } = CurrentVersion;

        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Throws DeviceDataParsingException for text that is not a JSON object of DeviceData.
        /// </summary>
        public static DeviceData FromJsonString(string json)
        {
            try
            {
                return JObject.Parse(json).ToObject<DeviceData>();
            }
            catch (Exception ex)
            {
                throw new DeviceDataParsingException($"Not a DeviceData JSON object: \"{json}\"", ex);
            }
        }

        public static bool operator ==(DeviceData left, DeviceData right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return ReferenceEquals(left, right);
            }
            return left.ComputerSystemProductUUID == right.ComputerSystemProductUUID;
        }

        public static bool operator !=(DeviceData left, DeviceData right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return this == obj as DeviceData;
        }

        public override int GetHashCode()
        {
            return ComputerSystemProductUUID?.GetHashCode() ?? 0;
        }
    }
}
