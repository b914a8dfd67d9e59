using System.Windows;

namespace QIIG
{
    /// <summary>
    /// App Program class as a STAThread class to execute WPF application
    /// </summary>
    public partial class App : Application
    {
    }
}
