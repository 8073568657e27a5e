/*
 * JSON payload pairing a MAC with a software version, keyed MAC and swVer.
 */
using System.Text.Json.Serialization;

namespace ZALVEVO.ToolHub.Modules.Flash;

internal sealed record PmSoftwareVersionPatchPayload(
    [property: JsonPropertyName("MAC")] string Mac,
    [property: JsonPropertyName("swVer")] string SoftwareVersion);
