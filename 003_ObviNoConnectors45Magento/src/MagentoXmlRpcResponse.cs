using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The outcome of one API call as Helper.Process fills it: the returned data or the error,
    /// with the raw request and response texts.
    /// </summary>
    public class MagentoXmlRpcResponse<T>
    {
        public T Data { get; set; }
        public Exception Error { get; set; }
        public string Request { get; set; }
        public string Trace { get; set; }
    }
}
