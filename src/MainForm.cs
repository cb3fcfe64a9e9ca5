/*
 * Runs a borderless, always-on-top 336×691 window drawn as a tablet, which links to the simulator,
 * starts the boarding cycle and plays sound cues. The constructor builds every picture-box button
 * and label over a stretched background, creates four content controls and subscribes to
 * RealSimConnect and phase events. A clickable cover image then slides up, and only after it is
 * gone does BeginProgramStartup start the timers that pump RealSimConnect.ReceiveMessages.
 * Incoming aircraft data refreshes the clock, sim-rate label, connection icon, telemetry view and
 * phase manager. PROGON connects on demand, sets the Program boarding flags and opens the floating
 * panel, while power-off lowers the cover again and exits two seconds later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MSFS2024_VIP
{
    public class MainForm : Form
    {
        
        /// <summary>
        /// Kept in a field so Dispose can release the background bitmap along with the form.
        /// </summary>
        private Image backgroundImage;
        private PictureBox connIcon;
        private PictureBox btnPowerOff;
        /// <summary>
        /// btnRefund returns from a content control to the main menu; btnProgon starts the boarding
        /// cycle and is greyed out while Program.BoardingStarted is true.
        /// </summary>
        private PictureBox btnRefund, btnProgon;
        private PictureBox btnCollapse;

        private PictureBox btnFlightSel, btnTelemetry, btnSettings, btnLicense;

        /// <summary>
        /// Visible only on the main menu; it is disabled, so it takes no mouse input and clicks on
        /// it do nothing.
        /// </summary>
        private PictureBox logoFlight;

        private Panel contentPanel;
        private Label lblUtcTime;
        private Label lblSimRate;
        /// <summary>
        /// Turned on when a boarding cycle starts and off on disconnect or shutdown; while on, the
        /// clock shows LocalTimeSeconds instead of zulu time and the connected icon becomes
        /// connON.png instead of conel.png.
        /// </summary>
        private bool _showAirportLocalTime;

        /// <summary>
        /// Null means the main menu is showing; BtnRefund_Click uses this to decide whether there
        /// is anything to go back from.
        /// </summary>
        private UserControl currentControl;
        private MainMenuControl mainMenuControl;
        private TelemetryControl telemetryControl;
        private SettingsControl settingsControl;
        private LicenseControl licenseControl;
        /// <summary>
        /// Created lazily by the boarding code and recreated whenever it has been closed and
        /// disposed.
        /// </summary>
        private FloatingPanel floatingPanel;

        /// <summary>
        /// Used only to pick which warning sound to play.
        /// </summary>
        private readonly Random rng = new Random();

        /// <summary>
        /// Holds the negated client coordinates of the press point, so adding it to the cursor's
        /// screen position gives the form's new top-left corner.
        /// </summary>
        private Point mouseOffset;
        private bool isDragging;

        /// <summary>
        /// simConnectTimer pumps simulator messages on the UI thread and uiStateTimer re-checks the
        /// connection icon; both start only after the startup cover is gone.
        /// </summary>
        private Timer simConnectTimer;
        private Timer flightPlanRefreshTimer;
        private Timer uiStateTimer;

        /// <summary>
        /// The same field holds the startup cover and, during shutdown, a fresh cover that slides
        /// down; startupCoverTimer likewise drives either animation.
        /// </summary>
        private PictureBox startupCover;
        private Timer startupCoverTimer;
        private Timer shutdownExitTimer;
        /// <summary>
        /// startupSequenceStarted stops the cover reacting once it has been clicked,
        /// startupCompleted makes BeginProgramStartup run only once, and shutdownSequenceStarted
        /// blocks a second power-off and further data handling.
        /// </summary>
        private bool startupSequenceStarted;
        private bool startupCompleted;
        private bool shutdownSequenceStarted;

        /// <summary>
        /// Drag state for the cover, which lets the user move the window before starting: a press
        /// point in screen coordinates, the form location at that moment, and whether the movement
        /// passed the drag threshold.
        /// </summary>
        private bool startupCoverMouseDown;
        private bool startupCoverWasDragged;
        private Point startupCoverMouseDownScreen;
        private Point startupFormLocationOnCoverMouseDown;

        /// <summary>
        /// Starts at -1 so the first random pick is never rejected as a repeat.
        /// </summary>
        private int _lastWarningIndex = -1;
        /// <summary>
        /// Remembers the connection icon last loaded so repeated calls with the same state skip
        /// reloading the image.
        /// </summary>
        private string _lastIconFile = "";
        private DateTime _lastCollapseSoundAt = DateTime.MinValue;
        /// <summary>
        /// Two collapse sounds closer together than this are reduced to one.
        /// </summary>
        private const int CollapseSoundDebounceMs = 350;

        // Кроп: только область экрана, окно 336×691 статично в углу рабочего стола
        private const int ContentLeft = 19;
        /// <summary>
        /// The panel rectangle spans x 19 to 321 and y 67 to 578 of the form.
        /// </summary>
        private const int ContentTop = 67;
        private const int ContentWidth = 302;
        private const int ContentHeight = 511;

        // Внешние размеры окна = размер экрана кадра (336×691)
        private const int TabletWidth = 336;
        /// <summary>
        /// With no border the client area matches these outer dimensions, so the layout code below
        /// can use ClientSize as 336×691.
        /// </summary>
        private const int TabletHeight = 691;

        public MainForm()
        {
            // No title bar, so the window is moved by the drag handlers in OnMouseDown and
            // OnMouseMove and by the startup cover drag.
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(TabletWidth, TabletHeight);
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            DoubleBuffered = true;
            BackColor = Color.Black;

            // Falls back to the screen that contains the zero window handle when PrimaryScreen is
            // null.
            Screen workingScreen = Screen.PrimaryScreen ?? Screen.FromHandle(IntPtr.Zero);

            // Статичная позиция: правый верхний угол, без привязки к окну симулятора
            int marginRight  = 15;
            int marginTop = 15;
            // Right-aligned against the working area width: on a 1920-pixel-wide working area the
            // form starts at x = 1920 - 336 - 15 = 1569, y = 15.
            Location = new Point(
                workingScreen.WorkingArea.Width  - Width  - marginRight,
                marginTop);

            // A missing or unusable icon is ignored and the form keeps its default icon.
            Icon appIcon = AppAssetService.LoadIcon("pn.ico");
            if (appIcon != null)
            {
                try
                {
                    Icon = appIcon;
                    ShowIcon = true;
                }
                catch
                {
                }
            }

            // The background is set first so the transparent picture boxes added afterwards draw
            // over it.
            LoadBackground();

            // Creation order sets the initial z-order of these controls; several of them also call
            // BringToFront, and BringStaticControlsToFront restores the intended stacking later.
            CreateConnectionIcon();
            CreateBottomButtons();
            CreateMenuButtons();
            CreateFlightLogo();
            CreateContentPanel();
            CreateUtcClock();
            CreateSimRateLabel();
            CreateCollapseButton();

            mainMenuControl = new MainMenuControl();
            telemetryControl = new TelemetryControl();
            settingsControl = new SettingsControl();
            licenseControl = new LicenseControl();
            // A license change only schedules a delayed PROGON refresh; see
            // RefreshScenarioUiState.
            licenseControl.LicenseStateChanged += RefreshScenarioUiState;

            currentControl = null;
            floatingPanel = null;
            _showAirportLocalTime = false;
            // Shows whatever time RealSimConnect already holds, as zulu time because the
            // local-time flag was just cleared.
            UpdateDisplayedClock(RealSimConnect.LastData);

            // Must come after the Create calls, since it touches the content panel, menu buttons
            // and logo.
            ShowMainScreen();

            // These are static events, so Dispose removes the same handlers to stop them holding a
            // reference to a disposed form.
            RealSimConnect.AircraftDataUpdated += OnAircraftDataUpdated;
            RealSimConnect.FlightPlanUpdated += OnFlightPlanUpdated;
            RealSimConnect.ConnectionStateChanged += OnConnectionStateChanged;
            if (Program.PhaseManager != null)
            {
                Program.PhaseManager.PhaseChanged += OnPhaseChanged;
            }

            // Restoring from minimized raises Resize, and the window re-asserts its topmost
            // position then.
            Resize += (s, e) =>
            {
                if (WindowState == FormWindowState.Normal)
                {
                    KeepMainWindowOnTop();
                }
            };

            // Forces a normal, visible, topmost window on first show, whatever state it was
            // created in.
            Shown += (s, e) =>
            {
                WindowState = FormWindowState.Normal;
                Show();
                KeepMainWindowOnTop();
            };

            // The cover is added last so it lies over every other control; if its image cannot be
            // loaded, startup begins immediately instead.
            InitializeStartupCover();
        }

        /// <summary>
        /// Toggling TopMost off and on re-applies the topmost z-order, which setting it to true
        /// again alone would not; the call does nothing once the form is disposed.
        /// </summary>
        private void KeepMainWindowOnTop()
        {
            if (IsDisposed)
            {
                return;
            }

            TopMost = false;
            TopMost = true;
            BringToFront();
        }

        /// <summary>
        /// When Titl.png cannot be loaded, a dark blue-grey fill is used and BackgroundImage stays
        /// unset.
        /// </summary>
        private void LoadBackground()
        {
            backgroundImage = AppAssetService.LoadPngImage("Titl.png");
            if (backgroundImage == null)
            {
                BackColor = Color.FromArgb(30, 30, 50);
                return;
            }

            BackgroundImage = backgroundImage;
            BackgroundImageLayout = ImageLayout.Stretch;
        }

        private void CreateConnectionIcon()
        {
            // Иконка подключения в верхнем левом углу
            connIcon = new PictureBox();
            connIcon.Size = new Size(29, 29);
            connIcon.Location = new Point(12, 12);
            connIcon.SizeMode = PictureBoxSizeMode.Zoom;
            connIcon.BackColor = Color.Transparent;
            SetIconImage(connIcon, "connOFF.png");
            Controls.Add(connIcon);
            connIcon.BringToFront();
        }
        
        /// <summary>
        /// Positions come from ClientSize: with 336×691 the power button sits at (25, 625), the
        /// refund button is centred at (137, 623) and PROGON is mirrored at (256, 625).
        /// </summary>
        private void CreateBottomButtons()
        {
            btnPowerOff = new PictureBox();
            btnPowerOff.Size = new Size(55, 55);
            btnPowerOff.Location = new Point(25, this.ClientSize.Height - 11 - btnPowerOff.Height);
            btnPowerOff.SizeMode = PictureBoxSizeMode.Zoom;
            btnPowerOff.BackColor = Color.Transparent;
            btnPowerOff.Cursor = Cursors.Hand;
            btnPowerOff.Click += BtnPowerOff_Click;
            SetIconImage(btnPowerOff, "progoff.png");
            Controls.Add(btnPowerOff);

            btnRefund = new PictureBox();
            btnRefund.Size = new Size(61, 55);
            btnRefund.Location = new Point((this.ClientSize.Width - btnRefund.Width) / 2, this.ClientSize.Height - 13 - btnRefund.Height);
            btnRefund.SizeMode = PictureBoxSizeMode.Zoom;
            btnRefund.BackColor = Color.Transparent;
            btnRefund.Cursor = Cursors.Hand;
            btnRefund.Click += BtnRefund_Click;
            SetIconImage(btnRefund, "refund.png");
            Controls.Add(btnRefund);

            btnProgon = new PictureBox();
            btnProgon.Size = new Size(55, 55);
            btnProgon.Location = new Point(this.ClientSize.Width - 25 - btnProgon.Width, this.ClientSize.Height - 11 - btnProgon.Height);
            btnProgon.SizeMode = PictureBoxSizeMode.Zoom;
            btnProgon.BackColor = Color.Transparent;
            btnProgon.Cursor = Cursors.Hand;
            btnProgon.Click += BtnProgon_Click;
            SetIconImage(btnProgon, "progon.png");
            Controls.Add(btnProgon);
            // Picks progon.png or progonOFF.png from Program.BoardingStarted right away instead of
            // waiting for the first state change.
            UpdateProgonButtonState();
        }

        /// <summary>
        /// Four 251×57 buttons stacked 82 pixels apart at y 306, 388, 470 and 552; all are hidden
        /// while a content control is shown.
        /// </summary>
        private void CreateMenuButtons()
        {
            btnFlightSel = new PictureBox();
            btnFlightSel.Size = new Size(251, 57);
            btnFlightSel.Location = new Point(42, 306);
            btnFlightSel.SizeMode = PictureBoxSizeMode.Zoom;
            btnFlightSel.BackColor = Color.Transparent;
            btnFlightSel.Cursor = Cursors.Hand;
            btnFlightSel.Click += BtnFlightSel_Click;
            SetIconImage(btnFlightSel, "Flightsel.png");
            Controls.Add(btnFlightSel);

            btnTelemetry = new PictureBox();
            btnTelemetry.Size = new Size(251, 57);
            btnTelemetry.Location = new Point(42, 388);
            btnTelemetry.SizeMode = PictureBoxSizeMode.Zoom;
            btnTelemetry.BackColor = Color.Transparent;
            btnTelemetry.Cursor = Cursors.Hand;
            btnTelemetry.Click += BtnTelemetry_Click;
            SetIconImage(btnTelemetry, "telemetry.png");
            Controls.Add(btnTelemetry);

            btnSettings = new PictureBox();
            btnSettings.Size = new Size(251, 57);
            btnSettings.Location = new Point(42, 470);
            btnSettings.SizeMode = PictureBoxSizeMode.Zoom;
            btnSettings.BackColor = Color.Transparent;
            btnSettings.Cursor = Cursors.Hand;
            btnSettings.Click += BtnSettings_Click;
            SetIconImage(btnSettings, "Settings.png");
            Controls.Add(btnSettings);

            btnLicense = new PictureBox();
            btnLicense.Size = new Size(251, 57);
            btnLicense.Location = new Point(42, 552);
            btnLicense.SizeMode = PictureBoxSizeMode.Zoom;
            btnLicense.BackColor = Color.Transparent;
            btnLicense.Cursor = Cursors.Hand;
            btnLicense.Click += BtnLicense_Click;
            SetIconImage(btnLicense, "license.png");
            Controls.Add(btnLicense);
        }

        private void CreateFlightLogo()
        {
            logoFlight = new PictureBox();
            logoFlight.Size = new Size(265, 110);
            // Centred horizontally: (336 - 265) / 2 = 35.
            logoFlight.Location = new Point((this.ClientSize.Width - logoFlight.Width) / 2, 145);
            logoFlight.SizeMode = PictureBoxSizeMode.Zoom;
            logoFlight.BackColor = Color.Transparent;
            logoFlight.Enabled = false;
            SetIconImage(logoFlight, "logoflight.png");
            Controls.Add(logoFlight);
        }

        /// <summary>
        /// Stays hidden and behind the other controls until ShowControl puts a content control in
        /// it.
        /// </summary>
        private void CreateContentPanel()
        {
            contentPanel = new Panel();
            contentPanel.Location = new Point(ContentLeft, ContentTop);
            contentPanel.Size = new Size(ContentWidth, ContentHeight);
            contentPanel.BackColor = Color.Transparent;
            contentPanel.AutoScroll = false;
            Controls.Add(contentPanel);
            contentPanel.BringToFront();
        }

        private void CreateUtcClock()
        {
            lblUtcTime = new Label();
            lblUtcTime.Size = new Size(120, 20);
            // Снизу лампы "00": чуть ниже и левее
            lblUtcTime.Location = new Point(45, 16);
            lblUtcTime.BackColor = Color.Transparent;
            lblUtcTime.ForeColor = Color.LightGray;
            lblUtcTime.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblUtcTime.TextAlign = ContentAlignment.MiddleRight;
            lblUtcTime.Text = "--:--:--";
            Controls.Add(lblUtcTime);
            lblUtcTime.BringToFront();
        }

        private void CreateSimRateLabel()
        {
            lblSimRate = new Label();
            lblSimRate.Size = new Size(120, 16);
            lblSimRate.Location = new Point(45, 34);
            lblSimRate.BackColor = Color.Transparent;
            lblSimRate.ForeColor = Color.LightGray;
            lblSimRate.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            lblSimRate.TextAlign = ContentAlignment.MiddleRight;
            lblSimRate.Text = "";
            Controls.Add(lblSimRate);
            lblSimRate.BringToFront();
        }

        /// <summary>
        /// Can be called from any thread and re-posts itself to the UI thread with BeginInvoke.
        /// NaN, infinity and negative values show dashes, which OnConnectionStateChanged relies on
        /// by passing -1. The seconds are rounded and wrapped to a day: 45296 gives 12:34:56, and
        /// 86399.6 rounds to 86400, which wraps to 00:00:00.
        /// </summary>
        private void UpdateUtcClock(double secondsOfDay)
        {
            if (lblUtcTime == null) return;
            if (InvokeRequired) { BeginInvoke(new Action<double>(UpdateUtcClock), secondsOfDay); return; }
            if (double.IsNaN(secondsOfDay) || double.IsInfinity(secondsOfDay) || secondsOfDay < 0)
            {
                lblUtcTime.Text = "--:--:--";
                return;
            }
            int total = (int)Math.Round(secondsOfDay) % 86400;
            if (total < 0) total += 86400;
            int h = total / 3600;
            int m = (total % 3600) / 60;
            int s = total % 60;
            lblUtcTime.Text = string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
            lblUtcTime.BringToFront();
        }

        /// <summary>
        /// The label stays blank for invalid or non-positive rates and for a rate within 0.001 of
        /// 1.0, so it only appears when time runs faster or slower. A rate within 0.001 of a whole
        /// number prints as an integer, for example 4.0 as x4, and others print with up to two
        /// decimals, for example 0.25 as x0.25 and 1.5 as x1.5.
        /// </summary>
        private void UpdateSimRateIndicator(double simulationRate)
        {
            if (lblSimRate == null) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<double>(UpdateSimRateIndicator), simulationRate);
                return;
            }
            if (double.IsNaN(simulationRate) || double.IsInfinity(simulationRate) || simulationRate <= 0)
            {
                lblSimRate.Text = "";
                return;
            }
            if (Math.Abs(simulationRate - 1.0) < 0.001)
            {
                lblSimRate.Text = "";
                return;
            }
            string text = Math.Abs(simulationRate - Math.Round(simulationRate)) < 0.001
                ? Math.Round(simulationRate).ToString("0", CultureInfo.InvariantCulture)
                : simulationRate.ToString("0.##", CultureInfo.InvariantCulture);
            lblSimRate.Text = "x" + text;
            lblSimRate.BringToFront();
        }

        /// <summary>
        /// Local time is used only while the boarding flag is set and only when the value is
        /// non-negative; otherwise the clock falls back to zulu time.
        /// </summary>
        private void UpdateDisplayedClock(AircraftData data)
        {
            double secondsOfDay = data.ZuluTimeSeconds;
            if (_showAirportLocalTime)
            {
                double localSeconds = GetLocalSeconds(data);
                if (localSeconds >= 0) secondsOfDay = localSeconds;
            }
            UpdateUtcClock(secondsOfDay);
        }

        // Использует уже распарсленное значение из AircraftData — парсинг выполняется в RealSimConnect
        private double GetLocalSeconds(AircraftData data)
        {
            return data.LocalTimeSeconds;
        }

        private void CreateCollapseButton()
        {
            btnCollapse = new PictureBox();
            btnCollapse.Size = new Size(24, 24);
            btnCollapse.Location = new Point(13, 45);
            btnCollapse.SizeMode = PictureBoxSizeMode.Zoom;
            btnCollapse.BackColor = Color.Transparent;
            btnCollapse.Cursor = Cursors.Hand;
            btnCollapse.Click += BtnCollapse_Click;
            SetIconImage(btnCollapse, "collapse.png");
            Controls.Add(btnCollapse);
            btnCollapse.BringToFront();
        }

        /// <summary>
        /// UiClickGuard decides whether the click is accepted; a rejected click neither plays a
        /// sound nor minimizes.
        /// </summary>
        private void BtnCollapse_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayCollapseSound();
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Clears the image before loading the new one and disposes the old image only afterwards,
        /// so the picture box never paints a disposed bitmap. A load that throws is swallowed and
        /// leaves the box empty.
        /// </summary>
        private void SetIconImage(PictureBox pictureBox, string fileName)
        {
            Image oldImage = pictureBox.Image;
            pictureBox.Image = null;
            try
            {
                pictureBox.Image = AppAssetService.LoadPngImage(fileName);
            }
            catch
            {
            }
            pictureBox.BackColor = Color.Transparent;
            if (oldImage != null) oldImage.Dispose();
        }

        /// <summary>
        /// The 100 ms timer runs ReceiveMessages on the UI thread, so simulator callbacks raised
        /// from it reach the handlers here on that thread.
        /// </summary>
        private void StartSimTimers()
        {
            simConnectTimer = new Timer();
            simConnectTimer.Interval = 100;
            simConnectTimer.Tick += SimConnectTimer_Tick;
            simConnectTimer.Start();

            flightPlanRefreshTimer = new Timer();
            flightPlanRefreshTimer.Interval = 5000;
            flightPlanRefreshTimer.Tick += FlightPlanRefreshTimer_Tick;
            flightPlanRefreshTimer.Start();
        }

        /// <summary>
        /// Every 800 ms the connection icon is rechecked against RealSimConnect.IsConnected; this
        /// stays cheap because UpdateConnectionUi returns early when the icon file has not changed.
        /// </summary>
        private void StartUiStateTimer()
        {
            uiStateTimer = new Timer();
            uiStateTimer.Interval = 800;
            uiStateTimer.Tick += UiStateTimer_Tick;
            uiStateTimer.Start();
        }

        private void UiStateTimer_Tick(object sender, EventArgs e)
        {
            UpdateConnectionUi(RealSimConnect.IsConnected);
        }

        private void SimConnectTimer_Tick(object sender, EventArgs e)
        {
            RealSimConnect.ReceiveMessages();
        }

        private void FlightPlanRefreshTimer_Tick(object sender, EventArgs e)
        {
        }

        private void ConnectToSimulator()
        {
            bool connected = RealSimConnect.Connect(this.Handle);
            UpdateConnectionUi(connected);
            if (!connected)
            {
                PlayMissingSimOrMenuWarning();
            }
        }

        /// <summary>
        /// Returns true at once when already connected. Otherwise it calls Connect with the window
        /// handle and, if that succeeds, pumps messages for up to 1200 ms in 50 ms steps (about 24
        /// rounds) until IsConnected turns true. DoEvents keeps the window painting while this loop
        /// holds the UI thread. The result is IsConnected after the wait, not the return value of
        /// Connect.
        /// </summary>
        private bool EnsureSimulatorConnectedForProgon()
        {
            if (RealSimConnect.IsConnected)
            {
                return true;
            }

            bool connected = RealSimConnect.Connect(this.Handle);
            UpdateConnectionUi(connected);
            if (!connected)
            {
                return false;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < 1200)
            {
                RealSimConnect.ReceiveMessages();
                Application.DoEvents();
                if (RealSimConnect.IsConnected)
                {
                    return true;
                }
                Thread.Sleep(50);
            }

            return RealSimConnect.IsConnected;
        }

        /// <summary>
        /// Safe to call from any thread through BeginInvoke. Disconnected shows connOFF.png;
        /// connected shows connON.png during a boarding cycle and conel.png otherwise.
        /// </summary>
        private void UpdateConnectionUi(bool connected)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(UpdateConnectionUi), connected);
                return;
            }

            string iconFile;
            if (!connected)
            {
                iconFile = "connOFF.png";
            }
            else
            {
                iconFile = _showAirportLocalTime ? "connON.png" : "conel.png";
            }

            // Skips reloading when nothing changed, since this runs on every data update and every
            // 800 ms tick.
            if (_lastIconFile == iconFile)
            {
                return;
            }

            _lastIconFile = iconFile;
            SetIconImage(connIcon, iconFile);

            connIcon.Visible = true;
            connIcon.BringToFront();
        }

        /// <summary>
        /// On disconnect the display returns to its idle state: passing 1.0 blanks the sim-rate
        /// label, passing -1 shows dashes on the clock, and clearing both boarding flags makes
        /// PROGON clickable again.
        /// </summary>
        private void OnConnectionStateChanged(bool connected)
        {
            UpdateConnectionUi(connected);
            UpdateProgonButtonState();
            if (!connected)
            {
                _showAirportLocalTime = false;
                UpdateSimRateIndicator(1.0);
                UpdateUtcClock(-1);
                Program.BoardingStarted = false;
                Program.BoardingCompleted = false;
                UpdateProgonButtonState();
            }
        }

        /// <summary>
        /// When the cover image is missing there is nothing to click, so startup runs straight
        /// away.
        /// </summary>
        private void InitializeStartupCover()
        {
            startupCover = CreateStartupCoverPictureBox();
            if (startupCover == null)
            {
                BeginProgramStartup();
                return;
            }

            Controls.Add(startupCover);
            startupCover.BringToFront();
        }

        /// <summary>
        /// Builds a full-client-area cover with the three mouse handlers attached; returns null
        /// after disposing the box when the image cannot be loaded, and both callers treat null as
        /// no animation.
        /// </summary>
        private PictureBox CreateStartupCoverPictureBox()
        {
            PictureBox cover = new PictureBox();
            cover.Size = ClientSize;
            cover.Location = new Point(0, 0);
            cover.SizeMode = PictureBoxSizeMode.Zoom;
            cover.BackColor = Color.Black;
            cover.Cursor = Cursors.Hand;
            cover.MouseDown += StartupCover_MouseDown;
            cover.MouseMove += StartupCover_MouseMove;
            cover.MouseUp += StartupCover_MouseUp;

            cover.Image = AppAssetService.LoadPngImage("cap.jpg");

            if (cover.Image == null)
            {
                cover.Dispose();
                return null;
            }

            return cover;
        }

        /// <summary>
        /// Only a left press before the sequence starts is recorded; the press point is taken in
        /// screen coordinates because the form itself moves during the drag.
        /// </summary>
        private void StartupCover_MouseDown(object sender, MouseEventArgs e)
        {
            if (startupSequenceStarted || startupCover == null || e.Button != MouseButtons.Left)
            {
                return;
            }

            startupCoverMouseDown = true;
            startupCoverWasDragged = false;
            startupCoverMouseDownScreen = startupCover.PointToScreen(e.Location);
            startupFormLocationOnCoverMouseDown = Location;
        }

        /// <summary>
        /// Movement counts as a drag only after more than 3 pixels on either axis, so a 2-pixel
        /// wobble during a click does not move the window. After that, the form follows the cursor
        /// offset from where it stood at the press.
        /// </summary>
        private void StartupCover_MouseMove(object sender, MouseEventArgs e)
        {
            if (!startupCoverMouseDown || startupSequenceStarted || startupCover == null)
            {
                return;
            }

            Point currentScreen = startupCover.PointToScreen(e.Location);
            int deltaX = currentScreen.X - startupCoverMouseDownScreen.X;
            int deltaY = currentScreen.Y - startupCoverMouseDownScreen.Y;

            if (!startupCoverWasDragged && (Math.Abs(deltaX) > 3 || Math.Abs(deltaY) > 3))
            {
                startupCoverWasDragged = true;
            }

            if (!startupCoverWasDragged)
            {
                return;
            }

            Location = new Point(
                startupFormLocationOnCoverMouseDown.X + deltaX,
                startupFormLocationOnCoverMouseDown.Y + deltaY);
        }

        /// <summary>
        /// A press and release without a drag is a click and starts the sequence. The flag is set
        /// and the handlers are detached so further clicks cannot start it twice. Volume is the
        /// 0–100 setting scaled to 0–1.
        /// </summary>
        private void StartupCover_MouseUp(object sender, MouseEventArgs e)
        {
            if (startupSequenceStarted || startupCover == null || e.Button != MouseButtons.Left)
            {
                return;
            }

            bool shouldStart = startupCoverMouseDown && !startupCoverWasDragged;
            startupCoverMouseDown = false;

            if (!shouldStart)
            {
                return;
            }

            startupSequenceStarted = true;
            startupCover.Cursor = Cursors.Default;
            startupCover.MouseDown -= StartupCover_MouseDown;
            startupCover.MouseMove -= StartupCover_MouseMove;
            startupCover.MouseUp -= StartupCover_MouseUp;

            string soundPath = AppAssetService.GetSoundPath("wardrobe.ogg");
            if (File.Exists(soundPath))
            {
                float volume = SettingsManager.Settings.Volume / 100f;
                AudioService.PlayAsync(soundPath, volume, 0);
            }

            startupCoverTimer = new Timer();
            startupCoverTimer.Interval = 15;
            startupCoverTimer.Tick += StartupCoverTimer_Tick;
            startupCoverTimer.Start();
        }

        /// <summary>
        /// Moves the cover up 8 pixels per 15 ms tick; for a 691-pixel cover that is about 87
        /// ticks, roughly 1.3 s at the nominal interval. Finishing starts when the bottom edge
        /// reaches 0, that is when the cover has fully left the top.
        /// </summary>
        private void StartupCoverTimer_Tick(object sender, EventArgs e)
        {
            if (startupCover == null)
            {
                FinishStartupCoverAnimation();
                return;
            }

            startupCover.Top -= 8;

            if (startupCover.Bottom <= 0)
            {
                FinishStartupCoverAnimation();
            }
        }

        /// <summary>
        /// Tears down the timer first, then removes the cover and disposes its image and the box,
        /// and only then starts the program, so the cover cannot be used again.
        /// </summary>
        private void FinishStartupCoverAnimation()
        {
            if (startupCoverTimer != null)
            {
                startupCoverTimer.Stop();
                startupCoverTimer.Tick -= StartupCoverTimer_Tick;
                startupCoverTimer.Dispose();
                startupCoverTimer = null;
            }

            if (startupCover != null)
            {
                Controls.Remove(startupCover);
                if (startupCover.Image != null)
                {
                    startupCover.Image.Dispose();
                    startupCover.Image = null;
                }
                startupCover.Dispose();
                startupCover = null;
            }

            BeginProgramStartup();
        }

        /// <summary>
        /// Runs only once whichever path reaches it. It starts the message pump and icon timers and
        /// shows the disconnected icon; no connection is attempted here, since PROGON makes it.
        /// </summary>
        private void BeginProgramStartup()
        {
            if (startupCompleted)
            {
                return;
            }

            startupCompleted = true;
            StartSimTimers();
            StartUiStateTimer();
            UpdateConnectionUi(false);
            UpdateService.TryCheckForUpdates(this);
        }

        /// <summary>
        /// Ignored once shutdown has begun. A speed profile is resolved only when none is active
        /// and the data names an aircraft by title or ATC model. The phase manager is updated last,
        /// after the display.
        /// </summary>
        private void OnAircraftDataUpdated(AircraftData data)
        {
            if (shutdownSequenceStarted)
            {
                return;
            }

            if (AircraftSpeedProfileManager.ActiveProfile == null &&
                (!string.IsNullOrWhiteSpace(data.Title) || !string.IsNullOrWhiteSpace(data.AtcModel)))
            {
                AircraftSpeedProfileManager.ResolveForCurrentAircraft(data);
            }

            UpdateDisplayedClock(data);
            UpdateSimRateIndicator(data.SimulationRate);
            UpdateConnectionUi(RealSimConnect.IsConnected);

            if (telemetryControl != null)
            {
                telemetryControl.UpdateData(data);
            }

            if (Program.PhaseManager != null)
            {
                Program.PhaseManager.Update(data);
            }
        }

        /// <summary>
        /// Plans with no airports, runways, flight type or cruise altitude are dropped, so the
        /// telemetry view keeps the last plan it was given.
        /// </summary>
        private void OnFlightPlanUpdated(FlightPlanData plan)
        {
            if (!HasFlightPlanContent(plan))
            {
                return;
            }

            if (telemetryControl != null)
            {
                telemetryControl.UpdateFlightPlan(plan);
            }
        }

        private void OnPhaseChanged(FlightPhaseType phase)
        {
            if (telemetryControl != null)
            {
                telemetryControl.UpdatePhase(phase);
            }
        }

        /// <summary>
        /// Controls.Clear removes the content control without disposing it; the instances live in
        /// fields and are reused. The panel is hidden and sent back so the menu buttons are
        /// clickable again.
        /// </summary>
        private void ShowMainScreen()
        {
            contentPanel.Controls.Clear();
            btnFlightSel.Visible = true;
            btnTelemetry.Visible = true;
            btnSettings.Visible = true;
            btnLicense.Visible = true;
            if (logoFlight != null)
            {
                logoFlight.Visible = true;
            }
            contentPanel.Visible = false;
            contentPanel.SendToBack();
            currentControl = null;
            UpdateProgonButtonState();
            BringStaticControlsToFront();
            KeepMainWindowOnTop();
        }

        /// <summary>
        /// Converts a y position on the form into the panel's coordinates, clamped at 0: 150
        /// becomes 83, 224 becomes 157, and 50 becomes 0.
        /// </summary>
        private int ToPanelY(int formTopOffset)
        {
            int localY = formTopOffset - ContentTop;
            if (localY < 0) localY = 0;
            return localY;
        }

        /// <summary>
        /// Only the width is forced to the panel width; each control keeps its own height except
        /// the main menu, which ShowControl sets.
        /// </summary>
        private void PrepareControl(UserControl control)
        {
            control.Dock = DockStyle.None;
            control.BackColor = Color.Transparent;
            control.Width = ContentWidth;
        }

        /// <summary>
        /// Hides the menu, shows the panel and places the control at a fixed vertical offset per
        /// screen; any other control lands at the panel's top-left.
        /// </summary>
        private void ShowControl(UserControl control)
        {
            contentPanel.Controls.Clear();
            btnFlightSel.Visible = false;
            btnTelemetry.Visible = false;
            btnSettings.Visible = false;
            btnLicense.Visible = false;
            if (logoFlight != null) logoFlight.Visible = false;
            contentPanel.Visible = true;
            currentControl = control;

            PrepareControl(control);

            if (control == mainMenuControl)
            {
                control.Location = new Point(0, ToPanelY(174));
                control.Height = ContentHeight;
            }
            else if (control == telemetryControl)
            {
                control.Location = new Point(0, ToPanelY(150));
            }
            else if (control == settingsControl)
            {
                control.Location = new Point(0, ToPanelY(224));
            }
            else if (control == licenseControl)
            {
                control.Location = new Point(0, ToPanelY(150));
            }
            else
            {
                control.Location = new Point(0, 0);
            }

            contentPanel.Controls.Add(control);
            BringStaticControlsToFront();
            KeepMainWindowOnTop();

            // The telemetry view is filled from the cached data, flight plan and phase so it is
            // complete at once instead of waiting for the next event; Preflight is used when no
            // phase manager exists.
            if (control == telemetryControl)
            {
                telemetryControl.UpdateData(RealSimConnect.LastData);
                telemetryControl.UpdateFlightPlan(RealSimConnect.LastFlightPlan);
                if (Program.PhaseManager != null)
                {
                    telemetryControl.UpdatePhase(Program.PhaseManager.CurrentPhase);
                }
                else
                {
                    telemetryControl.UpdatePhase(FlightPhaseType.Preflight);
                }
            }
        }

        /// <summary>
        /// Each BringToFront puts its control above those raised before it, so the content panel
        /// ends up below the fixed icons and buttons; hidden menu buttons are left where they are.
        /// </summary>
        private void BringStaticControlsToFront()
        {
            contentPanel.BringToFront();
            connIcon.BringToFront();
            btnCollapse.BringToFront();
            lblUtcTime.BringToFront();
            btnPowerOff.BringToFront();
            btnRefund.BringToFront();
            btnProgon.BringToFront();
            if (logoFlight != null && logoFlight.Visible) logoFlight.BringToFront();
            if (btnFlightSel.Visible) btnFlightSel.BringToFront();
            if (btnTelemetry.Visible) btnTelemetry.BringToFront();
            if (btnSettings.Visible) btnSettings.BringToFront();
            if (btnLicense.Visible) btnLicense.BringToFront();
        }

        private void BtnFlightSel_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlaySound("Blum.wav");
            ShowControl(mainMenuControl);
        }

        private void BtnTelemetry_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlaySound("Blum.wav");
            ShowControl(telemetryControl);
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlaySound("Blum.wav");
            ShowControl(settingsControl);
        }

        private void BtnLicense_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlaySound("Blum.wav");
            ShowControl(licenseControl);
        }

        /// <summary>
        /// The sound plays even on the main menu, but navigation happens only when a content
        /// control is showing.
        /// </summary>
        private void BtnRefund_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlaySound("balloon.wav");
            if (currentControl == null) return;
            ShowMainScreen();
        }

        /// <summary>
        /// Runs once: later clicks return because the flag is already set. It cancels any pending
        /// phase-manager wait, resets telemetry and disables every button so nothing is clicked
        /// during the closing animation.
        /// </summary>
        private void BtnPowerOff_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            if (shutdownSequenceStarted) return;
            PlaySound("Blum.wav");
            shutdownSequenceStarted = true;
            if (Program.PhaseManager != null)
            {
                Program.PhaseManager.CancelPendingButtonWait();
            }
            if (telemetryControl != null)
            {
                telemetryControl.ResetDisplay();
            }

            // Блокируем кнопки, чтобы не кликали во время анимации
            btnPowerOff.Enabled = false;
            btnRefund.Enabled = false;
            btnProgon.Enabled = false;
            btnFlightSel.Enabled = false;
            btnTelemetry.Enabled = false;
            btnSettings.Enabled = false;
            btnLicense.Enabled = false;
            btnCollapse.Enabled = false;

            StartShutdownCoverAnimation();
        }
        
        /// <summary>
        /// Stops audio and all periodic timers, hides the clock, sim-rate label and icon, and
        /// disconnects. Any startup cover still present is discarded first so the field and timer
        /// can be reused. A new cover starts one full height above the form and slides down 8
        /// pixels per tick, while a separate 2000 ms timer exits the program whether or not the
        /// slide has finished.
        /// </summary>
        private void StartShutdownCoverAnimation()
        {
            AudioService.StopAll();
            _showAirportLocalTime = false;
            if (simConnectTimer != null) simConnectTimer.Stop();
            if (flightPlanRefreshTimer != null) flightPlanRefreshTimer.Stop();
            if (uiStateTimer != null) uiStateTimer.Stop();

            if (lblUtcTime != null) lblUtcTime.Visible = false;
            if (lblSimRate != null) lblSimRate.Visible = false;
            if (connIcon != null) connIcon.Visible = false;

            RealSimConnect.Disconnect();

            if (startupCoverTimer != null)
            {
                startupCoverTimer.Stop();
                startupCoverTimer.Tick -= StartupCoverTimer_Tick;
                startupCoverTimer.Dispose();
                startupCoverTimer = null;
            }
            if (startupCover != null)
            {
                startupCover.MouseDown -= StartupCover_MouseDown;
                startupCover.MouseMove -= StartupCover_MouseMove;
                startupCover.MouseUp -= StartupCover_MouseUp;
                Controls.Remove(startupCover);
                if (startupCover.Image != null)
                {
                    startupCover.Image.Dispose();
                    startupCover.Image = null;
                }
                startupCover.Dispose();
                startupCover = null;
            }

            // Опускаем крышку на экран запуска — птичка «вылетает», программа закрывается
            startupCover = CreateStartupCoverPictureBox();
            if (startupCover != null)
            {
                startupCover.Location = new Point(0, -startupCover.Height);
                startupCover.Cursor = Cursors.Default; // Без ручки (ручка только на стартовой анимации)
                Controls.Add(startupCover);
                startupCover.BringToFront();

                startupCoverTimer = new Timer();
                startupCoverTimer.Interval = 15;
                startupCoverTimer.Tick += ShutdownCoverTimer_Tick;
                startupCoverTimer.Start();
            }

            string soundPath = AppAssetService.GetSoundPath("wardrobe.ogg");
            if (File.Exists(soundPath))
            {
                float volume = SettingsManager.Settings.Volume / 100f;
                AudioService.PlayAsync(soundPath, volume, 0);
            }

            shutdownExitTimer = new Timer();
            shutdownExitTimer.Interval = 2000;
            shutdownExitTimer.Tick += ShutdownExitTimer_Tick;
            shutdownExitTimer.Start();
        }
        
        /// <summary>
        /// Clamps the cover to the top edge so the last 8-pixel step does not overshoot, then stops
        /// and disposes its own timer.
        /// </summary>
        private void ShutdownCoverTimer_Tick(object sender, EventArgs e)
        {
            if (startupCover == null) return;

            startupCover.Top += 8;
            
            if (startupCover.Top >= 0)
            {
                startupCover.Top = 0;
                if (startupCoverTimer != null)
                {
                    startupCoverTimer.Stop();
                    startupCoverTimer.Tick -= ShutdownCoverTimer_Tick;
                    startupCoverTimer.Dispose();
                    startupCoverTimer = null;
                }
            }
        }
        
        /// <summary>
        /// The timer is disposed first so it cannot fire again; disconnect is called a second time
        /// before Application.Exit ends the message loop.
        /// </summary>
        private void ShutdownExitTimer_Tick(object sender, EventArgs e) 
        {
            if (shutdownExitTimer != null) 
            { 
                shutdownExitTimer.Stop(); 
                shutdownExitTimer.Tick -= ShutdownExitTimer_Tick; 
                shutdownExitTimer.Dispose(); 
                shutdownExitTimer = null; 
            }
            RealSimConnect.Disconnect();
            Application.Exit();
        }
        
        /// <summary>
        /// Without remaining launches the license screen is shown instead of starting. A failed
        /// connection and a failed cycle start take the same path: flags are reset and a warning
        /// sound plays.
        /// </summary>
        private void BtnProgon_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            if (!LicenseManager.HasLaunchesRemaining)
            {
                PlaySound("Blum.wav");
                ShowControl(licenseControl);
                return;
            }

            PlaySound("Blum.wav");

            // Включаем интеграцию с симулятором в момент нажатия PROGON:
            // дальнейшая телеметрия и события фаз идут уже из реального SimConnect.
            if (!EnsureSimulatorConnectedForProgon())
            {
                FailBoardingStart();
                return;
            }

            if (!TryStartBoardingCycle())
            {
                FailBoardingStart();
            }
        }

        /// <summary>
        /// Fails only when not connected. It otherwise sets both Program flags, switches the clock
        /// and icon to the boarding display, asks for a flight plan at once and again 1200 ms
        /// later, and resolves the speed profile from the cached data. Free flight locks the
        /// mission type and prepares the floating panel; any other mission makes the panel blink
        /// OK. A snapshot logs the volume, mission type and route as departure-arrival ICAO codes.
        /// </summary>
        private bool TryStartBoardingCycle()
        {
            if (!RealSimConnect.IsConnected)
            {
                return false;
            }

            if (floatingPanel == null || floatingPanel.IsDisposed)
            {
                floatingPanel = new FloatingPanel();
                floatingPanel.Show();
            }

            Program.BoardingStarted = true;
            Program.FlightCycleArmed = true;
            ServiceTypeHelper.NotifyMissionTypeStateChanged();
            UpdateProgonButtonState();
            _showAirportLocalTime = true;
            UpdateDisplayedClock(RealSimConnect.LastData);
            UpdateConnectionUi(true);
            RealSimConnect.RequestFlightPlanRefresh();
            AircraftSpeedProfileManager.ResolveForCurrentAircraft(RealSimConnect.LastData);
            if (telemetryControl != null)
            {
                telemetryControl.UpdateData(RealSimConnect.LastData);
            }

            if (ServiceTypeHelper.IsFreeFlightCurrent())
            {
                ServiceTypeHelper.SetMissionTypeLocked(true);
                floatingPanel.PrepareFreeFlightUi();
            }
            else
            {
                StartOkBlinking();
            }
            QueueFlightPlanRefreshAfterProgon();
            AppStateLogger.AppendSnapshot("start_cycle",
                new KeyValuePair<string, string>("volume", SettingsManager.Settings.Volume.ToString()),
                new KeyValuePair<string, string>("mission_type", ServiceTypeHelper.NormalizeMissionType(SettingsManager.Settings.MissionType)),
                new KeyValuePair<string, string>("flight_plan", RealSimConnect.LastFlightPlan.DepartureIcao + "-" + RealSimConnect.LastFlightPlan.ArrivalIcao));
            return true;
        }

        /// <summary>
        /// Ensures a live floating panel exists before asking it to blink, since this can run
        /// without TryStartBoardingCycle having just created one.
        /// </summary>
        private void StartOkBlinking()
        {
            if (floatingPanel == null || floatingPanel.IsDisposed)
            {
                floatingPanel = new FloatingPanel();
                floatingPanel.Show();
            }
            floatingPanel.StartOkBlinkingForProgon();
            PlayScenarioSignal();
        }

        /// <summary>
        /// Plays at a fixed 0.95 volume rather than the user setting, and only if the file exists.
        /// </summary>
        private void PlayScenarioSignal()
        {
            string soundPath = AppAssetService.GetSoundPath("str.wav");
            if (File.Exists(soundPath))
            {
                AudioService.PlayUiEffectAsync(soundPath, 0.95f);
            }
        }

        /// <summary>
        /// Waits on a background thread so the UI thread is not blocked; any exception is
        /// swallowed, and IsBackground keeps the thread from holding the process open.
        /// </summary>
        private void QueueFlightPlanRefreshAfterProgon()
        {
            new Thread(() =>
            {
                try
                {
                    Thread.Sleep(1200);
                    RealSimConnect.RequestFlightPlanRefresh();
                }
                catch
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// True when any one field is non-blank or the cruise altitude is positive.
        /// </summary>
        private static bool HasFlightPlanContent(FlightPlanData plan)
        {
            return !string.IsNullOrWhiteSpace(plan.DepartureIcao) ||
                   !string.IsNullOrWhiteSpace(plan.ArrivalIcao) ||
                   !string.IsNullOrWhiteSpace(plan.DepartureRunway) ||
                   !string.IsNullOrWhiteSpace(plan.ArrivalRunway) ||
                   !string.IsNullOrWhiteSpace(plan.FlightType) ||
                   plan.CruiseAltitudeFeet > 0;
        }

        /// <summary>
        /// Reverses the boarding flags set by TryStartBoardingCycle, re-enables PROGON and cancels
        /// any pending phase-manager wait before the warning.
        /// </summary>
        private void FailBoardingStart()
        {
            Program.BoardingStarted = false;
            Program.BoardingCompleted = false;
            UpdateProgonButtonState();
            if (Program.PhaseManager != null)
            {
                Program.PhaseManager.CancelPendingButtonWait();
            }
            PlayMissingSimOrMenuWarning();
        }

        /// <summary>
        /// Picks one of two warning sounds at random, re-rolling while it equals the previous pick;
        /// with two entries this alternates after the first pick. The loop condition prevents an
        /// endless re-roll if only one entry existed.
        /// </summary>
        private void PlayMissingSimOrMenuWarning()
        {
            string[] soundPaths =
            {
                AppAssetService.GetSoundPath("notsim.wav"),
                AppAssetService.GetSoundPath(Path.Combine("Checkin", "Notinfo.wav"))
            };

            int index;
            do
            {
                index = rng.Next(soundPaths.Length);
            }
            while (soundPaths.Length > 1 && index == _lastWarningIndex);

            _lastWarningIndex = index;
            AudioService.PlayAsync(soundPaths[index], SettingsManager.Settings.Volume / 100f, 120);
        }

        private void PlaySound(string fileName)
        {
            AudioService.PlayAsync(AppAssetService.GetSoundPath(fileName), SettingsManager.Settings.Volume / 100f, 20);
        }

        /// <summary>
        /// Clicks closer than 350 ms to the last played collapse sound are silent; for example a
        /// second click 200 ms after the first plays nothing.
        /// </summary>
        private void PlayCollapseSound()
        {
            DateTime now = DateTime.Now;
            if ((now - _lastCollapseSoundAt).TotalMilliseconds < CollapseSoundDebounceMs)
            {
                return;
            }

            _lastCollapseSoundAt = now;
            AudioService.PlayUiEffectAsync(AppAssetService.GetSoundPath("collapse.wav"), SettingsManager.Settings.Volume / 100f);
        }

        /// <summary>
        /// PROGON is clickable only while no boarding cycle has started; its cursor and icon follow
        /// the same flag. The guard covers calls made before the button exists or after disposal.
        /// </summary>
        private void UpdateProgonButtonState()
        {
            if (btnProgon == null || btnProgon.IsDisposed) return;

            bool active = !Program.BoardingStarted;
            btnProgon.Enabled = active;
            btnProgon.Cursor = active ? Cursors.Hand : Cursors.Default;
            SetIconImage(btnProgon, active ? "progon.png" : "progonOFF.png");
        }

        /// <summary>
        /// Waits 2 s on a one-shot timer before refreshing PROGON; the timer stops and disposes
        /// itself in its own tick, and each call creates a separate timer.
        /// </summary>
        public void RefreshScenarioUiState()
        {
            if (IsDisposed)
            {
                return;
            }

            Timer refreshTimer = new Timer();
            refreshTimer.Interval = 2000;
            refreshTimer.Tick += (s, e) =>
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
                if (!IsDisposed)
                {
                    UpdateProgonButtonState();
                }
            };
            refreshTimer.Start();
        }

        /// <summary>
        /// Lets the user drag the window by its background; clicks on child controls go to those
        /// controls instead.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                mouseOffset = new Point(-e.X, -e.Y);
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// The new location is the cursor's screen position plus the stored offset: after a press
        /// at client point (100, 40), a cursor at screen (1700, 300) moves the form to (1600, 260).
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (isDragging)
            {
                Point currentScreenPos = PointToScreen(new Point(e.X, e.Y));
                currentScreenPos.Offset(mouseOffset);
                Location = currentScreenPos;
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            isDragging = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Releases every timer, unsubscribes from the static simulator and phase events, cancels
        /// any pending phase wait and disconnects before disposing the background image.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (simConnectTimer != null)
                {
                    simConnectTimer.Dispose();
                }
                if (flightPlanRefreshTimer != null)
                {
                    flightPlanRefreshTimer.Dispose();
                }
                if (uiStateTimer != null)
                {
                    uiStateTimer.Dispose();
                }
                if (startupCoverTimer != null)
                {
                    startupCoverTimer.Dispose();
                }
                if (shutdownExitTimer != null)
                {
                    shutdownExitTimer.Dispose();
                }
                RealSimConnect.AircraftDataUpdated -= OnAircraftDataUpdated;
                RealSimConnect.FlightPlanUpdated -= OnFlightPlanUpdated;
                RealSimConnect.ConnectionStateChanged -= OnConnectionStateChanged;
                if (Program.PhaseManager != null)
                {
                    Program.PhaseManager.PhaseChanged -= OnPhaseChanged;
                    Program.PhaseManager.CancelPendingButtonWait();
                }
                RealSimConnect.Disconnect();
                if (backgroundImage != null) backgroundImage.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
