/*
 * Provides a fixed-size WinForms panel that shows license status and accepts a license key. It
 * reads state from LicenseManager and SettingsManager. A key can be submitted with Enter or the
 * button, and both paths go through TryActivateLicense. After a successful activation the panel
 * refreshes its labels and raises LicenseStateChanged so the hosting form can react. While the
 * user types, the key is reformatted into dash-separated groups of four.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MSFS2024_VIP;

public class LicenseControl : UserControl
{
    private readonly Label lblTitle;
    private readonly Label lblInfo;
    private readonly Label lblRemaining;
    private readonly Label lblPrompt;
    private readonly TextBox txtLicenseKey;
    private readonly Button btnActivate;
    private readonly Label lblStatus;

    /// <summary>
    /// Raised only after LicenseManager.TryActivate succeeds and the labels have been refreshed.
    /// </summary>
    public event Action? LicenseStateChanged;

    public LicenseControl()
    {
        // The size must be set before the title label is built, because the title's width is taken
        // from Width (302).
        Size = new Size(302, 440);
        BackColor = Color.Transparent;

        var titleFont = new Font("Segoe UI", 16, FontStyle.Bold);
        var bodyFont = new Font("Segoe UI", 12, FontStyle.Bold);
        var smallFont = new Font("Segoe UI", 10, FontStyle.Bold);
        var textColor = Color.FromArgb(15, 15, 15);

        lblTitle = CreateLabel("ЛИЦЕНЗИЯ", titleFont, textColor, new Rectangle(0, 0, Width, 28));
        lblTitle.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblTitle);

        // This placeholder text is replaced at once by the RefreshView call at the end of the
        // constructor.
        lblInfo = CreateLabel("Это демо версия, вам доступно 5 подключений..", bodyFont, textColor, new Rectangle(12, 56, 278, 48));
        lblInfo.TextAlign = ContentAlignment.TopCenter;
        Controls.Add(lblInfo);

        lblRemaining = CreateLabel("", bodyFont, textColor, new Rectangle(12, 112, 278, 26));
        lblRemaining.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblRemaining);

        lblPrompt = CreateLabel("Ввести ключ лицензии", bodyFont, textColor, new Rectangle(12, 176, 278, 24));
        lblPrompt.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(lblPrompt);

        txtLicenseKey = new TextBox();
        txtLicenseKey.Location = new Point(31, 214);
        txtLicenseKey.Size = new Size(240, 34);
        // 16 key characters plus three dashes give 19.
        txtLicenseKey.MaxLength = 19; // XXXX-XXXX-XXXX-XXXX
        txtLicenseKey.BorderStyle = BorderStyle.FixedSingle;
        txtLicenseKey.CharacterCasing = CharacterCasing.Upper;
        txtLicenseKey.Font = new Font("Consolas", 13, FontStyle.Bold);
        txtLicenseKey.TextAlign = HorizontalAlignment.Center;
        txtLicenseKey.TextChanged += TxtLicenseKey_TextChanged;
        txtLicenseKey.KeyDown += TxtLicenseKey_KeyDown;
        Controls.Add(txtLicenseKey);

        btnActivate = new Button();
        btnActivate.Text = "Активировать";
        btnActivate.Location = new Point(81, 258);
        btnActivate.Size = new Size(140, 34);
        btnActivate.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        btnActivate.FlatStyle = FlatStyle.Flat;
        btnActivate.Click += BtnActivate_Click;
        Controls.Add(btnActivate);

        lblStatus = CreateLabel("", smallFont, textColor, new Rectangle(12, 302, 278, 56));
        lblStatus.TextAlign = ContentAlignment.TopCenter;
        Controls.Add(lblStatus);

        RefreshView();
    }

    /// <summary>
    /// Re-reads the remaining launches and picks one status message. A machine mismatch takes
    /// precedence over running out of launches, and the message is cleared only when both checks
    /// pass.
    /// </summary>
    public void RefreshView()
    {
        lblInfo.Text = GetLicenseInfoText();
        lblRemaining.Text = "Осталось включений: " + LicenseManager.RemainingLaunches;

        if (!LicenseManager.IsBoundToCurrentMachine())
        {
            lblStatus.Text = "Эта копия программы привязана к другому ПК.";
        }
        else if (!LicenseManager.HasLaunchesRemaining)
        {
            lblStatus.Text = "Лимит закончился или ключ привязан к другому ПК.";
        }
        else
        {
            lblStatus.Text = "";
        }
    }

    /// <summary>
    /// Writing Text here raises TextChanged again. The second pass finds the text already formatted
    /// and returns early, so the handler does not loop. The caret is then moved to the end, because
    /// replacing the text would otherwise reset it.
    /// </summary>
    private void TxtLicenseKey_TextChanged(object? sender, EventArgs e)
    {
        var formatted = FormatKey(txtLicenseKey.Text);
        if (txtLicenseKey.Text == formatted)
            return;

        var selectionStart = formatted.Length;
        txtLicenseKey.Text = formatted;
        txtLicenseKey.SelectionStart = selectionStart;
    }

    private void TxtLicenseKey_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        // Suppressing the key press stops the Enter character from reaching the single-line box,
        // which would otherwise produce a beep.
        e.SuppressKeyPress = true;
        TryActivateLicense();
    }

    private void BtnActivate_Click(object? sender, EventArgs e)
    {
        TryActivateLicense();
    }

    /// <summary>
    /// On failure the key is left in the box so the user can correct it. The status shows the
    /// manager's error, or a generic invalid-key message when that error is blank.
    /// </summary>
    private void TryActivateLicense()
    {
        var ok = LicenseManager.TryActivate(txtLicenseKey.Text);
        if (ok)
        {
            lblStatus.Text = "Ключ принят. Доступно включений: " + LicenseManager.RemainingLaunches;
            // Clearing the box raises TextChanged, and FormatKey of an empty string returns an
            // empty string, so nothing is rewritten.
            txtLicenseKey.Text = "";
            RefreshView();
            LicenseStateChanged?.Invoke();
            return;
        }

        lblStatus.Text = string.IsNullOrWhiteSpace(LicenseManager.LastActivationError)
            ? "Неверный ключ лицензии."
            : LicenseManager.LastActivationError;
    }

    /// <summary>
    /// A key counts as activated only when it is non-blank and its type is neither "demo" nor
    /// "master", so a master key still shows the demo text. For example, 30 launches reads as a
    /// gift key and 999999 as a permanent license, while 51 through 999998 show the generic
    /// activated text.
    /// </summary>
    private static string GetLicenseInfoText()
    {
        var licenseType = (SettingsManager.Settings.LicenseType ?? "").Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(SettingsManager.Settings.LicenseKey) &&
            !string.Equals(licenseType, "demo", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(licenseType, "master", StringComparison.OrdinalIgnoreCase))
        {
            if (LicenseManager.RemainingLaunches > 0 && LicenseManager.RemainingLaunches <= 50)
                return "Активирован подарочный ключ";
            if (LicenseManager.RemainingLaunches >= 999999)
                return "Активирована постоянная лицензия";
            return "Лицензия активирована";
        }

        return "Это демо версия, вам доступно 5 подключений..";
    }

    /// <summary>
    /// Strips existing dashes, truncates to 16 characters and re-inserts a dash after every fourth
    /// character. For example, "abcd efgh1" normalizes to "ABCDEFGH1" and becomes "ABCD-EFGH-1".
    /// </summary>
    private static string FormatKey(string? raw)
    {
        var normalized = LicenseManager.NormalizeKey(raw).Replace("-", "");
        if (normalized.Length > 16)
            normalized = normalized.Substring(0, 16);

        if (normalized.Length <= 4)
            return normalized;
        if (normalized.Length <= 8)
            return normalized.Substring(0, 4) + "-" + normalized.Substring(4);
        if (normalized.Length <= 12)
            return normalized.Substring(0, 4) + "-" + normalized.Substring(4, 4) + "-" + normalized.Substring(8);
        return normalized.Substring(0, 4) + "-" + normalized.Substring(4, 4) + "-" + normalized.Substring(8, 4) + "-" + normalized.Substring(12);
    }

    /// <summary>
    /// Fingerprints longer than 18 characters are shortened to their first and last eight
    /// characters, so a 32-character hash becomes 19 characters.
    /// </summary>
    private static string FormatFingerprintForDisplay(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            return "не определён";

        if (fingerprint.Length <= 18)
            return fingerprint;

        return fingerprint.Substring(0, 8) + "..." + fingerprint.Substring(fingerprint.Length - 8);
    }

    /// <summary>
    /// The label's background is transparent so the parent's background shows through. Callers set
    /// the alignment afterwards.
    /// </summary>
    internal static Label CreateLabel(string text, Font font, Color color, Rectangle bounds)
    {
        return new Label
        {
            Text = text,
            Font = font,
            ForeColor = color,
            BackColor = Color.Transparent,
            Bounds = bounds
        };
    }
}
