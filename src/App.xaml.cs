using System.Resources;
using System.Windows;

namespace EnableHyper_V
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
