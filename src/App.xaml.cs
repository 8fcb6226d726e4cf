using System.Windows;

namespace ESRI.PS.A4IConfigUtil {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
