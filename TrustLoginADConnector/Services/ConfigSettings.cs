/*
 * This is an init-only settings record: LogLevel defaults to "INFO", and the other settings stay
 * null when they are not set.
 */
using System.Text.Json;

namespace TrustLoginADConnector.Services;

public record ConfigSettings
{
    public string LogLevel { get; init; } = "INFO";
    public string? AuthDcProtocol { get; init; }
    public string? AuthDcHost { get; init; }
    public int? AuthDcPort { get; init; }
    public string? ConnectorVersion { get; init; }
}
