/*
 * Shows the licence state and this PC's Machine ID, and lets the user import a .lic file, continue
 * a trial, or free a registered LAN workstation's seat. The constructor builds the controls,
 * colours the status line and fills the workstation grid from LicenseManager. The dialog closes
 * with OK when Continue Trial is pressed or an import reports Activated, and with Cancel from the
 * Close/Exit button or Escape. After an import the status line and grid are refreshed from the
 * returned result. After a deactivation only the grid is reloaded.
 */
using System.Data;

namespace VelraRo;

/// <summary>
/// Licence status and activation: this PC's Machine ID (sent to TalmeVel when buying a licence), import of a
/// signed .lic file, the trial (when the start allows it) and the clinic's registered LAN workstations.
/// </summary>
public sealed class ActivationForm : Form
{
    private readonly Label lblLicenseStatus = new();
    private readonly TextBox txtMachineId = new();
    private readonly DataGridView dgvWorkstations = new();

    /// <summary>
    /// allowTrial only changes the close button's caption to "Exit". It shows Continue Trial only
    /// when the passed status is also TrialActive.
    /// </summary>
    public ActivationForm(LicenseStatusResult status, bool allowTrial)
    {
        Icon = IconGenerator.LoadVelraRoIcon();
        Text = "VelraRo — Activation & License";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 520);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        BuildLayout(status, allowTrial);
        ShowStatus(status);
        LoadWorkstations();
    }

    private void BuildLayout(LicenseStatusResult status, bool allowTrial)
    {
        // The doubled ampersand is needed because a single '&' in a Label's text marks a mnemonic
        // key; "&&" displays one literal '&'.
        Controls.Add(new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Location = new Point(24, 18),
            Text = "Activation && License"
        });

        lblLicenseStatus.Name = "lblLicenseStatus";
        lblLicenseStatus.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblLicenseStatus.Location = new Point(24, 62);
        lblLicenseStatus.Size = new Size(572, 48);
        Controls.Add(lblLicenseStatus);

        AddFieldLabel("This PC's Machine ID (send it to TalmeVel to get your license file)", 118);
        txtMachineId.Name = "txtMachineId";
        txtMachineId.ReadOnly = true;
        txtMachineId.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        txtMachineId.Location = new Point(24, 142);
        txtMachineId.Size = new Size(300, 30);
        // The ID is read once, when the form is built. The box is read-only, so the user can
        // select and copy it but not change what is sent.
        txtMachineId.Text = LicenseManager.GetMachineId();
        Controls.Add(txtMachineId);

        Button btnCopy = CreateButton("btnCopyMachineId", "Copy", Color.FromArgb(51, 65, 85), new Point(334, 141), 90);
        // Copies whatever the read-only box holds, which is the ID fetched at construction.
        btnCopy.Click += (_, _) => Clipboard.SetText(txtMachineId.Text);
        Controls.Add(btnCopy);

        Button btnImport = CreateButton("btnImportLicense", "Import License File…", Color.FromArgb(0, 128, 128), new Point(24, 190), 220);
        btnImport.Click += btnImportLicense_Click;
        Controls.Add(btnImport);

        // Continue Trial needs both conditions. Its DialogResult of OK closes a modally shown form
        // with no click handler. As AcceptButton, it is also what Enter presses.
        if (allowTrial && status.State == LicenseState.TrialActive)
        {
            Button btnTrial = CreateButton("btnContinueTrial", "Continue Trial", Color.FromArgb(180, 83, 9), new Point(254, 190), 170);
            btnTrial.DialogResult = DialogResult.OK;
            Controls.Add(btnTrial);
            AcceptButton = btnTrial;
        }

        AddFieldLabel("Registered LAN Workstations", 248);
        dgvWorkstations.Name = "dgvWorkstations";
        dgvWorkstations.Location = new Point(24, 272);
        dgvWorkstations.Size = new Size(572, 160);
        dgvWorkstations.ReadOnly = true;
        dgvWorkstations.AllowUserToAddRows = false;
        dgvWorkstations.AllowUserToDeleteRows = false;
        dgvWorkstations.RowHeadersVisible = false;
        // Full-row single selection keeps CurrentRow pointing at exactly one workstation, and
        // btnDeactivateSeat_Click reads its "Machine ID" cell.
        dgvWorkstations.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvWorkstations.MultiSelect = false;
        dgvWorkstations.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvWorkstations.BackgroundColor = Color.White;
        Controls.Add(dgvWorkstations);

        Button btnDeactivate = CreateButton("btnDeactivateSeat", "Deactivate Selected", Color.FromArgb(185, 28, 28), new Point(24, 446), 200);
        btnDeactivate.Click += btnDeactivateSeat_Click;
        Controls.Add(btnDeactivate);

        var btnClose = new Button
        {
            Name = "btnClose",
            Text = allowTrial ? "Exit" : "Close",
            Location = new Point(476, 446),
            Size = new Size(120, 40),
            DialogResult = DialogResult.Cancel
        };
        Controls.Add(btnClose);
        // Escape, the button and closing the window all give DialogResult.Cancel, so callers can
        // tell these apart from an activation or a trial continue.
        CancelButton = btnClose;
    }

    private void ShowStatus(LicenseStatusResult status)
    {
        lblLicenseStatus.Text = status.Message;
        // Green for Activated, amber for TrialActive, and red for every other state, so an unknown
        // state reads as a problem.
        lblLicenseStatus.ForeColor = status.State switch
        {
            LicenseState.Activated => Color.FromArgb(22, 163, 74),
            LicenseState.TrialActive => Color.FromArgb(180, 83, 9),
            _ => Color.FromArgb(185, 28, 28),
        };
    }

    private void LoadWorkstations()
    {
        try
        {
            // Rebinding replaces the grid's rows each call. If the lookup throws, the grid keeps
            // its previous DataSource and only an error box is shown.
            dgvWorkstations.DataSource = LicenseManager.GetRegisteredWorkstations();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not list the registered workstations: " + ex.Message, "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void btnImportLicense_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Title = "Import VelraRo License", Filter = "VelraRo License (*.lic)|*.lic" };
        // Cancelling the file dialog leaves the status, grid and DialogResult untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // The returned result drives both the status line and the message box. The grid is
        // reloaded so it reflects whatever the import changed.
        LicenseStatusResult result = LicenseManager.ImportAndActivate(dialog.FileName);
        ShowStatus(result);
        LoadWorkstations();
        bool activated = result.State == LicenseState.Activated;
        MessageBox.Show(result.Message, "VelraRo", MessageBoxButtons.OK, activated ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        // Only an Activated result closes the form, with OK. Any other state keeps it open so
        // another file can be tried.
        if (activated)
            DialogResult = DialogResult.OK;
    }

    private void btnDeactivateSeat_Click(object? sender, EventArgs e)
    {
        // A missing current row, a missing cell value or an empty ID all end up as the empty
        // string, which the check below treats as "nothing selected".
        string machineId = dgvWorkstations.CurrentRow?.Cells["Machine ID"].Value?.ToString() ?? string.Empty;
        if (machineId.Length == 0)
        {
            MessageBox.Show("Select a workstation to deactivate.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Any answer other than Yes, including closing the box, leaves the seat untouched.
        if (MessageBox.Show($"Deactivate workstation {machineId}? Its LAN seat is freed for another PC.", "Confirm Deactivate",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            // The grid is reloaded only when deactivation succeeds. A failure shows the error and
            // leaves the listed rows as they were.
            LicenseManager.DeactivateWorkstationSeat(machineId);
            LoadWorkstations();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not deactivate the workstation: " + ex.Message, "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void AddFieldLabel(string text, int top)
    {
        Controls.Add(new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(51, 65, 85), // Slate 700
            Location = new Point(24, top),
            Text = text
        });
    }

    /// <summary>
    /// Every action button shares this look: fixed 40-pixel height, white text, flat style with no
    /// border, and a caller-given colour, position and width.
    /// </summary>
    private static Button CreateButton(string name, string text, Color background, Point location, int width)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            Location = location,
            Size = new Size(width, 40),
            BackColor = background,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
