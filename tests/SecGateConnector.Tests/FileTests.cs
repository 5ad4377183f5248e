using System.IO;
using Xunit;

namespace SecGateConnector.Tests
{
    [Collection("Connector")]
    public class FileTests
    {
        readonly Connector connector;
        readonly string financeShare;

        public FileTests(Connector connector)
        {
            this.connector = connector;
            financeShare = Path.Combine(connector.ServerFolder, "share", "Finance");
        }

        string CreateFile(string relativePath)
        {
            string file = Path.Combine(financeShare, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "x");
            return file;
        }

        [Fact]
        public void DeleteRemovesTheFileAndKeepsItsFolder()
        {
            string id = Connector.NewSessionId();
            string file = CreateFile(id + "/reports/q1.txt");
            connector.RunCommand("DELETE", "alice", "alice-secret", "Finance", id, "/" + id + "/reports/q1.txt");
            Assert.Null(Connector.Read("Error_Finance_" + id));
            Assert.False(File.Exists(file));
            // No DeleteEmptyFolders argument is given, so the emptied reports folder must stay.
            Assert.True(Directory.Exists(Path.GetDirectoryName(file)));
        }

        [Fact]
        public void DeleteWithEmptyFoldersRemovesThemUpToPathToKeep()
        {
            string id = Connector.NewSessionId();
            CreateFile(id + "/keep/a/b/q1.txt");
            // The extras "true" and the keep path are expected to ask for empty folders to be
            // removed up to keep: b and then a, each emptied in turn, must go while keep stays.
            connector.RunCommand("DELETE", "alice", "alice-secret", "Finance", id, id + "/keep/a/b/q1.txt", "true", "/" + id + "/keep");
            Assert.Null(Connector.Read("Error_Finance_" + id));
            Assert.False(Directory.Exists(Path.Combine(financeShare, id, "keep", "a")));
            Assert.True(Directory.Exists(Path.Combine(financeShare, id, "keep")));
        }

        [Fact]
        public void DeleteOfAMissingFileLeavesNotFound()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("DELETE", "alice", "alice-secret", "Finance", id, id + "/missing.txt");
            Assert.Equal("RPC NotFound", Connector.Read("Error_Finance_" + id));
        }

        [Fact]
        public void SubmitAfterUpQueuesTheTask()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("UP", "alice", "alice-secret", "Finance", id);
            string ticket = Connector.Read("UpTicketNumber_Finance_" + id);
            connector.RunCommand("SUBMIT", "alice", "alice-secret", "Finance", id, "3", "1234");
            Assert.Null(Connector.Read("Error_Finance_" + id));
            Assert.Contains("Ticket " + ticket + " Group Finance TotalFiles 3 TotalSize 1234", File.ReadAllText(Path.Combine(connector.ServerFolder, "tasks.txt")));
        }

        [Fact]
        public void SubmitWithoutUpLeavesNotFound()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("SUBMIT", "alice", "alice-secret", "Finance", id, "3", "1234");
            Assert.Equal("RPC NotFound", Connector.Read("Error_Finance_" + id));
        }
    }
}
