/*
 * Runs the connector as a Windows service. On start it loads configuration, builds a Serilog file
 * logger whose level comes from that configuration, makes sure a connector id is stored, reads
 * credentials, and starts message processing and the heartbeat. Stopping halts the heartbeat
 * singleton and disposes the shared MqConnection instance.
 */
using TrustLoginADConnector.Mq;
using TrustLoginADConnector.Services;
using Commons;
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using TrustLoginADConnector.Utils;

namespace TrustLoginADConnector
{
    public partial class MainService : ServiceBase
    {
        /// <summary>
        /// The daily rolling interval makes Serilog add the date to the "log-" stem, so each day
        /// gets its own file.
        /// </summary>
        private readonly string logFilePath;

        public MainService()
        {
            InitializeComponent();
            // Define the log file path
            logFilePath = Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
               "TrustLoginADConnectorData",
               "Logs",
               "log-.txt"
           );
            // CreateDirectory returns quietly when the folder already exists, so restarting the
            // service does not fail here.
            Directory.CreateDirectory(Path.GetDirectoryName(logFilePath)); // Ensure the directory exists
        }

        protected override void OnStart(string[] args)
        {
            // Load configuration
            ConfigService.Initialize();
            // The configuration is read before the logger exists because the minimum log level
            // comes from it.
            ConfigSettings config = ConfigService.GetConfig();

            // Initialize logging
            var loggerConfiguration = new LoggerConfiguration()
                .Destructure.With<PasswordMaskingDestructuringPolicy>()
                .Enrich.With<PasswordMaskingEnricher>()
                .WriteTo.File(logFilePath, rollingInterval: RollingInterval.Day);

            // This is an exact, case-sensitive match: only "DEBUG" enables debug output, and
            // "debug", null or any other value gives Information, so the Debug lines below are
            // dropped.
            if (config.LogLevel == "DEBUG")
            {
                loggerConfiguration = loggerConfiguration.MinimumLevel.Debug();
            }
            else
            {
                loggerConfiguration = loggerConfiguration.MinimumLevel.Information();
            }

            Log.Logger = loggerConfiguration.CreateLogger();

            // Log connector startup
            Log.Information("TrustLoginADConnector is starting...");
            Log.Information("Configuration {@config}", config); 

            // Generate ConnectorId if not already present
            EnsureConnectorId();

            // The id is read again after EnsureConnectorId has had the chance to create and store
            // one.
            Log.Debug("ConnectorId is {@connectorId}", CredentialsWriterReader.GetConnectorId());

            // Retrieve and log credentials
            Credentials credential = CredentialsWriterReader.GetCredentials();
            Log.Debug("Retrieved credentials:");
            Log.Debug("Host: {@Host}", credential.Host);
            Log.Debug("VHost: {@vhost}", credential.VHost);
            Log.Debug("Username: {@username}", credential.Username);
            // A literal mask is logged instead of credential.Password, so the secret is not
            // written to the file even at debug level.
            Log.Debug("Password: {@password}", "********");


            // Start message processing
            Log.Information("Starting MessageProcessingService...");

            var messageProcessingService = new MessageProcessingService(
                credential
            );
            messageProcessingService.Start();
            

            Log.Information("Starting HeartbeatService...");
            // The heartbeat uses a shared instance, which OnStop fetches again to stop it.
            var heartbeatService = HeartbeatService.Instance();
            heartbeatService.Start();
            Log.Information("TrustLoginADConnector has successfully started.");
        }


        protected override void OnStop()
        {
            Log.Information("TrustLoginADConnector is stopping...");
            HeartbeatService.Instance().Stop();
            MqConnection.Instance.Dispose();
        }


        /// <summary>
        /// A new GUID is generated only when the stored id is null or empty, so an existing id is
        /// kept rather than replaced.
        /// </summary>
        private void EnsureConnectorId()
        {
            string connectorId = CredentialsWriterReader.GetConnectorId();
            if (string.IsNullOrEmpty(connectorId))
            {
                connectorId = Guid.NewGuid().ToString();
                CredentialsWriterReader.SetConnectorId(connectorId);
            }
        }
    }
}
