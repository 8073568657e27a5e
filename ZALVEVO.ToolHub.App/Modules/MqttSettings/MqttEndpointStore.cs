using System.IO;
using System.Text.Json;

namespace ZALVEVO.ToolHub.Modules.MqttSettings;

public sealed record MqttEndpoint(string Host, int Port);

/// <summary>
/// Keeps the MQTT endpoint in mqtt-endpoint.json in the hub's data folder. Free of WPF types so
/// the rules can be checked without a window.
/// </summary>
internal sealed class MqttEndpointStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string filePath;

    public MqttEndpointStore(string rootDirectory)
    {
        filePath = Path.Combine(rootDirectory, "mqtt-endpoint.json");
    }

    /// <summary>
    /// A missing or unreadable file gives no host on the standard MQTT port.
    /// </summary>
    public MqttEndpoint Load()
    {
        try
        {
            return JsonSerializer.Deserialize<MqttEndpoint>(File.ReadAllText(filePath), JsonOptions) ?? new MqttEndpoint(string.Empty, 1883);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new MqttEndpoint(string.Empty, 1883);
        }
    }

    /// <summary>
    /// Returns why the endpoint was refused, or null once it is saved.
    /// </summary>
    public string? Save(string host, string portText)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return "Enter the MQTT host.";
        }

        if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
        {
            return "The port must be a number from 1 to 65535.";
        }

        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(new MqttEndpoint(host.Trim(), port), JsonOptions));
        return null;
    }
}
