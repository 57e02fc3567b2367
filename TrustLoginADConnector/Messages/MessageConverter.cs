/*
 * Reads a JSON object whose "@type" property names a concrete incoming message class and
 * deserializes it into that class, returned as a BaseMessage. Writing goes the other way and
 * serializes each value by its runtime type.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using TrustLoginADConnector.Messages.In;

namespace TrustLoginADConnector.Messages
{
    public class MessageConverter : JsonConverter<BaseMessage>
    {
        public override BaseMessage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole object from the reader, so "@type" can be read before
            // a class is chosen. GetRawText copies the text out before the document is disposed.
            using (JsonDocument document = JsonDocument.ParseValue(ref reader))
            {
                var root = document.RootElement;

                // A missing "@type" makes GetProperty throw. A JSON null yields null, which falls
                // to the unknown-type arm.
                string? messageType = root.GetProperty("@type").GetString();

                // Deserialize into the correct type based on the value of "@type"
                return messageType switch
                {
                    "AuthRequestMessage" => JsonSerializer.Deserialize<AuthRequestMessage>(root.GetRawText(), options),
                    "SearchOperationRequestMessage" => JsonSerializer.Deserialize<SearchOperationRequestMessage>(root.GetRawText(), options),
                    _ => throw new JsonException($"Unknown message type: {messageType}")
                };
            }
        }

        public override void Write(Utf8JsonWriter writer, BaseMessage value, JsonSerializerOptions options)
        {
            // Passing value.GetType() writes the subclass's properties, not only those declared on
            // BaseMessage.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }


}
