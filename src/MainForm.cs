/*
 * Window that shows protection status and offers simulated scan, settings and about actions. It is
 * driven both by its own buttons and by the tray context, which calls UpdateProtectionStatus,
 * UpdateMonitoringStatus, StartScan and ShowSettings. The status label's text doubles as state:
 * UpdateMonitoringStatus only toggles between two exact strings, so any other text, such as a scan
 * result or the disabled message, stops the toggle. A user close hides the window instead of
 * disposing it unless ForceClose is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace TeltaRen
{
    public class MainForm : Form
    {
        private TableLayoutPanel mainLayout;
        private Label titleLabel;
        private Label statusLabel;
        private Button scanButton;
        private Button settingsButton;
        private Button aboutButton;
        private ProgressBar progressBar;
        private Panel statusPanel;
        private EvtevanApplicationContext appContext;
        /// <summary>
        /// Blocks overlapping scans started from the button and the tray, and pauses the monitoring
        /// text toggle while true.
        /// </summary>
        private bool isScanning = false;
        /// <summary>
        /// Last text chosen by UpdateProtectionStatus; the monitoring toggle and scans write the
        /// label directly without changing this field.
        /// </summary>
        private string currentStatus = "Sistema protegido";
        private bool forceClose = false;
        // Propiedad para controlar el cierre real del formulario
        public bool ForceClose
        {
            get { return forceClose; }
            set { forceClose = value; }
        }

        /// <summary>
        /// The form starts in the protected look whatever the real state is, which is why the tray
        /// context calls UpdateProtectionStatus right after creating it.
        /// </summary>
        public MainForm(EvtevanApplicationContext context)
        {
            appContext = context;

            // Configuración básica del formulario
            this.Text = "TeltaRen";
            this.Size = new Size(600, 400);
            this.MinimumSize = new Size(500, 350);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = SystemIcons.Shield;

            // Eventos del formulario
            this.FormClosing += MainForm_FormClosing;

            // Inicializar componentes
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Layout principal
            mainLayout = new TableLayoutPanel();
            mainLayout.Dock = DockStyle.Fill;
            // Rows are an 80 px title, the status panel, 40 px of buttons and the info panel; the
            // two percent rows split what is left after the absolute rows 60:40.
            mainLayout.RowCount = 4;
            mainLayout.ColumnCount = 1;
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            mainLayout.Padding = new Padding(20);

            // Título
            titleLabel = new Label();
            titleLabel.Text = "TeltaRen";
            titleLabel.Font = new Font("Segoe UI", 24, FontStyle.Bold);
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.TextAlign = ContentAlignment.MiddleCenter;
            titleLabel.ForeColor = Color.DarkGreen;

            // Panel de estado
            statusPanel = new Panel();
            statusPanel.Dock = DockStyle.Fill;

            statusLabel = new Label();
            statusLabel.Text = currentStatus;
            statusLabel.Font = new Font("Segoe UI", 12);
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.ForeColor = Color.Green;

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Bottom;
            progressBar.Height = 20;
            progressBar.Style = ProgressBarStyle.Continuous;
            // Starts full to match the initial protected status.
            progressBar.Value = 100;

            // Add order matters with docking: the later-added bar is docked to the bottom first,
            // and the label then fills the space that remains.
            statusPanel.Controls.Add(statusLabel);
            statusPanel.Controls.Add(progressBar);

            // Panel de botones
            TableLayoutPanel buttonsLayout = new TableLayoutPanel();
            buttonsLayout.Dock = DockStyle.Fill;
            buttonsLayout.ColumnCount = 3;
            buttonsLayout.RowCount = 1;
            // Three equal percent columns, one per button.
            buttonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            buttonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            buttonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));

            scanButton = new Button();
            scanButton.Text = "Escanear";
            scanButton.Dock = DockStyle.Fill;
            scanButton.Font = new Font("Segoe UI", 10);
            scanButton.Margin = new Padding(4);
            scanButton.Cursor = Cursors.Hand;


            scanButton.Click += ScanButton_Click;

            settingsButton = new Button();
            settingsButton.Text = "Configuración";
            settingsButton.Dock = DockStyle.Fill;
            settingsButton.Font = new Font("Segoe UI", 10);
            settingsButton.Margin = new Padding(4);
            settingsButton.Cursor = Cursors.Hand;


            settingsButton.Click += SettingsButton_Click;

            aboutButton = new Button();
            aboutButton.Text = "Acerca de";
            aboutButton.Dock = DockStyle.Fill;
            aboutButton.Font = new Font("Segoe UI", 10);
            aboutButton.Margin = new Padding(4);
            aboutButton.Cursor = Cursors.Hand;


            aboutButton.Click += AboutButton_Click;

            buttonsLayout.Controls.Add(scanButton, 0, 0);
            buttonsLayout.Controls.Add(settingsButton, 1, 0);
            buttonsLayout.Controls.Add(aboutButton, 2, 0);

            // Contenedor de contenido
            Panel contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.BackColor = Color.WhiteSmoke;

            Label infoLabel = new Label();
            // The date is read when the form is built, so a form rebuilt after disposal shows the
            // later date.
            infoLabel.Text = "Versión de demostración\nEsta es una interfaz de placeholder para TeltaRen.\n\nEstado: Versión de desarrollo\nÚltima actualización: " + DateTime.Now.ToString("dd/MM/yyyy");
            infoLabel.Font = new Font("Segoe UI", 9);
            infoLabel.Dock = DockStyle.Fill;
            infoLabel.TextAlign = ContentAlignment.MiddleCenter;

            contentPanel.Controls.Add(infoLabel);

            // Agregar todos los controles al layout principal
            mainLayout.Controls.Add(titleLabel, 0, 0);
            mainLayout.Controls.Add(statusPanel, 0, 1);
            mainLayout.Controls.Add(buttonsLayout, 0, 2);
            mainLayout.Controls.Add(contentPanel, 0, 3);

            // Agregar el layout al formulario
            this.Controls.Add(mainLayout);
        }

        /// <summary>
        /// Sets text, color and bar from the flag. It also replaces any scan result or monitoring
        /// text. During a scan, the scan's completion later overwrites this text.
        /// </summary>
        public void UpdateProtectionStatus(bool isActive)
        {
            if (isActive)
            {
                currentStatus = "Sistema protegido";
                statusLabel.ForeColor = Color.Green;
                progressBar.Value = 100;
            }
            else
            {
                currentStatus = "Protección desactivada";
                statusLabel.ForeColor = Color.Red;
                progressBar.Value = 0;
            }

            statusLabel.Text = currentStatus;
        }

        /// <summary>
        /// Each call flips between two strings: "Sistema protegido" becomes "Monitorizando
        /// actividad..." and goes back on the next 5-second tick, a 10-second cycle. Any other text
        /// is left alone until UpdateProtectionStatus restores "Sistema protegido".
        /// </summary>
        public void UpdateMonitoringStatus()
        {
            // Actualiza el estado de monitorización
            if (!isScanning)
            {
                if (statusLabel.Text == "Sistema protegido")
                {
                    statusLabel.Text = "Monitorizando actividad...";
                    statusLabel.ForeColor = Color.DarkBlue;
                    // Returning keeps the second check from flipping the text straight back within
                    // the same call.
                    return;
                }

                if (statusLabel.Text == "Monitorizando actividad...")
                {
                    statusLabel.Text = "Sistema protegido";
                    statusLabel.ForeColor = Color.Green;
                }
            }
        }

        /// <summary>
        /// async void lets the tray call it without awaiting; PerformScan repeats the same guard.
        /// </summary>
        public async void StartScan()
        {
            if (isScanning)
                return;

            await PerformScan();
        }

        /// <summary>
        /// Reuses the settings button handler so both paths show the same dialog.
        /// </summary>
        public void ShowSettings()
        {

            SettingsButton_Click(this, EventArgs.Empty);
        }

        private async void ScanButton_Click(object sender, EventArgs e)
        {
            await PerformScan();
        }

        /// <summary>
        /// Simulated scan: sets isScanning, disables the button and shows a marquee for 3000 ms,
        /// then shows the completed text and re-enables the button. The await resumes on the UI
        /// thread's synchronization context, so the control updates after it stay on that thread.
        /// The guard turns away a second scan while one is waiting.
        /// </summary>
        private async Task PerformScan()
        {
            if (isScanning)
                return;

            isScanning = true;
            scanButton.Enabled = false;
            statusLabel.Text = "Escaneando sistema...";
            statusLabel.ForeColor = Color.Blue;
            progressBar.Style = ProgressBarStyle.Marquee; 


            await Task.Delay(3000);


            // Marquee ignores Value, so the bar is returned to Continuous before being filled
            // again.
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Value = 100;
            statusLabel.Text = "Escaneo completado. No se encontraron amenazas.";
            statusLabel.ForeColor = Color.Green;

            scanButton.Enabled = true;
            isScanning = false;
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {

            MessageBox.Show(
                "La configuración no está disponible en esta versión de demostración.",
                "Configuración",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        private void AboutButton_Click(object sender, EventArgs e)
        {

            MessageBox.Show(
                "TeltaRen\nVersión de Demostración\n\nDesarrollado por Evtevan Security Team",
                "Acerca de",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        /// <summary>
        /// Only user-initiated closes are turned into hides, so the form keeps its state and
        /// OpenMainForm can show it again. Closes for other reasons, such as Windows shutdown or
        /// Application.Exit, and any close with ForceClose set, go through.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {

            if (e.CloseReason == CloseReason.UserClosing && !ForceClose)
            {
                e.Cancel = true; 
                this.Hide();   
            }
        }
    }
}
