// SecGate server stand-in. The real SecGate server can't be had, so this small replacement serves
// the connector's RPCs over a real RabbitMQ broker, for trying and testing the connector. It works
// from its own data: users.txt (name, password, groups) and server-private.key, whose public half
// the connector is given through its ServerRsaPublicKey setting. SFTP sessions are only handed out:
// no SFTP server is rebuilt.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.MessagePatterns;
using SecGateConnector.dratalinApi;

namespace SecGateServer
{
    class Program
    {
        /// <summary>
        /// What a handshake leaves for its access token.
        /// </summary>
        class UserSession
        {
            public string User;
            public string SessionAesKey;
        }

        SecurityProvider securityProvider = new SecurityProvider();
        string privateKey = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-private.key")).Trim();
        Dictionary<string, string> passwords = new Dictionary<string, string>();
        Dictionary<string, string[]> groups = new Dictionary<string, string[]>();
        Dictionary<string, UserSession> sessions = new Dictionary<string, UserSession>();
        /// <summary>
        /// Tickets of Upload sessions, as "user|group|ticket".
        /// </summary>
        HashSet<string> tickets = new HashSet<string>();
        int lastTicket = 0;
        string shareRoot = Path.GetFullPath(ConfigurationManager.AppSettings["ShareRoot"]);

        static void Main(string[] args)
        {
            Program server = new Program();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt")))
            {
                string[] fields = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3 && !line.StartsWith("#"))
                {
                    server.passwords[fields[0]] = fields[1];
                    server.groups[fields[0]] = fields[2].Split(',');
                }
            }
            ConnectionFactory factory = new ConnectionFactory()
            {
                HostName = ConfigurationManager.AppSettings["AmqpHost"],
                Port = int.Parse(ConfigurationManager.AppSettings["AmqpPort"]),
                UserName = ConfigurationManager.AppSettings["AmqpUser"],
                Password = ConfigurationManager.AppSettings["AmqpPass"]
            };
            using (IConnection conn = factory.CreateConnection())
            using (IModel channel = conn.CreateModel())
            {
                string queue = ConfigurationManager.AppSettings["AmqpBrokerRpcQueue"];
                channel.QueueDeclare(queue, false, false, false, null);
                Subscription subscription = new Subscription(channel, queue, true);
                Console.WriteLine("SecGate server stand-in listening on queue " + queue);
                while (true)
                {
                    BasicDeliverEventArgs request = subscription.Next();
                    string reply = null;
                    RpcResponseStatus status;
                    try
                    {
                        status = server.Handle(request, out reply);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Request failed: " + ex.Message);
                        status = RpcResponseStatus.Error;
                    }
                    IBasicProperties props = channel.CreateBasicProperties();
                    props.CorrelationId = request.BasicProperties.CorrelationId;
                    props.Headers = new Dictionary<string, object>() { { RpcHeaders.ResponseStatus, (int)status } };
                    channel.BasicPublish("", request.BasicProperties.ReplyTo, props, Encoding.UTF8.GetBytes(reply ?? String.Empty));
                }
            }
        }

        /// <summary>
        /// Header values are RSA-encrypted with the server's public key and arrive as byte[].
        /// </summary>
        string Header(BasicDeliverEventArgs request, string name)
        {
            object value = null;
            if (request.BasicProperties.Headers == null || !request.BasicProperties.Headers.TryGetValue(name, out value))
            {
                return null;
            }
            return securityProvider.RsaDecrypt(privateKey, Encoding.UTF8.GetString((byte[])value));
        }

        RpcResponseStatus Handle(BasicDeliverEventArgs request, out string reply)
        {
            reply = null;
            string command = Header(request, RpcHeaders.Command);
            string body = Encoding.UTF8.GetString(request.Body);
            Console.WriteLine("Request: " + command);
            if (command == "security.handshake-request")
            {
                return Handshake(JsonConvert.DeserializeObject<HandshakeRequest>(body), out reply);
            }
            string accessToken = Header(request, RpcHeaders.AccessToken);
            UserSession session;
            if (accessToken == null || !sessions.TryGetValue(accessToken, out session))
            {
                return RpcResponseStatus.AccessTokenInvalidOrExpired;
            }
            string payload = (body.Length > 0) ? securityProvider.AesDecrypt(session.SessionAesKey, body, 256) : null;
            switch (command)
            {
                case "sftp.open-session":
                    return OpenSftpSession(session, JsonConvert.DeserializeObject<OpenSftpSessionRequestPayload>(payload), out reply);
                case "security.cleanup-user-session":
                    sessions.Remove(accessToken);
                    return RpcResponseStatus.OK;
                case "vfs.delete-user-objects":
                    return DeleteUserObjects(session, JsonConvert.DeserializeObject<DeleteVirtualFileSystemObjectsRequestPayload>(payload));
                case "scan.task-enqueue":
                    return EnqueueTask(session, JsonConvert.DeserializeObject<EnqueueTaskRequest>(payload));
            }
            return RpcResponseStatus.Error;
        }

        /// <summary>
        /// A password of "SSO" with a user SID stands for a login by the Windows identity of a known user.
        /// </summary>
        RpcResponseStatus Handshake(HandshakeRequest request, out string reply)
        {
            reply = null;
            string sessionAesKey = securityProvider.RsaDecrypt(privateKey, request.ProtectedSymmetricKey);
            HandshakeRequestPayload login = JsonConvert.DeserializeObject<HandshakeRequestPayload>(securityProvider.AesDecrypt(sessionAesKey, request.EncryptedPayload, 256));
            string password;
            if (login.Username == null || !passwords.TryGetValue(login.Username, out password) ||
                (login.Password != password && !(login.Password == "SSO" && !String.IsNullOrEmpty(login.SsoUserSid))))
            {
                return RpcResponseStatus.UsernameOrPasswordInvalid;
            }
            string accessToken = securityProvider.CreateToken();
            sessions[accessToken] = new UserSession() { User = login.Username, SessionAesKey = sessionAesKey };
            LoginSuccessfulMessage userData = new LoginSuccessfulMessage() { Username = login.Username };
            reply = securityProvider.AesEncrypt(sessionAesKey, JsonConvert.SerializeObject(new HandshakeResponse(userData, accessToken, securityProvider.CreateToken())), 256);
            return RpcResponseStatus.OK;
        }

        RpcResponseStatus OpenSftpSession(UserSession session, OpenSftpSessionRequestPayload request, out string reply)
        {
            reply = null;
            if (!groups[session.User].Contains(request.ForGroup))
            {
                return RpcResponseStatus.AccessDenied;
            }
            string ticketNumber = null;
            if (request.SessionType == SftpSessionTypes.Upload)
            {
                ticketNumber = (++lastTicket).ToString("D8");
                tickets.Add(session.User + "|" + request.ForGroup + "|" + ticketNumber);
            }
            SftpOpenSessionResponse response = new SftpOpenSessionResponse(session.User + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), securityProvider.CreateToken(),
                ConfigurationManager.AppSettings["SftpHost"], int.Parse(ConfigurationManager.AppSettings["SftpPort"]), ticketNumber);
            reply = securityProvider.AesEncrypt(session.SessionAesKey, JsonConvert.SerializeObject(response), 256);
            return RpcResponseStatus.OK;
        }

        /// <summary>
        /// Node IDs and PathToKeep are paths relative to the group's share, with backslashes (a
        /// leading one stands for the share's root). Empty
        /// folders are removed up to the group's root or PathToKeep, whichever comes first.
        /// </summary>
        RpcResponseStatus DeleteUserObjects(UserSession session, DeleteVirtualFileSystemObjectsRequestPayload request)
        {
            if (!groups[session.User].Contains(request.ForGroup))
            {
                return RpcResponseStatus.AccessDenied;
            }
            string groupRoot = Path.Combine(shareRoot, request.ForGroup);
            string pathToKeep = Path.GetFullPath(Path.Combine(groupRoot, (request.PathToKeep ?? String.Empty).Replace('\\', Path.DirectorySeparatorChar)))
                .TrimEnd(Path.DirectorySeparatorChar);
            foreach (VirtualFileSystemNode node in request.VirtualFileSystemNodes)
            {
                string file = Path.GetFullPath(Path.Combine(groupRoot, node.ID.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar)));
                if (!file.StartsWith(groupRoot + Path.DirectorySeparatorChar) || !File.Exists(file))
                {
                    return RpcResponseStatus.NotFound;
                }
                File.Delete(file);
                string folder = Path.GetDirectoryName(file);
                while (request.DeleteEmptyFolders && folder.StartsWith(groupRoot + Path.DirectorySeparatorChar) && folder != pathToKeep &&
                    !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                    folder = Path.GetDirectoryName(folder);
                }
            }
            return RpcResponseStatus.OK;
        }

        RpcResponseStatus EnqueueTask(UserSession session, EnqueueTaskRequest request)
        {
            if (!tickets.Contains(session.User + "|" + request.ForGroup + "|" + request.TicketNumber))
            {
                return RpcResponseStatus.NotFound;
            }
            string task = "Ticket " + request.TicketNumber + " Group " + request.ForGroup + " TotalFiles " + request.TotalFiles + " TotalSize " + request.TotalSize;
            File.AppendAllText(ConfigurationManager.AppSettings["TaskQueueFile"], task + Environment.NewLine);
            Console.WriteLine("Task queued: " + task);
            return RpcResponseStatus.OK;
        }
    }
}
