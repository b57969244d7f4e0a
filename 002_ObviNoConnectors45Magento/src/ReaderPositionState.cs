/*
 * Holds an XML node list, a current node, an id and a position as settable properties.
 */
using System.Xml;

namespace ObviNo.Connectors45.Magento {
    class ReaderPositionState {
        public XmlNodeList CurrentNodes { get; set; }
        public XmlNode CurrentNode { get; set; }
        public string CurrentId { get; set; }
        public int CurrentPosition { get; set; }
    }
}
