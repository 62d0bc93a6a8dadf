// Stand-in for the DORVODOR framework's CoreLib part, which is not in this repository: the service factory,
// the configuration service (an XML file), the process-wide event service, the Service and IDispatcher
// types that a framework service implements, and the encryption of log entries.
// The maker's RSA public keys can't be had: RSAProviderSingleton generates a fresh 2048-bit key pair for
// TPV and for Intel when first used, so what one process encrypts can't be read with the real keys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace DORVODOR.CoreLib
{
    #region Services

    public interface ServiceFactory
    {
        object GetService(string name);
    }

    public class ServiceFactoryClass : ServiceFactory
    {
        private static readonly EventService _eventService = new EventService();

        public object GetService(string name)
        {
            switch (name)
            {
                case "config":
                    return new ConfigurationService();
                case "event":
                    return _eventService;
            }
            throw new ArgumentException(String.Format("Unknown service: {0}", name), "name");
        }
    }

    public abstract class Service
    {
        public abstract void Configure(string configuration);
    }

    public interface IDispatcher
    {
        object DispatchFromConfig(IConfig cfg, string expectedInterface);
    }

    #endregion

    #region Configuration

    public interface IConfigurationService
    {
        IConfig GetConfig(string path);
    }

    public interface IConfig
    {
        string GetValue(string key);
        IConfig GetSubConfig(string key);
        string[] GetSubConfigKeys();
    }

    // Reads the file named by DORVODOR_CONFIG, else DORVODOR.config.xml in the application's base directory,
    // each time a configuration is asked for.
    internal class ConfigurationService : IConfigurationService
    {
        public IConfig GetConfig(string path)
        {
            string file = Environment.GetEnvironmentVariable("DORVODOR_CONFIG");
            if (String.IsNullOrEmpty(file))
            {
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DORVODOR.config.xml");
            }

            XElement element = XDocument.Load(file).Root;
            foreach (string name in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                element = element == null ? null : element.Element(name);
            }
            return element == null ? null : new XmlConfig(element);
        }
    }

    internal class XmlConfig : IConfig
    {
        private readonly XElement _element;

        public XmlConfig(XElement element)
        {
            _element = element;
        }

        public string GetValue(string key)
        {
            XElement child = _element.Element(key);
            return child == null ? null : child.Value;
        }

        public IConfig GetSubConfig(string key)
        {
            XElement child = _element.Element(key);
            return child == null ? null : new XmlConfig(child);
        }

        public string[] GetSubConfigKeys()
        {
            return _element.Elements().Select(e => e.Name.LocalName).ToArray();
        }
    }

    #endregion

    #region Events

    public interface IInteropEnumerable : IEnumerable
    {
        int Count();
        object Next();
    }

    public class InteropEnumerable : IInteropEnumerable
    {
        private readonly object[] _items;
        private int _next = 0;

        public InteropEnumerable(object[] items)
        {
            _items = items;
        }

        public int Count()
        {
            return _items.Length;
        }

        public object Next()
        {
            return _items[_next++];
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public interface IEventHandler
    {
        void Handle(IInteropEnumerable args);
    }

    public interface IEventService
    {
        void RegisterHandler(string name, IEventHandler handler);
        void Raise(string name, IInteropEnumerable args);
    }

    // One per process: a handler that one caller registers is raised by another.
    internal class EventService : IEventService
    {
        private readonly Dictionary<string, List<IEventHandler>> _handlers = new Dictionary<string, List<IEventHandler>>();

        public void RegisterHandler(string name, IEventHandler handler)
        {
            lock (_handlers)
            {
                if (!_handlers.ContainsKey(name))
                {
                    _handlers[name] = new List<IEventHandler>();
                }
                _handlers[name].Add(handler);
            }
        }

        // Each handler, in the order registered, reads the arguments from the first.
        public void Raise(string name, IInteropEnumerable args)
        {
            IEventHandler[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.ContainsKey(name) ? _handlers[name].ToArray() : new IEventHandler[0];
            }
            object[] items = args.Cast<object>().ToArray();
            foreach (IEventHandler handler in handlers)
            {
                handler.Handle(new InteropEnumerable(items));
            }
        }
    }

    #endregion

    #region Encryption

    public class RSAProviderSingleton
    {
        private static readonly Lazy<RSAProviderSingleton> _instance = new Lazy<RSAProviderSingleton>(() => new RSAProviderSingleton());

        private RSAProviderSingleton()
        {
            TPVRSA = new RSACryptoServiceProvider(2048);
            IntelRSA = new RSACryptoServiceProvider(2048);
        }

        public static RSAProviderSingleton Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        public RSACryptoServiceProvider TPVRSA { get; private set; }
        public RSACryptoServiceProvider IntelRSA { get; private set; }
    }

    public static class EncryptionRoutines
    {
        // RSA-OAEP(AES-256 key followed by IV), then the AES-CBC (PKCS7) encryption of the text's UTF-8 bytes.
        public static byte[] EncryptStringToBytes(string text, RSACryptoServiceProvider rsa)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateKey();
                aes.GenerateIV();

                byte[] header = rsa.Encrypt(aes.Key.Concat(aes.IV).ToArray(), true);
                byte[] plain = Encoding.UTF8.GetBytes(text);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return header.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                }
            }
        }
    }

    #endregion
}
