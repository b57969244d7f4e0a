// Replacement for the XML-RPC client library (CookComputing.XmlRpc): thrown when the server answers with a fault.
using System;
using System.Runtime.Serialization;

namespace CookComputing.XmlRpc
{
    [Serializable]
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base(faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        // The proxy hands exceptions back through a remoting message, which may serialize them.
        protected XmlRpcFaultException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            FaultCode = info.GetInt32("FaultCode");
            FaultString = info.GetString("FaultString");
        }

        public int FaultCode { get; private set; }

        public string FaultString { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("FaultCode", FaultCode);
            info.AddValue("FaultString", FaultString);
        }
    }
}
