using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelroTec.Agent;

internal static class InputHelper
{
    /// <summary>A screen as the server gets it; its bounds are what screen sharing captures.</summary>
    internal sealed record MonitorDto(string Name, bool Primary, Rectangle Bounds);

    internal static class Monitors
    {
        public static MonitorDto[] List() => Screen.AllScreens.Select(s => new MonitorDto(s.DeviceName, s.Primary, s.Bounds)).ToArray();
    }
}
