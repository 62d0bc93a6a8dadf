/*
 * The constructor prepares a configuration in memory. Set edits it and returns the fixture, so
 * calls can be chained, and Start writes it to the file that DORVODOR_CONFIG names before
 * configuring a LoggingService. For that reason every Set must come before Start. Capture, Raise,
 * Handlers and Read are static helpers: they redirect the console, raise an event on the
 * process-wide event service, reach a manager's handlers by reflection, and read a file that is
 * still being written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DORVODOR.CoreLib;
using Utility;
using Xunit;

// The console and file handlers keep one instance per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORVODOR.LogService.Tests
{
    // The shipped configuration with only the named handlers enabled, saved in a fresh directory that
    // DORVODOR_CONFIG and %temp% point at. The console and file handlers' per-process instances are
    // forgotten, so that the next load reads this configuration.
    internal class Fixture
    {
        private readonly XDocument _config;
        private readonly XElement _log;

        public Fixture(params string[] enabledHandlers)
        {
            // Forgetting the per-process instances first makes this fixture's Start load handlers
            // from its own configuration instead of reusing an earlier test's handler.
            ConsoleReset.Forget();
            FileReset.Forget();
            // A fresh GUID per fixture keeps apart the files of earlier tests, and of two fixtures
            // in one test.
            Directory = Path.Combine(Path.GetTempPath(), "DORVODOR.LogService.Tests", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            Environment.SetEnvironmentVariable("temp", Directory);
            // These are process-wide variables. The configuration stub reads DORVODOR_CONFIG on
            // every GetConfig, so the service sees the file that the latest Start saved.
            Environment.SetEnvironmentVariable("DORVODOR_CONFIG", Path.Combine(Directory, "DORVODOR.config.xml"));

            // The shipped DORVODOR.config.xml must sit in the test output directory, or this load
            // throws.
            _config = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DORVODOR.config.xml"));
            _log = _config.Root.Element("DefaultDORVODORProfile").Element("log");
            foreach (XElement handler in _log.Element("Handlers").Elements())
            {
                // A bool is written as true or false. Any handler not named is disabled, so new
                // Fixture() with no names enables none, and a missing Enabled element is added.
                handler.SetElementValue("Enabled", enabledHandlers.Contains(handler.Name.LocalName));
            }
        }

        public string Directory { get; private set; }
        public LoggingService Service { get; private set; }

        public static string Pid
        {
            get
            {
                // The prefix is the process id in brackets followed by a space, such as "[1234] ".
                // Handlers put it in front of each entry.
                return String.Format("[{0}] ", Process.GetCurrentProcess().Id);
            }
        }

        // path below DefaultDORVODORProfile/log, e.g. "Handlers/Console/Filter/Enabled"
        public Fixture Set(string path, string value)
        {
            XElement element = _log;
            foreach (string name in path.Split('/'))
            {
                element = element.Element(name);
            }
            // Only the in-memory document changes; nothing reaches the file until Start.
            element.Value = value;
            return this;
        }

        // Configures a LoggingService as the host does and takes a logger from it.
        public ILogger Start(string category)
        {
            // Saving must come before Configure, because configuring reads the file.
            _config.Save(Environment.GetEnvironmentVariable("DORVODOR_CONFIG"));
            Service = new LoggingService();
            Service.Configure("DefaultDORVODORProfile/log/Handlers");
            return Service.GetLogger(category);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Directory, name);
        }

        // What the action writes to standard output and standard error.
        public static string Capture(Action action)
        {
            TextWriter output = Console.Out;
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            // One synchronized writer takes both streams, so standard output and error are
            // interleaved in the order they were written, even from other threads.
            TextWriter both = TextWriter.Synchronized(captured);
            Console.SetOut(both);
            Console.SetError(both);
            try
            {
                action();
            }
            finally
            {
                // The finally block restores the real console even when the action throws, so
                // later tests still write to it.
                Console.SetOut(output);
                Console.SetError(error);
            }
            return captured.ToString();
        }

        public static void Raise(string name, params object[] args)
        {
            // The event service is static in ServiceFactoryClass, so a new factory still returns
            // the instance the handlers registered with.
            IEventService events = new ServiceFactoryClass().GetService("event") as IEventService;
            events.Raise(name, new InteropEnumerable(args));
        }

        public static IEnumerable<ILogHandler> Handlers(ILogger logger)
        {
            // The method is non-public, so GetMethod finds it only with these binding flags, and a
            // missing method makes Invoke fail on null.
            MethodInfo handlers = typeof(LogHandlerManager).GetMethod("UnitTestGetHandlers", BindingFlags.NonPublic | BindingFlags.Instance);
            return (IEnumerable<ILogHandler>)handlers.Invoke(logger.GetHandlerManager(), null);
        }

        // A file that a handler may hold open for writing.
        public static string Read(string path)
        {
            // FileMode.Open throws if the file does not exist yet.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Derives from the handler only to reach its static _soleHandler field, which lets a
        /// fixture reset it.
        /// </summary>
        private class ConsoleReset : LogHandlerConsole
        {
            public static void Forget()
            {
                _soleHandler = null;
            }
        }

        private class FileReset : LogHandlerFile
        {
            public static void Forget()
            {
                _soleHandler = null;
            }
        }
    }
}
