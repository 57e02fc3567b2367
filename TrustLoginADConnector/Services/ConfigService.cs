/*
 * Reads "key=value" lines from config.txt in the application's base directory when Initialize is
 * called, and keeps the result as a static ConfigSettings that GetConfig returns. GetConfig throws
 * until Initialize has run. A missing file yields LOG_LEVEL "INFO", no domain-controller settings
 * and the fixed version string.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TrustLoginADConnector.Services
{
    public static class ConfigService
{
    private const string CONFIG_FILE = "config.txt";
    private static ConfigSettings? _config;


    public static void Initialize()
    {
        string version = "1.0.0";

        // Load all key-value pairs from the config file
        var configKeyValuePairs = new Dictionary<string, string>();

        string file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE);
        if (File.Exists(file))
        {
            var lines = File.ReadAllLines(file);
            foreach (var line in lines)
            {
                // A line with no "=" or with more than one is skipped, so a value containing "="
                // is lost; a repeated key keeps its last value. "AUTH_DC_PORT = 636" gives key
                // "AUTH_DC_PORT" and value "636".
                var keyValue = line.Split('=');
                if (keyValue.Length == 2)
                {
                    configKeyValuePairs[keyValue[0].Trim()] = keyValue[1].Trim();
                }
            }
        }

        _config = new ConfigSettings
        {
            LogLevel = configKeyValuePairs.TryGetValue("LOG_LEVEL", out var logLevel) ? logLevel : "INFO",
            AuthDcProtocol = configKeyValuePairs.TryGetValue("AUTH_DC_PROTOCOL", out var authDcProtocol) ? authDcProtocol : null,
            AuthDcHost = configKeyValuePairs.TryGetValue("AUTH_DC_HOST", out var authDcHost) ? authDcHost : null,
            AuthDcPort = configKeyValuePairs.TryGetValue("AUTH_DC_PORT", out var authDcPort) ? int.Parse(authDcPort) : null,
            ConnectorVersion = version
        };
    }

    public static ConfigSettings GetConfig()
    {
        if (_config == null) throw new InvalidOperationException("ConfigService must be initialized before getting config");

        return _config;
    }
}

}
