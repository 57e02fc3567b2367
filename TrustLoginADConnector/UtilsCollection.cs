/*
 * Splits a "host:port" string into host and integer port, throwing ArgumentException for any other
 * shape.
 */
using System;

namespace TrustLoginADConnector {
    class UtilsCollection {
        public static (string host, int port) SplitHostAndPort(string hostPort) {
            // Exactly one colon is required, so "somehost:5671" gives ("somehost", 5671) while a
            // bare host or an IPv6 literal is rejected.
            string[] parts = hostPort.Split(':');
            if (parts.Length != 2) {
                throw new ArgumentException("Input must be in the format 'host:port'.", nameof(hostPort));
            }

            string host = parts[0];

            // The port is not range-checked: "-1" parses, and an empty host is accepted.
            if (!int.TryParse(parts[1], out int port)) {
                throw new ArgumentException("Port must be a valid integer.", nameof(hostPort));
            }
            else {
                return (host, port);
            }
        }
    }
}
