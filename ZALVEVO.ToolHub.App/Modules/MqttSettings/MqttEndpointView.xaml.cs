/*
 * Code-behind for the MQTT settings view; it only loads its markup.
 */
namespace ZALVEVO.ToolHub.Modules.MqttSettings;

public partial class MqttEndpointView : System.Windows.Controls.UserControl
{
    public MqttEndpointView()
    {
        InitializeComponent();
    }
}
