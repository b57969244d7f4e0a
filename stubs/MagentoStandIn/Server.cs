// Stand-in for the Magento shop: the XML-RPC server on 127.0.0.1 (login, endSession, call, multiCall).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace MagentoStandIn
{
    /// <summary>
    /// Answers Magento v1's XML-RPC API at http://127.0.0.1:PORT/ from its Store. Requests are
    /// served one at a time.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly Api _api;
        private HttpListener _listener;
        private Thread _thread;

        public Server(string user, string apiKey)
        {
            User = user;
            ApiKey = apiKey;
            Store = new Store();
            _api = new Api(Store);
        }

        /// <summary>
        /// The user name and API key login accepts.
        /// </summary>
        public string User { get; set; }

        public string ApiKey { get; set; }

        public Store Store { get; private set; }

        /// <summary>
        /// http://127.0.0.1:PORT/ once started.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// A server with the seed's data, and the user and key of the seed root's user and key
        /// attributes.
        /// </summary>
        public static Server FromSeed(string seedXmlPath)
        {
            XmlDocument seed = new XmlDocument();
            seed.XmlResolver = null;
            seed.Load(seedXmlPath);
            return FromSeed(seed);
        }

        public static Server FromSeed(XmlDocument seed)
        {
            Server server = new Server(seed.DocumentElement.GetAttribute("user"), seed.DocumentElement.GetAttribute("key"));
            server.LoadSeed(seed);
            return server;
        }

        public void LoadSeed(XmlDocument seed)
        {
            lock (_lock)
            {
                Seed.Load(seed, Store);
            }
        }

        /// <summary>
        /// Starts listening; port 0 picks a free loopback port.
        /// </summary>
        public void Start(int port = 0)
        {
            for (int attempt = 0; ; attempt++)
            {
                int chosen = port != 0 ? port : FreePort();
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", chosen));
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException)
                {
                    listener.Close();
                    if (port != 0 || attempt >= 4)
                    {
                        throw;
                    }
                    continue;
                }
                _listener = listener;
                Url = string.Format("http://127.0.0.1:{0}/", chosen);
                break;
            }
            _thread = new Thread(Listen);
            _thread.IsBackground = true;
            _thread.Start(_listener);
        }

        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }
            if (_thread != null)
            {
                _thread.Join(5000);
                _thread = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Listen(object state)
        {
            HttpListener listener = (HttpListener)state;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(Serve, context);
            }
        }

        private void Serve(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            try
            {
                byte[] body = Handle(context.Request.InputStream);
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to answer.
                context.Response.Abort();
            }
        }

        /// <summary>
        /// Answers one XML-RPC request body with a response or fault body.
        /// </summary>
        public byte[] Handle(Stream request)
        {
            string methodName;
            object[] parameters;
            try
            {
                parameters = XmlRpcReader.ReadCall(request, out methodName);
            }
            catch (MagentoFault fault)
            {
                return XmlRpcWriter.Fault(fault.Code, fault.Message);
            }
            catch (Exception e)
            {
                return XmlRpcWriter.Fault(631, "Failed to parse request: " + e.Message);
            }

            lock (_lock)
            {
                try
                {
                    return XmlRpcWriter.Response(Dispatch(methodName, parameters));
                }
                catch (MagentoFault fault)
                {
                    return XmlRpcWriter.Fault(fault.Code, fault.Message);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    return XmlRpcWriter.Fault(1, "Internal Error. Please see log for details.\n" + e.Message);
                }
            }
        }

        private object Dispatch(string methodName, object[] parameters)
        {
            switch (methodName)
            {
                case "login":
                    if (!string.IsNullOrEmpty(User) && Store.Str(Api.Arg(parameters, 0)) == User && Store.Str(Api.Arg(parameters, 1)) == ApiKey)
                    {
                        // Sessions made here stay valid until endSession removes them. Magento
                        // also ends a session after its configured idle timeout, which this server
                        // never does.
                        string session = Guid.NewGuid().ToString("N");
                        _sessions.Add(session);
                        return session;
                    }
                    throw new MagentoFault(2, "Access denied.");
                case "endSession":
                    _sessions.Remove(Store.Str(Api.Arg(parameters, 0)) ?? string.Empty);
                    return true;
                case "call":
                    CheckSession(Api.Arg(parameters, 0));
                    return _api.Call(Store.Str(Api.Arg(parameters, 1)), Args(Api.Arg(parameters, 2)));
                case "multiCall":
                    CheckSession(Api.Arg(parameters, 0));
                    // The third multiCall argument is never read, so every call in the list runs
                    // even when an earlier one faults. Magento reads an options struct there, and
                    // its break flag stops the list at the first fault.
                    return MultiCall(Api.Arg(parameters, 1) as IList ?? new ArrayList());
                default:
                    throw new MagentoFault(620, "Method \"" + methodName + "\" does not exist");
            }
        }

        /// <summary>
        /// Runs each [method, args] pair in order; a failed one answers
        /// {isFault: true, faultCode, faultMessage} and the rest still run.
        /// </summary>
        private ArrayList MultiCall(IList calls)
        {
            ArrayList results = new ArrayList();
            foreach (object call in calls)
            {
                IList pair = call as IList;
                try
                {
                    if (pair == null || pair.Count == 0)
                    {
                        throw new MagentoFault(3, "Invalid api path.");
                    }
                    results.Add(_api.Call(Store.Str(pair[0]), Args(pair.Count > 1 ? pair[1] : null)));
                }
                catch (MagentoFault fault)
                {
                    Hashtable failed = new Hashtable();
                    failed["isFault"] = true;
                    failed["faultCode"] = fault.Code;
                    failed["faultMessage"] = fault.Message;
                    results.Add(failed);
                }
            }
            return results;
        }

        private void CheckSession(object session)
        {
            if (!_sessions.Contains(Store.Str(session) ?? string.Empty))
            {
                throw new MagentoFault(5, "Session expired. Try to relogin.");
            }
        }

        /// <summary>
        /// The positional arguments: an array as is, nothing as none, any other value as the one argument.
        /// </summary>
        private static object[] Args(object args)
        {
            if (args == null)
            {
                return new object[0];
            }
            if (args is IList)
            {
                ArrayList list = new ArrayList((IList)args);
                return list.ToArray();
            }
            return new[] { args };
        }
    }
}
