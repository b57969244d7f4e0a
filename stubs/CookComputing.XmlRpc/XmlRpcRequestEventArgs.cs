// Replacement for the XML-RPC client library (CookComputing.XmlRpc): the raw bytes of a request about to be sent.
using System;
using System.IO;

namespace CookComputing.XmlRpc
{
    public delegate void XmlRpcRequestEventHandler(object sender, XmlRpcRequestEventArgs args);

    public class XmlRpcRequestEventArgs : EventArgs
    {
        public XmlRpcRequestEventArgs(Stream requestStream)
        {
            RequestStream = requestStream;
        }

        public Stream RequestStream { get; private set; }
    }
}
