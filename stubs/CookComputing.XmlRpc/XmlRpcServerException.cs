// Replacement for the XML-RPC client library (CookComputing.XmlRpc): thrown when the server answered with an HTTP error status; Message is its status description.
using System;
using System.Runtime.Serialization;

namespace CookComputing.XmlRpc
{
    [Serializable]
    public class XmlRpcServerException : Exception
    {
        public XmlRpcServerException(string message)
            : base(message)
        {
        }

        // The proxy hands exceptions back through a remoting message, which may serialize them.
        protected XmlRpcServerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
