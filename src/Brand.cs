using System.Drawing;
using System.IO;

namespace PelroTec.Agent;

/// <summary>The brand colour and the art embedded in the program (blank placeholders for now).</summary>
internal static class Brand
{
    public static readonly Color Orange = Color.FromArgb(240, 120, 20);
    public static Icon? AppIcon { get; } = Res("app.ico") is { } s ? new Icon(s) : null;
    public static Image? Logo { get; } = Res("logo.png") is { } s ? Image.FromStream(s) : null;

    private static Stream? Res(string name) => typeof(Brand).Assembly.GetManifestResourceStream(name);
}
