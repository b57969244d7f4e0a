// Replacement for the XML-RPC client library (CookComputing.XmlRpc): the raw bytes of a response as received.
using System;
using System.IO;

namespace CookComputing.XmlRpc
{
    public delegate void XmlRpcResponseEventHandler(object sender, XmlRpcResponseEventArgs args);

    public class XmlRpcResponseEventArgs : EventArgs
    {
        public XmlRpcResponseEventArgs(Stream responseStream)
        {
            ResponseStream = responseStream;
        }

        public Stream ResponseStream { get; private set; }
    }
}
