/*
 * Publishes outgoing messages to RabbitMQ queues through the channel held by the MqConnection
 * singleton. Each overload turns its message into UTF-8 bytes, marks the content type as JSON, and
 * publishes to the default exchange with the queue name as routing key, which delivers straight to
 * the queue of that name. The two typed overloads serialize the message themselves and add a
 * __TypeId__ header naming the class the body represents. The string overload sends its text
 * unchanged and without that header.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;
using System.Text;
using System.Text.Json;
using RabbitMQ.Client;
using TrustLoginADConnector.Messages.Out;

namespace TrustLoginADConnector.Services
{
    public class MqSender
    {
        public static void Send(AuthResponseMessage message, string queueName) 
        {
            Serilog.Log.Debug("MqSender#Send(AuthResponseMessage message) {@message}", message);

            // Serialized with default serializer options, since no options object is passed.
            var jsonAuthResponseMessage = JsonSerializer.Serialize(message);
            Serilog.Log.Debug("jsonAuthResponseMessage {@jsonAuthResponseMessage}", jsonAuthResponseMessage);

            var body = Encoding.UTF8.GetBytes(jsonAuthResponseMessage);

            var properties = Mq.MqConnection.Instance.Channel.CreateBasicProperties();
            properties.ContentType = "application/json";
            // The header value is sent verbatim, so a receiver that maps types by __TypeId__
            // depends on this exact string.
            properties.Headers = new Dictionary<string, object>
            {
                { "__TypeId__", "com.torvovex.idaas.adconnector.models.messaging.AuthResponseMessage" }
            };

            Mq.MqConnection.Instance.Channel.BasicPublish(
                exchange: "",
                routingKey: queueName,
                basicProperties: properties,
                body: body
            );
        }

        public static void Send(HeartBeatMessage message, string queueName)
        {
            Serilog.Log.Debug("MqSender#Send(HeartBeatMessage message) {@message}", message);

            var jsonHeartBeatMessage = JsonSerializer.Serialize(message);
            Serilog.Log.Debug("jsonHeartBeatMessage {@jsonHeartBeatMessage}", jsonHeartBeatMessage);

            var body = Encoding.UTF8.GetBytes(jsonHeartBeatMessage);

            var properties = Mq.MqConnection.Instance.Channel.CreateBasicProperties();
            properties.ContentType = "application/json";
            // Same pattern as the auth response, but with its own type-id string so the receiver
            // can tell heartbeats apart.
            properties.Headers = new Dictionary<string, object>
            {
                { "__TypeId__", "com.torvovex.idaas.adconnector.models.messaging.HeartBeat" }
            };

            Mq.MqConnection.Instance.Channel.BasicPublish(
                exchange: "",
                routingKey: queueName,
                basicProperties: properties,
                body: body
            );
        }

        /// <summary>
        /// The caller must supply JSON already: the text is neither checked nor re-serialized, yet
        /// it is labelled application/json.
        /// </summary>
        public static void Send(String message, string queueName)
        {
            var body = Encoding.UTF8.GetBytes(message);

            var properties = Mq.MqConnection.Instance.Channel.CreateBasicProperties();
            properties.ContentType = "application/json";

            Mq.MqConnection.Instance.Channel.BasicPublish(
                exchange: "",
                routingKey: queueName,
                basicProperties: properties,
                body: body
            );
        }
    }
}
