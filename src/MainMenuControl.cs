/*
 * Shows a menu of five mission-type picture buttons and a finish-flight button, and keeps their
 * images and cursors in step with the saved mission type, the static mission-type lock and the
 * boarding flag. A mission click passes a disabled-type check and the tablet click guard, plays a
 * sound, then saves and logs the chosen type. The click then redraws every button through
 * UpdateMissionTypeInfo. The same redraw runs from the constructor, when the lock-changed event
 * fires (marshalled to the UI thread), when the control becomes visible and after a finish-flight
 * reset. The static event subscription is taken in the constructor and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    public class MainMenuControl : UserControl
    {
        /// <summary>
        /// Case-insensitive set of mission types whose buttons ignore clicks and always show their
        /// OFF image. Lookups pass the name through NormalizeMissionType first, so an entry matches
        /// only if it equals the normalized form, ignoring case.
        /// </summary>
        private static readonly HashSet<string> DisabledMissionTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "Перевозка пассажиров",
            "Медицинский рейс",
            "Перевозка грузов"
        };

        private readonly PictureBox btnRegular;
        private readonly PictureBox btnCharter;
        private readonly PictureBox btnSanitary;
        private readonly PictureBox btnCargo;
        private readonly PictureBox btnFree;
        private readonly PictureBox btnFinishFlight;
        /// <summary>
        /// Mirrors btnFinishFlight.Enabled. The click handler also checks it, so the button acts
        /// only while this is true.
        /// </summary>
        private bool _finishFlightActive;

        /// <summary>
        /// The layout constants are in parent-form coordinates. InitializeLayout subtracts
        /// ControlTopOnForm to turn them into positions inside this control.
        /// </summary>
        private const int ControlTopOnForm = 174;
        private const int RegularTopOnForm = 172;
        private const int ButtonSpacing = 8;
        private const int MenuButtonWidth = 250;
        private const int MenuButtonHeight = 55;
        private const int FinishFlightTopOnForm = 521;
        private const int FinishFlightWidth = 251;
        private const int FinishFlightHeight = 57;

        public MainMenuControl()
        {
            BackColor = Color.Transparent;

            btnRegular = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnRegular_Click);
            btnCharter = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnCharter_Click);
            btnSanitary = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnSanitary_Click);
            btnCargo = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnCargo_Click);
            btnFree = CreateMenuButton(new Size(MenuButtonWidth, MenuButtonHeight), BtnFree_Click);
            btnFinishFlight = CreateMenuButton(new Size(FinishFlightWidth, FinishFlightHeight), BtnFinishFlight_Click);

            // Positions are set before the buttons are added. The buttons get no image until
            // UpdateMissionTypeLockState runs at the end of the constructor.
            InitializeLayout();

            Controls.Add(btnRegular);
            Controls.Add(btnCharter);
            Controls.Add(btnSanitary);
            Controls.Add(btnCargo);
            Controls.Add(btnFree);
            Controls.Add(btnFinishFlight);
            // Subscribe first, then sync once, so a lock change after construction is not missed.
            ServiceTypeHelper.MissionTypeLockChanged += OnMissionTypeLockChanged;
            UpdateMissionTypeLockState();
        }

        private void InitializeLayout()
        {
            var left = 26;
            // Worked numbers: firstTop = 172 - 174 = -2 and step = 55 + 8 = 63, giving tops -2,
            // 61, 124, 187 and 250. finishTop = 521 - 174 = 347.
            var firstTop = RegularTopOnForm - ControlTopOnForm;
            var step = MenuButtonHeight + ButtonSpacing;
            var secondTop = firstTop + step;
            var thirdTop = secondTop + step;
            var fourthTop = thirdTop + step;
            var fifthTop = fourthTop + step;
            var finishTop = FinishFlightTopOnForm - ControlTopOnForm;

            btnRegular.Location = new Point(left, firstTop);
            btnCharter.Location = new Point(left, secondTop);
            btnSanitary.Location = new Point(left, thirdTop);
            btnCargo.Location = new Point(left, fourthTop);
            btnFree.Location = new Point(left, fifthTop);
            // The finish button sits one pixel left of the others and is one pixel wider (251
            // against 250).
            btnFinishFlight.Location = new Point(25, finishTop);
        }

        /// <summary>
        /// A PictureBox is used as a button. StretchImage scales any loaded PNG to the given size,
        /// and the hand cursor is later switched to the default cursor for locked or disabled
        /// buttons.
        /// </summary>
        private static PictureBox CreateMenuButton(Size size, EventHandler clickHandler)
        {
            var button = new PictureBox
            {
                Size = size,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Cursor = Cursors.Hand
            };

            button.Click += clickHandler;
            return button;
        }

        private void BtnRegular_Click(object sender, EventArgs e)
        {
            // The disabled check comes before the click guard, so a click on a disabled type
            // returns without calling the guard or playing a sound.
            if (IsMissionTypeDisabled("Перевозка пассажиров"))
            {
                return;
            }

            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Перевозка пассажиров");
        }

        /// <summary>
        /// Charter and free flight have no disabled check because their types are not in
        /// DisabledMissionTypes.
        /// </summary>
        private void BtnCharter_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("VIP перевозка");
        }

        private void BtnSanitary_Click(object sender, EventArgs e)
        {
            if (IsMissionTypeDisabled("Медицинский рейс"))
            {
                return;
            }

            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Медицинский рейс");
        }

        private void BtnCargo_Click(object sender, EventArgs e)
        {
            if (IsMissionTypeDisabled("Перевозка грузов"))
            {
                return;
            }

            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Перевозка грузов");
        }

        private void BtnFree_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            PlayButtonSound();
            SelectMissionType("Свободный полёт");
        }

        private void SelectMissionType(string missionType)
        {
            // The lock is checked only here, after the caller has already played the button sound.
            // A click while locked therefore still sounds but changes nothing.
            if (ServiceTypeHelper.IsMissionTypeLocked)
            {
                return;
            }

            // The normalized name is the one saved, logged and shown, so all three agree.
            var normalized = ServiceTypeHelper.NormalizeMissionType(missionType);
            SettingsManager.Settings.MissionType = normalized;
            SettingsManager.Save();
            // The settings snapshot records volume, mission type and random events, the last as
            // "1" or "0".
            AppStateLogger.AppendSnapshot("settings",
                new KeyValuePair<string, string>("volume", SettingsManager.Settings.Volume.ToString()),
                new KeyValuePair<string, string>("mission_type", normalized),
                new KeyValuePair<string, string>("random_events", SettingsManager.Settings.EnableRandomEvents ? "1" : "0"));
            // locked: false holds because the lock check above has just passed.
            UpdateMissionTypeInfo(normalized, locked: false);
        }

        private void BtnFinishFlight_Click(object sender, EventArgs e)
        {
            if (!UiClickGuard.TryAcceptTabletClick())
            {
                return;
            }

            // This check runs after the click guard, so a click on the inactive button still goes
            // through the guard.
            if (!_finishFlightActive)
            {
                return;
            }

            PlayButtonSound();
            SystemsChecker.Cancel();
            AudioService.StopScenarioPlaybackTail(5000);
            // silent true skips both reset sounds in ResetScenarioAndClosePanel.
            Program.ResetScenarioAndClosePanel(true);
            // The reset clears BoardingStarted and releases the lock, so redrawing here normally
            // switches the finish button to its off state.
            UpdateMissionTypeLockState();
        }

        private void PlayButtonSound()
        {
            // A missing sound file is skipped without error. The volume setting is divided by 100,
            // so a setting of 75 plays at 0.75.
            string path = AppAssetService.GetSoundPath("Blum.wav");
            if (File.Exists(path))
            {
                AudioService.PlayAsync(path, SettingsManager.Settings.Volume / 100f, 20);
            }
        }

        private void PlayFinishFlightSound()
        {
            string path = AppAssetService.GetSoundPath("STB.mp3");
            if (File.Exists(path))
            {
                AudioService.PlayAsync(path, SettingsManager.Settings.Volume / 100f, 80);
            }
        }

        /// <summary>
        /// Sets the flag, Enabled, the cursor and the image together so they cannot disagree.
        /// BringToFront keeps the button above its siblings.
        /// </summary>
        private void SetFinishFlightButtonState(bool active)
        {
            _finishFlightActive = active;
            btnFinishFlight.Enabled = active;
            btnFinishFlight.Cursor = active ? Cursors.Hand : Cursors.Default;
            SetButtonImage(btnFinishFlight, active ? "FinishFlight.png" : "FinishFlightOff.png");
            btnFinishFlight.BringToFront();
        }

        private void SetButtonImage(PictureBox button, string fileName)
        {
            // The image is cleared before loading and the old one is disposed afterwards. If the
            // load throws, the button is left blank rather than showing a disposed image.
            var oldImage = button.Image;
            button.Image = null;
            try
            {
                button.Image = AppAssetService.LoadPngImage(fileName);
            }
            catch
            {
                // Missing assets should not block mode changing.
            }
            oldImage?.Dispose();
        }

        private void OnMissionTypeLockChanged()
        {
            // A change raised on another thread while Dispose runs can still reach this handler,
            // and BeginInvoke would throw then.
            if (IsDisposed)
            {
                return;
            }

            // The lock event can be raised off the UI thread, so the redraw is queued to this
            // control's thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateMissionTypeLockState));
                return;
            }

            UpdateMissionTypeLockState();
        }

        private void UpdateMissionTypeLockState()
        {
            var current = ServiceTypeHelper.NormalizeMissionType(SettingsManager.Settings.MissionType);
            // An empty or whitespace normalized type falls back to "VIP перевозка", which
            // highlights the charter button.
            if (string.IsNullOrWhiteSpace(current))
            {
                current = "VIP перевозка";
            }

            UpdateMissionTypeInfo(current, ServiceTypeHelper.IsMissionTypeLocked);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Boarding state has no event here, so each time the control is shown, the finish
            // button and highlights are refreshed.
            if (Visible && !IsDisposed)
            {
                UpdateMissionTypeLockState();
            }
        }

        private void UpdateMissionTypeInfo(string current, bool locked)
        {
            // The finish button state comes from BoardingStarted and the live lock, not from the
            // locked parameter.
            var finishFlightActive = Program.BoardingStarted || ServiceTypeHelper.IsMissionTypeLocked;
            var regularDisabled = IsMissionTypeDisabled("Перевозка пассажиров");
            var sanitaryDisabled = IsMissionTypeDisabled("Медицинский рейс");
            var cargoDisabled = IsMissionTypeDisabled("Перевозка грузов");
            // A disabled type never shows its active image. If the stored type is "Медицинский
            // рейс", all five buttons show OFF images.
            SetButtonImage(btnRegular, !regularDisabled && ServiceTypeHelper.NormalizeMissionType(current) == "Перевозка пассажиров" ? "regular.png" : "regularOFF.png");
            SetButtonImage(btnCharter, ServiceTypeHelper.NormalizeMissionType(current) == "VIP перевозка" ? "charter.png" : "charterOFF.png");
            SetButtonImage(btnSanitary, !sanitaryDisabled && ServiceTypeHelper.NormalizeMissionType(current) == "Медицинский рейс" ? "sanitary.png" : "sanitaryOFF.png");
            SetButtonImage(btnCargo, !cargoDisabled && ServiceTypeHelper.NormalizeMissionType(current) == "Перевозка грузов" ? "cargo.png" : "cargoOFF.png");
            SetButtonImage(btnFree, ServiceTypeHelper.NormalizeMissionType(current) == "Свободный полёт" ? "free.png" : "freeOFF.png");
            btnRegular.Cursor = locked || regularDisabled ? Cursors.Default : Cursors.Hand;
            btnCharter.Cursor = locked ? Cursors.Default : Cursors.Hand;
            btnSanitary.Cursor = locked || sanitaryDisabled ? Cursors.Default : Cursors.Hand;
            btnCargo.Cursor = locked || cargoDisabled ? Cursors.Default : Cursors.Hand;
            btnFree.Cursor = locked ? Cursors.Default : Cursors.Hand;
            SetFinishFlightButtonState(finishFlightActive);
        }

        /// <summary>
        /// Normalizes before the lookup so that the names passed in by click handlers and by the
        /// redraw match the same set entries.
        /// </summary>
        private static bool IsMissionTypeDisabled(string missionType)
        {
            return DisabledMissionTypes.Contains(ServiceTypeHelper.NormalizeMissionType(missionType));
        }

        protected override void Dispose(bool disposing)
        {
            // The static event would otherwise keep this control alive and calling back.
            if (disposing)
            {
                ServiceTypeHelper.MissionTypeLockChanged -= OnMissionTypeLockChanged;
            }
            base.Dispose(disposing);
        }
    }
}
