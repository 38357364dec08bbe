using System.Windows;

namespace ObvoTia.VehicleEditor
{
    public partial class App : Application
    {
    }
}
