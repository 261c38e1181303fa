/*
 * Event payload with a metric name and string key/value data; the dictionary reference is stored
 * as passed, not copied, and both properties stay settable.
 */
using System;
using System.Collections.Generic;

namespace Box.Utilities.CustomEventArgs
{
    public class MetricEventArgs : EventArgs
    {
        public MetricEventArgs(string metricName, Dictionary<string, string> metricData)
        {
            MetricName = metricName;
            MetricData = metricData;
        }

        public string MetricName { get; set; }
        public Dictionary<string, string> MetricData { get; set; }
    }
}
