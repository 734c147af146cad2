/*
 * Serializable record pairing an event name with string-keyed values of any type.
 */
using NormeVan;
using System;
using System.Collections.Generic;

namespace NormeVan
{
    [Serializable]
    public class AnalyticData
    {
        public string eventName;
        public Dictionary<string, object> data;

    }
}
