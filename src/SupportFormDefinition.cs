using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PelroTec.Agent;

internal enum FieldKind { Text, Phone, Number, Multiline, Select }

internal sealed class FieldDef
{
    public string Label { get; set; } = "";
    public FieldKind Kind { get; set; }
    public bool Required { get; set; }
    public int MaxLength { get; set; } = 200;
    public string[]? Options { get; set; }
}

/// <summary>The settings file: the server address, the company and the support request form.</summary>
internal sealed class SupportFormDefinition
{
    public Uri Server { get; set; } = new("http://127.0.0.1:5080/");
    public string CompanyName { get; set; } = "";
    public string InfoText { get; set; } = "";
    public string ModuleCode { get; set; } = "";
    public FieldDef[] Fields { get; set; } = [];
    /// <summary>The company's own logo as base64 in the settings; none means the brand logo.</summary>
    [JsonProperty("logo")] public byte[]? LogoData { get; set; }
    [JsonIgnore] public Image? Logo => LogoData == null ? null : Image.FromStream(new MemoryStream(LogoData));

    public static SupportFormDefinition Load(string path) => JsonConvert.DeserializeObject<SupportFormDefinition>(File.ReadAllText(path))!;

    /// <summary>Returns the error text for a trimmed value, or null when it is valid.</summary>
    public static string? Validate(FieldDef f, string value)
    {
        if (value.Length == 0) return f.Required ? f.Label + " alanı zorunludur." : null;
        if (value.Length > f.MaxLength) return $"{f.Label} en fazla {f.MaxLength} karakter olabilir.";
        return f.Kind switch
        {
            FieldKind.Phone when value.Count(char.IsDigit) < 10 => f.Label + " için en az 10 haneli bir numara girin.",
            FieldKind.Number when !value.All(char.IsAsciiDigit) => f.Label + " yalnız rakam içermelidir.",
            FieldKind.Select when !(f.Options ?? []).Contains(value) => f.Label + " için listeden bir seçim yapın.",
            _ => null
        };
    }
}
