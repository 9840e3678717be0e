namespace Pungent_Palettes.Models;

/// <summary>
/// A new palette starts with an empty name and list, not null.
/// </summary>
public class Palette
{
    public string Name { get; set; } = "";
    public List<ColorSwatch> Swatches { get; set; } = new();
}
