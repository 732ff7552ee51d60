using System.Windows;
using ml_classes;

namespace mlvdiag
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
