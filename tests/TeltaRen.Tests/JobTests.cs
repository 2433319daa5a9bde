/*
 * Drives the tray application end to end: it creates the application context, clicks tray menu
 * items by their text, and reads private fields by reflection to check the tooltip, icons, window,
 * timers and message boxes. Every test body goes through Ui.Run, so all controls are created and
 * touched on one STA thread. Pump and Answer keep that thread's messages flowing while a test
 * waits for a timer or a dialog. Dispose tears down the tray icon, the timers and the window after
 * each test, so the next test gets a fresh context.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;
using static TeltaRen.Tests.Ui;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaRen.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Status text that a finished scan leaves behind; scan tests wait for it with Pump.
        /// </summary>
        private const string Completed = "Escaneo completado. No se encontraron amenazas.";
        /// <summary>
        /// Stays null in tests that never call Start, such as J2, so Dispose knows to skip cleanup.
        /// </summary>
        private EvtevanApplicationContext context;

        /// <summary>Creates the context as Program.Main does.</summary>
        private void Start()
        {
            context = new EvtevanApplicationContext();
        }

        public void Dispose()
        {
            // xUnit calls Dispose on its own thread, so the cleanup is sent through Run to the UI
            // thread that owns the controls. The countdown timer is null unless a temporary
            // disable is pending, so it is guarded.
            if (context == null) return;
            Run(() =>
            {
                Tray.Dispose();
                Monitoring.Dispose();
                Countdown?.Dispose();
                Window?.Dispose();
            });
        }

        private static ToolStripMenuItem Find(ToolStripItemCollection items, string text)
        {
            // Depth-first search: each item's own text is checked before its drop-down, so the
            // first match in menu order wins. OfType skips separators, and the method returns null
            // when nothing matches, which makes Click throw on a misspelled text.
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                ToolStripMenuItem found = item.Text == text ? item : Find(item.DropDownItems, text);
                if (found != null) return found;
            }
            return null;
        }

        private void Click(string text)
        {
            Find(TrayMenu.Items, text).PerformClick();
        }

        private string[] CheckedStates()
        {
            // Returns the texts of the checked state items. Tests compare it with a one-element
            // array, which shows that exactly one state is checked at a time.
            return Find(TrayMenu.Items, "Estado de protección").DropDownItems
                .OfType<ToolStripMenuItem>().Where(item => item.Checked).Select(item => item.Text).ToArray();
        }

        /// <summary>
        /// Each property reads the private field again on every access, so after the context swaps
        /// an object (a new countdown timer, for example) the tests see the current one.
        /// </summary>
        private MainForm Window => Field<MainForm>(context, "mainForm");
        private Label Status => Field<Label>(Window, "statusLabel");
        private ProgressBar Bar => Field<ProgressBar>(Window, "progressBar");
        private NotifyIcon Tray => Field<NotifyIcon>(context, "trayIcon");
        private ContextMenuStrip TrayMenu => Field<ContextMenuStrip>(context, "trayMenu");
        private Timer Monitoring => Field<Timer>(context, "monitoringTimer");
        private Timer Countdown => Field<Timer>(context, "temporaryDisableTimer");

        [Fact]
        public void J1_StartShowsTrayIconWithActiveTooltip() => Run(() =>
        {
            Start();
            Assert.True(Tray.Visible);
            Assert.Equal("TeltaRen - Protección activa", Tray.Text);
            Assert.Equal("TeltaRen iniciado", Tray.BalloonTipTitle);
            Assert.Same(Field<Icon>(context, "activeIcon"), Tray.Icon);
        });

        [Fact]
        public void J2_SecondStartShowsBoxAndEnds() => Run(() =>
        {
            // Holding the named mutex makes Main see a running instance. Answer then presses OK on
            // its box and returns the caption and text.
            using (new Mutex(true, "TeltaRenInstanceMutex"))
            {
                MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal("TeltaRen|TeltaRen ya está en ejecución", Answer(DialogResult.OK, () => main.Invoke(null, null)));
            }
        });

        [Fact]
        public void J3_OpenShowsWindowAndUserCloseOnlyHidesIt() => Run(() =>
        {
            Start();
            Click("Abrir TeltaRen");
            MainForm window = Window;
            Assert.True(window.Visible);
            Assert.Equal("TeltaRen", window.Text);
            Assert.Equal("Sistema protegido", Status.Text);
            Assert.Equal(100, Bar.Value);

            // A user close only hides the form: it is not disposed, and reopening shows the same
            // instance.
            window.Close();
            Assert.False(window.Visible);
            Assert.False(window.IsDisposed);
            Click("Abrir TeltaRen");
            Assert.Same(window, Window);
            Assert.True(window.Visible);
        });

        [Fact]
        public void J4_ScanFromTrayShowsProgressThenCleanResultAndRunsOnce() => Run(() =>
        {
            Start();
            Click("Ejecutar análisis");
            Button scanButton = Field<Button>(Window, "scanButton");
            Assert.True(Window.Visible);
            Assert.Equal("Escaneando sistema...", Status.Text);
            Assert.False(scanButton.Enabled);
            Assert.Equal(ProgressBarStyle.Marquee, Bar.Style);

            // A second scan would write its progress text over this marker.
            Status.Text = "marker";
            Click("Ejecutar análisis");
            Assert.Equal("marker", Status.Text);

            // Pumps messages for up to five seconds so the scan's completion code can run on this
            // thread.
            Assert.True(Pump(() => Status.Text == Completed, 5000));
            Assert.True(scanButton.Enabled);
            Assert.Equal(ProgressBarStyle.Continuous, Bar.Style);
        });

        [Fact]
        public void J5_J6_SettingsAndAboutShowTheirBoxes() => Run(() =>
        {
            Start();
            Assert.Equal("Configuración|La configuración no está disponible en esta versión de demostración.",
                Answer(DialogResult.OK, () => Click("Configuración")));
            Assert.True(Window.Visible);
            Assert.Equal("Acerca de|TeltaRen\nVersión de Demostración\n\nDesarrollado por Evtevan Security Team",
                Answer(DialogResult.OK, () => Field<Button>(Window, "aboutButton").PerformClick()));
        });

        [Fact]
        public void J7_TemporaryDisableRestartsCountdownAndReactivatesOnce() => Run(() =>
        {
            Start();
            Click("Abrir TeltaRen");
            Click("Desactivar temporalmente (10 min)");
            Timer first = Countdown;
            // A second disable must stop the old timer and start a new one, which restarts the
            // full period: 600000 ms is 10 minutes.
            Click("Desactivar temporalmente (10 min)");
            Timer countdown = Countdown;
            Assert.NotSame(first, countdown);
            Assert.False(first.Enabled);
            Assert.True(countdown.Enabled);
            Assert.Equal(600000, countdown.Interval);

            Assert.Equal(new[] { "Desactivar temporalmente (10 min)" }, CheckedStates());
            Assert.Equal("TeltaRen - Protección desactivada", Tray.Text);
            Assert.Same(Field<Icon>(context, "inactiveIcon"), Tray.Icon);
            Assert.Equal("Protección desactivada", Status.Text);
            Assert.Equal(0, Bar.Value);
            Assert.False(Monitoring.Enabled);

            // Calls the timer's protected OnTick by reflection to simulate the countdown firing
            // without waiting ten minutes.
            typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(countdown, new object[] { EventArgs.Empty });
            Assert.Equal(new[] { "Activo" }, CheckedStates());
            Assert.Equal("TeltaRen - Protección activa", Tray.Text);
            Assert.Equal("Sistema protegido", Status.Text);
            // After reactivation the countdown field is cleared, so the reactivation runs only
            // once.
            Assert.Null(Countdown);
            Assert.True(Monitoring.Enabled);
        });

        [Fact]
        public void J7_ActiveAndUntilRebootCancelPendingReactivation() => Run(() =>
        {
            Start();
            Click("Desactivar temporalmente (10 min)");
            Timer pending = Countdown;
            // Switching to another state while a temporary disable is pending must stop that timer
            // and clear the field, or a later tick would reactivate protection.
            Click("Desactivar hasta reiniciar");
            Assert.False(pending.Enabled);
            Assert.Null(Countdown);
            Assert.Equal(new[] { "Desactivar hasta reiniciar" }, CheckedStates());
            Assert.Equal("TeltaRen - Protección desactivada", Tray.Text);

            Click("Desactivar temporalmente (10 min)");
            pending = Countdown;
            Click("Activo");
            Assert.False(pending.Enabled);
            Assert.Null(Countdown);
            Assert.Equal(new[] { "Activo" }, CheckedStates());
            Assert.Equal("TeltaRen - Protección activa", Tray.Text);
        });

        [Fact]
        public void J7_WindowFirstOpenedWhileDisabledShowsDisabled() => Run(() =>
        {
            Start();
            Click("Desactivar hasta reiniciar");
            Click("Abrir TeltaRen");
            Assert.Equal("Protección desactivada", Status.Text);
            // A window created while protection is off must start from the disabled look, not from
            // its default protected one.
            Assert.Equal(Color.Red, Status.ForeColor);
            Assert.Equal(0, Bar.Value);
        });

        [Fact]
        public void J8_MonitoringFlipsStatusAndLeavesScanResult() => Run(() =>
        {
            Start();
            // Shortens the monitoring interval to 50 ms so both status flips happen within the
            // two-second pumps.
            Monitoring.Interval = 50;
            Click("Abrir TeltaRen");
            Assert.True(Pump(() => Status.Text == "Monitorizando actividad...", 2000));
            Assert.True(Pump(() => Status.Text == "Sistema protegido", 2000));

            Field<Button>(Window, "scanButton").PerformClick();
            Assert.True(Pump(() => Status.Text == Completed, 5000));
            // Pump returning false after 300 ms means the status never left the scan result, so
            // monitoring ticks do not overwrite it.
            Assert.False(Pump(() => Status.Text != Completed, 300));
        });

        [Fact]
        public void J9_ExitAsksAndEndsOnlyOnYes() => Run(() =>
        {
            Start();
            Click("Abrir TeltaRen");
            Assert.Equal("Confirmar Salida|¿Está seguro que desea cerrar TeltaRen?\nSu sistema quedará desprotegido.",
                Answer(DialogResult.No, () => Click("Salir")));
            Assert.True(Tray.Visible);
            Assert.True(Window.Visible);
            Assert.True(Monitoring.Enabled);

            // Only checks that a confirmation appeared; its text was checked above.
            Assert.NotNull(Answer(DialogResult.Yes, () => Click("Salir")));
            Assert.False(Tray.Visible);
            Assert.True(Window.IsDisposed);
            Assert.False(Monitoring.Enabled);
        });
    }
}
