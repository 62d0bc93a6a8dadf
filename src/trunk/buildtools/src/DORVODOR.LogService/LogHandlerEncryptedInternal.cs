/*
 * An encrypted log handler that fixes the base class's storage file name and encrypts each block
 * with the IntelRSA key held by CoreLib.RSAProviderSingleton. The parameterless constructor stores
 * under %temp%.
 */
using CoreLib = DORVODOR.CoreLib;
using Utility;

namespace DORVODOR.LogService
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    internal class LogHandlerEncryptedInternal : LogHandlerEncryptedBase
        , ILogHandler
        , ILoadable
    {
        public LogHandlerEncryptedInternal(string storage_directory)
            : base(storage_directory, "intelevtoolscore.dump")
        {
        }

        public LogHandlerEncryptedInternal()
            : base("%temp%", "intelevtoolscore.dump")
        {
        }

        protected override byte[] EncryptMessage( string output )
        {
            return CoreLib.EncryptionRoutines.EncryptStringToBytes(output, CoreLib.RSAProviderSingleton.Instance.IntelRSA);
        }

        /// <summary>
        /// Reads StorageDirectory from the named configuration and returns a new handler there, so
        /// each call builds a fresh instance rather than returning this one.
        /// </summary>
        public object GetInstance(string configuration, string expectedInterface)
        {
            CoreLib.ServiceFactory factory = new CoreLib.ServiceFactoryClass();
            CoreLib.IConfigurationService configService = factory.GetService("config") as CoreLib.IConfigurationService;
            CoreLib.IConfig thisConfig = configService.GetConfig(configuration);
            string storageDirectory = thisConfig.GetValue("StorageDirectory");
            return new LogHandlerEncryptedInternal(storageDirectory);
        }
    }
}
