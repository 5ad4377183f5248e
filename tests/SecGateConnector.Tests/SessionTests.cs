using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using mirovan.SecGate.Core.Helpers;
using SecGateConnector.dratalinApi;
using Xunit;

namespace SecGateConnector.Tests
{
    [Collection("Connector")]
    public class SessionTests
    {
        readonly Connector connector;

        public SessionTests(Connector connector)
        {
            this.connector = connector;
        }

        [Fact]
        public void UpLogsInAndStoresTheUploadSession()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("UP", "alice", "alice-secret", "Finance", id);
            Assert.Null(Connector.Read("Error_Finance_" + id));
            Assert.Equal("localhost", Connector.Read("UpHost_Finance_" + id));
            Assert.Equal("2222", Connector.Read("UpPort_Finance_" + id));
            Assert.StartsWith("alice-", Connector.Read("UpUser_Finance_" + id));
            Assert.NotEmpty(Connector.Read("UpKey_Finance_" + id));
            Assert.Matches("^[0-9]{8}$", Connector.Read("UpTicketNumber_Finance_" + id));
            string token = Connector.Read("AccessToken_Finance_" + id);
            // Lowercase hex of the SHA-512 of the token's UTF-8 bytes, 128 characters long.
            string sha = string.Concat(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(token)).Select(b => b.ToString("x2")));
            Assert.Equal(sha, Connector.Read("AccessTokenSHA_Finance_" + id));
        }

        [Fact]
        public void DownStoresTheDownloadSession()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("DOWN", "alice", "alice-secret", "Legal", id);
            Assert.Null(Connector.Read("Error_Legal_" + id));
            Assert.Equal("localhost", Connector.Read("DownHost_Legal_" + id));
            Assert.Equal("2222", Connector.Read("DownPort_Legal_" + id));
            Assert.StartsWith("alice-", Connector.Read("DownUser_Legal_" + id));
            Assert.NotEmpty(Connector.Read("DownKey_Legal_" + id));
            Assert.Null(Connector.Read("UpTicketNumber_Legal_" + id));
        }

        [Fact]
        public void FinishEndsTheSessionAndRemovesItsValues()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("UP", "alice", "alice-secret", "Finance", id);
            connector.RunCommand("DOWN", "alice", "alice-secret", "Finance", id);
            // UP and DOWN share the same session ID, so FINISH must clear the values both of them
            // wrote.
            Assert.NotNull(Connector.Read("AccessToken_Finance_" + id));
            connector.RunCommand("FINISH", "alice", "alice-secret", "Finance", id);
            Assert.DoesNotContain(Connector.Names(), name => name.EndsWith("_Finance_" + id));
        }

        [Fact]
        public void WrongPasswordLeavesTheLoginFailureAndNoToken()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("UP", "alice", "wrong", "Finance", id);
            Assert.Contains("LoginFailedException", Connector.Read("Error_Finance_" + id));
            Assert.Null(Connector.Read("AccessToken_Finance_" + id));
            Assert.Null(Connector.Read("UpHost_Finance_" + id));
        }

        [Fact]
        public void UnknownAccessTokenIsReplacedByANewLogin()
        {
            string id = Connector.NewSessionId();
            Connector.Write("AccessToken_Finance_" + id, new SecurityProvider().CreateToken());
            string unknown = Connector.Read("AccessToken_Finance_" + id);
            connector.RunCommand("UP", "alice", "alice-secret", "Finance", id);
            Assert.Null(Connector.Read("Error_Finance_" + id));
            Assert.Equal("localhost", Connector.Read("UpHost_Finance_" + id));
            Assert.NotEqual(unknown, Connector.Read("AccessToken_Finance_" + id));
        }

        [Fact]
        public void EncryptedUserAndPasswordLogInLikePlainOnes()
        {
            // The helper's key is read from its const field, so the test encrypts with the same
            // key the connector decrypts with.
            string key = (string)typeof(ConfigurationItemCryptHelper).GetField("cAesKey", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            SecurityProvider securityProvider = new SecurityProvider();
            string id = Connector.NewSessionId();
            // The test expects both prefixes to be taken as markers, so the helper strips each one
            // and decrypts the rest with its own key before the login.
            connector.RunCommand("UP", "(AES)" + securityProvider.AesEncrypt(key, "alice"), "(EAES)" + securityProvider.AesEncrypt(key, "alice-secret"), "Finance", id);
            Assert.Null(Connector.Read("Error_Finance_" + id));
            Assert.NotNull(Connector.Read("AccessToken_Finance_" + id));
            Assert.Equal("localhost", Connector.Read("UpHost_Finance_" + id));
        }

        [Fact]
        public void GroupOfAnotherUserLeavesTheServersRefusal()
        {
            string id = Connector.NewSessionId();
            connector.RunCommand("UP", "alice", "alice-secret", "Research", id);
            Assert.Equal("RPC AccessDenied", Connector.Read("Error_Research_" + id));
            Assert.Null(Connector.Read("UpHost_Research_" + id));
            connector.RunCommand("DOWN", "alice", "alice-secret", "Research", id);
            Assert.Equal("RPC AccessDenied", Connector.Read("Error_Research_" + id));
            Assert.Null(Connector.Read("DownHost_Research_" + id));
        }
    }
}
