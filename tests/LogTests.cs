/*
 * Checks that the logging wrapper configures log4net from Log4Net.config in the working directory:
 * it logs one line through the wrapper and then reads that line back from logtest.log.
 */
using System.IO;
using DRANOTRA.Kernel.Common.Log;
using Xunit;

namespace Backend.Tests
{
    public class LogTests
    {
        [Fact]
        public void GetLoggerLoadsLog4NetConfigFromWorkingDirectory()
        {
            string logFile = Path.Combine(Directory.GetCurrentDirectory(), "logtest.log");
            // Deleting the file first means the final assertion can only pass on text written
            // during this run.
            File.Delete(logFile);
            // Other tests may have created loggers already; drop them so the wrapper loads the file.
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Clear();
            Assert.True(File.Exists("Log4Net.config"), "Log4Net.config not in " + Directory.GetCurrentDirectory());

            var log = LogManagerWrapper.GetLogger(typeof(LogTests));
            log.Info("written through the wrapper");
            // Shutdown flushes and closes the appenders, so the file holds the whole line when it
            // is read.
            log4net.LogManager.Shutdown();

            Assert.Contains("written through the wrapper", File.ReadAllText(logFile));
        }
    }
}
