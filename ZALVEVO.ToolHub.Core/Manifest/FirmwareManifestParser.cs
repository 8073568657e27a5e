/*
 * Turns the firmware manifest JSON into FirmwareManifest records and reports every absent or blank
 * field in one error. Parse walks the models array and the bootstrap object, reading each value
 * through ReadFile and ReadString. These helpers never throw on absent or wrong-typed values.
 * Instead they return an empty string and add a dotted path such as models[0].firmware.sha256 to
 * the shared missing list. Only when everything has been read does a non-empty list become one
 * InvalidDataException. Text that is not valid JSON still throws from JsonDocument.Parse.
 */
using System.Text.Json;

namespace ZALVEVO.ToolHub.Core.Manifest;

public sealed class FirmwareManifestParser : IFirmwareManifestParser
{
    public FirmwareManifest Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Every missing field is collected first, so one error names all of them.
        var missing = new List<string>();
        var models = new List<FirmwareManifestModel>();
        // An empty models array counts as missing, just like an absent one or one of the wrong
        // type.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("models", out var modelsElement)
            || modelsElement.ValueKind != JsonValueKind.Array
            || modelsElement.GetArrayLength() == 0)
        {
            missing.Add("models");
        }
        else
        {
            var index = 0;
            foreach (var model in modelsElement.EnumerateArray())
            {
                // The index in the path makes errors name the entry, e.g. the second model's blank
                // name gives models[1].name.
                var path = $"models[{index++}]";
                models.Add(new FirmwareManifestModel(
                    ReadString(model, "name", path, missing),
                    ReadString(model, "applicationId", path, missing),
                    ReadString(model, "version", path, missing),
                    ReadFile(model, "firmware", path, missing),
                    ReadString(model, "serialPrefix", path, missing)));
            }
        }

        // A default JsonElement has an Undefined kind, so an absent bootstrap reports all six of
        // its url/sha256 paths, e.g. bootstrap.bootloader.url.
        var bootstrap = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("bootstrap", out var bootstrapElement)
            ? bootstrapElement
            : default;
        // The bootstrap is read even when models failed, so a root that is not an object reports
        // models plus all six bootstrap paths.
        var manifest = new FirmwareManifest(
            models,
            new FirmwareManifestBootstrap(
                ReadFile(bootstrap, "bootloader", "bootstrap", missing),
                ReadFile(bootstrap, "partitionTable", "bootstrap", missing),
                ReadFile(bootstrap, "otaData", "bootstrap", missing)));
        if (missing.Count > 0)
        {
            throw new InvalidDataException("Firmware manifest is incomplete, missing: " + string.Join(", ", missing));
        }

        return manifest;
    }

    private static FirmwareManifestFile ReadFile(JsonElement parent, string name, string path, List<string> missing)
    {
        // An absent file object falls through as a default element, so both its url and sha256 are
        // reported.
        var file = parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var element)
            ? element
            : default;
        return new FirmwareManifestFile(
            ReadString(file, "url", path + "." + name, missing),
            ReadString(file, "sha256", path + "." + name, missing));
    }

    private static string ReadString(JsonElement parent, string name, string path, List<string> missing)
    {
        // Whitespace-only strings fail this check and are reported as missing, like absent ones or
        // non-strings.
        if (parent.ValueKind == JsonValueKind.Object
            && parent.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(element.GetString()))
        {
            // Returned values are trimmed, so " abc " is stored as "abc".
            return element.GetString()!.Trim();
        }

        missing.Add(path + "." + name);
        return string.Empty;
    }
}
