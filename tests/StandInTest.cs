using System;
using System.Collections;
using System.IO;
using System.Linq;
using MagentoStandIn;
using Xunit;

// The connector's trace and the example's output go through process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObviNo.Connectors45.Magento.Tests
{
    /// <summary>
    /// Each test gets its own Magento stand-in on a free loopback port, with the data the test adds,
    /// and runs the connector through the example program, which does the host's part.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected const string User = "apiuser";
        protected const string Key = "apikey";

        protected StandInTest()
        {
            Shop = new Server(User, Key);
            Shop.Start();
        }

        protected Server Shop { get; private set; }

        /// <summary>
        /// Adds an entity from name/value pairs; a value may be a Hashtable or an array.
        /// </summary>
        protected Hashtable Add(string resource, params object[] pairs)
        {
            return Shop.Store.Add(resource, Entity(pairs));
        }

        protected static Hashtable Entity(params object[] pairs)
        {
            Hashtable entity = new Hashtable();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                entity[(string)pairs[i]] = pairs[i + 1];
            }
            return entity;
        }

        /// <summary>
        /// Runs the example with the stand-in's URL, user and key after the command word and returns what it printed.
        /// </summary>
        protected string Run(string command, params string[] args)
        {
            return RunAs(Key, command, args);
        }

        protected string RunAs(string password, string command, params string[] args)
        {
            string[] all = command == "meta"
                ? new[] { command, args[0], Shop.Url, User, password }.Concat(args.Skip(1)).ToArray()
                : new[] { command, Shop.Url, User, password }.Concat(args).ToArray();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                MagentoExample.Program.Main(all);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs an import through the example from Records/Record/Field XML; returns the audit lines.
        /// </summary>
        protected string Push(string importType, string xml, string operation = "InsertUpdate", string errorAction = "WriteError")
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, xml);
                return Run("push", importType, file, operation, errorAction);
            }
            finally
            {
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            // Clients made by a test end their sessions from their finalizer; one that runs after the
            // stand-in has stopped throws on the finalizer thread and brings the test process down.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Shop.Dispose();
        }
    }
}
