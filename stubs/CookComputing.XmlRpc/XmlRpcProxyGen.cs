// Replacement for the XML-RPC client library (CookComputing.XmlRpc): creates the proxy object for an XML-RPC interface.
using System;

namespace CookComputing.XmlRpc
{
    public static class XmlRpcProxyGen
    {
        /// <summary>
        /// Returns an object implementing <paramref name="proxyType" />, an interface that extends IXmlRpcProxy.
        /// </summary>
        public static object Create(Type proxyType)
        {
            if (!proxyType.IsInterface || !typeof(IXmlRpcProxy).IsAssignableFrom(proxyType))
            {
                throw new ArgumentException("The proxy type must be an interface that extends IXmlRpcProxy.", "proxyType");
            }

            return new XmlRpcClientProxy(proxyType).GetTransparentProxy();
        }
    }
}
