/*
 * Pairs an XML string with a dictionary of integer keys and values labelled successful downloads;
 * the constructor stores both references as given, and both remain settable.
 */
using System;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    public class XmlResult
    {
        #region Public Properties

        public Dictionary<Int32, Int32> SuccessfulDownloads { get; set; }

        public String Xml { get; set; }
        #endregion

        public XmlResult(Dictionary<Int32, Int32> successfulDownloads, String xml)
        {
            SuccessfulDownloads = successfulDownloads;
            Xml = xml;
        }
    }
}
