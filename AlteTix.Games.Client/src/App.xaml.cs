using System.Windows;

namespace AlteTix.Games.Client
{
    public partial class App : Application
    {
    }
}
