/*
 * Runs the program as a tray-only application. The constructor picks icons, builds the tray menu
 * and notify icon, starts a 5-second monitoring timer and shows a start balloon. Double-clicks and
 * the open, scan and settings menu items go through OpenMainForm, which creates or revives one
 * MainForm, and scan and settings then forward their request to it. Protection state lives in
 * isActive, and each state handler calls SetProtectionState, then SetActiveStatusInMenu, then
 * notifies and pushes the state to the form if one exists. A second timer exists only during a
 * ten-minute temporary disable, and it re-enables protection when it fires.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace TeltaRen
{
    public class EvtevanApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Created in InitializeTrayIcon. ShowNotification and SetProtectionState dereference it,
        /// so they only work after that method has run, which the constructor ensures before the
        /// start balloon.
        /// </summary>
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// Null until the first open request; once disposed it is rebuilt on the next OpenMainForm,
        /// so every use checks both null and IsDisposed.
        /// </summary>
        private MainForm mainForm;
        private Icon activeIcon;
        private Icon inactiveIcon;
        /// <summary>
        /// Stopped by SetProtectionState(false) and started again on reactivation, so it only ticks
        /// while protection is on.
        /// </summary>
        private Timer monitoringTimer;
        /// <summary>
        /// Non-null only while a ten-minute temporary disable is pending; every path that leaves
        /// that state stops and disposes it.
        /// </summary>
        private Timer temporaryDisableTimer;
        /// <summary>
        /// Starts true so the menu's Activo option is checked and the active icon is shown at
        /// launch.
        /// </summary>
        private bool isActive = true;

        public EvtevanApplicationContext()
        {

            try
            {

                // Tried in order: a relative name resolved against the current working directory,
                // then two names next to the executable. The first one that exists wins and the
                // loop stops.
                string[] possibleIconPaths = new string[] {
                    "evtevan-app.ico",
                    Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "evtevan-app.ico"),
                    Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "evtevan-isotipo-white.ico")
                };

                foreach (string iconPath in possibleIconPaths)
                {
                    if (File.Exists(iconPath))
                    {
                        activeIcon = new Icon(iconPath);
                        // Both fields get separate Icon instances loaded from the same file.
                        inactiveIcon = new Icon(iconPath); 
                        break;
                    }
                }

                // Reached when no candidate exists; the system shield and error icons then make
                // the two states look different.
                if (activeIcon == null)
                {
                    activeIcon = SystemIcons.Shield;
                    inactiveIcon = SystemIcons.Error;
                }
            }
            catch
            {
                // Any exception while probing or loading an icon falls back to the same pair of
                // system icons.
                activeIcon = SystemIcons.Shield;
                inactiveIcon = SystemIcons.Error;
            }

            // Must run before the ShowNotification call below, which uses trayIcon.
            InitializeTrayIcon();

            monitoringTimer = new Timer();
            // Every 5000 ms; each tick only refreshes the form's status text, and only while the
            // form is visible.
            monitoringTimer.Interval = 5000; 
            monitoringTimer.Tick += MonitoringTimer_Tick;
            monitoringTimer.Start();

            ShowNotification("TeltaRen iniciado", "La protección está activa y monitorizando su sistema.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Builds the context menu and the notify icon. Item order matters: SetActiveStatusInMenu
        /// reaches the status submenu by index 4, counting open (0), separator (1), scan (2) and
        /// settings (3), so adding or removing an item above it shifts that index.
        /// </summary>
        private void InitializeTrayIcon()
        {

            trayMenu = new ContextMenuStrip();


            ToolStripMenuItem openItem = new ToolStripMenuItem("Abrir TeltaRen");
            openItem.Click += OpenItem_Click;
            openItem.Font = new Font(openItem.Font, FontStyle.Bold);
            trayMenu.Items.Add(openItem);

            trayMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem scanItem = new ToolStripMenuItem("Ejecutar análisis");
            scanItem.Click += ScanItem_Click;
            trayMenu.Items.Add(scanItem);

            ToolStripMenuItem settingsItem = new ToolStripMenuItem("Configuración");
            settingsItem.Click += SettingsItem_Click;
            trayMenu.Items.Add(settingsItem);

            ToolStripMenuItem activeStatusItem = new ToolStripMenuItem("Estado de protección");
            ToolStripMenuItem activeStatusOption = new ToolStripMenuItem("Activo");
            activeStatusOption.Click += ActiveItem_Click;
            activeStatusOption.Checked = isActive;
            // Tags are the keys SetActiveStatusInMenu compares against; every item in this submenu
            // needs a non-null Tag because that method calls ToString on it.
            activeStatusOption.Tag = "active";

            ToolStripMenuItem disableTempOption = new ToolStripMenuItem("Desactivar temporalmente (10 min)");
            disableTempOption.Click += DisableTemporaryItem_Click;
            disableTempOption.Tag = "temp";

            ToolStripMenuItem disableRebootOption = new ToolStripMenuItem("Desactivar hasta reiniciar");
            disableRebootOption.Click += DisableUntilRebootItem_Click;
            disableRebootOption.Tag = "reboot";

            activeStatusItem.DropDownItems.Add(activeStatusOption);
            activeStatusItem.DropDownItems.Add(disableTempOption);
            activeStatusItem.DropDownItems.Add(disableRebootOption);

            trayMenu.Items.Add(activeStatusItem);

            trayMenu.Items.Add(new ToolStripSeparator());


            ToolStripMenuItem exitItem = new ToolStripMenuItem("Salir");
            exitItem.Click += ExitItem_Click;
            trayMenu.Items.Add(exitItem);


            trayIcon = new NotifyIcon();
            trayIcon.Text = "TeltaRen - Protección activa";
            trayIcon.Icon = activeIcon;

            trayIcon.ContextMenuStrip = trayMenu;


            // The icon appears in the notification area only once Visible is true.
            trayIcon.Visible = true;


            trayIcon.DoubleClick += TrayIcon_DoubleClick;
        }

        /// <summary>
        /// Creates a form only when none exists or the previous one was disposed, and syncs it to
        /// isActive at creation because a new form starts in the protected state. A hidden form,
        /// such as one hidden by its close button, is shown again, and a minimized one is restored
        /// before it is activated and brought to the front.
        /// </summary>
        private void OpenMainForm()
        {

            if (mainForm == null || mainForm.IsDisposed)
            {
                mainForm = new MainForm(this);
                mainForm.FormClosed += MainForm_FormClosed;
                mainForm.UpdateProtectionStatus(isActive);
            }


            if (!mainForm.Visible)
            {
                mainForm.Show();
            }


            if (mainForm.WindowState == FormWindowState.Minimized)
            {
                mainForm.WindowState = FormWindowState.Normal;
            }


            mainForm.Activate();
            mainForm.BringToFront();
            mainForm.Focus();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {

        }

        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            OpenMainForm();
        }

        private void OpenItem_Click(object sender, EventArgs e)
        {
            OpenMainForm();
        }

        private void ScanItem_Click(object sender, EventArgs e)
        {
            // The form is opened first so the scan progress is visible; StartScan ignores the call
            // while a scan is already running.
            OpenMainForm();
            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.StartScan();
            }
        }

        private void SettingsItem_Click(object sender, EventArgs e)
        {
            OpenMainForm();
            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.ShowSettings();
            }
        }

        /// <summary>
        /// Restores protection by hand. Any pending temporary-disable timer is torn down so it
        /// cannot fire later and repeat the reactivation notice.
        /// </summary>
        private void ActiveItem_Click(object sender, EventArgs e)
        {
            SetProtectionState(true);
            SetActiveStatusInMenu("active");


            ShowNotification(
                "Protección activada",
                "TeltaRen está protegiendo su sistema ahora.",
                ToolTipIcon.Info);


            if (temporaryDisableTimer != null)
            {
                temporaryDisableTimer.Stop();
                temporaryDisableTimer.Dispose();
                temporaryDisableTimer = null;
            }


            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.UpdateProtectionStatus(isActive);
            }
        }

        /// <summary>
        /// Starts a ten-minute disable. A pending timer is stopped and disposed before the new one
        /// is made, so choosing this twice restarts the countdown from the second click instead of
        /// running two timers.
        /// </summary>
        private void DisableTemporaryItem_Click(object sender, EventArgs e)
        {
            SetProtectionState(false);
            SetActiveStatusInMenu("temp");


            ShowNotification(
                "Protección desactivada temporalmente",
                "La protección se reactivará automáticamente en 10 minutos.",
                ToolTipIcon.Warning);


            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.UpdateProtectionStatus(isActive);
            }


            if (temporaryDisableTimer != null)
            {
                temporaryDisableTimer.Stop();
                temporaryDisableTimer.Dispose();
            }

            temporaryDisableTimer = new Timer();
            temporaryDisableTimer.Interval = 10 * 60 * 1000; // 10 minutos
            temporaryDisableTimer.Tick += TemporaryDisableTimer_Tick;
            temporaryDisableTimer.Start();
        }

        /// <summary>
        /// Fires once. After reactivating, it stops, disposes and clears its own timer, since a
        /// Windows Forms timer otherwise keeps ticking at every interval.
        /// </summary>
        private void TemporaryDisableTimer_Tick(object sender, EventArgs e)
        {

            SetProtectionState(true);
            SetActiveStatusInMenu("active");


            ShowNotification(
                "Protección reactivada",
                "TeltaRen ha reactivado la protección automáticamente.",
                ToolTipIcon.Info);


            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.UpdateProtectionStatus(isActive);
            }


            temporaryDisableTimer.Stop();
            temporaryDisableTimer.Dispose();
            temporaryDisableTimer = null;
        }

        /// <summary>
        /// Leaves protection off with no timer; only the Activo option turns it back on, or a new
        /// launch, where isActive starts true.
        /// </summary>
        private void DisableUntilRebootItem_Click(object sender, EventArgs e)
        {
            SetProtectionState(false);
            SetActiveStatusInMenu("reboot");


            ShowNotification(
                "Protección desactivada",
                "La protección permanecerá desactivada hasta que reinicie el sistema.",
                ToolTipIcon.Warning);


            if (mainForm != null && !mainForm.IsDisposed)
            {
                mainForm.UpdateProtectionStatus(isActive);
            }


            // Cancels a pending temporary disable so it cannot re-enable protection after the user
            // chose to keep it off.
            if (temporaryDisableTimer != null)
            {
                temporaryDisableTimer.Stop();
                temporaryDisableTimer.Dispose();
                temporaryDisableTimer = null;
            }
        }

        /// <summary>
        /// Nothing changes on No. On Yes it hides the icon so it does not linger in the tray, and
        /// sets ForceClose so the form's FormClosing handler lets the close through instead of
        /// hiding. It then disposes the timers and exits the message loop, which returns control to
        /// Program.Main.
        /// </summary>
        private void ExitItem_Click(object sender, EventArgs e)
        {
            // Confirmar salida
            DialogResult result = MessageBox.Show(
                "¿Está seguro que desea cerrar TeltaRen?\nSu sistema quedará desprotegido.",
                "Confirmar Salida",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
                );

            if (result == DialogResult.Yes)
            {
                // Cerrar el NotifyIcon
                trayIcon.Visible = false;

                // Cerrar el formulario principal si está abierto
                if (mainForm != null && !mainForm.IsDisposed)
                {
                    mainForm.ForceClose = true;
                    mainForm.Close();
                }

                // Detener timers
                if (monitoringTimer != null)
                {
                    monitoringTimer.Stop();
                    monitoringTimer.Dispose();
                }

                if (temporaryDisableTimer != null)
                {
                    temporaryDisableTimer.Stop();
                    temporaryDisableTimer.Dispose();
                }

                Application.Exit();
            }
        }

        /// <summary>
        /// The 5000 ms timeout is a request that the operating system may adjust.
        /// </summary>
        private void ShowNotification(string title, string message, ToolTipIcon icon)
        {
            trayIcon.BalloonTipTitle = title;
            trayIcon.BalloonTipText = message;
            trayIcon.BalloonTipIcon = icon;
            trayIcon.ShowBalloonTip(5000);
        }

        /// <summary>
        /// Ties isActive to the tooltip, the icon and the monitoring timer. It does not touch the
        /// menu checks or the form, so callers follow it with SetActiveStatusInMenu and
        /// UpdateProtectionStatus.
        /// </summary>
        private void SetProtectionState(bool active)
        {
            isActive = active;

            if (isActive)
            {
                trayIcon.Text = "TeltaRen - Protección activa";
                trayIcon.Icon = activeIcon;
                monitoringTimer.Start();
            }
            else
            {
                trayIcon.Text = "TeltaRen - Protección desactivada";
                trayIcon.Icon = inactiveIcon;
                monitoringTimer.Stop();
            }
        }

        /// <summary>
        /// Checks exactly the submenu option whose Tag equals activeOption and unchecks the rest.
        /// For example, "temp" checks the ten-minute option and clears Activo and the reboot
        /// option.
        /// </summary>
        private void SetActiveStatusInMenu(string activeOption = "active")
        {
            foreach (ToolStripItem item in ((ToolStripMenuItem)trayMenu.Items[4]).DropDownItems)
            {
                if (item is ToolStripMenuItem menuItem)
                {
                    menuItem.Checked = (menuItem.Tag.ToString() == activeOption);
                }
            }
        }

        private void MonitoringTimer_Tick(object sender, EventArgs e)
        {
            // Actualizar el estado de monitoreo
            if (mainForm != null && !mainForm.IsDisposed && mainForm.Visible)
            {
                mainForm.UpdateMonitoringStatus();
            }
        }
    }
}
