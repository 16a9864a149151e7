using System.Windows;

namespace DispatcherClientExample
{
    public partial class App : Application
    {
    }
}
