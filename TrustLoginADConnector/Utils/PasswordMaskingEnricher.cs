/*
 * Serilog enricher that replaces the value of any property whose name contains "password", in any
 * case, with a fixed mask. String properties that parse as JSON are rewritten so that every field
 * whose name contains "password", at any depth, is masked. Each change removes the property and
 * re-adds it under the same name.
 */
using Serilog.Core;
using Serilog.Events;
using System.Linq;
using System.Text.Json;

namespace TrustLoginADConnector.Utils
{
    public class PasswordMaskingEnricher : ILogEventEnricher
    {
        private const string MaskValue = "********";

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Copied first because the loop removes and adds properties on logEvent, which would
            // otherwise change the collection being enumerated.
            var properties = logEvent.Properties.ToList();

            foreach (var property in properties)
            {
                if (property.Key.ToLower().Contains("password"))
                {
                    // Mask password properties directly
                    logEvent.RemovePropertyIfPresent(property.Key);
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(property.Key, MaskValue));
                }
                else
                if (property.Value is ScalarValue { Value: string stringValue })
                {
                    // Mask passwords inside JSON string fields
                    string sanitizedJson = MaskPasswordsInJson(stringValue);
                    // A non-JSON string comes back identical and is left alone, but a JSON string
                    // whose compact re-serialization differs in spacing or escaping is replaced
                    // even when it holds no password.
                    if (sanitizedJson != stringValue)
                    {
                        logEvent.RemovePropertyIfPresent(property.Key);
                        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(property.Key, sanitizedJson));
                    }
                }
            }
        }

        private string MaskPasswordsInJson(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return input;

            try
            {
                // Plain text such as hello fails to parse and is returned unchanged by the catch
                // below.
                using var jsonDocument = JsonDocument.Parse(input);
                return MaskPasswordsInJsonElement(jsonDocument.RootElement);
            }
            catch (JsonException)
            {
                // If parsing fails, return the original string
                return input;
            }
        }

        private string MaskPasswordsInJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // {"user":"a","Password":"x"} becomes {"user":"a","Password":"********"}; a
                    // matching field is masked whole even if its value is an object or array.
                    return $"{{{string.Join(",", element.EnumerateObject().Select(p =>
                    {
                        string sanitizedValue = p.Name.ToLower().Contains("password")
                            ? $"\"{MaskValue}\"" // Wrap the mask value in quotes
                            : MaskPasswordsInJsonElement(p.Value);
                        return $"{JsonSerializer.Serialize(p.Name)}:{sanitizedValue}";
                    }))}}}"; 

                case JsonValueKind.Array:
                    return $"[{string.Join(",", element.EnumerateArray().Select(MaskPasswordsInJsonElement))}]";

                default:
                    // Strings are re-escaped by the serializer, so their escapes may differ from
                    // the input.
                    return JsonSerializer.Serialize(element); // For strings, numbers, booleans, null
            }
        }

    }
}
