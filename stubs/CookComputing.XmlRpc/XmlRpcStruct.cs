// Replacement for the XML-RPC client library (CookComputing.XmlRpc): an XML-RPC struct, a Hashtable of member name to value.
using System.Collections;

namespace CookComputing.XmlRpc
{
    public class XmlRpcStruct : Hashtable
    {
    }
}
