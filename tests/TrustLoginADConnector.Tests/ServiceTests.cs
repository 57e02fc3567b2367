/*
 * End-to-end tests that run the built connector under mono-service and talk to it over the
 * RabbitMQ broker with TLS, the way the cloud side would. RunningService is an xUnit class
 * fixture: it connects with the connector's own credentials, writes config.txt next to the
 * executable and starts the service. A test may call Stop and Start again to restart with other
 * settings; Dispose stops the service. Tests publish to connector.inbound and read from
 * connector.outbound or from a queue they declare and name in the request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Commons;
using RabbitMQ.Client;
using Xunit;

namespace TrustLoginADConnector.Tests
{
    /// <summary>
    /// The built service under mono-service, against the hosts that stubs/hosts.sh starts; the
    /// tests play the cloud side over the broker.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Climbs from the test output folder to the service project's bin, reuses the name of the
        /// output folder's parent (the build configuration), then net48.
        /// </summary>
        public static readonly string ExeDir = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "../../../../../TrustLoginADConnector/bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));
        /// <summary>
        /// mono-service keeps the daemon's PID here, and Stop reads it to signal the process.
        /// </summary>
        static readonly string LockFile = Path.Combine(Path.GetTempPath(), "trustlogin-test.lock");
        /// <summary>
        /// The service's log folder, read by tests to check what was and was not logged.
        /// </summary>
        public static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TrustLoginADConnectorData", "Logs");
        public readonly IModel Channel;
        readonly IConnection connection;

        public RunningService()
        {
            // Reads the same credentials file the service uses, so the test connects to the broker
            // as the connector does.
            Credentials credentials = CredentialsWriterReader.GetCredentials();
            connection = new ConnectionFactory
            {
                HostName = "localhost",
                Port = int.Parse(credentials.Host.Split(':')[1]),
                VirtualHost = credentials.VHost,
                UserName = credentials.Username,
                Password = credentials.Password,
                Ssl = new SslOption { Enabled = true, ServerName = "localhost" },
            }.CreateConnection();
            Channel = connection.CreateModel();
            Start("LOG_LEVEL=DEBUG");
        }

        public void Start(params string[] config)
        {
            // Overwrites config.txt with exactly the given lines, so settings from a previous
            // Start do not carry over.
            File.WriteAllLines(Path.Combine(ExeDir, "config.txt"), config);
            // Outbound is purged before each start, so old heartbeats do not linger on it.
            Channel.QueuePurge("connector.outbound");
            Run("mono-service", $"-l:{LockFile} -d:{ExeDir} {Path.Combine(ExeDir, "TrustLoginADConnector.exe")}");
        }

        public void Stop()
        {
            string pid = File.ReadAllText(LockFile).Trim();
            // kill -TERM asks the service to stop. kill -0 then exits with 0 while the process
            // still exists; it is polled every 100 ms for up to 10 s.
            Run("kill", $"-TERM {pid}");
            for (int i = 0; i < 100 && Run("kill", $"-0 {pid}") == 0; i++)
                Thread.Sleep(100);
            // The lock file is removed even if the process has not exited within the wait.
            File.Delete(LockFile);
        }

        /// <summary>
        /// Runs a program without a shell, waits for it and returns its exit code; Stop relies on
        /// the exit code of kill -0.
        /// </summary>
        public static int Run(string program, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// The next message on the queue, waiting for it up to 30 s.
        /// </summary>
        public (JsonElement body, IBasicProperties properties) Next(string queue)
        {
            for (int i = 0; i < 300; i++)
            {
                // With autoAck the message is removed at once, so each call yields a different
                // message. A null result means the queue is empty at that moment.
                BasicGetResult result = Channel.BasicGet(queue, autoAck: true);
                if (result != null)
                    return (JsonDocument.Parse(result.Body.ToArray()).RootElement, result.BasicProperties);
                Thread.Sleep(100);
            }
            throw new TimeoutException($"nothing on {queue}");
        }

        /// <summary>
        /// Publishes on the default exchange, which routes by queue name to connector.inbound.
        /// </summary>
        public void Publish(string json) =>
            Channel.BasicPublish("", "connector.inbound", null, Encoding.UTF8.GetBytes(json));

        public void Dispose()
        {
            Stop();
            connection.Dispose();
        }
    }

    /// <summary>
    /// These tests share one RunningService through IClassFixture and run one at a time, since
    /// parallelization is off for the assembly.
    /// </summary>
    public class ServiceTests(RunningService service) : IClassFixture<RunningService>
    {
        const string Base = "DC=example,DC=test";
        const string UserPassword = "User-Secret-4711";
        const string Alice = "CN=Alice Anders,CN=Users,DC=example,DC=test";

        string AuthRequest(string password, string domain = "localhost", string protocol = "ldap", int port = 389)
        {
            string queue = service.Channel.QueueDeclare().QueueName;
            return JsonSerializer.Serialize(new
            {
                type = "AuthRequestMessage", protocol, port, domain, @base = Base, distinguishedName = Alice,
                password, authRequestId = Guid.NewGuid().ToString(), authResponseQueueName = queue,
            }).Replace("\"type\":", "\"@type\":");
        }

        JsonElement Answer(string request)
        {
            service.Publish(request);
            using var sent = JsonDocument.Parse(request);
            // Waits on the request's own reply queue and checks that requestId matches the
            // request's authRequestId.
            var (answer, _) = service.Next(sent.RootElement.GetProperty("authResponseQueueName").GetString()!);
            Assert.Equal(sent.RootElement.GetProperty("authRequestId").GetString(), answer.GetProperty("requestId").GetString());
            return answer;
        }

        [Fact]
        public void StartsSendsHeartbeatAndKeepsItsIdAcrossRestarts()
        {
            var (heartbeat, properties) = service.Next("connector.outbound");
            Assert.Equal("HeartBeat", heartbeat.GetProperty("@type").GetString());
            string id = heartbeat.GetProperty("senderInstanceId").GetString()!;
            Assert.Equal(CredentialsWriterReader.GetConnectorId(), id);
            // The type header arrives as bytes and must name the receiver-side HeartBeat class.
            Assert.Equal("com.torvovex.idaas.adconnector.models.messaging.HeartBeat",
                Encoding.UTF8.GetString((byte[])properties.Headers["__TypeId__"]));

            // After a restart the heartbeat must carry the same ID, so the stored ID is reused
            // rather than replaced.
            service.Stop();
            service.Start("LOG_LEVEL=DEBUG");
            Assert.Equal(id, service.Next("connector.outbound").body.GetProperty("senderInstanceId").GetString());

            // Concatenates every log file, so the check does not depend on file names or rolling.
            string log = string.Concat(Directory.GetFiles(RunningService.LogDir).Select(File.ReadAllText));
            Assert.Contains("TrustLoginADConnector has successfully started.", log);
            // The broker password must not appear in the logs, even at DEBUG.
            Assert.DoesNotContain(CredentialsWriterReader.GetCredentials().Password, log);
        }

        [Fact]
        public void AuthenticatesByBindingAsTheUser()
        {
            // Tries a right password, a wrong one and an empty one. The empty one is refused
            // before any bind is tried.
            Assert.True(Answer(AuthRequest(UserPassword)).GetProperty("isSuccess").GetBoolean());
            Assert.False(Answer(AuthRequest("wrong")).GetProperty("isSuccess").GetBoolean());
            Assert.False(Answer(AuthRequest("")).GetProperty("isSuccess").GetBoolean());
            string log = string.Concat(Directory.GetFiles(RunningService.LogDir).Select(File.ReadAllText));
            Assert.DoesNotContain(UserPassword, log);
        }

        [Fact]
        public void AuthenticatesAtTheDomainControllerOfConfigTxt()
        {
            // Restarts with an auth domain controller in config.txt. The request names an
            // unreachable host and port 1 over plain ldap, so success shows the configured ldaps
            // controller on 636 was used instead.
            service.Stop();
            service.Start("AUTH_DC_PROTOCOL=ldaps", "AUTH_DC_HOST=localhost", "AUTH_DC_PORT=636");
            try
            {
                Assert.True(Answer(AuthRequest(UserPassword, "nowhere.invalid", "ldap", 1)).GetProperty("isSuccess").GetBoolean());
            }
            finally
            {
                // Restores the default config even if the assertion fails, so later tests start
                // from the usual setup.
                service.Stop();
                service.Start("LOG_LEVEL=DEBUG");
            }
        }

        [Fact]
        public void SkipsBadMessagesAndAnswersTheNext()
        {
            // Sends unparsable JSON, an unknown @type and a search message missing required
            // fields. The connector must drop each and still answer the auth request that follows.
            service.Publish("not json");
            service.Publish("""{"@type":"DeleteEverything"}""");
            service.Publish("""{"@type":"SearchOperationRequestMessage","id":"broken"}""");
            Assert.True(Answer(AuthRequest(UserPassword)).GetProperty("isSuccess").GetBoolean());
        }

        [Fact]
        public void SearchesGroupsWithNestingAndStaticQueriesOverLdaps()
        {
            // Search results go to this server-named queue, named in specificQueueName.
            string queue = service.Channel.QueueDeclare().QueueName;
            // Each field maps to a list of attributes; firstName tries nickName first.
            string mapping = """{"firstName":["nickName","givenName"],"lastName":["sn"],"emailAddress":["mail"],"department":["department"],"phoneNumber":["telephoneNumber"],"postalCode":["postalCode"],"prefecture":["st"],"ward":["l"],"address":["streetAddress"]}""";
            // Sends two group terms: one group by DN, and one with a static user query. The search
            // binds as the searcher account over ldaps.
            service.Publish($$"""
                {"@type":"SearchOperationRequestMessage","messageId":"m1","id":"s1","specificQueueName":"{{queue}}",
                 "groupSearchTerms":[{"dn":"CN=Staff,CN=Users,{{Base}}","matchCriteriaIdList":["c1","c2"]},
                                     {"dn":"CN=Sales","staticUserSearchQuery":"(&(objectClass=user)(department=Sales))","matchCriteriaIdList":["c3"]}],
                 "ldapContextParams":{"protocol":"ldaps","hostname":"localhost","isSpecificDc":false,"port":636,"base":"{{Base}}",
                                      "userDn":"CN=searcher,CN=Users,{{Base}}","password":"{{UserPassword}}"},
                 "ldapAttributesMappings":{{mapping}}}
                """);
            // Expects four user messages (alice, bob and carol under Staff, and alice under Sales,
            // as checked below), then one completion message reporting the same count.
            var users = Enumerable.Range(0, 4).Select(_ => service.Next(queue).body).ToList();
            var complete = service.Next(queue).body;
            Assert.Equal("SearchOperationCompleteMessage", complete.GetProperty("@type").GetString());
            Assert.Equal(4, complete.GetProperty("totalCountOfSentUsers").GetInt32());
            Assert.All(users, user => Assert.Equal("StructuralUpdateMessage", user.GetProperty("@type").GetString()));

            // Finds the one message for a user and group pair; Single fails on a duplicate or a
            // miss.
            JsonElement User(string sam, string dn) => users.Single(u =>
                u.GetProperty("foundAdUser").GetProperty("samAccountName").GetString() == sam
                && u.GetProperty("foundAdGroup").GetProperty("dn").GetString() == dn).GetProperty("foundAdUser");
            string staff = $"CN=Staff,CN=Users,{Base}";
            var alice = User("alice", staff);
            // Expected values in field order; in this directory upn equals the mail address.
            Assert.Equal(
                new object[] { Alice, Base, true, "Alice", "Anders", "alice@example.test", "Sales", "03-1111-0001", "100-0001", "Tokyo", "Chiyoda", "1-1 Marunouchi", "alice@example.test" },
                new object[] { alice.GetProperty("distinguishedName").GetString()!, alice.GetProperty("base").GetString()!, alice.GetProperty("accountIsEnabled").GetBoolean(),
                    alice.GetProperty("firstName").GetString()!, alice.GetProperty("lastName").GetString()!, alice.GetProperty("emailAddress").GetString()!,
                    alice.GetProperty("department").GetString()!, alice.GetProperty("phoneNumber").GetString()!, alice.GetProperty("postalCode").GetString()!,
                    alice.GetProperty("prefecture").GetString()!, alice.GetProperty("ward").GetString()!, alice.GetProperty("address").GetString()!,
                    alice.GetProperty("upn").GetString()! });
            Assert.Equal(DirectoryGuid("alice"), alice.GetProperty("objectGUID").GetString());
            Assert.True(User("bob", staff).GetProperty("accountIsEnabled").GetBoolean());
            // carol is expected with accountIsEnabled false, so disabled accounts are still
            // reported.
            Assert.False(User("carol", staff).GetProperty("accountIsEnabled").GetBoolean());
            // The same user found through two groups keeps the same objectGUID.
            Assert.Equal(DirectoryGuid("alice"), User("alice", "CN=Sales").GetProperty("objectGUID").GetString());
            var group = users.First(u => u.GetProperty("foundAdGroup").GetProperty("dn").GetString() == staff).GetProperty("foundAdGroup");
            // The group's matchCriteriaIdList must come back as the request's c1 and c2.
            Assert.Equal(["c1", "c2"], group.GetProperty("matchCriteriaIdList").EnumerateArray().Select(c => c.GetString()));
        }

        /// <summary>
        /// objectGUID as ldapsearch gives it (base64 of the 16 bytes), in the directory's string form.
        /// </summary>
        static string DirectoryGuid(string sam)
        {
            // Queries the directory directly with ldapsearch over plain LDAP. -LLL drops comment
            // and version lines, so the objectGUID line can be picked out.
            var info = new ProcessStartInfo("ldapsearch",
                $"-x -LLL -H ldap://127.0.0.1 -D CN=searcher,CN=Users,{Base} -w {UserPassword} -b {Base} (sAMAccountName={sam}) objectGUID")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using var process = Process.Start(info);
            // ldapsearch prints a binary attribute with two colons followed by base64, hence the
            // prefix 'objectGUID:: '.
            string line = process.StandardOutput.ReadToEnd().Split('\n').Single(l => l.StartsWith("objectGUID:: "));
            // new Guid(byte[]) reads the first three fields little-endian, the layout the
            // directory stores, so ToString gives the directory's text form.
            return new Guid(Convert.FromBase64String(line.Substring("objectGUID:: ".Length).Trim())).ToString();
        }
    }
}
