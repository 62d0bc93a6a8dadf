/*
 * An encrypted log handler that fixes the base class's storage file name as "tpvcore.dump" and
 * encrypts each block with the TPVRSA key held by CoreLib.RSAProviderSingleton. The parameterless
 * constructor stores under %temp%.
 */
using CoreLib = DORVODOR.CoreLib;
using Utility;

namespace DORVODOR.LogService
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    internal class LogHandlerEncryptedTPV : LogHandlerEncryptedBase
        , ILogHandler
        , ILoadable
    {
        public LogHandlerEncryptedTPV(string storage_directory)
            : base(storage_directory, "tpvcore.dump")
        {
        }

        public LogHandlerEncryptedTPV()
            : base("%temp%", "tpvcore.dump")
        {
        }

        protected override byte[] EncryptMessage( string output )
        {
            return CoreLib.EncryptionRoutines.EncryptStringToBytes(output, CoreLib.RSAProviderSingleton.Instance.TPVRSA);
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
            return new LogHandlerEncryptedTPV(storageDirectory);
        }
    }
}
