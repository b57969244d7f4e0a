/*
 * Holds an XML reader's position: the node list, the current node, its id and its index.
 */
using System.Xml;

namespace ObviNo.Connectors45.Magento
{
    class ReaderPositionState
    {
        public XmlNodeList CurrentNodes { get; set; }
        public XmlNode CurrentNode { get; set; }
        public string CurrentId { get; set; }
        public int CurrentPosition { get; set; }
    }
}
