/*
 * Program start: loads the stored settings once and shows the main countdown window with them.
 * That one AppSettings object is then shared by every window, which edit it in place.
 */
using System.Windows;
using MelraNo.Services;

namespace MelraNo
{
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow(SettingsStore.Load()).Show();
        }
    }
}
