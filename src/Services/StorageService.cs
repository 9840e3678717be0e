using Pungent_Palettes.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Pungent_Palettes.Services;

public static class StorageService
{
    private static readonly string Root =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pungent_Palettes");

    private static readonly string FilePath = Path.Combine(Root, "palettes.json");

    public static void EnsureFolder()
    {
        if (!Directory.Exists(Root)) Directory.CreateDirectory(Root);
    }

    public static void SavePalettes(IEnumerable<Palette> palettes)
    {
        EnsureFolder();
        var opts = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new ColorJsonConverter() }
        };
        var json = JsonSerializer.Serialize(palettes, opts);
        // Unlike LoadPalettes, errors here propagate to the caller.
        File.WriteAllText(FilePath, json);
    }

    public static List<Palette> LoadPalettes()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<Palette>();
            var json = File.ReadAllText(FilePath);
            var opts = new JsonSerializerOptions
            {
                Converters = { new ColorJsonConverter() }
            };
            // A file containing null yields an empty list rather than null.
            return JsonSerializer.Deserialize<List<Palette>>(json, opts) ?? new List<Palette>();
        }
        catch
        {
            // The unreadable file is kept as palettes.json.bak, so the next save does not lose the
            // palettes it holds.
            try { File.Copy(FilePath, FilePath + ".bak", overwrite: true); } catch { }
            return new List<Palette>();
        }
    }

    private sealed class ColorJsonConverter : JsonConverter<Color>
    {
        public override Color Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Accepts any string ColorConverter parses, including named colors and #AARRGGBB; a
            // JSON null becomes opaque black, and an unparseable string throws, which LoadPalettes
            // turns into an empty list after keeping a copy of the file.
            return (Color)ColorConverter.ConvertFromString(reader.GetString() ?? "#000000")!;
        }

        public override void Write(
            Utf8JsonWriter writer,
            Color value,
            JsonSerializerOptions options)
        {
            // Opaque colours are written as #RRGGBB and any other as #AARRGGBB, so alpha survives
            // a reload.
            writer.WriteStringValue(value.A == 255
                ? $"#{value.R:X2}{value.G:X2}{value.B:X2}"
                : $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}");
        }
    }
}
