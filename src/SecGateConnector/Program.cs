/*
 * Runs one command-line step of a file exchange with a server, talking to it over RabbitMQ as
 * request-and-reply calls and keeping per-session state as values under
 * HKEY_CURRENT_USER\Software\SecGateConnector. Main applies configuration overrides and hands the
 * arguments to Go. Go either prunes old registry values, or connects to the broker, loads or
 * creates the session AES key and access token, and runs one of DOWN, UP, DELETE, SUBMIT or
 * FINISH. Every server call first builds a fresh reply queue with RecreateReplyQueue, then sets
 * RSA-encrypted command headers and an AES-encrypted JSON body, and ExecuteRpcCall publishes the
 * request and waits for the matching reply. The shared channel, reply queue and subscription are
 * guarded by the one-slot amqpAccess semaphore. Failures are recorded as an Error_ value for the
 * current group and session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.MessagePatterns;
using NLog;
using SecGateConnector.dratalinApi;
using Newtonsoft.Json;
using System.Security.Principal;
using mirovan.SecGate.Core.Helpers;

namespace SecGateConnector
{
    class Program
    {
        /// <summary>
        /// Name of the queue that requests are published to through the default exchange. Main
        /// replaces it with the AmqpBrokerRpcQueue setting when that setting is non-empty.
        /// </summary>
        string cCommandChannel = "secgatepro_command_channel";

        /// <summary>
        /// Virtual host used for the connection; no argument or setting changes it.
        /// </summary>
        string cAMQPVHost = "/";
        /// <summary>
        /// Does all AES, RSA and SHA-512 work here: the session key, request bodies, replies and
        /// header values all pass through it.
        /// </summary>
        SecurityProvider securityProvider = new SecurityProvider();
        /// <summary>
        /// Command names are placed, RSA-encrypted, in the "command" header by
        /// GenerateCommandHeaders, and each request method sends exactly one of them.
        /// </summary>
        const string cleanupUserSessionCommand = "security.cleanup-user-session";
        /// <summary>
        /// Name of the subkey under HKCU\Software that holds every session value read, written,
        /// deleted or pruned by this class.
        /// </summary>
        const string cRegistryKey = "SecGateConnector";
        /// <summary>
        /// Base64 text handed to SecurityProvider.RsaEncrypt as the server's public key, both for
        /// every header value and for the session AES key in the handshake.
        /// </summary>
        string cRSAPublicKey = "BgIAAACkAABSU0ExAAQAAAEAAQBB09lEQJoUw8Or0G0glkgsP3u1gJGTgeyxaTeudEUwX9oIxRab1aBied+2H90DAL0L8FP0fY3RsVHurEEfb1F+wvxniCvLwbjVoBq1O4Xqv4zJZoVLpY99r+dPWtoVh2fvBmZaKmdzewffpTjeKgLsKrEMiaD6NcIkCcfK7NX/rQ==";
        const string deleteVirtualFileSystemObjects = "vfs.delete-user-objects";
        const string enqueueScanTaskCommand = "scan.task-enqueue";
        const string handshakeRequestCommand = "security.handshake-request";
        const string prepareSftpSessionCommand = "sftp.open-session";
        /// <summary>
        /// Message TTL, in milliseconds as AMQP's expiration property requires a string. A request
        /// that is not consumed within 30 seconds is dropped by the broker. The value matches
        /// iRpcCallTimeout.
        /// </summary>
        const string sRpcCallTimeout = "30000";
        /// <summary>
        /// Broker host, port, user and password, filled by Go from arguments 1 to 4.
        /// </summary>
        string cAMQPHostName = null;
        string cAMQPPass = null;
        int cAMQPPort = 0;
        string cAMQPUser = null;
        /// <summary>
        /// The single channel and connection opened in Go; Main closes the channel first and then
        /// the connection.
        /// </summary>
        IModel channel = null;
        IConnection conn = null;
        /// <summary>
        /// Taken from the SftpProxyServerURL and SftpProxyServerPort settings. A non-empty host or
        /// a port above zero replaces what the server returns for DOWN and UP.
        /// </summary>
        string cSftpHostOverwrite = null;
        int cSftpPortOverwrite = 0;
        /// <summary>
        /// From arguments 5 to 7. The user and password are used only at login, and the group names
        /// the share and forms the middle part of every registry value name.
        /// </summary>
        string FabGroup = null;
        string FabPass = null;
        string FabUser = null;
        /// <summary>
        /// Token sent in the access_token header, loaded from the registry or set by GetNewToken.
        /// </summary>
        string FAccessToken = null;
        ConnectionFactory factory = null;
        /// <summary>
        /// Milliseconds to wait both for the semaphore and for a reply.
        /// </summary>
        int iRpcCallTimeout = 30000;
        /// <summary>
        /// Session AES key sent to the server in the handshake. It encrypts request bodies and
        /// decrypts replies, and it is stored in the registry so later runs for the same group and
        /// session reuse it.
        /// </summary>
        string FSessionAesKey = null;
        /// <summary>
        /// Argument 8 and the last part of every registry value name. For group G and session S,
        /// the upload host is kept as UpHost_G_S.
        /// </summary>
        string FSessionID = null;
        /// <summary>
        /// Set by ExecuteRpcCall when the server answers AccessTokenInvalidOrExpired, and cleared
        /// at the start of each call. Go reads it after a call to decide on one fresh login and
        /// retry.
        /// </summary>
        bool FTokenExpired = false;
        ILogger logger = null;
        /// <summary>
        /// Server-generated name of the current reply queue, replaced before every call by
        /// RecreateReplyQueue.
        /// </summary>
        string replyQueueName = null;
        Subscription rpcCallbackSubscription = null;
        /// <summary>
        /// Count of one. RecreateReplyQueue and ExecuteRpcCall each hold it while they touch the
        /// channel, the reply queue or the subscription.
        /// </summary>
        SemaphoreSlim amqpAccess = new SemaphoreSlim(1);
        /// <summary>
        /// Set in Main to a value from 0 to 99 and prefixed to every line written by LogError and
        /// LogTrace; it stays -1 until then.
        /// </summary>
        int instanceId = -1;

        /// <summary>
        /// Convert throws FormatException on text that is not valid Base64, and ReadRegistryString
        /// does not catch it.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// Registry values are stored in this form. For example, "ab" becomes the UTF-8 bytes 0x61
        /// 0x62 and then "YWI=".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Logs an exception to log file and writes to the console.
        /// </summary>
        /// <param name="ex">Exception to be written to log file.</param>
        public void LogError(Exception ex)
        {
            // Only the outer exception and its direct inner exception are written, with "n/a" when
            // there is no inner exception.
            logger.Error(string.Format("[{4}] EXCEPTION: {0}\nStack Trace: {1}\nInner Exception: {2}\nInner Exception Stack Trace: {3}",
                                ex.Message, ex.StackTrace,
                                (ex.InnerException != null ? ex.InnerException.Message : "n/a"),
                                (ex.InnerException != null ? ex.InnerException.StackTrace : "n/a"), this.instanceId));
            Console.ForegroundColor = ConsoleColor.Red;
            // The console gets only the message, in red; the stack traces go to the log alone.
            Console.WriteLine("Exception thrown at " + DateTime.Now.ToString() + "\n\r " + ex.Message + " See log file for details.");
            Console.ResetColor();
        }

        /// <summary>
        /// Logs trace output to log file.
        /// </summary>
        /// <param name="msg">Output to be logged.</param>
        public void LogTrace(string msg)
        {
            logger.Trace($"[{this.instanceId}] " + msg);
        }

        static int Main(string[] args)
        {
            Program pgm = new Program();
            // Logging is configured before the try so that the outer catch can still log through
            // NLog.
            LogManager.Configuration = NLog.Config.XmlLoggingConfiguration.AppConfig;
            try
            {
                // Next(100) returns a value from 0 to 99.
                pgm.instanceId = new Random().Next(100);
                pgm.logger = LogManager.GetCurrentClassLogger();
                String localAmqpRpcQueue = System.Configuration.ConfigurationManager.AppSettings["AmqpBrokerRpcQueue"];
                if (!String.IsNullOrEmpty(localAmqpRpcQueue))
                {
                    pgm.cCommandChannel = localAmqpRpcQueue;
                }
                // The ServerRsaPublicKey setting, when present and non-empty, replaces the built-in
                // public key of the server.
                String localServerRsaPublicKey = System.Configuration.ConfigurationManager.AppSettings["ServerRsaPublicKey"];
                if (!String.IsNullOrEmpty(localServerRsaPublicKey))
                {
                    pgm.cRSAPublicKey = localServerRsaPublicKey;
                }
                // Get arguments from our command line.
                try
                {
                    // Go catches its own exceptions, so this catch sees only what escapes Go's
                    // handler. Main still returns 0 after a failed command; -1 comes only from the
                    // outer catch.
                    pgm.Go(args);
                }
                catch (Exception ex)
                {
                    pgm.LogError(ex);
                }
                try
                {
                    // Each close has its own try, so a failure closing the channel still lets the
                    // connection close.
                    if (pgm.channel != null)
                    {
                        pgm.LogTrace("Closing the channel");
                        pgm.channel.Close();
                    }
                }
                catch (Exception ex)
                {
                    pgm.LogError(ex);
                }
                try
                {
                    if (pgm.conn != null)
                    {
                        pgm.LogTrace("Closing the connection");
                        pgm.conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    pgm.LogError(ex);
                }
                pgm.LogTrace("End of Main reached.");
            }
            catch (Exception e)
            {
                // The logger is fetched again here because pgm.logger may not be set yet. The line
                // has no instance id.
                LogManager.GetCurrentClassLogger().Error(string.Format("EXCEPTION: {0}\nStack Trace: {1}\nInner Exception: {2}\nInner Exception Stack Trace: {3}",
                                e.Message, e.StackTrace,
                                (e.InnerException != null ? e.InnerException.Message : "n/a"),
                                (e.InnerException != null ? e.InnerException.StackTrace : "n/a")));
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Deletes registry values of this class whose second-to-last underscore-separated segment
        /// is a date before today. Values whose date cannot be read are left alone.
        /// </summary>
        private void CleanupOldRegistryValues()
        {
            // A missing SecGateConnector subkey leaves myKey null, and then nothing is done.
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software", true);
            myKey = myKey.OpenSubKey(cRegistryKey, true);
            if (myKey != null)
            {
                try
                {
                    String[] RegistryValues = myKey.GetValueNames();
                    foreach (String RegVal in RegistryValues)
                    {
                        // Only names with one of these prefixes are examined; every other value is
                        // kept.
                        if (RegVal.StartsWith("AccessToken_") || RegVal.StartsWith("AccessTokenSHA_") || RegVal.StartsWith("SessionAesKey_") || RegVal.StartsWith("UpHost_") || RegVal.StartsWith("UpPort_") || RegVal.StartsWith("UpUser_") || RegVal.StartsWith("UpKey_") || RegVal.StartsWith("UpTicketNumber_") ||
                            RegVal.StartsWith("DownHost_") || RegVal.StartsWith("DownPort_") || RegVal.StartsWith("DownUser_") || RegVal.StartsWith("DownKey_") ||
                            RegVal.StartsWith("Error_"))
                        {
                            // Example: for "UpHost_a_b_c", i is 10, Substring(0, 9) is
                            // "UpHost_a_", so i2 is 8 and the segment read as a date is "b". A
                            // name with one underscore, such as "Error_x", gives i2 of -1 and is
                            // skipped.
                            int i = RegVal.LastIndexOf('_');
                            int i2 = RegVal.Substring(0, i - 1).LastIndexOf('_');
                            if (i2 > 0)
                            {
                                // A segment that does not parse as a date is skipped, and the
                                // loop goes on with the later values.
                                DateTime RegDate;
                                if (DateTime.TryParse(RegVal.Substring(i2 + 1, i - i2 - 1), out RegDate) && RegDate < DateTime.Today)
                                {
                                    // Values dated today or later are kept. GetValueNames returned
                                    // an array earlier, so deleting during the loop does not
                                    // disturb it.
                                    myKey.DeleteValue(RegVal);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }

        /// <summary>
        /// Asks the server to end the user session. The request has no body and an empty reply
        /// counts as success. The result is the reply deserialized as a string, or null for an
        /// empty reply or any failure.
        /// </summary>
        private string CleanupUserSession(string sessionAesKey, string accessToken)
        {
            // preparation ==============================================================================
            string correlationId = Guid.NewGuid().ToString();
            // The reply queue must exist before the properties are built, because ReplyTo reads
            // replyQueueName.
            RecreateReplyQueue(this.channel);

            // compose the request
            // the request has no body

            // create the complete headers with command and the signature 
            IBasicProperties basicProperties = this.channel.CreateBasicProperties();
            basicProperties.ReplyTo = this.replyQueueName;
            basicProperties.CorrelationId = correlationId;
            basicProperties.Headers = GenerateCommandHeaders(cleanupUserSessionCommand, accessToken);
            // Each request method follows the same order: correlation id, RecreateReplyQueue,
            // properties, headers, expiration, then ExecuteRpcCall.
            basicProperties.Expiration = sRpcCallTimeout;

            // execute the command
            return ExecuteRpcCall<string>(basicProperties, null, correlationId, sessionAesKey, true);
        }

        /// <summary>
        /// Errors while closing are logged and swallowed, so callers can go on to delete or replace
        /// the queue.
        /// </summary>
        private void CloseSubscription()
        {
            try
            {
                if (this.rpcCallbackSubscription != null)
                {
                    this.rpcCallbackSubscription.Close();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Requests deletion of one path in the group share. The result is discarded, so the
        /// outcome is visible only through FTokenExpired and the Error_ value.
        /// </summary>
        private void DeleteFile(string sessionAesKey, string accessToken, string groupName, string relativeFilePath, bool deleteEmptyFolders, string pathToKeep)
        {
            // create the payload for the request
            string correlationId = Guid.NewGuid().ToString();
            List<VirtualFileSystemNode> ApiObjects = new List<VirtualFileSystemNode>();
            ApiObjects.Add(new VirtualFileSystemNode(relativeFilePath));
            // The payload carries a single node, the deleteEmptyFolders flag and pathToKeep as Go
            // prepared them.
            DeleteVirtualFileSystemObjectsRequestPayload payload = new DeleteVirtualFileSystemObjectsRequestPayload(VfsSessionTypes.GroupShareFiles, ApiObjects, groupName, null, deleteEmptyFolders, pathToKeep);

            // preparation ==============================================================================
            RecreateReplyQueue(this.channel);

            // create the complete headers with command and the signature 
            IBasicProperties basicProperties = this.channel.CreateBasicProperties();
            basicProperties.ReplyTo = this.replyQueueName;
            basicProperties.CorrelationId = correlationId;
            basicProperties.Headers = GenerateCommandHeaders(deleteVirtualFileSystemObjects, accessToken);
            basicProperties.Expiration = sRpcCallTimeout;

            // execute the command
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(securityProvider.AesEncrypt(sessionAesKey, JsonConvert.SerializeObject(payload), 256));
            ExecuteRpcCall<string>(basicProperties, messageBytes, correlationId, sessionAesKey, true);
        }

        /// <summary>
        /// Removes one value if the subkey exists. RegistryKey.DeleteValue throws ArgumentException
        /// for a name that is not there, so a missing value is ignored.
        /// </summary>
        private void DeleteRegistryValue(string valName)
        {
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software", true);
            myKey = myKey.OpenSubKey(cRegistryKey, true);
            if (myKey != null)
            {
                try
                {
                    myKey.DeleteValue(valName);
                }
                catch (ArgumentException)
                {
                    // Do not care
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }
        /// <summary>
        /// Sends one prepared request and waits for its reply. The result is the decrypted reply
        /// deserialized as T, or default(T) on semaphore timeout, reply timeout, a foreign
        /// correlation id, a non-OK status, an empty reply, a parse error or an exception. Each of
        /// these except the semaphore timeout and an accepted empty reply writes a reason to
        /// Error_.
        /// </summary>
        private T ExecuteRpcCall<T>(IBasicProperties props, byte[] messageBytes, string corrId, string sessionAesKey, bool EmptyReplyOK = false)
        {
            try
            {
                // If the slot is not free within the timeout, nothing is published and the method
                // falls through to return default(T).
                if (this.amqpAccess.Wait(iRpcCallTimeout))
                {
                    FTokenExpired = false;
                    // The Error_ value from a previous call is removed, so it reflects only this
                    // call.
                    DeleteRegistryValue("Error_" + FabGroup + "_" + FSessionID);
                    // An empty exchange name is RabbitMQ's default exchange, which routes by queue
                    // name, so the message goes straight to the cCommandChannel queue.
                    this.channel.BasicPublish("", cCommandChannel, props, messageBytes);
                    BasicDeliverEventArgs ea;
                    // Next blocks for up to iRpcCallTimeout milliseconds and returns false when
                    // nothing arrived. The subscription is then closed before reporting
                    // RequestTimeout.
                    if (!this.rpcCallbackSubscription.Next(this.iRpcCallTimeout, out ea))
                    {
                        CloseSubscription();
                        logger.Error("RPC " + RpcResponseStatus.RequestTimeout.ToString());
                        WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "RPC " + RpcResponseStatus.RequestTimeout.ToString());
                        return default(T);
                    }
                    // One fresh reply queue is used per call, so a foreign correlation id is
                    // treated as a failure and nothing more is read.
                    if (ea.BasicProperties.CorrelationId == corrId)
                    {
                        RpcResponseStatus responseStatus = (RpcResponseStatus)ea.BasicProperties.Headers["response_status"];
                        if (responseStatus != RpcResponseStatus.OK)
                        {
                            logger.Error("RPC Response:" + responseStatus.ToString());
                            // The status is matched by its enum name. Only this status sets
                            // FTokenExpired, which lets Go log in again once and retry.
                            if (responseStatus.ToString() == "AccessTokenInvalidOrExpired")
                            {
                                FTokenExpired = true;
                            }
                            WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "RPC " + responseStatus.ToString());
                            return default(T);
                        }
                        else
                        {
                            // A non-empty body is AES-decrypted with the session key and parsed as
                            // JSON. A parse error is logged and recorded, and default(T) is
                            // returned.
                            if (ea.Body.Length > 0)
                            {
                                String body = securityProvider.AesDecrypt(sessionAesKey, System.Text.Encoding.UTF8.GetString(ea.Body), 256);
                                LogTrace("Got a reply of " + body?.Length + " characters.");
                                T jsonResponseObject = default(T);
                                try
                                {
                                    LogTrace("Trying to parse JSON reply.");
                                    jsonResponseObject = JsonConvert.DeserializeObject<T>(body);
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex);
                                    WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "JSON Parser " + ex.ToString());
                                }
                                return jsonResponseObject;
                            }
                            else if (!EmptyReplyOK)
                            {
                                logger.Error("AMQP: Got empty reply.");
                                WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "Got Empty Reply");
                                return default(T);
                            }
                        }
                    }
                    else
                    {
                        logger.Error("ExecuteRpcCall: Invalid correlation-id. Expected: " + corrId + " Got: " + ea.BasicProperties.CorrelationId);
                        CloseSubscription();
                        logger.Error("ExecuteRpcCall: RPC Response:" + RpcResponseStatus.Error.ToString());
                        WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "RPC " + RpcResponseStatus.Error.ToString());
                        return default(T);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                CloseSubscription();
                WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "RPC Exception: " + ex.Message);
            }
            finally
            {
                // The slot is released here for every path that reaches the finally. The
                // CurrentCount check keeps the count at no more than one.
                if (amqpAccess.CurrentCount < 1)
                {
                    amqpAccess.Release();
                }
            }
            return default(T);
        }

        /// <summary>
        /// Builds the AMQP headers for a request. Each value is RSA-encrypted separately with
        /// cRSAPublicKey, and a null or empty token leaves its header out. For example, the
        /// handshake passes no access token and sends only "command".
        /// </summary>
        private Dictionary<string, object> GenerateCommandHeaders(string command, string accessToken, string refreshToken = null)
        {
            Dictionary<string, object> headers = new Dictionary<string, object>();
            headers.Add("command", securityProvider.RsaEncrypt(cRSAPublicKey, command));
            if (!String.IsNullOrEmpty(accessToken))
            {
                headers.Add("access_token", securityProvider.RsaEncrypt(cRSAPublicKey, accessToken));
            }
            if (!String.IsNullOrEmpty(refreshToken))
            {
                headers.Add("refresh_token", securityProvider.RsaEncrypt(cRSAPublicKey, refreshToken));
            }
            return headers;
        }

        /// <summary>
        /// Logs in with FabUser, FabPass and the current session AES key, and keeps the returned
        /// token. It throws when login yields no response, so a failed retry in Go ends in Go's
        /// outer catch.
        /// </summary>
        private void GetNewToken()
        {
            LogTrace("Performing initial handshake");
            HandshakeResponse handshakeResponse = TryLogin(FabUser, FabPass, FSessionAesKey);

            if (handshakeResponse == null)
            {
                throw new Exception("LoginFailedException: Could not obtain Token because login failed!");
            }
            LogTrace("AccessToken received.");
            // Write the returned access token to the registry for the SFTP downloader.
            FAccessToken = handshakeResponse.AccessToken;
            WriteRegistryString("AccessToken_" + FabGroup + "_" + FSessionID, FAccessToken);
            // A SHA-512 hash of the token is stored next to it under AccessTokenSHA_.
            WriteRegistryString("AccessTokenSHA_" + FabGroup + "_" + FSessionID, securityProvider.CalculateSha512(FAccessToken));
        }


        /// <summary>
        /// Parses the arguments and runs one command. args[0] picks the command; args 1 to 8 give
        /// the broker, the credentials, the group and the session. Exceptions are caught here and
        /// recorded in Error_.
        /// </summary>
        private void Go(string[] args)
        {
            try
            {

                // A single CLEANREG argument removes stale session values from the registry
                //     that are older than today.
                if ((1 == args.Length) && ("CLEANREG" == args[0]))
                {
                    CleanupOldRegistryValues();
                    return;
                }
                // With fewer than 9 arguments only the usage lines are traced; nothing connects
                // and no registry value is written.
                if (args.Length < 9)
                {
                    // Display usages.
                    LogTrace("Usages:");
                    LogTrace("SecGateConnector CLEANREG");
                    LogTrace("SecGateConnector DOWN/UP/FINISH AMQPHost AMQPPort AMQPUser AMQPPass FabUser FabPass FabGroup SessionID");
                    LogTrace("SecGateConnector DELETE AMQPHost AMQPPort AMQPUser AMQPPass FabUser FabPass FabGroup SessionID FilePath [DeleteEmptyFolders] [PathToKeep]");
                    LogTrace("SecGateConnector SUBMIT AMQPHost AMQPPort AMQPUser AMQPPass FabUser FabPass FabGroup SessionID FileCount TotalFileSize");
                    return;
                }
                // Get variables from the command line.
                cAMQPHostName = args[1];
                // An unreadable port stops the run before any connection is made.
                if (!int.TryParse(args[2], out cAMQPPort))
                {
                    logger.Error("Invalid AMQP Port: " + args[2]);
                    return;
                }
                // The credential arguments go through the helper with a regular expression that
                // matches the literal marker "(AES)" or "(EAES)". The host, group and session
                // arguments are used as given.
                cAMQPUser = ConfigurationItemCryptHelper.GetDecryptedString(args[3], "\\(E?AES\\)");
                cAMQPPass = ConfigurationItemCryptHelper.GetDecryptedString(args[4], "\\(E?AES\\)");
                FabUser = ConfigurationItemCryptHelper.GetDecryptedString(args[5], "\\(E?AES\\)");
                FabPass = ConfigurationItemCryptHelper.GetDecryptedString(args[6], "\\(E?AES\\)");
                FabGroup = args[7];
                FSessionID = args[8];
                // Overwrites
                cSftpHostOverwrite = System.Configuration.ConfigurationManager.AppSettings["SftpProxyServerURL"];
                // A missing or unreadable port setting leaves 0, which means no port override.
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["SftpProxyServerPort"], out cSftpPortOverwrite);
                // Create the RabbitMQ Connection Factory.
                factory = new ConnectionFactory()
                {

                    UserName = cAMQPUser,
                    Password = cAMQPPass,
                    VirtualHost = cAMQPVHost,
                    HostName = cAMQPHostName,
                    Port = cAMQPPort
                };
                try
                {
                    // Connection, channel, key and token must all be ready before any command
                    // runs; any failure in this block records Error_ and ends the run.
                    conn = factory.CreateConnection();
                    channel = conn.CreateModel();
                    // Decide whether to Create the Data for an initial handshake, or else to reuse an existing handshake
                    FAccessToken = ReadRegistryString("AccessToken_" + FabGroup + "_" + FSessionID);
                    FSessionAesKey = ReadRegistryString("SessionAesKey_" + FabGroup + "_" + FSessionID);
                    // ReadRegistryString returns an empty string for a missing value. A new
                    // 256-bit key is then created and stored before login, so the handshake and
                    // later runs share it.
                    if (0 == FSessionAesKey.Length)
                    {
                        FSessionAesKey = securityProvider.CreateAesKey(256);
                        WriteRegistryString("SessionAesKey_" + FabGroup + "_" + FSessionID, FSessionAesKey);
                    }
                    // A stored token is reused as is; a new one is fetched only when none is
                    // stored or when a call reports it expired.
                    if (0 == FAccessToken.Length)
                    {
                        // If there was no older token, try to obtain a new one.
                        GetNewToken();
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "AMQP Exception: " + ex.Message);
                    return;
                }
                int fileCount = 0;
                long fileSize = 0;
                // SUBMIT needs exactly 11 arguments. The check runs after connecting and logging
                // in, and unreadable numbers leave 0 files and size 0.
                if (args[0] == "SUBMIT")
                {
                    if (args.Length != 11)
                    {
                        logger.Error("Need 11 parameters");
                        return;
                    }
                    int.TryParse(args[9], out fileCount);
                    long.TryParse(args[10], out fileSize);
                }
                if (args[0] == "DOWN")
                {
                    LogTrace("Trying to get download parameters for " + FabGroup);
                    SftpOpenSessionResponse sftpOpenSessionResponse = PrepareDownloadSftpConnection(FSessionAesKey, FAccessToken, FabGroup);
                    // Check for an expired access token and retry if necessary.
                    if (FTokenExpired)
                    {
                        GetNewToken();
                        sftpOpenSessionResponse = PrepareDownloadSftpConnection(FSessionAesKey, FAccessToken, FabGroup);
                    }
                    // A failed call leaves no response, and its reason is already in Error_.
                    if (sftpOpenSessionResponse == null)
                    {
                        return;
                    }

                    // The override is applied to the server's answer before anything is traced or
                    // stored.
                    if (cSftpHostOverwrite != null && cSftpHostOverwrite != String.Empty)
                    {
                        sftpOpenSessionResponse.Host = cSftpHostOverwrite;
                    }
                    if (cSftpPortOverwrite > 0)
                    {
                        sftpOpenSessionResponse.Port = cSftpPortOverwrite;
                    }
                    LogTrace("DOWNSFTPHOST:" + sftpOpenSessionResponse.Host);
                    LogTrace("DOWNSFTPPORT:" + sftpOpenSessionResponse.Port);
                    LogTrace("DOWNSFTPUSER:" + sftpOpenSessionResponse.SessionUsername);
                    // The auth key is stored but never written to the trace log.
                    LogTrace("DOWNSFTPAUTHKEY:<hidden>");
                    LogTrace("DOWNTICKETNUMBER:" + sftpOpenSessionResponse.TicketNumber);
                    // DOWN stores host, port, user and key; unlike UP, it does not store the
                    // ticket number.
                    WriteRegistryString("DownHost_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.Host);
                    WriteRegistryString("DownPort_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.Port.ToString());
                    WriteRegistryString("DownUser_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.SessionUsername);
                    WriteRegistryString("DownKey_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.SessionAuthKey);
                }
                if (args[0] == "UP")
                {
                    LogTrace("Trying to get upload parameters for " + FabGroup);
                    SftpOpenSessionResponse sftpOpenSessionResponse = PrepareUploadSftpConnection(FSessionAesKey, FAccessToken, FabGroup);
                    // Check for an expired access token and retry if necessary.
                    if (FTokenExpired)
                    {
                        GetNewToken();
                        sftpOpenSessionResponse = PrepareUploadSftpConnection(FSessionAesKey, FAccessToken, FabGroup);
                    }
                    // A failed call leaves no response, and its reason is already in Error_.
                    if (sftpOpenSessionResponse == null)
                    {
                        return;
                    }
                    if (cSftpHostOverwrite != null && cSftpHostOverwrite != String.Empty)
                    {
                        sftpOpenSessionResponse.Host = cSftpHostOverwrite;
                    }
                    if (cSftpPortOverwrite > 0)
                    {
                        sftpOpenSessionResponse.Port = cSftpPortOverwrite;
                    }
                    LogTrace("UPSFTPHOST:" + sftpOpenSessionResponse.Host);
                    LogTrace("UPSFTPPORT:" + sftpOpenSessionResponse.Port);
                    LogTrace("UPSFTPUSER:" + sftpOpenSessionResponse.SessionUsername);
                    LogTrace("UPSFTPAUTHKEY:<hidden>");
                    LogTrace("UPTICKETNUMBER:" + sftpOpenSessionResponse.TicketNumber);
                    WriteRegistryString("UpHost_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.Host);
                    WriteRegistryString("UpPort_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.Port.ToString());
                    WriteRegistryString("UpUser_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.SessionUsername);
                    WriteRegistryString("UpKey_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.SessionAuthKey);
                    // The ticket number is kept for a later SUBMIT run with the same group and
                    // session.
                    WriteRegistryString("UpTicketNumber_" + FabGroup + "_" + FSessionID, sftpOpenSessionResponse.TicketNumber);
                    LogTrace("Ticket Number saved under registry value UpTicketNumber_" + FabGroup + "_" + FSessionID);
                }
                if (args[0] == "DELETE")
                {
                    // With fewer than 10 arguments DELETE only logs; it sends nothing.
                    if (args.Length < 10)
                    {
                        logger.Error("Need 10 parameters. Did you provide path?");
                    }
                    else
                    {
                        bool deleteEmptyFolders = false;
                        if (args.Length >= 11)
                        {
                            // args[10] is read as "true" or "false", ignoring case. Any other text
                            // leaves deleteEmptyFolders false.
                            bool.TryParse(args[10], out deleteEmptyFolders);
                        }
                        // pathToKeep is used only when exactly 12 arguments are given. Example:
                        // "\"/a/b\"" loses its quotes, then the leading slash, then becomes
                        // "a\\b".
                        string pathToKeep = (args.Length == 12) ? args[11].Trim(new char[] { '"' }).TrimStart(new char[] { '/', '\\' }) : String.Empty;
                        pathToKeep = pathToKeep.Replace("/", "\\");
                        // Forward slashes become backslashes, so "dir/file.txt" is sent as
                        // "dir\\file.txt".
                        string FilePath = args[9].Replace('/', '\\');
                        LogTrace("Requesting deletion of file \"" + FilePath + "\" in " + FabGroup + "-Share.");
                        DeleteFile(FSessionAesKey, FAccessToken, FabGroup, FilePath, deleteEmptyFolders, pathToKeep);
                        // Check for an expired access token and retry if necessary.
                        if (FTokenExpired)
                        {
                            GetNewToken();
                            DeleteFile(FSessionAesKey, FAccessToken, FabGroup, FilePath, deleteEmptyFolders, pathToKeep);
                        }
                    }
                }
                if (args[0] == "SUBMIT")
                {
                    // Retrieve the Ticket Number from the registry.
                    string TicketNumber = ReadRegistryString("UpTicketNumber_" + FabGroup + "_" + FSessionID);
                    LogTrace("Submitting Files For Processing for Ticket " + TicketNumber);
                    SubmitFilesForProcessing(FSessionAesKey, FAccessToken, FabGroup, TicketNumber, fileCount, fileSize);

                }
                if (args[0] == "FINISH")
                {
                    LogTrace("Cleaning Up");
                    // The session is ended on the server, with one retry after a fresh login if
                    // the token had expired.
                    CleanupUserSession(FSessionAesKey, FAccessToken);
                    // Check for an expired access token and retry if necessary.
                    if (FTokenExpired)
                    {
                        GetNewToken();
                        CleanupUserSession(FSessionAesKey, FAccessToken);
                    }
                    // After logout, clean up and delete all registry entries. Registry can be used only once because logout gives new key.
                    DeleteRegistryValue("AccessToken_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("AccessTokenSHA_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("SessionAesKey_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("UpHost_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("UpPort_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("UpUser_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("UpKey_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("UpTicketNumber_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("DownHost_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("DownPort_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("DownUser_" + FabGroup + "_" + FSessionID);
                    DeleteRegistryValue("DownKey_" + FabGroup + "_" + FSessionID);
                    // Error_ is removed last, so a reason written by a failed cleanup call is not
                    // kept.
                    DeleteRegistryValue("Error_" + FabGroup + "_" + FSessionID);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged twice, once by LogError and once by logger.Error, and
                // its message is recorded in Error_.
                LogError(ex);
                logger.Error(ex);
                WriteRegistryString("Error_" + FabGroup + "_" + FSessionID, "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the server to open an SFTP session of type GroupShareDownload for the group. An
        /// empty reply is not accepted, so it is recorded in Error_ and returns null.
        /// </summary>
        private SftpOpenSessionResponse PrepareDownloadSftpConnection(string sessionAesKey, string accessToken, string groupName)
        {
            // create the payload for the request
            string correlationId = Guid.NewGuid().ToString();
            // The two null arguments are passed as given; only the session type differs from
            // PrepareUploadSftpConnection.
            OpenSftpSessionRequestPayload payload = new OpenSftpSessionRequestPayload(SftpSessionTypes.GroupShareDownload, groupName, null, null);
            // preparation ==============================================================================
            LogTrace("PrepareDown: Before Recreate");
            RecreateReplyQueue(this.channel);
            LogTrace("PrepareDown: After Recreate");
            IBasicProperties basicProperties = this.channel.CreateBasicProperties();
            // create the complete headers with command and the signature 
            basicProperties.ReplyTo = this.replyQueueName;
            basicProperties.CorrelationId = correlationId;
            LogTrace("PrepareDown: Generate Headers");
            basicProperties.Headers = GenerateCommandHeaders(prepareSftpSessionCommand, accessToken);
            basicProperties.Expiration = sRpcCallTimeout;
            LogTrace("PrepareDown: Encrypting");
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(securityProvider.AesEncrypt(sessionAesKey, JsonConvert.SerializeObject(payload), 256));
            LogTrace("PrepareDown: Executing RPC");
            // execute the command, deserializes the response to the correct response object
            return ExecuteRpcCall<SftpOpenSessionResponse>(basicProperties, messageBytes, correlationId, sessionAesKey);

        }

        /// <summary>
        /// Same request as PrepareDownloadSftpConnection except for the Upload session type. The
        /// reply also carries the ticket number that Go stores.
        /// </summary>
        private SftpOpenSessionResponse PrepareUploadSftpConnection(string sessionAesKey, string accessToken, string groupName)
        {
            // create the payload for the request
            string correlationId = Guid.NewGuid().ToString();
            OpenSftpSessionRequestPayload payload = new OpenSftpSessionRequestPayload(SftpSessionTypes.Upload, groupName, null, null);
            // preparation ==============================================================================
            LogTrace("PrepareUp: Before Recreate");
            RecreateReplyQueue(this.channel);
            LogTrace("PrepareUp: After Recreate");
            IBasicProperties basicProperties = this.channel.CreateBasicProperties();
            // create the complete headers with command and the signature 
            basicProperties.ReplyTo = this.replyQueueName;
            basicProperties.CorrelationId = correlationId;
            LogTrace("PrepareUp: Generate Headers");
            basicProperties.Headers = GenerateCommandHeaders(prepareSftpSessionCommand, accessToken);
            basicProperties.Expiration = sRpcCallTimeout;
            LogTrace("PrepareUp: Encrypting");
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(securityProvider.AesEncrypt(sessionAesKey, JsonConvert.SerializeObject(payload), 256));
            LogTrace("PrepareUp: Executing RPC");
            // execute the command, deserializes the response to the correct response object
            return ExecuteRpcCall<SftpOpenSessionResponse>(basicProperties, messageBytes, correlationId, sessionAesKey);
        }

        /// <summary>
        /// Returns the Base64-decoded value, or an empty string when the subkey or the value is
        /// missing. Go relies on that empty string to tell that nothing is stored.
        /// </summary>
        private string ReadRegistryString(string valName)
        {
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software", true);
            myKey = myKey.OpenSubKey(cRegistryKey);
            if (myKey != null)
            {
                object value = myKey.GetValue(valName);
                if (value != null)
                {
                    return Base64Decode(value.ToString());
                }
                else
                {
                    return String.Empty;
                }
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Replaces the reply queue and its subscription while holding the semaphore. Every request
        /// method calls it before reading replyQueueName.
        /// </summary>
        private void RecreateReplyQueue(IModel channel)
        {
            // On timeout the old queue name and subscription are left untouched, and the caller
            // goes on to use them.
            if (!this.amqpAccess.Wait(iRpcCallTimeout))
            {
                logger.Error("RecreateReplyQueue: Could not obtain AMQP access. Timed out waiting for access.");
                return;
            }
            // The access is released again at the end of this method.
            // Close existing subscription. Cannot be re-used on some protocols. It is closed
            // before its queue is deleted, so the broker's cancel cannot cross the client's own.
            LogTrace("RecreateReply: Before Close subscription");
            CloseSubscription();
            try
            {
                // Get rid of any possibly existing queue. A queue that was already consumed can never yield any results.
                if (!String.IsNullOrEmpty(this.replyQueueName) && (channel != null))
                {
                    // Delete errors are only logged, so a new queue is still declared afterward.
                    channel.QueueDelete(this.replyQueueName);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            LogTrace("RecreateReply: Before queue declare");
            // Create a new callback queue and consumer.
            this.replyQueueName = channel.QueueDeclare(queue: "",
                                    exclusive: true,
                                    autoDelete: true,
                durable: false).QueueName;
            LogTrace("RecreateReply: Before new subscription");
            // ExecuteRpcCall reads replies from this subscription with Next.
            this.rpcCallbackSubscription = new Subscription(channel, this.replyQueueName);
            LogTrace("RecreateReply: Before AMQP release");
            // The slot is released here so that ExecuteRpcCall can take it for the publish and the
            // wait.
            this.amqpAccess.Release();
            LogTrace("RecreateReply: After AMQP release");
        }

        /// <summary>
        /// Asks the server to enqueue processing of the uploaded files for the ticket. An empty
        /// reply counts as success, and the result is discarded.
        /// </summary>
        private void SubmitFilesForProcessing(string sessionAesKey, string accessToken, string groupName, string ticketNumber, int totalFiles, long totalSize)
        {

            // create the payload for the request
            string correlationId = Guid.NewGuid().ToString();
            // The payload names the ticket, the group, the root path "\\", and the file count and
            // total size from the command line.
            EnqueueTaskRequest payload = new EnqueueTaskRequest(ticketNumber, null, groupName, "\\", totalFiles, totalSize, true, false, false, null, null);
            // preparation ==============================================================================
            RecreateReplyQueue(this.channel);
            IBasicProperties basicProperties = this.channel.CreateBasicProperties();
            // create the complete headers with command and the signature 
            basicProperties.ReplyTo = this.replyQueueName;
            basicProperties.CorrelationId = correlationId;
            basicProperties.Headers = GenerateCommandHeaders(enqueueScanTaskCommand, accessToken);
            basicProperties.Expiration = sRpcCallTimeout;
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(securityProvider.AesEncrypt(sessionAesKey, JsonConvert.SerializeObject(payload), 256));
            ExecuteRpcCall<string>(basicProperties, messageBytes, correlationId, sessionAesKey, true);
        }

        /// <summary>
        /// Sends the login handshake and returns the server's HandshakeResponse, or null on any
        /// failure recorded by ExecuteRpcCall.
        /// </summary>
        private HandshakeResponse TryLogin(string username, string password, string sessionAesKey)
        {
            // preparation ==============================================================================
            string correlationId = Guid.NewGuid().ToString();
            String loginUserIdAzureAd = null;

            // create the JSON-encoded payload
            string localHostName = Dns.GetHostName();
            // The host name and every address it resolves to are sent with the login.
            IPAddress[] localIPs = Dns.GetHostAddresses(localHostName);
            List<string> localIpList = new List<string>();
            foreach (IPAddress ip in localIPs)
            {
                localIpList.Add(ip.ToString());
            }
            // When both user and password are "SSO", ignoring case, the current Windows account is
            // used. If that account is not authenticated, the user name stays "SSO".
            if (username.Equals("SSO", StringComparison.OrdinalIgnoreCase) && password.Equals("SSO", StringComparison.OrdinalIgnoreCase))
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                if (wi.IsAuthenticated)
                {
                    username = wi.Name.Substring(wi.Name.LastIndexOf('\\') + 1);
                    loginUserIdAzureAd = wi.User.ToString();
                }
            }
            HandshakeRequestPayload payload = new HandshakeRequestPayload(username, password, String.Empty, false, null, loginUserIdAzureAd, localHostName, localIpList);
            // create the handshake request with encrypted key and payload
            HandshakeRequest handshakeRequestObject = new HandshakeRequest(securityProvider.RsaEncrypt(cRSAPublicKey, sessionAesKey), securityProvider.AesEncrypt(sessionAesKey, JsonConvert.SerializeObject(payload), 256));
            RecreateReplyQueue(this.channel);

            IBasicProperties basicProperties = this.channel.CreateBasicProperties();
            // create the complete headers with command and the signature 
            basicProperties.ReplyTo = this.replyQueueName;
            basicProperties.CorrelationId = correlationId;
            // No access token exists yet, so the headers carry only the command.
            basicProperties.Headers = GenerateCommandHeaders(handshakeRequestCommand, null);
            basicProperties.Expiration = sRpcCallTimeout;

            byte[] requestBody = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(handshakeRequestObject));
            // Send login request to server, returns HandshakeResponse if OK, else returns null.
            return ExecuteRpcCall<HandshakeResponse>(basicProperties, requestBody, correlationId, sessionAesKey);
        }

        /// <summary>
        /// Stores the value Base64-encoded under the subkey. CreateSubKey opens the subkey or
        /// creates it when missing, and SetValue overwrites any earlier value of that name.
        /// </summary>
        private void WriteRegistryString(string valName, string sValue)
        {
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software", true);
            myKey = myKey.CreateSubKey(cRegistryKey);
            if (myKey != null)
            {
                myKey.SetValue(valName, Base64Encode(sValue));
            }
        }
    }
}
