/*
 * Reads and writes two files in a shared folder under CommonApplicationData: the connector ID as
 * plain text and the broker credentials as JSON. The folder is created only when the ID is
 * written; the readers never create it.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Commons
{
    /// <summary>
    /// Keeps the broker credentials (credentials.json) and the connector ID (connectorId.txt) in
    /// TrustLoginADConnectorData under CommonApplicationData.
    /// </summary>
    public static class CredentialsWriterReader
    {
        private static readonly string dataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TrustLoginADConnectorData"
        );
        private static readonly string credentialsFile = Path.Combine(dataFolder, "credentials.json");
        private static readonly string connectorIdFile = Path.Combine(dataFolder, "connectorId.txt");

        /// <summary>
        /// Gives null while no ID is stored.
        /// </summary>
        public static string? GetConnectorId()
        {
            // The ID is trimmed on read, so a trailing newline in the file is dropped;
            // SetConnectorId stores the string exactly as given.
            return File.Exists(connectorIdFile) ? File.ReadAllText(connectorIdFile).Trim() : null;
        }

        public static void SetConnectorId(string connectorId)
        {
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(connectorIdFile, connectorId);
        }

        public static Credentials GetCredentials()
        {
            // A missing file throws from File.ReadAllText. A file holding the JSON literal null
            // deserializes to null and is turned into an InvalidDataException.
            return JsonSerializer.Deserialize<Credentials>(File.ReadAllText(credentialsFile))
                ?? throw new InvalidDataException($"No credentials in {credentialsFile}");
        }
    }
}
