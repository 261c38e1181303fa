using System;

namespace Box.Desktop.DeviceId
{
    // thrown when a stored DeviceData text cannot be read back
    public class DeviceDataParsingException : Exception
    {
        public readonly string Reason;

        public DeviceDataParsingException(string reason, Exception innerException = null)
            : base(reason, innerException)
        {
            Reason = reason;
        }
    }
}
