using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Pungent_Palettes.Models;

public class ColorSwatch : INotifyPropertyChanged
{
    private Color _color;
    public Color Color
    {
        get => _color;
        set
        {
            if (_color == value) return;
            _color = value;
            // The hex views change with the colour; MainViewModel listens for all three names.
            OnPropertyChanged();
            OnPropertyChanged(nameof(Hex));
            OnPropertyChanged(nameof(HexEditable));
        }
    }

    [JsonIgnore]
    public string Hex => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";

    /// <summary>
    /// The hex field's text: six hex digits, with or without '#', set the colour; anything else
    /// leaves it as it is.
    /// </summary>
    [JsonIgnore]
    public string HexEditable
    {
        get => Hex;
        set
        {
            var digits = (value ?? "").Trim().TrimStart('#');
            if (digits.Length == 6 && int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
                Color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }

    private string _name = "";
    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }

    private bool _isLocked;
    public bool IsLocked
    {
        get => _isLocked;
        set { _isLocked = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
