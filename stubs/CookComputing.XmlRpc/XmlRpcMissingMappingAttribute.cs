// Replacement for the XML-RPC client library (CookComputing.XmlRpc): marks a struct class with the MappingAction for unknown response members.
using System;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class XmlRpcMissingMappingAttribute : Attribute
    {
        public XmlRpcMissingMappingAttribute(MappingAction action)
        {
            Action = action;
        }

        public MappingAction Action { get; private set; }
    }
}
