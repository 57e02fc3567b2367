/*
 * Holds one process-wide RabbitMQ connection that consumes the "connector.inbound" queue over TLS
 * and republishes each message body, decoded as UTF-8 text, on an Rx subject. Callers subscribe to
 * Messages first and then call Initialize once with a "host:port" string and credentials. Dispose
 * completes the stream and closes the channel and the connection.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using TrustLoginADConnector.Services;

namespace TrustLoginADConnector.Mq {
    public sealed class MqConnection : IDisposable {
        private static readonly Lazy<MqConnection> lazyInstance = new Lazy<MqConnection>(() => new MqConnection());
        private IConnection connection;

        private IModel channel;
        private readonly Subject<string> messageSubject = new Subject<string>();
        /// <summary>
        /// Set only after the connection, channel and consumer are all in place, so an Initialize
        /// that throws leaves this false and can be called again.
        /// </summary>
        private bool isInitialized = false;

        public IModel Channel {
            get {
                return channel;
            }
        }

        private MqConnection() {
            // Hide constructor
        }

        public static MqConnection Instance => lazyInstance.Value;

        public void Initialize(
            string hostName,
            string virtualHost,
            string userName,
            string password) {

            if (isInitialized) {
                throw new InvalidOperationException("Singleton instance is already initialized.");
            }


            (string host, int port) = UtilsCollection.SplitHostAndPort(hostName);

            ConnectionFactory factory = new ConnectionFactory() {
                HostName = host,
                Port = port,
                VirtualHost = virtualHost,
                UserName = userName,
                Password = password,
                Ssl = new SslOption { Enabled = true, ServerName = host },
                ClientProvidedName = "TL_NET_consumer_" + ConfigService.GetConfig().ConnectorVersion
            };

            connection = factory.CreateConnection();
            // The connection is closed again when the channel or the consumer cannot be set up,
            // so a failed Initialize leaves no connection open.
            try {
                channel = connection.CreateModel();

                EventingBasicConsumer consumer = new EventingBasicConsumer(channel);

                // Subject.OnNext runs subscribers synchronously, so every subscriber's handling
                // happens inside this delivery callback.
                consumer.Received += (model, ea) => {
                    byte[] body = ea.Body.ToArray();
                    string message = Encoding.UTF8.GetString(body);

                    // Push the received message to the Subject stream
                    messageSubject.OnNext(message);
                };
                // With autoAck the broker counts each message as handled once it is delivered, so
                // nothing is redelivered if a subscriber fails on it.
                channel.BasicConsume(
                    queue: "connector.inbound",
                    autoAck: true,
                    consumer: consumer);
            } catch {
                connection.Dispose();
                throw;
            }

            isInitialized = true;
        }


        // Expose messages as an IObservable stream
        public IObservable<string> Messages => messageSubject.AsObservable();


        /// <summary>
        /// Does not reset isInitialized, so this instance cannot be initialized again; the channel
        /// is closed before the connection that owns it.
        /// </summary>
        public void Dispose() {
            // Complete the subject
            messageSubject.OnCompleted();

            // Dispose of RabbitMQ connection and channel
            channel?.Dispose();
            connection?.Dispose();
        }
    }
}
