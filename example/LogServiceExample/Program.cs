using System;
using DORVODOR.LogService;
using Utility;

namespace LogServiceExample
{
    // Does the host's part: configures the logging service, takes a logger for the category args[0]
    // and logs each further argument.
    public static class Program
    {
        public static void Main(string[] args)
        {
            LoggingService service = new LoggingService();
            service.Configure("DefaultDORVODORProfile/log/Handlers");

            ILogger logger = service.GetLogger(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                logger.Log(args[i], LogLevel.Info, LogType.User);
            }
        }
    }
}
