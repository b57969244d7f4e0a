using System;
using System.Xml;
namespace ObviNo.Connectors45.Magento
{
    // A state object to store where we're currently at in the XML document.    
    internal class ReaderPositionState
    {
        public XmlNodeList CurrentNodes
        {
            set;
            get;
        }
        public XmlNode CurrentNode
        {
            set;
            get;
        }
        public String CurrentId
        {
            set;
            get;
        }
        public int CurrentPosition
        {
            set;
            get;
        }
    }
}
