// Replacement for the XML-RPC client library (CookComputing.XmlRpc): the members every proxy interface inherits.
namespace CookComputing.XmlRpc
{
    public interface IXmlRpcProxy
    {
        /// <summary>
        /// The server's XML-RPC endpoint.
        /// </summary>
        string Url { get; set; }

        /// <summary>
        /// Milliseconds a call may take; 100000 unless set.
        /// </summary>
        int Timeout { get; set; }

        event XmlRpcRequestEventHandler RequestEvent;

        event XmlRpcResponseEventHandler ResponseEvent;
    }
}
