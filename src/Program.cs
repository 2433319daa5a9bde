/*
 * Entry point: sets Spanish (Spain) culture on the main thread and uses a named mutex to allow one
 * running instance. It then runs the tray application context until Application.Exit ends the
 * message loop.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

namespace TeltaRen
{
    public class Program
    {
        private const string MutexName = "TeltaRenInstanceMutex";
        private static Mutex _mutex;

        [STAThread]
        static void Main()
        {
            
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("es-ES");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("es-ES");
            bool createdNew;
            // Requesting initial ownership means createdNew is true only for the process that
            // creates the name; a later instance sees false, shows a notice and returns.
            _mutex = new Mutex(true, MutexName, out createdNew);


            if (!createdNew)
            {

                MessageBox.Show("TeltaRen ya está en ejecución", "TeltaRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Iniciar la aplicación
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new EvtevanApplicationContext());

            // Liberar el mutex cuando la aplicación termine
            if (_mutex != null)
            {
                // Runs after Application.Run returns, on the thread that owns the mutex.
                _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
            }
        }
    }
}
