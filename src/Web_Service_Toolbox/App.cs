using System.Windows;

namespace Web_Service_Toolbox
{
    public partial class App : Application
    {
    }
}
