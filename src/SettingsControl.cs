/*
 * Shows a volume slider and a random-events checkbox and writes each change straight into
 * SettingsManager.Settings, then saves and logs a snapshot. ShowStoredValues fills the controls
 * from the settings at construction and again every time the control becomes visible. While it
 * runs, the _loadingValues flag makes the change handlers skip saving, so only a user's change is
 * written back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MSFS2024_VIP;

/// <summary>
/// The settings no other screen edits: master volume and random cruise events. Each change is
/// saved at once. The layout is fixed at 302×200 with absolute child bounds.
/// </summary>
public class SettingsControl : UserControl
{
    private readonly Label lblTitle;
    private readonly Label lblVolume;
    private readonly TrackBar trackVolume;
    private readonly CheckBox chkRandomEvents;

    /// <summary>
    /// Set while the stored values are put into the controls, so that showing them saves nothing.
    /// </summary>
    private bool _loadingValues;

    /// <summary>
    /// The change handlers are attached before ShowStoredValues runs, so the first fill passes
    /// through them and depends on the _loadingValues flag to save nothing.
    /// </summary>
    public SettingsControl()
    {
        Size = new Size(302, 200);
        BackColor = Color.Transparent;

        var titleFont = new Font("Segoe UI", 16, FontStyle.Bold);
        var bodyFont = new Font("Segoe UI", 12, FontStyle.Bold);
        var textColor = Color.FromArgb(15, 15, 15);

        // Size is set first, so Width is already 302 here and the title spans the whole control.
        lblTitle = LicenseControl.CreateLabel("НАСТРОЙКИ", titleFont, textColor, new Rectangle(0, 0, Width, 28));
        lblTitle.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblTitle);

        lblVolume = LicenseControl.CreateLabel("", bodyFont, textColor, new Rectangle(12, 56, 278, 24));
        lblVolume.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblVolume);

        trackVolume = new TrackBar();
        trackVolume.Location = new Point(21, 86);
        trackVolume.Size = new Size(260, 45);
        // The 0 to 100 range matches the clamp in ShowStoredValues; a TrackBar rejects a Value
        // outside its Minimum and Maximum with an exception.
        trackVolume.Minimum = 0;
        trackVolume.Maximum = 100;
        trackVolume.TickFrequency = 10;
        trackVolume.SmallChange = 1;
        trackVolume.LargeChange = 10;
        trackVolume.ValueChanged += TrackVolume_ValueChanged;
        Controls.Add(trackVolume);

        chkRandomEvents = new CheckBox();
        chkRandomEvents.Text = "Случайные события";
        chkRandomEvents.Location = new Point(51, 146);
        chkRandomEvents.Size = new Size(220, 28);
        chkRandomEvents.Font = bodyFont;
        chkRandomEvents.ForeColor = textColor;
        chkRandomEvents.BackColor = Color.Transparent;
        chkRandomEvents.CheckedChanged += ChkRandomEvents_CheckedChanged;
        Controls.Add(chkRandomEvents);

        ShowStoredValues();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // The stored values are read again on each showing, so the controls reflect
        // SettingsManager.Settings as it is then, not as it was at construction.
        if (Visible && !IsDisposed)
        {
            ShowStoredValues();
        }
    }

    private void ShowStoredValues()
    {
        // The flag is raised before any control is touched; a stored volume of 150 is clamped and
        // shown as 100 without saving the clamped value.
        _loadingValues = true;
        try
        {
            // AudioService clamps the stored percent the same way.
            trackVolume.Value = Math.Max(0, Math.Min(100, SettingsManager.Settings.Volume));
            chkRandomEvents.Checked = SettingsManager.Settings.EnableRandomEvents;
            // The label is set here as well because ValueChanged fires only on an actual change: a
            // stored 0 equals the slider's starting 0, so the handler would never run and the
            // label would stay empty.
            lblVolume.Text = "Громкость: " + trackVolume.Value + "%";
        }
        finally
        {
            // The finally block clears the flag even if filling fails, so later user changes are
            // still saved.
            _loadingValues = false;
        }
    }

    private void TrackVolume_ValueChanged(object? sender, EventArgs e)
    {
        // The label follows the slider before the flag check, so it is right during loading too.
        lblVolume.Text = "Громкость: " + trackVolume.Value + "%";
        if (_loadingValues)
            return;

        // Every ValueChanged, including each step of a drag or a keyboard step, saves and logs a
        // snapshot.
        SettingsManager.Settings.Volume = trackVolume.Value;
        SaveSettings();
    }

    private void ChkRandomEvents_CheckedChanged(object? sender, EventArgs e)
    {
        if (_loadingValues)
            return;

        SettingsManager.Settings.EnableRandomEvents = chkRandomEvents.Checked;
        SaveSettings();
    }

    /// <summary>
    /// Writes the same "settings" snapshot as the mission-type menu.
    /// </summary>
    private static void SaveSettings()
    {
        SettingsManager.Save();
        // Example: volume 40, stored mission type " vip " and events on give volume "40",
        // mission_type "VIP перевозка" and random_events "1".
        AppStateLogger.AppendSnapshot("settings",
            new KeyValuePair<string, string>("volume", SettingsManager.Settings.Volume.ToString()),
            new KeyValuePair<string, string>("mission_type", ServiceTypeHelper.NormalizeMissionType(SettingsManager.Settings.MissionType)),
            new KeyValuePair<string, string>("random_events", SettingsManager.Settings.EnableRandomEvents ? "1" : "0"));
    }
}
