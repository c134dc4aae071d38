/*
 * Builds a three-tab settings panel for print calibration, database server choice and license
 * status. The constructor builds every control first, then fills them from the ClinicSettings
 * table, the saved server name and the license check, and sets keyboard order last, because that
 * step looks up the LAN buttons by name. Margins are whole millimetres from 0 to 100 both when
 * loaded and when saved, and the ruler preview uses the current spinner values without saving
 * them. The radio handlers keep the server box read-only and set to the local instance whenever
 * single-PC mode is selected.
 */
using System.Data;
using System.Drawing.Printing;
using Microsoft.Data.SqlClient;

namespace VelraRo;

public sealed class SettingsControl : UserControl
{
    private readonly NumericUpDown numTopMM = new();
    private readonly NumericUpDown numLeftMM = new();
    private readonly NumericUpDown numRightMM = new();
    private readonly NumericUpDown numBottomMM = new();
    private readonly ComboBox cmbPaperSize = new();
    private readonly Button btnSaveMargins = new();
    private readonly Button btnTestPrintRuler = new();
    private readonly Label lblStatus = new();

    private readonly RadioButton rbSinglePC = new();
    private readonly RadioButton rbMultiPC = new();
    private readonly TextBox txtServerName = new();
    private readonly Label lblLanStatus = new();

    private readonly Label lblLicenseStatus = new();

    public SettingsControl()
    {
        // Must run before the loaders, because AddMarginInput sets each spinner's 0–100 range and
        // LoadSavedSettings clamps the stored values to that range.
        InitializeComponent();
        LoadSavedSettings();
        LoadLanSettings();
        RefreshLicenseStatus();
        SetupTabOrder();
    }

    private void InitializeComponent()
    {
        Name = "SettingsControl"; BackColor = Color.FromArgb(241, 245, 249); Padding = new Padding(20); Size = new Size(900, 600);

        var tabs = new TabControl { Name = "tabSettings", Dock = DockStyle.Fill };
        var tabPrinting = new TabPage("Page & Print Calibration") { Name = "tabPrint" };
        var tabLan = new TabPage("LAN Server Configuration") { Name = "tabLan" };
        var tabLicense = new TabPage("License & Activation") { Name = "tabLicense" };
        tabs.TabPages.AddRange(new[] { tabPrinting, tabLan, tabLicense });
        Controls.Add(tabs);

        // Page 1: Print Calibration
        var grpPrintCalibration = new GroupBox
        {
            Name = "grpPrintCalibration", Text = "Prescription Print Calibration",
            BackColor = Color.White, Location = new Point(15, 15), Size = new Size(450, 390),
            Padding = new Padding(16), Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        tabPrinting.Controls.Add(grpPrintCalibration);

        AddMarginInput(grpPrintCalibration, "Top margin (mm)", numTopMM, 45);
        AddMarginInput(grpPrintCalibration, "Left margin (mm)", numLeftMM, 86);
        AddMarginInput(grpPrintCalibration, "Right margin (mm)", numRightMM, 127);
        AddMarginInput(grpPrintCalibration, "Bottom margin (mm)", numBottomMM, 168);

        grpPrintCalibration.Controls.Add(new Label { AutoSize = true, Font = new Font("Segoe UI", 10F), Location = new Point(24, 214), Text = "Paper size" });
        cmbPaperSize.Name = "cmbPaperSize"; cmbPaperSize.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbPaperSize.Items.AddRange(["A4", "A5"]);
        cmbPaperSize.Location = new Point(220, 210); cmbPaperSize.Size = new Size(180, 30);
        cmbPaperSize.SelectedIndex = 0;
        grpPrintCalibration.Controls.Add(cmbPaperSize);

        btnSaveMargins.Name = "btnSaveMargins"; btnSaveMargins.Text = "Save Print Margins";
        btnSaveMargins.Location = new Point(24, 265); btnSaveMargins.Size = new Size(170, 38);
        btnSaveMargins.BackColor = Color.FromArgb(0, 128, 128); btnSaveMargins.ForeColor = Color.White;
        btnSaveMargins.FlatStyle = FlatStyle.Flat; btnSaveMargins.FlatAppearance.BorderSize = 0;
        btnSaveMargins.Click += btnSaveMargins_Click;
        grpPrintCalibration.Controls.Add(btnSaveMargins);

        btnTestPrintRuler.Name = "btnTestPrintRuler"; btnTestPrintRuler.Text = "Test Print Ruler";
        btnTestPrintRuler.Location = new Point(210, 265); btnTestPrintRuler.Size = new Size(170, 38);
        btnTestPrintRuler.Click += btnTestPrintRuler_Click;
        grpPrintCalibration.Controls.Add(btnTestPrintRuler);

        lblStatus.AutoSize = true; lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
        lblStatus.Location = new Point(24, 315); lblStatus.MaximumSize = new Size(390, 0);
        grpPrintCalibration.Controls.Add(lblStatus);

        // Page 2: LAN Server Settings
        var pnlServerSettings = new Panel
        {
            BackColor = Color.White, Location = new Point(20, 20), Size = new Size(600, 360),
            Padding = new Padding(24), Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        tabLan.Controls.Add(pnlServerSettings);

        pnlServerSettings.Controls.Add(new Label
        {
            AutoSize = true, Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(24, 20), Text = "LAN Server Configuration"
        });

        rbSinglePC.Name = "rbSinglePC"; rbSinglePC.AutoSize = true; rbSinglePC.Location = new Point(24, 82);
        rbSinglePC.Text = "Single-PC Mode (Local Database: .\\SQLEXPRESS)"; rbSinglePC.CheckedChanged += rbSinglePC_CheckedChanged;
        pnlServerSettings.Controls.Add(rbSinglePC);

        rbMultiPC.Name = "rbMultiPC"; rbMultiPC.AutoSize = true; rbMultiPC.Location = new Point(24, 122);
        rbMultiPC.Text = "Multi-PC LAN Mode (Connect to Main Clinic PC IP)"; rbMultiPC.CheckedChanged += rbMultiPC_CheckedChanged;
        pnlServerSettings.Controls.Add(rbMultiPC);

        pnlServerSettings.Controls.Add(new Label { AutoSize = true, Location = new Point(24, 170), Text = "SQL Server instance or LAN IP\\SQLEXPRESS" });
        txtServerName.Name = "txtServerName"; txtServerName.Location = new Point(24, 198); txtServerName.Size = new Size(360, 30);
        pnlServerSettings.Controls.Add(txtServerName);

        var btnTestLan = new Button { Name = "btnTestLan", Text = "Test Connection", Location = new Point(24, 250), Size = new Size(160, 40) };
        btnTestLan.Click += btnTestLan_Click; pnlServerSettings.Controls.Add(btnTestLan);

        var btnSaveLan = new Button { Name = "btnSaveLan", Text = "Save LAN Settings", Location = new Point(200, 250), Size = new Size(180, 40), BackColor = Color.FromArgb(0, 128, 128), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnSaveLan.FlatAppearance.BorderSize = 0; btnSaveLan.Click += btnSaveLan_Click; pnlServerSettings.Controls.Add(btnSaveLan);

        lblLanStatus.AutoSize = true; lblLanStatus.Location = new Point(24, 310); lblLanStatus.MaximumSize = new Size(520, 0);
        pnlServerSettings.Controls.Add(lblLanStatus);

        // Page 3: License & Activation
        var pnlLicensePage = new Panel
        {
            Name = "pnlLicenseStatus", BackColor = Color.White, Location = new Point(20, 20), Size = new Size(650, 250),
            Padding = new Padding(24), Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        tabLicense.Controls.Add(pnlLicensePage);

        pnlLicensePage.Controls.Add(new Label
        {
            Text = "Activation & License Status", Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(24, 20), AutoSize = true
        });

        lblLicenseStatus.Location = new Point(24, 78); lblLicenseStatus.Size = new Size(580, 64);
        lblLicenseStatus.Font = new Font("Segoe UI", 10F, FontStyle.Bold); lblLicenseStatus.MaximumSize = new Size(580, 0);
        pnlLicensePage.Controls.Add(lblLicenseStatus);

        var btnManageLicense = new Button { Name = "btnManageLicense", Text = "View Machine ID / Activate License", Location = new Point(24, 160), Size = new Size(280, 40), BackColor = Color.FromArgb(0, 128, 128), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnManageLicense.FlatAppearance.BorderSize = 0;
        btnManageLicense.Click += (_, _) =>
        {
            using var activationForm = new ActivationForm(LicenseManager.CheckStatus(), allowTrial: false);
            activationForm.ShowDialog(FindForm());
            RefreshLicenseStatus();
        };
        pnlLicensePage.Controls.Add(btnManageLicense);
    }

    private void RefreshLicenseStatus()
    {
        var result = LicenseManager.CheckStatus();
        lblLicenseStatus.Text = result.Message;
        // Activated shows green and an active trial shows amber; every other state, including any
        // added later, falls through to red.
        lblLicenseStatus.ForeColor = result.State switch
        {
            LicenseState.Activated => Color.FromArgb(22, 163, 74),
            LicenseState.TrialActive => Color.FromArgb(180, 83, 9),
            _ => Color.FromArgb(185, 28, 28)
        };
    }

    private static void AddMarginInput(Control parent, string labelText, NumericUpDown input, int top)
    {
        parent.Controls.Add(new Label { AutoSize = true, Font = new Font("Segoe UI", 10F), Location = new Point(24, top + 4), Text = labelText });
        // Takes the first word of the label, so "Top margin (mm)" gives the name "numTopMM".
        input.Name = "num" + labelText.Split(' ')[0] + "MM";
        // Whole millimetres from 0 to 100; LoadSavedSettings clamps to these same bounds, and the
        // save casts to int without losing anything.
        input.Minimum = 0; input.Maximum = 100; input.DecimalPlaces = 0;
        input.Location = new Point(220, top); input.Size = new Size(100, 28);
        parent.Controls.Add(input);
    }

    private void LoadSavedSettings()
    {
        try
        {
            // Reads a single row; an empty table leaves the spinners at 0 and the paper size at
            // its first item.
            var table = DbHelper.ExecuteQuery("SELECT TOP 1 MarginTopMM, MarginLeftMM, MarginRightMM, MarginBottomMM, PaperSize FROM ClinicSettings");
            if (table.Rows.Count == 0) return;

            var row = table.Rows[0];
            // Clamps before assigning, because NumericUpDown.Value throws when given a value
            // outside Minimum and Maximum. For example, a stored 150 becomes 100 and -5 becomes 0.
            // A DBNull column makes Convert throw, and the catch below reports it.
            numTopMM.Value = Math.Min(Math.Max(Convert.ToDecimal(row["MarginTopMM"]), numTopMM.Minimum), numTopMM.Maximum);
            numLeftMM.Value = Math.Min(Math.Max(Convert.ToDecimal(row["MarginLeftMM"]), numLeftMM.Minimum), numLeftMM.Maximum);
            numRightMM.Value = Math.Min(Math.Max(Convert.ToDecimal(row["MarginRightMM"]), numRightMM.Minimum), numRightMM.Maximum);
            numBottomMM.Value = Math.Min(Math.Max(Convert.ToDecimal(row["MarginBottomMM"]), numBottomMM.Minimum), numBottomMM.Maximum);

            var savedPaper = row["PaperSize"]?.ToString() ?? "A4";
            // A stored value not found in the list, such as "Letter", gives -1, and the box falls
            // back to the first item, A4.
            var paperIndex = cmbPaperSize.Items.IndexOf(savedPaper);
            cmbPaperSize.SelectedIndex = paperIndex >= 0 ? paperIndex : 0;
        }
        catch (Exception ex)
        {
            lblStatus.Text = "Could not load saved settings: " + ex.Message;
            lblStatus.ForeColor = Color.FromArgb(185, 28, 28);
        }
    }

    private static decimal PrintUnitsToMillimeters(int printUnits) =>
        Math.Min(Math.Max((decimal)Math.Round(printUnits * 25.4 / 100d), 0), 100);

    private void btnSaveMargins_Click(object? sender, EventArgs e)
    {
        try
        {
            // The statement has no WHERE clause, so it writes every row in ClinicSettings.
            DbHelper.ExecuteNonQuery(@"UPDATE ClinicSettings
                               SET MarginTopMM = @top, MarginLeftMM = @left,
                                   MarginRightMM = @right, MarginBottomMM = @bottom, PaperSize = @paper",
                new SqlParameter("@top", SqlDbType.Int) { Value = (int)numTopMM.Value },
                new SqlParameter("@left", SqlDbType.Int) { Value = (int)numLeftMM.Value },
                new SqlParameter("@right", SqlDbType.Int) { Value = (int)numRightMM.Value },
                new SqlParameter("@bottom", SqlDbType.Int) { Value = (int)numBottomMM.Value },
                new SqlParameter("@paper", SqlDbType.NVarChar, 10) { Value = cmbPaperSize.Text });
            MessageBox.Show("Print margins & paper size saved!", "Print Calibration", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save print settings: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void btnTestPrintRuler_Click(object? sender, EventArgs e)
    {
        try
        {
            using var printDocument = new PrintDocument();
            // Picks the first printer paper whose name contains the selected text, ignoring case,
            // so "A4" also matches names like "A4 Small". If nothing matches, the printer's
            // default paper stays in place.
            foreach (PaperSize paperSize in printDocument.PrinterSettings.PaperSizes)
            {
                if (paperSize.PaperName.Contains(cmbPaperSize.Text, StringComparison.OrdinalIgnoreCase))
                {
                    printDocument.DefaultPageSettings.PaperSize = paperSize;
                    break;
                }
            }

            // These are captured once, when the button is clicked; the page handler below draws
            // with these copies.
            int left = DbHelper.MmToPrintUnits((int)numLeftMM.Value);
            int top = DbHelper.MmToPrintUnits((int)numTopMM.Value);
            int rightMargin = DbHelper.MmToPrintUnits((int)numRightMM.Value);

            printDocument.PrintPage += (_, args) =>
            {
                var g = args.Graphics;
                using var font = new Font("Segoe UI", 9F);
                // The ruler is clipped at the page width minus the right margin, so a narrow page
                // or a wide margin shortens it.
                int usableRight = args.PageBounds.Width - rightMargin;
                g.DrawString("VelraRo print calibration ruler", font, Brushes.Black, left, top);
                g.DrawLine(Pens.Black, left, top + 30, usableRight, top + 30);
                // Draws up to 11 ticks, at 0, 10, …, 100 mm from the left margin. It stops at the
                // first tick past usableRight, so later ticks are not drawn either.
                for (int mm = 0; mm <= 100; mm += 10)
                {
                    int x = left + DbHelper.MmToPrintUnits(mm);
                    if (x > usableRight) break;
                    g.DrawLine(Pens.Black, x, top + 25, x, top + 38);
                    g.DrawString($"{mm} mm", font, Brushes.Black, x, top + 40);
                }
                // A single page; the preview renders just this one.
                args.HasMorePages = false;
            };
            using var preview = new PrintPreviewDialog { Document = printDocument, Width = 800, Height = 600 };
            preview.ShowDialog(FindForm());
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open test print preview: " + ex.Message, "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void LoadLanSettings()
    {
        try
        {
            var currentServer = DbHelper.GetServerName();
            txtServerName.Text = currentServer;
            // Any of the three local spellings counts as single-PC mode. Setting Checked fires
            // rbSinglePC_CheckedChanged, which replaces "localhost" or "." in the box with
            // ".\SQLEXPRESS".
            rbSinglePC.Checked = currentServer.Equals(".\\SQLEXPRESS", StringComparison.OrdinalIgnoreCase) ||
                                 currentServer.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                                 currentServer.Equals(".", StringComparison.OrdinalIgnoreCase);
            // Setting one radio is enough, since both sit in the same panel, but both are set
            // explicitly. Only the one that changes state fires its handler.
            rbMultiPC.Checked = !rbSinglePC.Checked;
            txtServerName.ReadOnly = rbSinglePC.Checked;
        }
        catch (Exception ex)
        {
            lblLanStatus.Text = "Could not load server settings: " + ex.Message;
            lblLanStatus.ForeColor = Color.FromArgb(185, 28, 28);
        }
    }

    private void rbSinglePC_CheckedChanged(object? sender, EventArgs e)
    {
        if (rbSinglePC.Checked)
        {
            // In single-PC mode the instance is fixed, so the box is locked to stop edits.
            txtServerName.Text = ".\\SQLEXPRESS"; txtServerName.ReadOnly = true;
        }
    }

    private void rbMultiPC_CheckedChanged(object? sender, EventArgs e)
    {
        if (rbMultiPC.Checked)
        {
            txtServerName.ReadOnly = false;
            // Swaps the box away from the local instance only. A LAN name already in the box is
            // kept when switching modes.
            if (txtServerName.Text.Equals(".\\SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                txtServerName.Text = "192.168.1.100\\SQLEXPRESS";
        }
    }

    private void btnTestLan_Click(object? sender, EventArgs e)
    {
        var name = txtServerName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show("Enter a SQL Server instance name or LAN IP.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try
        {
            var originalName = DbHelper.GetServerName();
            // TestConnection takes no server name, so the candidate is saved first. The previous
            // name is then written back, so testing alone never changes the configured server.
            DbHelper.SaveServerName(name);
            var ok = DbHelper.TestConnection(out string message);
            // On success or on a reported failure, the configured server ends up where it was
            // before the test.
            DbHelper.SaveServerName(originalName);

            if (ok)
            {
                lblLanStatus.Text = "Connection successful: " + name;
                lblLanStatus.ForeColor = Color.FromArgb(0, 128, 128);
                MessageBox.Show(lblLanStatus.Text, "Connection Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                lblLanStatus.Text = "Could not connect: " + message;
                lblLanStatus.ForeColor = Color.FromArgb(185, 28, 28);
                MessageBox.Show(lblLanStatus.Text, "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            lblLanStatus.Text = "Could not test server connection: " + ex.Message;
            lblLanStatus.ForeColor = Color.FromArgb(185, 28, 28);
            MessageBox.Show(lblLanStatus.Text, "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void btnSaveLan_Click(object? sender, EventArgs e)
    {
        var name = txtServerName.Text.Trim();
        // Trim runs first, so a box holding only spaces is rejected here. The name is saved
        // without being tested.
        if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show("Enter a valid SQL Server instance or LAN IP.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        try
        {
            DbHelper.SaveServerName(name);
            lblLanStatus.Text = "Server configuration saved. Restart VelraRo if switching servers."; lblLanStatus.ForeColor = Color.FromArgb(0, 128, 128);
            MessageBox.Show(lblLanStatus.Text, "Settings Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            lblLanStatus.Text = "Could not save server settings: " + ex.Message;
            lblLanStatus.ForeColor = Color.FromArgb(185, 28, 28);
            MessageBox.Show(lblLanStatus.Text, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SetupTabOrder()
    {
        KeyboardHelper.SetTabSequence(numTopMM, numLeftMM, numRightMM, numBottomMM, cmbPaperSize, btnSaveMargins, btnTestPrintRuler, rbSinglePC, rbMultiPC, txtServerName,
                                        Controls.Find("btnTestLan", true).OfType<Button>().First(), Controls.Find("btnSaveLan", true).OfType<Button>().First());
        KeyboardHelper.EnableEnterAsTab(this);
    }
}
