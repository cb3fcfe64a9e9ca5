/*
 * Shows a small borderless, always-on-top strip of four picture buttons (OK, SERV, coffee and
 * minimize) that walks the player through a scripted VIP flight one confirmation at a time. A
 * single 700 ms UI timer flashes OK or SERV while the scenario waits for a press, restores the
 * window if it was minimized, and refreshes the coffee button. A flashing OK starts a background
 * systems check, and the check's completion callback starts SERV flashing. Pressing SERV then runs
 * one audio sequence, chosen by mode flags that outside callers set. Background threads play
 * blocking audio and post most state and image changes back with BeginInvoke, while a one-shot
 * 120-second threading timer ends unanswered SERV waits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Button state lives in plain bool fields rather than in the controls. The blink timer, click
    /// handlers and public scenario methods read and write these fields, and the image each button
    /// shows is derived from them.
    /// </summary>
    public class FloatingPanel : Form
    {
        /// <summary>
        /// PictureBoxes serve as buttons: each one's state is shown by swapping its image file, and
        /// a grey background shows when an image fails to load.
        /// </summary>
        private PictureBox btnOK;
        private PictureBox btnSERV;
        private PictureBox btnCoffee;
        private PictureBox btnRem;

        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and can touch controls and flags
        /// without marshalling; one instance drives both flashing buttons and the coffee refresh.
        /// </summary>
        private System.Windows.Forms.Timer blinkTimer;

        /// <summary>
        /// okBlinkEnabled means the scenario is waiting for OK, and okBlinkState picks the frame
        /// shown on the next tick. okLocked means OK was accepted (OK1 image); it stops flashing
        /// and turns later presses into sound only until a reset.
        /// </summary>
        private bool okBlinkEnabled = false;
        private bool okBlinkState = false;
        private bool okLocked = false;

        /// <summary>
        /// servPressed means SERV1 is shown and a sequence owns the button. The three mode flags
        /// choose which sequence a press starts, and when none is set a press starts VIP boarding.
        /// Each StartServBlinking... method sets one mode and clears the other two.
        /// </summary>
        private bool servBlinkEnabled = false;
        private bool servBlinkState = false;
        private bool servPressed = false;
        private bool servVipDescentMode = false;
        private bool servPasoutMode = false;
        /// <summary>
        /// A System.Threading.Timer fires on a thread-pool thread, so its callback has to post back
        /// through BeginInvoke; null means no wait is pending.
        /// </summary>
        private System.Threading.Timer servWaitTimeoutTimer = null;

        /// <summary>
        /// reportStarted and vipLoadingStarted keep the check thread and the boarding thread from
        /// starting twice, and only the reset methods clear them. boardingCompleted is set when the
        /// boarding audio ends and is consumed once by TriggerTaxiWelcomeIfReady.
        /// </summary>
        private bool checkCompleted = false;
        private bool reportStarted = false;
        private bool vipLoadingStarted = false;
        private bool boardingCompleted = false;
        private bool servWorkingHeightMode = false;
        /// <summary>
        /// coffeeThoughtsEnabled is the outside switch, coffeeThoughtPlaying marks a thought clip
        /// in progress, and coffeeVipEventPlaying marks an outside VIP event that keeps the coffee
        /// button plain.
        /// </summary>
        private bool coffeeThoughtsEnabled = false;
        private bool coffeeThoughtPlaying = false;
        private bool coffeeVipEventPlaying = false;
        private readonly CoffeeThoughtManager coffeeThoughtManager = new CoffeeThoughtManager();

        /// <summary>
        /// Starting at DateTime.MinValue makes the first elapsed-time check huge, so the first
        /// button or collapse sound is never throttled.
        /// </summary>
        private DateTime _lastButtonSoundAt = DateTime.MinValue;
        private DateTime _lastCollapseSoundAt = DateTime.MinValue;
        /// <summary>
        /// Set only by the minimize button, so the restore log can tell a player minimize apart
        /// from other minimizes.
        /// </summary>
        private bool _minimizedByRem = false;

        /// <summary>
        /// Places the panel 15 px from the right and top edges of the primary working area. With a
        /// 1920 px wide working area, x = 1920 - 247 - 15 = 1658 and y = 15.
        /// Screen.FromHandle(IntPtr.Zero) stands in when PrimaryScreen is null.
        /// </summary>
        public FloatingPanel()
        {
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;

            Screen primaryScreen = Screen.PrimaryScreen ?? Screen.FromHandle(IntPtr.Zero);
            int screenWidth = primaryScreen.WorkingArea.Width;

            this.Location = new Point(
                screenWidth - 247 - 15,
                15
            );

            this.Size = new Size(247, 45);
            this.DoubleBuffered = true;

            // The buttons are created after the background and before the timer starts, so the
            // first Tick always finds all four controls in place.
            LoadBackground();
            CreateButtons();
            StartBlinking();

            SetButtonImage(btnOK, "OK0.jpg");
            SetButtonImage(btnSERV, "SERV0.jpg");
        }

        /// <summary>
        /// Uses the image loader's null result as the failure signal and paints the form grey in
        /// that case instead of leaving it blank.
        /// </summary>
        private void LoadBackground()
        {
            Image image = AppAssetService.LoadPngImage("WIND.jpg");

            if (image == null)
            {
                this.BackColor = Color.Gray;
                return;
            }

            this.BackgroundImage = image;
            this.BackgroundImageLayout = ImageLayout.Stretch;
        }

        private void CreateButtons()
        {
            // Centres the 34 px buttons vertically: (45 - 34) / 2 = 5 with integer division,
            // leaving 6 px below.
            int y = (this.Height - 34) / 2;

            btnOK = new PictureBox();
            btnOK.Size = new Size(78, 34);
            btnOK.Location = new Point(7, y);
            btnOK.SizeMode = PictureBoxSizeMode.StretchImage;
            btnOK.Cursor = Cursors.Hand;
            btnOK.BackColor = Color.Transparent;
            btnOK.Click += BtnOK_Click;
            SetButtonImage(btnOK, "OK0.jpg");
            this.Controls.Add(btnOK);

            btnSERV = new PictureBox();
            btnSERV.Size = new Size(78, 34);
            // Each button starts at the previous one's Right - 1, so neighbours overlap by one
            // pixel. OK spans 7..85, SERV 84..162, coffee 161..200 and minimize 199..238, which
            // fits inside the 247 px width.
            btnSERV.Location = new Point(btnOK.Right - 1, y);
            btnSERV.SizeMode = PictureBoxSizeMode.StretchImage;
            btnSERV.Cursor = Cursors.Hand;
            btnSERV.BackColor = Color.Transparent;
            btnSERV.Click += BtnSERV_Click;
            SetButtonImage(btnSERV, "SERV0.jpg");
            this.Controls.Add(btnSERV);

            btnCoffee = new PictureBox();
            btnCoffee.Size = new Size(39, 34);
            btnCoffee.Location = new Point(btnSERV.Right - 1, y);
            btnCoffee.SizeMode = PictureBoxSizeMode.StretchImage;
            btnCoffee.Cursor = Cursors.Hand;
            btnCoffee.BackColor = Color.Transparent;
            btnCoffee.Click += BtnCoffee_Click;
            SetButtonImage(btnCoffee, "Coffe.jpg");
            this.Controls.Add(btnCoffee);

            btnRem = new PictureBox();
            btnRem.Size = new Size(39, 34);
            btnRem.Location = new Point(btnCoffee.Right - 1, y);
            btnRem.SizeMode = PictureBoxSizeMode.StretchImage;
            btnRem.Cursor = Cursors.Hand;
            btnRem.BackColor = Color.Transparent;
            btnRem.Click += BtnRem_Click;
            SetButtonImage(btnRem, "rem.jpg");
            this.Controls.Add(btnRem);
        }

        /// <summary>
        /// Loads the new image before disposing the old one, so the control never keeps a disposed
        /// image. It first detaches the old image, then assigns the loaded one, and disposes the
        /// old one only at the end. A null result or an exception from the loader leaves no image
        /// and a grey background. Each call loads the file again, so every blink tick performs a
        /// fresh load.
        /// </summary>
        private void SetButtonImage(PictureBox btn, string fileName)
        {
            Image oldImage = btn.Image;
            btn.Image = null;

            try
            {
                btn.Image = AppAssetService.LoadPngImage(fileName);
                btn.BackColor = btn.Image == null
                    ? Color.Gray
                    : Color.Transparent;
            }
            catch
            {
                btn.BackColor = Color.Gray;
            }

            if (oldImage != null)
                oldImage.Dispose();
        }

        // ==========================================================
        // ЕДИНСТВЕННЫЙ МИГАЮЩИЙ ТАЙМЕР
        // ==========================================================
        private void StartBlinking()
        {
            // At 700 ms, one tick shows the lit frame and the next shows the unlit one, so a full
            // flash cycle lasts 1.4 seconds.
            blinkTimer = new System.Windows.Forms.Timer
            {
                Interval = 700
            };

            blinkTimer.Tick += BlinkTimer_Tick;
            blinkTimer.Start();
        }

        private void BlinkTimer_Tick(object sender, EventArgs e)
        {
            // Whenever OK or SERV is waiting, every tick pulls the window back to the front. A
            // player who minimizes during a wait sees the panel return within about 700 ms.
            if (okBlinkEnabled || servBlinkEnabled)
            {
                RestoreIfMinimizedForAction();
            }

            // A locked OK or a pressed SERV stops toggling, so the OK1 or SERV1 image set by the
            // click is not overwritten by the next tick.
            if (okBlinkEnabled && !okLocked)
            {
                okBlinkState = !okBlinkState;

                SetButtonImage(
                    btnOK,
                    okBlinkState ? "OK2.jpg" : "OK0.jpg");
            }

            if (servBlinkEnabled && !servPressed)
            {
                servBlinkState = !servBlinkState;

                SetButtonImage(
                    btnSERV,
                    servBlinkState ? "SERV2.jpg" : "SERV0.jpg");
            }

            // Refreshing on every tick lets the coffee button follow AudioService.IsBusy, which
            // has no event here to react to.
            RefreshCoffeeAvailability();
        }

        private void RestoreIfMinimizedForAction()
        {
            // Called from the timer and from posted callbacks that can arrive after the form is
            // closed, so a disposed form is left alone.
            if (this.IsDisposed)
            {
                return;
            }

            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }

            // Showing, raising TopMost again and activating bring the panel forward even when it
            // was merely hidden behind other windows rather than minimized.
            this.Show();
            this.TopMost = true;
            this.BringToFront();
            this.Activate();

            // The flag is cleared on every call, but the restore is logged only when the minimize
            // button had caused the minimize.
            if (_minimizedByRem)
            {
                Log("FloatingPanel восстановлен после сворачивания rem.jpg");
            }

            _minimizedByRem = false;
        }

        // ==========================================================
        // РЕАКЦИЯ НА ЗАВЕРШЕНИЕ ПРОВЕРКИ
        // ==========================================================
        public void SetCheckCompleted()
        {
            // Idempotent: a second call changes nothing and writes no second log line.
            if (checkCompleted)
            {
                return;
            }

            checkCompleted = true;
            Log("Проверка ЛА завершена");
        }

        // ==========================================================
        // НАЧАЛО МИГАНИЯ OK ПОСЛЕ НАЖАТИЯ PROGON
        // ==========================================================
        public void StartOkBlinkingForProgon()
        {
            // May be called from any thread; when a handle exists and the caller is off the UI
            // thread, the method posts itself back and returns at once.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(StartOkBlinkingForProgon));
                return;
            }

            okBlinkEnabled = true;
            okBlinkState = false;
            // Clearing okLocked lets a new run accept the press even if an earlier one left OK in
            // OK1.
            okLocked = false;

            RestoreIfMinimizedForAction();
            SetButtonImage(btnOK, "OK0.jpg");

            Log("OK кнопка начала мигать после нажатия Progon");
        }

        // ==========================================================
        // НАЖАТИЕ OK ИГРОКОМ
        // ==========================================================
        private void BtnOK_Click(object sender, EventArgs e)
        {
            // A click the tablet guard rejects produces nothing at all, not even the button sound.
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            // The sound comes before the state checks, so every accepted click gives audible
            // feedback even when it changes nothing.
            PlayButtonSound();

            Log("Нажатие OK");

            if (okLocked)
            {
                Log("OK уже в состоянии OK1, только звук кнопки");
                return;
            }

            if (!okBlinkEnabled)
            {
                Log("OK не мигает, нажатие без действия");
                return;
            }

            // Locks OK and stops flashing before the main cycle starts. A fast second click then
            // takes the okLocked branch, and StartMainCycle has its own reportStarted guard
            // besides.
            okLocked = true;

            okBlinkEnabled = false;
            okBlinkState = false;

            SetButtonImage(btnOK, "OK1.jpg");
            PlaySwitchSound();

            Log("OK переведена в OK1");

            StartMainCycle();
        }

        // ==========================================================
        // ОСНОВНОЙ ЦИКЛ
        // ==========================================================
        private void StartMainCycle()
        {
            // Only ResetScenarioUi clears reportStarted, so a second call before a reset does
            // nothing.
            if (reportStarted)
            {
                return;
            }

            reportStarted = true;

            Thread t = new Thread(() =>
            {
                try
                {
                    // The mission type is locked for the whole run and unlocked in
                    // ResetScenarioUi.
                    ServiceTypeHelper.SetMissionTypeLocked(true);

                    // PerformCheck gets the latest simulator data and a completion callback. The
                    // callback may run on any thread, so it checks for disposal and posts its work
                    // to the UI thread.
                    SystemsChecker.PerformCheck(
                        RealSimConnect.LastData,
                        () =>
                        {
                            if (this.IsDisposed) return;

                            this.BeginInvoke(new Action(() =>
                            {
                                SetCheckCompleted();

                                // SERV starts flashing with working-height mode cleared. Unless
                                // descent or pasout mode is still set, a press then falls through
                                // to the boarding sequence.
                                servBlinkEnabled = true;
                                servBlinkState = false;
                                servPressed = false;
                                servWorkingHeightMode = false;

                                SetButtonImage(
                                    btnSERV,
                                    "SERV0.jpg");

                                PlayScenarioSignal();

                                Log("Кнопка SERV переведена в мигание");
                            }));
                        });
                }
                catch (Exception ex)
                {
                    // When the check throws, the error is only logged. SERV never starts flashing
                    // and reportStarted stays true until a reset.
                    Log("Ошибка основного цикла: " + ex.Message);
                }
            });

            t.IsBackground = true;
            t.Start();
        }

        // ==========================================================
        // НАЖАТИЕ SERV ИГРОКОМ
        // ==========================================================
        private void BtnSERV_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();

            Log("Нажатие SERV");

            // A SERV that neither flashes nor is pressed only clicks; a pressed SERV is reported
            // separately below.
            if (!servBlinkEnabled && !servPressed)
            {
                Log("SERV не мигает и не активна, только звук кнопки");
                return;
            }

            if (servPressed)
            {
                Log("SERV уже в SERV1, только звук кнопки");
                return;
            }

            // Modes are tested in a fixed order: working height, then descent, then pasout. Those
            // sequences set servPressed themselves inside their posted callbacks instead of here.
            if (servWorkingHeightMode)
            {
                StartWorkingHeightSequence();
                return;
            }

            if (servVipDescentMode)
            {
                StartVipDescentSequence();
                return;
            }

            if (servPasoutMode)
            {
                StartPasoutSequence();
                return;
            }

            // With no mode set, the press is the boarding confirmation: it locks SERV in SERV1
            // before the boarding thread starts.
            servPressed = true;

            servBlinkEnabled = false;
            servBlinkState = false;

            SetButtonImage(btnSERV, "SERV1.jpg");
            PlaySwitchSound();

            Log("SERV переведена в SERV1");

            StartVipLoadingSequence();
        }

        // ==========================================================
        // ПОСАДКА VIP
        // ==========================================================
        private void StartVipLoadingSequence()
        {
            // Guards against a second boarding run; only the reset methods clear
            // vipLoadingStarted.
            if (vipLoadingStarted)
            {
                return;
            }

            vipLoadingStarted = true;

            // Plays four clips one after another on a background thread, each call blocking until
            // its clip ends, with a fixed 3000 ms sleep before the on-board clip.
            Thread t = new Thread(() =>
            {
                try
                {
                    Log("Старт: VIPreadyloading.ogg");

                    Program.DialogueManager.PlayBlockingExternal(
                        Path.Combine("VIPflight", "VIPreadyloading.ogg"),
                        200);

                    Log("Старт: VIPreport.ogg");

                    Program.DialogueManager.PlayBlockingExternal(
                        Path.Combine("VIPflight", "VIPreport.ogg"),
                        200);

                    Log("Старт: VIPloading.ogg");

                    Program.DialogueManager.PlayBlockingExternal(
                        Path.Combine("VIPflight", "VIPloading.ogg"),
                        300);

                    Thread.Sleep(3000);

                    Log("Старт: VIPpasonboard.ogg");

                    Program.DialogueManager.PlayBlockingExternal(
                        Path.Combine("VIPflight", "VIPpasonboard.ogg"),
                        300);

                    // Set on this background thread, not through BeginInvoke.
                    // Program.BoardingCompleted mirrors the flag for code outside the panel. If
                    // any clip throws, both stay false and TriggerTaxiWelcomeIfReady keeps
                    // returning early.
                    boardingCompleted = true;

                    Program.BoardingCompleted = true;

                    Log("Посадка VIP завершена, ждём начала движения самолёта");
                }
                catch (Exception ex)
                {
                    Log("Ошибка VIP loading sequence: " + ex.Message);
                }
            });

            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Индикатор SERV в нейтрали (SERV0) и короткий switch, если SERV была нажата.
        /// </summary>
        public void SetServNeutralWithSwitch()
        {
            // Reads servPressed before clearing it, so the switch sound plays only on a real
            // SERV1-to-SERV0 change. The method touches controls directly, so the background
            // sequences in this class reach it through BeginInvoke.
            bool playSwitch = servPressed;
            CancelServWaitTimeout();
            servPressed = false;
            servBlinkEnabled = false;
            servBlinkState = false;
            servWorkingHeightMode = false;
            servVipDescentMode = false;
            servPasoutMode = false;
            SetButtonImage(btnSERV, "SERV0.jpg");

            if (playSwitch)
            {
                PlaySwitchSound();
                Log("SERV1 -> SERV0");
            }
        }

        /// <summary>
        /// После echelon_xxx.ogg: мигание SERV в режиме Working Height.
        /// </summary>
        public void StartServBlinking()
        {
            // The guards run on the caller's thread, and the body is always posted. A wait already
            // flashing in any mode is not switched to working height and its timeout is not
            // restarted.
            if (servPressed)
            {
                return;
            }

            if (servBlinkEnabled)
            {
                return;
            }

            this.BeginInvoke(new Action(() =>
            {
                RestoreIfMinimizedForAction();

                servBlinkEnabled = true;
                servBlinkState = false;
                // Working height becomes the only active mode, so the next press takes the first
                // branch in BtnSERV_Click.
                servWorkingHeightMode = true;
                servVipDescentMode = false;
                servPasoutMode = false;

                SetButtonImage(btnSERV, "SERV0.jpg");

                BeginServWaitTimeout();

                PlayScenarioSignal();

                Log("Кнопка SERV начала мигать (после echelon.ogg)");
            }));
        }

        public void StartServBlinkingForVipDescent()
        {
            // Unlike StartServBlinking, this has no servBlinkEnabled guard. It can switch a wait
            // that is already flashing into descent mode, and it restarts the 120-second timeout.
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(StartServBlinkingForVipDescent));
                return;
            }

            if (servPressed)
            {
                return;
            }

            RestoreIfMinimizedForAction();

            servBlinkEnabled = true;
            servBlinkState = false;
            servWorkingHeightMode = false;
            servVipDescentMode = true;
            servPasoutMode = false;

            SetButtonImage(btnSERV, "SERV0.jpg");

            BeginServWaitTimeout();

            PlayScenarioSignal();

            Log("Кнопка SERV начала мигать для VIPdecline.ogg");
        }

        public void StartServBlinkingForPasout()
        {
            // Follows the same pattern as the descent variant. A wait left unanswered in this mode
            // is not dropped at timeout; the timeout callback starts the pasout sequence by
            // itself.
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(StartServBlinkingForPasout));
                return;
            }

            if (servPressed)
            {
                return;
            }

            RestoreIfMinimizedForAction();

            servBlinkEnabled = true;
            servBlinkState = false;
            servWorkingHeightMode = false;
            servVipDescentMode = false;
            servPasoutMode = true;

            SetButtonImage(btnSERV, "SERV0.jpg");

            BeginServWaitTimeout();

            PlayScenarioSignal();

            Log("Кнопка SERV начала мигать для VIPPasout.ogg");
        }

        public void TriggerTaxiWelcomeIfReady()
        {
            // Fires only after boarding finished and while SERV is still held in SERV1 by the
            // boarding press.
            if (!boardingCompleted)
            {
                return;
            }

            if (!servPressed)
            {
                return;
            }

            // The flag is cleared before the thread starts, so repeated calls start at most one
            // welcome sequence.
            boardingCompleted = false;

            Thread t = new Thread(() =>
            {
                try
                {
                    // BeginInvoke returns at once, so SERV goes back to neutral while the welcome
                    // clip starts playing on this thread.
                    this.BeginInvoke(new Action(() =>
                    {
                        this.SetServNeutralWithSwitch();
                    }));

                    Log("Старт: VIPPasgo.ogg");

                    Program.DialogueManager.PlayBlockingExternal(
                        Path.Combine("VIPflight", "VIPPasgo.ogg"),
                        300);
                }
                catch (Exception ex)
                {
                    Log("Ошибка taxi welcome sequence: " + ex.Message);
                }
            });

            t.IsBackground = true;
            t.Start();
        }

        public void CancelPendingServAction()
        {
            // The pending timeout is cancelled even when SERV is pressed. A running sequence keeps
            // SERV1 and returns it to neutral itself when it ends.
            CancelServWaitTimeout();

            if (servPressed)
            {
                return;
            }

            servBlinkEnabled = false;
            servBlinkState = false;
            servWorkingHeightMode = false;
            servVipDescentMode = false;
            servPasoutMode = false;
            SetButtonImage(btnSERV, "SERV0.jpg");

            Log("Ожидание SERV сброшено в нейтраль");
        }

        /// <summary>
        /// Принудительно переводит SERV в режим Working Height.
        /// </summary>
        public void OnServForWorkingHeight()
        {
            // Uses the same acceptance rules as a SERV click, but starts the working-height
            // sequence without a click and without the button sound.
            if (!servBlinkEnabled && !servPressed)
            {
                return;
            }

            if (servPressed)
            {
                return;
            }

            servWorkingHeightMode = true;
            StartWorkingHeightSequence();
        }

        private void StartWorkingHeightSequence()
        {
            // The first BeginInvoke is posted and not awaited, so the clip may start before SERV1
            // appears. After the clip ends, the phase manager is notified and SERV is set neutral
            // within one UI callback, in that order.
            Thread t = new Thread(() =>
            {
                try
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        CancelServWaitTimeout();

                        servPressed = true;
                        servBlinkEnabled = false;
                        servBlinkState = false;
                        servWorkingHeightMode = false;

                        SetButtonImage(btnSERV, "SERV1.jpg");
                        PlaySwitchSound();

                        Log("SERV переведена в SERV1 (для VIPworkingheight.ogg)");
                    }));

                    Program.DialogueManager.PlayBlockingExternal(
                        Path.Combine("VIPflight", "VIPworkingheight.ogg"),
                        0); // Без паузы — сразу возвращаем в нейтраль после аудио.

                    if (this.IsDisposed)
                    {
                        return;
                    }

                    this.BeginInvoke(new Action(() =>
                    {
                        Program.PhaseManager?.OnWorkingHeightAnnouncementCompleted();
                        SetServNeutralWithSwitch();
                        Log("SERV возвращена в нейтраль после VIPworkingheight.ogg");
                    }));
                }
                catch (Exception ex)
                {
                    Log("Ошибка workingheight sequence: " + ex.Message);
                }
            });

            t.IsBackground = true;
            t.Start();
        }

        private void StartVipDescentSequence()
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    // On this new thread InvokeRequired is normally true, so the UI steps are
                    // posted. The else branch performs the same steps directly when it reports
                    // false.
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            CancelServWaitTimeout();

                            servPressed = true;
                            servBlinkEnabled = false;
                            servBlinkState = false;

                            SetButtonImage(btnSERV, "SERV1.jpg");
                            PlaySwitchSound();

                            Log("SERV переведена в SERV1 (для VIPdecline.ogg)");
                        }));
                    }
                    else
                    {
                        CancelServWaitTimeout();

                        servPressed = true;
                        servBlinkEnabled = false;
                        servBlinkState = false;

                        SetButtonImage(btnSERV, "SERV1.jpg");
                        PlaySwitchSound();

                        Log("SERV переведена в SERV1 (для VIPdecline.ogg)");
                    }

                    Program.DialogueManager.PlayBlockingExternal(
                        Path.Combine("VIPflight", "VIPdecline.ogg"),
                        0);

                    // The phase manager is notified from this background thread once the clip
                    // ends, before SERV is posted back to neutral.
                    Program.PhaseManager?.OnVipDescentServConfirmed();

                    if (this.IsDisposed)
                    {
                        return;
                    }

                    this.BeginInvoke(new Action(() =>
                    {
                        SetServNeutralWithSwitch();
                        Log("SERV возвращена в нейтраль после VIPdecline.ogg");
                    }));
                }
                catch (Exception ex)
                {
                    Log("Ошибка decline sequence: " + ex.Message);
                }
            });

            t.IsBackground = true;
            t.Start();
        }

        private void StartPasoutSequence()
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            CancelServWaitTimeout();

                            servPressed = true;
                            servBlinkEnabled = false;
                            servBlinkState = false;

                            SetButtonImage(btnSERV, "SERV1.jpg");
                            PlaySwitchSound();

                            Log("SERV переведена в SERV1 (для VIPPasout.ogg)");
                        }));
                    }
                    else
                    {
                        CancelServWaitTimeout();

                        servPressed = true;
                        servBlinkEnabled = false;
                        servBlinkState = false;

                        SetButtonImage(btnSERV, "SERV1.jpg");
                        PlaySwitchSound();

                        Log("SERV переведена в SERV1 (для VIPPasout.ogg)");
                    }

                    // Here the phase manager is notified before the passenger exit playback;
                    // neutral is posted only after PlayPassengerExitAndReset returns on this
                    // thread.
                    Program.PhaseManager?.OnVipPasoutStarted();

                    Program.DialogueManager.PlayPassengerExitAndReset();

                    if (this.IsDisposed)
                    {
                        return;
                    }

                    this.BeginInvoke(new Action(() =>
                    {
                        SetServNeutralWithSwitch();
                        Log("SERV возвращена в нейтраль после VIPPasout.ogg");
                    }));
                }
                catch (Exception ex)
                {
                    Log("Ошибка Pasout sequence: " + ex.Message);
                }
            });

            t.IsBackground = true;
            t.Start();
        }

        private void BeginServWaitTimeout()
        {
            // Cancelling first leaves at most one pending wait, so a restarted wait gets a full
            // new 120 seconds.
            CancelServWaitTimeout();

            // A due time of 120000 ms with period Timeout.Infinite makes the callback fire once.
            // Errors from posting, for example after the window handle is gone, are swallowed.
            servWaitTimeoutTimer = new System.Threading.Timer(_ =>
            {
                try
                {
                    if (this.IsDisposed)
                    {
                        return;
                    }

                    this.BeginInvoke(new Action(() =>
                    {
                        // If SERV was pressed during the wait, the running sequence owns the
                        // button and the timeout does nothing.
                        if (servPressed)
                        {
                            return;
                        }

                        // An unanswered pasout wait does not expire; the sequence runs
                        // automatically, exactly as if SERV had been pressed.
                        if (servPasoutMode)
                        {
                            Log("SERV для VIPPasout.ogg не нажата 120 секунд, запускаем автоматически");
                            StartPasoutSequence();
                            return;
                        }

                        // When neither working-height nor descent mode is set, for example because
                        // they were cleared during the wait, the button is left as it is.
                        if (!servWorkingHeightMode && !servVipDescentMode)
                        {
                            return;
                        }

                        // Working-height and descent waits simply expire to SERV0, with no switch
                        // sound and without running their sequences.
                        servBlinkEnabled = false;
                        servBlinkState = false;
                        servWorkingHeightMode = false;
                        servVipDescentMode = false;
                        servPasoutMode = false;

                        SetButtonImage(btnSERV, "SERV0.jpg");

                        Log("SERV ожидание истекло через 120 секунд");
                    }));
                }
                catch
                {
                }
            }, null, 120000, Timeout.Infinite);
        }

        private void CancelServWaitTimeout()
        {
            // Dispose errors are swallowed and the field is nulled, so the next
            // BeginServWaitTimeout creates a fresh timer. This is also called from Dispose.
            if (servWaitTimeoutTimer != null)
            {
                try
                {
                    servWaitTimeoutTimer.Dispose();
                }
                catch
                {
                }

                servWaitTimeoutTimer = null;
            }
        }

        public void ResetScenarioUi(bool closeWindowAfterReset)
        {
            // Captures both locked states before clearing them, so each transition sound plays
            // only when its button was actually engaged.
            bool playOkSwitch = okLocked;
            bool playServSwitch = servPressed;

            // OK
            okBlinkEnabled = false;
            okBlinkState = false;
            okLocked = false;

            SetButtonImage(btnOK, "OK0.jpg");

            // SERV
            CancelServWaitTimeout();
            servBlinkEnabled = false;
            servBlinkState = false;
            servPressed = false;
            servWorkingHeightMode = false;
            servVipDescentMode = false;
            servPasoutMode = false;

            SetButtonImage(btnSERV, "SERV0.jpg");

            // Clearing the progress guards lets OK, the main cycle and boarding run again in the
            // next scenario.
            checkCompleted = false;
            reportStarted = false;
            vipLoadingStarted = false;
            boardingCompleted = false;
            coffeeThoughtsEnabled = false;
            coffeeThoughtPlaying = false;
            SetButtonImage(btnCoffee, "Coffe.jpg");

            // Leaving OK1 plays the button sound, and leaving SERV1 plays the switch sound.
            if (playOkSwitch)
            {
                PlayButtonSound();
                Log("OK1 -> OK0");
            }

            if (playServSwitch)
            {
                PlaySwitchSound();
                Log("SERV1 -> SERV0");
            }

            // Undoes the mission-type lock taken in StartMainCycle. The scenario signal then
            // announces the reset.
            ServiceTypeHelper.SetMissionTypeLocked(false);
            PlayScenarioSignal();

            Log("Сценарий кнопок сброшен");

            // This method does not marshal, so it must run on the UI thread; the optional Close
            // has its exceptions swallowed.
            if (closeWindowAfterReset)
            {
                try
                {
                    this.Close();
                }
                catch
                {
                }
            }
        }

        public void PrepareFreeFlightUi()
        {
            // Marshals itself to the UI thread in the same way as the other public entry points.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(PrepareFreeFlightUi));
                return;
            }

            // Старт OK по сценарию гасим.
            okBlinkEnabled = false;
            okBlinkState = false;
            okLocked = false;
            SetButtonImage(btnOK, "OK0.jpg");

            // SERV panel в свободном полёте не используется как сценарная кнопка.
            CancelServWaitTimeout();
            servBlinkEnabled = false;
            servBlinkState = false;
            servPressed = false;
            servWorkingHeightMode = false;
            servVipDescentMode = false;
            servPasoutMode = false;
            SetButtonImage(btnSERV, "SERV0.jpg");

            // Проверка ЛА не идёт.
            checkCompleted = true;
            reportStarted = false;
            vipLoadingStarted = false;
            boardingCompleted = true;
            coffeeVipEventPlaying = false;

            RestoreIfMinimizedForAction();

            Log("Свободный полёт: окно подготовлено без проверки ЛА и SERV-сценария");
        }

        private void BtnCoffee_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            // Every refusal still plays the button sound: thoughts off, a thought already playing,
            // or the panel busy.
            if (!coffeeThoughtsEnabled)
            {
                PlayButtonSound();
                return;
            }

            if (coffeeThoughtPlaying)
            {
                PlayButtonSound();
                return;
            }

            if (IsPanelBusyForCoffee)
            {
                PlayButtonSound();
                return;
            }

            // The sequence sets coffeeThoughtPlaying before the sound plays, so a second click a
            // moment later is refused.
            StartCoffeeThoughtSequence();
            PlayButtonSound();
        }

        public void EnableCoffeeThoughts(bool playSound = true)
        {
            if (this.IsDisposed)
            {
                return;
            }

            // The closure captures playSound, so the posted call repeats the caller's choice.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => EnableCoffeeThoughts(playSound)));
                return;
            }

            coffeeThoughtsEnabled = true;

            // While a thought is playing, the green image is kept, and the refresh happens when
            // that playback ends.
            if (!coffeeThoughtPlaying)
            {
                RefreshCoffeeAvailability();
            }

            // When the panel is busy, one extra refresh is scheduled 350 ms later on a helper
            // thread; the blink timer keeps refreshing every 700 ms as well.
            if (IsPanelBusyForCoffee)
            {
                Thread waitThread = new Thread(() =>
                {
                    try
                    {
                        Thread.Sleep(350);
                    }
                    catch
                    {
                    }

                    if (!this.IsDisposed)
                    {
                        this.BeginInvoke(new Action(RefreshCoffeeAvailability));
                    }
                });

                waitThread.IsBackground = true;
                waitThread.Start();
            }

            if (playSound)
            {
                PlaySwitchSound();
            }
        }

        public void DisableCoffeeThoughts()
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(DisableCoffeeThoughts));
                return;
            }

            coffeeThoughtsEnabled = false;

            // If a thought is playing, the green image and the sound are skipped. The playback's
            // finally block refreshes later, and with thoughts now off it shows the plain image.
            if (!coffeeThoughtPlaying)
            {
                SetButtonImage(btnCoffee, "Coffe.jpg");
                PlaySwitchSound();
            }
        }

        public void EnableVipCommanderEvent()
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(EnableVipCommanderEvent));
                return;
            }

            // Only redraws the coffee button from the current flags; no state changes here.
            RefreshCoffeeAvailability();
        }

        public void DisableVipCommanderEvent()
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(DisableVipCommanderEvent));
                return;
            }

            // While a VIP event is playing, the refresh is left to StopVipCommanderEventPlayback.
            if (!coffeeVipEventPlaying)
            {
                RefreshCoffeeAvailability();
            }
        }

        public bool IsPanelBusyForCoffee
        {
            get
            {
                // The panel counts as busy while SERV is flashing, pressed or in any mode, while a
                // VIP event plays, or while AudioService reports playback. Any one of these keeps
                // coffee thoughts from starting.
                return servBlinkEnabled ||
                       servPressed ||
                       servWorkingHeightMode ||
                       servVipDescentMode ||
                       servPasoutMode ||
                       coffeeVipEventPlaying ||
                       AudioService.IsBusy;
            }
        }

        private void RefreshCoffeeAvailability()
        {
            if (this.IsDisposed)
            {
                return;
            }

            // Precedence: a playing thought shows green, then a VIP event or a busy panel shows
            // plain, then enabled thoughts show CoffeOn, and otherwise plain. With thoughts on and
            // SERV flashing the image stays plain; once SERV returns to neutral and audio is idle,
            // the next tick shows CoffeOn.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(RefreshCoffeeAvailability));
                return;
            }

            // Во время звука ИИ-мысли кнопка должна быть зелёной независимо от панели.
            if (coffeeThoughtPlaying)
            {
                SetButtonImage(btnCoffee, "CoffeGreen.jpg");
                return;
            }

            if (coffeeVipEventPlaying)
            {
                SetButtonImage(btnCoffee, "Coffe.jpg");
                return;
            }

            if (IsPanelBusyForCoffee)
            {
                if (!coffeeVipEventPlaying)
                {
                    SetButtonImage(btnCoffee, "Coffe.jpg");
                }
                return;
            }

            if (coffeeThoughtsEnabled)
            {
                SetButtonImage(btnCoffee, "CoffeOn.jpg");
                return;
            }

            SetButtonImage(btnCoffee, "Coffe.jpg");
        }

        private void StartCoffeeThoughtSequence()
        {
            // The flag and the green image are set on the UI thread before the thread starts, so
            // clicks and refreshes see the thought as playing right away.
            coffeeThoughtPlaying = true;
            SetButtonImage(btnCoffee, "CoffeGreen.jpg");

            Thread t = new Thread(() =>
            {
                try
                {
                    // Divides the Volume setting by 100, so a setting of 80 becomes 0.8.
                    float volume = SettingsManager.Settings.Volume / 100f;
                    string played = coffeeThoughtManager.PlayNextBlocking(volume);

                    Log("Coffee thought played: " + played);
                }
                catch (Exception ex)
                {
                    Log("Ошибка coffee thought sequence: " + ex.Message);
                }
                finally
                {
                    // Runs whether playback succeeded or threw, so the playing flag cannot stay
                    // set while the form is alive.
                    if (!this.IsDisposed)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            coffeeThoughtPlaying = false;
                            RefreshCoffeeAvailability();
                        }));
                    }
                }
            });

            t.IsBackground = true;
            t.Start();
        }

        public void StartVipCommanderEventCycle()
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(StartVipCommanderEventCycle));
                return;
            }

            // Like EnableVipCommanderEvent, this only redraws the coffee button from the current
            // flags.
            RefreshCoffeeAvailability();
        }

        public void StartVipCommanderEventPlayback()
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(StartVipCommanderEventPlayback));
                return;
            }

            // While this flag is set, the coffee button shows plain, the panel counts as busy and
            // clicks are refused.
            coffeeVipEventPlaying = true;
            RefreshCoffeeAvailability();
        }

        public void StopVipCommanderEventPlayback()
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(StopVipCommanderEventPlayback));
                return;
            }

            // Clearing the flag and refreshing lets CoffeOn return once nothing else is busy.
            coffeeVipEventPlaying = false;
            RefreshCoffeeAvailability();
        }

        private void BtnRem_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            // The flag is set before minimizing, so the restore in RestoreIfMinimizedForAction
            // logs it. The blink timer undoes the minimize while OK or SERV is waiting.
            PlayCollapseSound();
            _minimizedByRem = true;
            this.WindowState = FormWindowState.Minimized;
            Log("FloatingPanel свернут через rem.jpg");
        }

        private void RestoreIfMinimizedByRem()
        {
            // Acts only when the minimize button caused the minimize. If the window is no longer
            // minimized, it just clears the flag.
            if (!_minimizedByRem)
            {
                return;
            }

            if (this.WindowState != FormWindowState.Minimized)
            {
                _minimizedByRem = false;
                return;
            }

            this.WindowState = FormWindowState.Normal;
            this.Show();
            this.Activate();
            _minimizedByRem = false;

            Log("FloatingPanel восстановлен после сворачивания rem.jpg");
        }

        // ==========================================================
        // ЗВУКИ
        // ==========================================================
        private void PlayButtonSound()
        {
            // Throttles to one sound per 90 ms: a second call 50 ms after the first is skipped.
            // The timestamp is updated before the file check, so a missing file is throttled as
            // well.
            if ((DateTime.Now - _lastButtonSoundAt).TotalMilliseconds < 90)
            {
                return;
            }

            _lastButtonSoundAt = DateTime.Now;

            string path =
                AppAssetService.GetSoundPath("button.wav");

            if (!File.Exists(path))
            {
                Log("button.wav не найден: " + path);
                return;
            }

            try
            {
                AudioService.PlayUiEffectAsync(path, 0.95f);
            }
            catch (Exception ex)
            {
                Log("Ошибка button.wav: " + ex.Message);
            }
        }

        private void PlaySwitchSound()
        {
            // Unlike the button sound, this has no throttle, so every state change plays it.
            string path =
                AppAssetService.GetSoundPath("switch.wav");

            if (!File.Exists(path))
            {
                Log("switch.wav не найден: " + path);
                return;
            }

            try
            {
                AudioService.PlayUiEffectAsync(path, 1.0f);
            }
            catch (Exception ex)
            {
                Log("Ошибка switch.wav: " + ex.Message);
            }
        }

        private void PlayScenarioSignal()
        {
            // The scenario signal marks each moment the panel starts waiting for the player, and
            // also a reset.
            string path =
                AppAssetService.GetSoundPath("str.wav");

            if (!File.Exists(path))
            {
                Log("str.wav не найден: " + path);
                return;
            }

            try
            {
                AudioService.PlayUiEffectAsync(path, 0.95f);
            }
            catch (Exception ex)
            {
                Log("Ошибка str.wav: " + ex.Message);
            }
        }

        private void PlayCollapseSound()
        {
            // Uses the same pattern as the button sound with a 350 ms window, so rapid minimize
            // clicks give one sound.
            if ((DateTime.Now - _lastCollapseSoundAt).TotalMilliseconds < 350)
            {
                return;
            }

            _lastCollapseSoundAt = DateTime.Now;

            string path =
                AppAssetService.GetSoundPath("collapse.wav");

            if (!File.Exists(path))
            {
                Log("collapse.wav не найден: " + path);
                return;
            }

            try
            {
                AudioService.PlayUiEffectAsync(path, 0.95f);
            }
            catch (Exception ex)
            {
                Log("Ошибка collapse.wav: " + ex.Message);
            }
        }

        // ==========================================================
        // ЛОГ
        // ==========================================================
        private void Log(string msg)
        {
            // Every message is tagged with the panel's source name.
            AppLogger.Log("FloatingPanel", msg);
        }

        // ==========================================================
        // ПЕРЕМЕЩЕНИЕ ОКНА
        // ==========================================================
        private Point mouseOffset;
        private bool isDragging = false;

        /// <summary>
        /// Child PictureBoxes take their own mouse events, so dragging starts only from the bare
        /// strip, such as the 7 px left margin. mouseOffset stores the press point within the form,
        /// negated.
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

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (isDragging)
            {
                // Keeps the grabbed point under the cursor. With a press at (20, 10) and the
                // cursor at screen (500, 300), the form moves to (480, 290).
                Point newLocation = PointToScreen(new Point(e.X, e.Y));
                newLocation.Offset(mouseOffset);

                this.Location = newLocation;
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            isDragging = false;

            base.OnMouseUp(e);
        }

        /// <summary>
        /// Stops the blink timer and any pending SERV timeout. Background audio threads are not
        /// joined; their callbacks check IsDisposed before posting.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (blinkTimer != null)
                {
                    blinkTimer.Dispose();
                }

                CancelServWaitTimeout();
            }

            base.Dispose(disposing);
        }
    }
}
