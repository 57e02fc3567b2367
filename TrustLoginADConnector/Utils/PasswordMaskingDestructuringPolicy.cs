using System;
using System.Collections.Generic;
using System.Linq;
using Serilog.Core;
using Serilog.Events;

namespace TrustLoginADConnector.Utils
{
    public class PasswordMaskingDestructuringPolicy : IDestructuringPolicy
    {
        public Boolean TryDestructure(Object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
        {
            // Collections are left to Serilog, which logs their elements; each element comes
            // back to this policy.
            if (value == null || value is System.Collections.IEnumerable)
            {
                result = null;
                return false;
            }
            else
            {
                // Reflects over readable public properties without index parameters only, so this
                // policy builds the logged structure itself instead of letting Serilog's default
                // destructuring run.
                Type type = value.GetType();
                var properties = type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
                var maskedProperties = new Dictionary<string, LogEventPropertyValue>();

                foreach (var prop in properties)
                {
                    var propValue = prop.GetValue(value);

                    // Check if the property is related to "Password"
                    if (prop.Name.ToLower().Contains("password"))
                    {
                        maskedProperties[prop.Name] = new ScalarValue("********");
                    }
                    else
                    {
                        // Non-password values still go through the factory with destructuring on,
                        // so nested objects reach this policy again.
                        maskedProperties[prop.Name] = propertyValueFactory.CreatePropertyValue(propValue, true);
                    }
                }

                // A null type tag leaves the structure without a type name in the output.
                result = new StructureValue(
                maskedProperties.Select(kvp => new LogEventProperty(kvp.Key, kvp.Value)),
                    null
                );

                return true;
            }
        }
    }
}
