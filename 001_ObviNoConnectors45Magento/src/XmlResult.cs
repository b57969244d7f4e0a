/*
 * Pairs XML text with a map from integer to integer named as successful downloads. The constructor
 * sets both, and both stay settable afterwards.
 */
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    public class XmlResult
    {
        public Dictionary<int,int> SuccessfulDownloads
        {
            get;
            set;
        }

        public string Xml
        {
            get;
            set;
        }

        public XmlResult(Dictionary<int, int> successfulDownloads, string xml)
        {
            SuccessfulDownloads = successfulDownloads;
            Xml = xml;
        }
    }
}
