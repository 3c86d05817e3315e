using System.Windows;

namespace UninstallerWPF
{
    public partial class App : Application
    {
    }
}
