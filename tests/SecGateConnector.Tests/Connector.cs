using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SecGateConnector.Tests
{
    /// <summary>
    /// All classes marked [Collection("Connector")] share one Connector, made before the first test
    /// and disposed after the last; xUnit runs them one at a time, so they never touch the registry
    /// key at once.
    /// </summary>
    [CollectionDefinition("Connector")]
    public class ConnectorCollection : ICollectionFixture<Connector>
    {
    }

    /// <summary>
    /// The built connector, copied to a folder of its own and pointed at the SecGate server
    /// stand-in, which runs for the whole test run against the broker on localhost.
    /// </summary>
    public class Connector : IDisposable
    {
        public readonly string AppFolder;
        /// <summary>
        /// The stand-in's working folder, holding share/ and tasks.txt.
        /// </summary>
        public readonly string ServerFolder;
        readonly Process server;

        public Connector()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Five levels up, e.g. from tests/SecGateConnector.Tests/bin/Debug/net48/ to the
            // repository root that holds the stubs folder.
            string root = Path.GetFullPath(Path.Combine(baseDir, "../../../../.."));
            string work = Path.Combine(Path.GetTempPath(), "SecGateConnector.Tests." + Guid.NewGuid().ToString("N"));
            AppFolder = Path.Combine(work, "app");
            ServerFolder = Path.Combine(work, "server");
            Directory.CreateDirectory(AppFolder);
            Directory.CreateDirectory(ServerFolder);
            foreach (string file in Directory.GetFiles(baseDir, "*.dll").Concat(Directory.GetFiles(baseDir, "SecGateConnector.exe*")))
            {
                File.Copy(file, Path.Combine(AppFolder, Path.GetFileName(file)));
            }
            string config = Path.Combine(AppFolder, "SecGateConnector.exe.config");
            string publicKey = File.ReadAllText(Path.Combine(root, "stubs/SecGateServer/server-public.key")).Trim();
            // Only an empty ServerRsaPublicKey value written exactly this way is filled; any other
            // config text stays as copied.
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"ServerRsaPublicKey\" value=\"\"", "\"ServerRsaPublicKey\" value=\"" + publicKey + "\""));

            string serverExe = Path.Combine(root, "stubs/SecGateServer/bin", new DirectoryInfo(baseDir).Parent.Name, "net48/SecGateServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", "\"" + serverExe + "\"") { WorkingDirectory = ServerFolder, UseShellExecute = false, RedirectStandardOutput = true });
            ManualResetEventSlim listening = new ManualResetEventSlim();
            server.OutputDataReceived += (sender, e) => listening.Set();
            server.BeginOutputReadLine();
            if (!listening.Wait(30000))
            {
                throw new Exception("The SecGate server stand-in did not start.");
            }
        }

        public void Dispose()
        {
            server.Kill();
        }

        public static string NewSessionId()
        {
            // T plus eight hex digits, e.g. T3f9a01bc, keeping each test's registry value names
            // apart from every other test's.
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Runs SecGateConnector.exe under mono as a user does.
        /// </summary>
        public void Run(params string[] args)
        {
            string arguments = "\"" + Path.Combine(AppFolder, "SecGateConnector.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""));
            using (Process connector = Process.Start(new ProcessStartInfo("mono", arguments) { WorkingDirectory = AppFolder, UseShellExecute = false }))
            {
                connector.WaitForExit();
            }
        }

        /// <summary>
        /// Runs a gateway command against the broker on localhost.
        /// </summary>
        public void RunCommand(string command, string user, string password, string group, string sessionId, params string[] more)
        {
            // Argument order follows the usage line: command, broker host, port, broker user and
            // password, then login user, password, group, session ID and any extras.
            Run(new[] { command, "localhost", "5672", "guest", "guest", user, password, group, sessionId }.Concat(more).ToArray());
        }

        /// <summary>
        /// The decoded value under HKCU\Software\SecGateConnector, or null.
        /// </summary>
        public static string Read(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\SecGateConnector"))
            {
                object value = (key == null) ? null : key.GetValue(name);
                // A missing key or a missing value gives null.
                return (value == null) ? null : Encoding.UTF8.GetString(Convert.FromBase64String((string)value));
            }
        }

        public static void Write(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\SecGateConnector"))
            {
                key.SetValue(name, Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
            }
        }

        public static string[] Names()
        {
            // CreateSubKey makes the key if it is absent, so this gives an empty array instead of
            // failing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\SecGateConnector"))
            {
                return key.GetValueNames();
            }
        }
    }
}
