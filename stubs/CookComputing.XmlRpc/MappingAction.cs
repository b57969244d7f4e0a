// Replacement for the XML-RPC client library (CookComputing.XmlRpc): what to do with a response struct member the target class lacks.
namespace CookComputing.XmlRpc
{
    public enum MappingAction
    {
        Error,
        Ignore
    }
}
