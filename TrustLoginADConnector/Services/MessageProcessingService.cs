/*
 * Dispatches each text message from the MqConnection stream by the runtime type it deserializes
 * to. Authentication requests are checked through AuthService and answered on the queue the
 * request names. Search requests run through SearchService, and each result is serialized and sent
 * to the request's specific queue. Start subscribes the handler first and only then initializes
 * the shared connection with the stored credentials. Failures while handling one message are
 * logged and swallowed, so one bad message does not end the subscription; a connection failure is
 * also only logged.
 */
using ADTools;
using Commons;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using System;
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TrustLoginADConnector.Messages;
using TrustLoginADConnector.Messages.In;
using TrustLoginADConnector.Messages.Out;
using TrustLoginADConnector.Mq;

namespace TrustLoginADConnector.Services {
    public class MessageProcessingService
    {
        /// <summary>
        /// Supplies the broker "host:port", virtual host, user name and password passed to
        /// MqConnection.Initialize.
        /// </summary>
        private Credentials _credentials;

        public MessageProcessingService(Credentials credentials)
        {
      
            Log.Debug($"MessageProcessingService#ctor()");
            _credentials = credentials;
        }
        public void Start()
        {

            var options = new JsonSerializerOptions();
            // The switch below matches on the runtime type of the deserialized object, so the
            // subtypes it can reach are those this converter produces.
            options.Converters.Add(new MessageConverter());

            try
            {

                // One SearchService instance serves every search request handled by this
                // subscription.
                SearchService searchService = new SearchService();

                MqConnection consumer = MqConnection.Instance;

                // Subscribe to the Messages stream before consuming starts, so that messages
                // already waiting in the queue are not pushed to a stream with no subscriber.
                consumer.Messages.Subscribe(
                    stringMessage => {
                        Log.Debug("Received stringMessage {@stringMessage}", stringMessage);
                        try
                        {
                            // Malformed JSON throws into the catch below; a literal null payload
                            // yields null, which matches no type pattern and reaches the default
                            // case.
                            BaseMessage message = System.Text.Json.JsonSerializer.Deserialize<BaseMessage>(stringMessage, options);


                            switch (message)
                            {
                                case AuthRequestMessage authRequestMessage:
                                    Log.Debug("Received AuthRequestMessage {@authRequestMessage}", authRequestMessage);

                                    // The LDAP check runs synchronously inside the subscriber
                                    // callback.
                                    bool isAuthenticated = AuthService.Authenticate(authRequestMessage);
                                    Log.Information("{dn} authentication result {isAuthenticated}", authRequestMessage.distinguishedName, isAuthenticated);

                                    // requestId echoes authRequestId so the requester can pair
                                    // this reply with its request.
                                    AuthResponseMessage authResponseMessage = new()
                                    {
                                        type = "AuthResponseMessage",
                                        isSuccess = isAuthenticated,
                                        requestId = authRequestMessage.authRequestId
                                    };

                                    Log.Debug("Sending AuthResponseMessage: {@authResponseMessage}", authResponseMessage);

                                    // The response object itself goes to MqSender, whereas search
                                    // results below are serialized to JSON strings first.
                                    MqSender.Send(authResponseMessage, authRequestMessage.authResponseQueueName);

                                    break;

                                case SearchOperationRequestMessage searchOperationRequestMessage:

                                    Log.Debug("Received SearchOperationRequestMessage {@searchOperationRequestMessage}", searchOperationRequestMessage);

                                    try
                                    {
                                        // Subscribe to the ExecuteSearchOperation stream
                                        using (searchService.ExecuteSearchOperation(searchOperationRequestMessage).Subscribe(
                                            searchOperationResponseMessage =>
                                            {
                                                Log.Debug("Sending SearchOperationResponseMessage: {@message}", searchOperationResponseMessage);
                                                switch (searchOperationResponseMessage)
                                                {
                                                    case StructuralUpdateMessage structuralUpdateMessage:
                                                        // The variable's static type is the concrete message
                                                        // class, so its own properties are written, not only
                                                        // those of BaseMessage.
                                                        string jsonStructuralUpdateMessage = JsonSerializer.Serialize(structuralUpdateMessage);
                                                        Log.Debug("Serialized jsonStructuralUpdateMessage: {@jsonStructuralUpdateMessage}", jsonStructuralUpdateMessage);
                                                        MqSender.Send(jsonStructuralUpdateMessage, searchOperationRequestMessage.specificQueueName);
                                                        break;

                                                    case SearchOperationCompleteMessage searchOperationCompleteMessage:
                                                        string jsonSearchOperationCompleteMessage = JsonSerializer.Serialize(searchOperationCompleteMessage);
                                                        Log.Debug("Serialized jsonSearchOperationCompleteMessage: {@jsonSearchOperationCompleteMessage}", jsonSearchOperationCompleteMessage);
                                                        // Goes to the same specific queue as the structural
                                                        // updates.
                                                        MqSender.Send(jsonSearchOperationCompleteMessage, searchOperationRequestMessage.specificQueueName);
                                                        break;
                                                    default:
                                                        Log.Warning("Unknown message type: {messageType}", searchOperationResponseMessage.GetType().Name);
                                                        break;
                                                }
                                            },
                                            e => Log.Error(e, "Error processing search operation"),
                                            () => Log.Debug("Search operation completed")
                                        ))
                                        {
                                            // Let the stream complete; no blocking is necessary
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Catches exceptions thrown from ExecuteSearchOperation or
                                        // Subscribe, keeping a failed search from reaching the
                                        // outer catch.
                                        Log.Error(ex, "Error during search operation or message sending");
                                    }

                                    break;

                                default:
                                    Log.Warning("Received uknown message: {@message}", message);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Despite the wording, this also catches LDAP and sending failures
                            // from the switch above, since they share this try block; catching
                            // them keeps them from propagating back into the consumer's Received
                            // handler.
                            Log.Error("Error deserializing message: {@eMessage}", e.Message);
                            Log.Error("Error deserializing message: {@eStackTrace}", e.StackTrace);
                        }
                    });

                // Expects Host as "host:port"; throws if the shared connection was already
                // initialized.
                consumer.Initialize(
                    _credentials.Host,
                    _credentials.VHost,
                    _credentials.Username,
                    _credentials.Password
                    );
            }
            catch (Exception e)
            {
                // Catches connection or Initialize failures; Start then returns without
                // consuming and no messages are handled.
                Log.Error("Error getting credentials: {@eMessage}", e.Message);
                Log.Error("Error getting credentials: {@eStackTrace}", e.StackTrace);
            }      
        }
    }
}
