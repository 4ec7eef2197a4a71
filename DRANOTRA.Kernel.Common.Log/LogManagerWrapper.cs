/*
 * Hands out log4net loggers, first loading and watching Log4Net.config whenever no loggers exist
 * yet.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;

namespace DRANOTRA.Kernel.Common.Log
{
    public static class LogManagerWrapper
    {
        /// <summary>
        /// The path is relative, so FileInfo resolves it against the process's current directory.
        /// </summary>
        private static readonly string LOG_FILE = "Log4Net.config";

        public static ILog GetLogger(Type type)
        {
            if(LogManager.GetCurrentLoggers().Count() == 0) LoadConfig();

            return LogManager.GetLogger(type);
        }

        private static void LoadConfig()
        {
            XmlConfigurator.ConfigureAndWatch(new FileInfo(LOG_FILE));
        }
    }
}
