/*
 * Sends a HeartBeat message to "connector.outbound" once when Start is called and then every ten
 * minutes from a timer until Stop. Instance() creates the single object on first call, without
 * locking.
 */
using Commons;
using Serilog;
using System;
using System.Timers;
using TrustLoginADConnector.Messages.Out;

namespace TrustLoginADConnector.Services {
    internal class HeartbeatService {
        private static HeartbeatService? _instance;
        private Timer _timer;

        private HeartbeatService() {

            Log.Debug($"HeartbeatService#ctor()");
            // Set the interval to 10 minutes (600,000 milliseconds)
            _timer = new Timer(600000);
            _timer.Elapsed += SendHeartbeat;
        }

        public static HeartbeatService Instance() {
            if (_instance == null) {
                _instance = new HeartbeatService();
            }
            return _instance;
        }

        public void Start() {
            // The first heartbeat goes out synchronously on the caller's thread; if it throws, the
            // timer is never started. The null arguments are harmless because SendHeartbeat does
            // not read them.
            SendHeartbeat(null!, null!);
            _timer.Start();
        }

        public void Stop() {
            _timer.Stop();
        }

        private void SendHeartbeat(object? sender, ElapsedEventArgs e) {
            Log.Debug($"Sending heartbeat message...");

            String queue = "connector.outbound";

            HeartBeatMessage heartBeatMessage = new HeartBeatMessage {
                type = "HeartBeat",
                senderInstanceId = CredentialsWriterReader.GetConnectorId(),
                connectorVersion = $"NET-1.0.0",
                machineName = Environment.MachineName,
                timestamp = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            Log.Debug("heartBeatMessage {@heartBeatMessage}", heartBeatMessage);

            Log.Information("Heartbeat message at {timestamp}", heartBeatMessage.timestamp);

            MqSender.Send(heartBeatMessage, queue);
        }
    }
}
