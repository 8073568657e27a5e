namespace ZALVEVO.ToolHub.Core.Manifest;

/// <summary>
/// The OTA server's firmware manifest: the models it serves and the bootstrap files that a blank
/// device needs before its first firmware. File addresses may be relative to the manifest's base
/// address.
/// </summary>
public sealed record FirmwareManifest(IReadOnlyList<FirmwareManifestModel> Models, FirmwareManifestBootstrap Bootstrap);

public sealed record FirmwareManifestModel(string Name, string ApplicationId, string Version, FirmwareManifestFile Firmware, string SerialPrefix);

public sealed record FirmwareManifestBootstrap(FirmwareManifestFile Bootloader, FirmwareManifestFile PartitionTable, FirmwareManifestFile OtaData);

public sealed record FirmwareManifestFile(string Url, string Sha256);

public interface IFirmwareManifestParser
{
    /// <summary>
    /// Throws InvalidDataException naming every missing field when the document is incomplete.
    /// </summary>
    FirmwareManifest Parse(string json);
}
