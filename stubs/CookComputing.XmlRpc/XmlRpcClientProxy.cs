// Replacement for the XML-RPC client library (CookComputing.XmlRpc): the proxy behind an interface; posts each call over HTTP.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>
    /// The library's proxy generator emits a class deriving from XmlRpcClientProtocol; here a
    /// remoting transparent proxy routes every interface call to Invoke instead, so the object is
    /// no XmlRpcClientProtocol and supports only the Url, Timeout and event members of
    /// IXmlRpcProxy.
    /// </summary>
    internal class XmlRpcClientProxy : RealProxy
    {
        private string _url;
        private int _timeout = 100000;
        private XmlRpcRequestEventHandler _requestEvent;
        private XmlRpcResponseEventHandler _responseEvent;

        public XmlRpcClientProxy(Type proxyType)
            : base(proxyType)
        {
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MethodInfo method = (MethodInfo)call.MethodBase;
            try
            {
                object result = null;
                if (method.DeclaringType == typeof(IXmlRpcProxy))
                {
                    result = InvokeProxyMember(method.Name, call.Args);
                }
                else
                {
                    XmlRpcMethodAttribute attr = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(method, typeof(XmlRpcMethodAttribute));
                    if (attr == null)
                    {
                        throw new NotSupportedException(method.Name + " is not marked with XmlRpcMethod.");
                    }

                    result = Call(attr.Method, call.Args, method.ReturnType);
                }

                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }

        private object InvokeProxyMember(string name, object[] args)
        {
            switch (name)
            {
                case "get_Url":
                    return _url;
                case "set_Url":
                    _url = (string)args[0];
                    return null;
                case "get_Timeout":
                    return _timeout;
                case "set_Timeout":
                    _timeout = (int)args[0];
                    return null;
                case "add_RequestEvent":
                    _requestEvent += (XmlRpcRequestEventHandler)args[0];
                    return null;
                case "remove_RequestEvent":
                    _requestEvent -= (XmlRpcRequestEventHandler)args[0];
                    return null;
                case "add_ResponseEvent":
                    _responseEvent += (XmlRpcResponseEventHandler)args[0];
                    return null;
                case "remove_ResponseEvent":
                    _responseEvent -= (XmlRpcResponseEventHandler)args[0];
                    return null;
                default:
                    throw new NotSupportedException(name);
            }
        }

        /// <summary>
        /// Sends one methodCall with each argument as one param and reads the answer as <paramref name="returnType" />.
        /// </summary>
        private object Call(string methodName, object[] args, Type returnType)
        {
            byte[] requestBytes = XmlRpcSerializer.WriteRequest(methodName, args);
            if (_requestEvent != null)
            {
                _requestEvent(this, new XmlRpcRequestEventArgs(new MemoryStream(requestBytes)));
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = _timeout;
            request.ReadWriteTimeout = _timeout;
            request.ServicePoint.Expect100Continue = false;
            request.ContentLength = requestBytes.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }

            byte[] responseBytes;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    responseStream.CopyTo(buffer);
                    responseBytes = buffer.ToArray();
                }
            }
            catch (WebException e)
            {
                HttpWebResponse errorResponse = e.Response as HttpWebResponse;
                if (e.Status == WebExceptionStatus.ProtocolError && errorResponse != null)
                {
                    string description = errorResponse.StatusDescription;
                    errorResponse.Close();
                    throw new XmlRpcServerException(description);
                }

                throw;
            }

            if (_responseEvent != null)
            {
                _responseEvent(this, new XmlRpcResponseEventArgs(new MemoryStream(responseBytes)));
            }

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            try
            {
                using (MemoryStream responseStream = new MemoryStream(responseBytes))
                {
                    document.Load(responseStream);
                }
            }
            catch (XmlException e)
            {
                throw new XmlRpcIllFormedXmlException("Response is not well-formed XML: " + e.Message);
            }

            return XmlRpcSerializer.ReadResponse(document, returnType);
        }
    }
}
