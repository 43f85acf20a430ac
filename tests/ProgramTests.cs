using System;
using System.IO;
using Xunit;

namespace DevOpsBatchAttachmentTool.Tests
{
    public class ProgramTests
    {
        private static string RunMain(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void OtherThanThreeArgumentsLogsTheUsageLine()
        {
            Assert.Contains("Usage: Must supply 3 agruments", RunMain("a", "b"));
        }

        [Fact]
        public void EmptyTokenThrowsArgumentException()
        {
            Assert.Throws<ArgumentException>(() => Program.Main(new[] { "folder", "http://localhost", " " }));
        }
    }
}
