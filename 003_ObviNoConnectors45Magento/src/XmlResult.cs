/*
 * Holds generated XML text together with an int-to-int map of successful downloads; both can be
 * replaced after construction.
 */
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    public class XmlResult
    {
        public Dictionary<int, int> SuccessfulDownloads { get; set; }
        public string Xml { get; set; }

        public XmlResult(Dictionary<int, int> successfulDownloads, string xml)
        {
            SuccessfulDownloads = successfulDownloads;
            Xml = xml;
        }
    }
}
