/*
 * A WPF application object that keeps running until shutdown is requested explicitly.
 */
using System.Windows;

namespace Desktop
{
    public class WpfApplication : Application
    {
        public WpfApplication()
        {
            // Ensure the application isn't shut down when other windows close
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        }
    }
}
