using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelroTec.Agent;

/// <summary>
/// Hides Windows' desktop wallpaper during support and puts the same one back. Where there is no
/// Windows desktop (as under Mono), both calls do nothing.
/// </summary>
internal static class Wallpaper
{
    private const uint GetDeskWallpaper = 0x73, SetDeskWallpaper = 0x14, UpdateIniFile = 1, SendChange = 2;
    private static string? _saved;

    public static void Hide()
    {
        if (!IsWindows || _saved != null) return;
        var sb = new StringBuilder(260);
        if (!SystemParametersInfo(GetDeskWallpaper, (uint)sb.Capacity, sb, 0)) return;
        _saved = sb.ToString();
        SystemParametersInfo(SetDeskWallpaper, 0, new StringBuilder(""), SendChange);
    }

    public static void Restore()
    {
        if (!IsWindows || _saved == null) return;
        SystemParametersInfo(SetDeskWallpaper, 0, new StringBuilder(_saved), UpdateIniFile | SendChange);
        _saved = null;
    }

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint action, uint param, StringBuilder value, uint winIni);
}
