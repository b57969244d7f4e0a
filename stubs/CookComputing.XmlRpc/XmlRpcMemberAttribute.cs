// Replacement for the XML-RPC client library (CookComputing.XmlRpc): gives a property the struct member name it has on the wire.
using System;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class XmlRpcMemberAttribute : Attribute
    {
        public XmlRpcMemberAttribute()
        {
        }

        public XmlRpcMemberAttribute(string member)
        {
            Member = member;
        }

        public string Member { get; set; }
    }
}
