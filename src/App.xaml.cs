/*
 * Application class whose startup adds nothing beyond the base Application behaviour.
 */
using System.Windows;

namespace VelleNia
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }
    }
}
