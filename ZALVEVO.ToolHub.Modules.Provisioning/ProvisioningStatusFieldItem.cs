/*
 * Immutable label and value pair for showing one status field as a row of text.
 */
namespace ZALVEVO.ToolHub.Modules.Provisioning;

internal sealed class ProvisioningStatusFieldItem
{
    public ProvisioningStatusFieldItem(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }

    public string Value { get; }
}
