/*
 * Checks the two ways the program stops before any job runs: a missing or pre-2 Version in the
 * registry prints the ELREDOR 2 message, and an unknown argument prints the usage text.
 */
using Xunit;

namespace NorraDex.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("1.5")]
        public void VersionGateStopsBeforeElredor2(string version)
        {
            Run.Fresh();
            if (version != null)
                Run.Set("Version", version);

            // Exact equality means nothing else may be printed before or after the message.
            Assert.Equal("This patch only supports ELREDOR 2 or later.\n", Run.Main("-u"));
        }

        [Theory]
        [InlineData("-x")]
        [InlineData("-u", "-x")]
        public void UnknownArgumentsPrintUsage(params string[] args)
        {
            Run.Fresh();
            Run.Set("Version", "2.0");

            string output = Run.Main(args);

            Assert.StartsWith("\nUsage:\n", output);
            Assert.Contains("To update client package:\nNorraDex [-u]\n", output);
            Assert.Contains("NorraDex -u -iis7\n", output);
            Assert.Contains("To restore client package from backup:\nNorraDex -r\n", output);
        }
    }
}
