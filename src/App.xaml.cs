/*
 * Enforces a single running instance with a named mutex held for the app's lifetime, and writes a
 * per-user registry value keyed to this executable before WPF opens the startup window; OnExit
 * later releases and disposes that mutex.
 */
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net;
using Microsoft.Win32;

namespace LauncherMU
{
    public partial class App : System.Windows.Application
    {
        private Mutex singleInstanceMutex;
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Runs before the instance check, so a rejected second start still writes the value.
            ConfigureEmbeddedBrowser();
            bool createdNew;
            // The creator owns the mutex at once; the Local prefix limits the check to the current
            // session.
            singleInstanceMutex = new Mutex(true, "Local\\GalroVik_9E785B70", out createdNew);
            if (!createdNew)
            {
                System.Windows.MessageBox.Show("O DalbeLix Launcher já está aberto.", "DalbeLix Launcher", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Shutdown();
                // Returning early skips base.OnStartup, so the startup window never opens.
                return;
            }
            // The OR keeps already-enabled protocols.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            base.OnStartup(e);
        }
        private static void ConfigureEmbeddedBrowser()
        {
            try
            {
                string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    if (key != null)
                    {
                        key.SetValue(exeName, 0x2AF9, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
        }
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            if (singleInstanceMutex != null)
            {
                // A rejected instance never owned the mutex, so ReleaseMutex throws there and the
                // catch ignores it.
                try { singleInstanceMutex.ReleaseMutex(); } catch { }
                singleInstanceMutex.Dispose();
            }
            base.OnExit(e);
        }
    }
}
