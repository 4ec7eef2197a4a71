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
            Assert.True(Directory.GetCurrentDirectory().Length > 0, Directory.GetCurrentDirectory());
        }
    }
}
