namespace PelroTec.Agent;

internal sealed partial class MainForm
{
    // Mono's Windows Forms lacks Control.LogicalToDeviceUnits; this one scales by the form's DPI.
    private new int LogicalToDeviceUnits(int value) => (int)System.Math.Round(value * CurrentAutoScaleDimensions.Width / 96f);
}
