/*
 * Checks how the connector handles its command line: a call with too few arguments must only log
 * the usage text, and CLEANREG must prune dated registry values by their age.
 */
using System;
using System.IO;
using Xunit;

namespace SecGateConnector.Tests
{
    [Collection("Connector")]
    public class CommandLineTests
    {
        readonly Connector connector;

        public CommandLineTests(Connector connector)
        {
            this.connector = connector;
        }

        [Fact]
        public void TooFewArgumentsLogTheUsageAndWriteNothing()
        {
            // Names before and after are compared whole, so any value the run added fails the
            // test; the shared collection keeps other tests from writing meanwhile.
            string[] before = Connector.Names();
            // Eight arguments stop one short of the nine the first usage line needs: the SessionID
            // is missing.
            connector.Run("UP", "localhost", "5672", "guest", "guest", "alice", "alice-secret", "Finance");
            string log = File.ReadAllText(Path.Combine(connector.AppFolder, "SecGateConnector.log"));
            Assert.Contains("SecGateConnector DOWN/UP/FINISH AMQPHost AMQPPort AMQPUser AMQPPass FabUser FabPass FabGroup SessionID", log);
            Assert.Contains("SecGateConnector SUBMIT AMQPHost AMQPPort AMQPUser AMQPPass FabUser FabPass FabGroup SessionID FileCount TotalFileSize", log);
            Assert.Equal(before, Connector.Names());
        }

        [Fact]
        public void CleanRegRemovesOlderValuesAndSkipsNamesWithoutADate()
        {
            string undated = "Error_Finance_" + Connector.NewSessionId();
            // Names follow Prefix_Group_yyyy-MM-dd_SessionId; this one is dated two days back and
            // the next one today, while the undated name has no date field at all.
            string old = "_Finance_" + DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd") + "_" + Connector.NewSessionId();
            string today = "_Finance_" + DateTime.Today.ToString("yyyy-MM-dd") + "_" + Connector.NewSessionId();
            string[] prefixes = { "AccessToken", "SessionAesKey", "UpPort", "UpTicketNumber", "DownKey", "Error" };
            Connector.Write(undated, "x");
            foreach (string prefix in prefixes)
            {
                Connector.Write(prefix + old, "x");
                Connector.Write(prefix + today, "x");
            }
            connector.Run("CLEANREG");
            foreach (string prefix in prefixes)
            {
                Assert.Null(Connector.Read(prefix + old));
                Assert.Equal("x", Connector.Read(prefix + today));
            }
            Assert.Equal("x", Connector.Read(undated));
        }
    }
}
