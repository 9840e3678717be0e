using System.Windows;

namespace Pungent_Palettes
{
    public partial class App : Application
    {
    }
}
