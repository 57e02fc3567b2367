/*
 * Unit tests for rules the connector relies on: how config.txt is parsed, how host:port strings
 * are validated, how the message converter picks a type from @type, and that logging masks
 * passwords. Parallel runs are turned off for the whole assembly because the tests share files and
 * static state such as ConfigService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Serilog;
using TrustLoginADConnector.Messages;
using TrustLoginADConnector.Messages.In;
using TrustLoginADConnector.Services;
using TrustLoginADConnector.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrustLoginADConnector.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ConfigTxtIsReadLineByLine()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.txt");
            // The lines cover the parsing rules. Spaces around key and value are trimmed, a later
            // key overrides an earlier one (WARN wins over DEBUG), a line with no '=' is skipped,
            // and a value holding a second '=' (a=b) leaves AuthDcHost null.
            File.WriteAllLines(file, ["LOG_LEVEL=DEBUG", "AUTH_DC_PORT = 636", "AUTH_DC_HOST=a=b", "no separator", " LOG_LEVEL = WARN "]);
            ConfigService.Initialize();
            ConfigSettings config = ConfigService.GetConfig();
            Assert.Equal("WARN", config.LogLevel);
            Assert.Equal(636, config.AuthDcPort);
            Assert.Null(config.AuthDcHost);
            Assert.Null(config.AuthDcProtocol);

            // With config.txt gone, Initialize falls back to defaults: INFO log level and no auth
            // port.
            File.Delete(file);
            ConfigService.Initialize();
            Assert.Equal("INFO", ConfigService.GetConfig().LogLevel);
            Assert.Null(ConfigService.GetConfig().AuthDcPort);
        }

        /// <summary>
        /// None of these is one host, one colon and a numeric port: the first has no colon, the
        /// second has several colons, and the third gives a service name instead of a number.
        /// </summary>
        [Theory]
        [InlineData("localhost")]
        [InlineData("::1:5671")]
        [InlineData("localhost:amqps")]
        public void SplitHostAndPortRejectsOtherThanHostColonPort(string hostPort)
        {
            Assert.Throws<ArgumentException>(() => UtilsCollection.SplitHostAndPort(hostPort));
        }

        /// <summary>
        /// Deserializes through MessageConverter, which chooses the concrete BaseMessage subtype.
        /// </summary>
        static BaseMessage? Read(string json)
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new MessageConverter());
            return JsonSerializer.Deserialize<BaseMessage>(json, options);
        }

        [Fact]
        public void MessageConverterPicksTheRequestTypeByAtType()
        {
            // The JSON key base is read into baseProp.
            var auth = Assert.IsType<AuthRequestMessage>(Read(
                """{"@type":"AuthRequestMessage","port":636,"base":"DC=example,DC=test","password":"p","authRequestId":"r1"}"""));
            Assert.Equal(("DC=example,DC=test", 636, "r1"), (auth.baseProp, auth.port, auth.authRequestId));

            var search = Assert.IsType<SearchOperationRequestMessage>(Read(
                """{"@type":"SearchOperationRequestMessage","id":"s1","groupSearchTerms":[{"dn":"CN=G","matchCriteriaIdList":["c1"]}],"ldapContextParams":{"base":"DC=x"},"ldapAttributesMappings":{"firstName":["givenName"]}}"""));
            Assert.Equal("CN=G", search.groupSearchTerms[0].dn);
            Assert.Equal("DC=x", search.ldapContextParams.baseProp);
            Assert.Equal(["givenName"], search.ldapAttributesMappings.firstName);

            // An @type naming a message the connector only sends gives a JsonException. A message
            // with no @type at all gives a KeyNotFoundException.
            Assert.Throws<JsonException>(() => Read("""{"@type":"HeartBeat"}"""));
            Assert.Throws<KeyNotFoundException>(() => Read("""{"id":"s1"}"""));
        }

        [Fact]
        public void LoggerAsMainServiceBuildsItWritesNoPassword()
        {
            // A fresh temp file per run keeps earlier logs from satisfying or breaking the
            // assertions.
            string logFile = Path.Combine(Path.GetTempPath(), $"masking-{Guid.NewGuid()}.txt");
            // Uses the same destructuring policy and enricher as the service logger. The four
            // calls cover a destructured object, a raw JSON string with a nested userPassword, a
            // property named password, and an object whose lists must survive masking.
            using (var logger = new LoggerConfiguration()
                .Destructure.With<PasswordMaskingDestructuringPolicy>()
                .Enrich.With<PasswordMaskingEnricher>()
                .WriteTo.File(logFile)
                .CreateLogger())
            {
                var request = new AuthRequestMessage { distinguishedName = "CN=alice", password = "secret-1" };
                logger.Information("Received {@request}", request);
                logger.Information("Raw {message}", """{"user":"alice","nested":{"userPassword":"secret-2"}}""");
                logger.Information("Given {password}", "secret-3");
                logger.Information("Lists {@mappings}", new ADTools.LdapAttributesMappings { FirstName = ["givenName"] });
            }
            // The logger is disposed above, so the file is flushed and closed before it is read
            // and deleted.
            string log = File.ReadAllText(logFile);
            File.Delete(logFile);
            Assert.Contains("CN=alice", log);
            Assert.Contains("\"user\":\"alice\"", log);
            Assert.Contains("\"FirstName\":[\"givenName\"]", log);
            // Every secret starts with secret-, so this one check covers all three.
            Assert.DoesNotContain("secret-", log);
        }
    }
}
