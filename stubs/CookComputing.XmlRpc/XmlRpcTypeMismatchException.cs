// Replacement for the XML-RPC client library (CookComputing.XmlRpc): thrown when a response value does not fit the type the proxy method declares.
using System;
using System.Runtime.Serialization;

namespace CookComputing.XmlRpc
{
    [Serializable]
    public class XmlRpcTypeMismatchException : Exception
    {
        public XmlRpcTypeMismatchException(string message)
            : base(message)
        {
        }

        // The proxy hands exceptions back through a remoting message, which may serialize them.
        protected XmlRpcTypeMismatchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
