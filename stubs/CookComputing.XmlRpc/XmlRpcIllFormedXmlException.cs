// Replacement for the XML-RPC client library (CookComputing.XmlRpc): thrown when the response is not a well-formed XML-RPC methodResponse.
using System;
using System.Runtime.Serialization;

namespace CookComputing.XmlRpc
{
    [Serializable]
    public class XmlRpcIllFormedXmlException : Exception
    {
        public XmlRpcIllFormedXmlException(string message)
            : base(message)
        {
        }

        // The proxy hands exceptions back through a remoting message, which may serialize them.
        protected XmlRpcIllFormedXmlException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
