/*
 * Builds an administration screen with five tabs that edit clinic-wide data held in SQL Server
 * tables: the clinic profile, staff logins, per-specialty form fields, medicine templates and the
 * consultancy fee. The constructor first creates every control and then runs one loader per tab,
 * because each loader writes straight into controls that the builders stored in fields. Each tab
 * follows the same cycle: a Load method fills controls or a grid from a query, and a button
 * handler validates input, writes through parameterized SQL, then reloads what it changed.
 * Specialty names feed three dropdowns, so adding or removing a specialty goes through
 * RefreshSpecialtyDropdowns to keep them in step. Most database calls sit inside try blocks that
 * report failures through ShowOperationError instead of propagating them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace VelraRo
{
    /// <summary>
    /// Keeps every input control in a field so that builders, loaders and click handlers, which run
    /// at different times, reach the same instances.
    /// </summary>
    public sealed class MastersControl : UserControl
    {
        /// <summary>
        /// The null! initializers only silence nullable warnings; each field stays null until its
        /// tab builder assigns it inside BuildMastersUI.
        /// </summary>
        private TextBox txtClinicName = null!, txtDoctorName = null!, txtQualifications = null!, txtRegNo = null!, txtPhone = null!, txtAddress = null!;
        private ComboBox cmbDefaultSpecialty = null!;
        private DataGridView dgvUsers = null!;
        /// <summary>
        /// Staff form inputs, filled from a grid row by DgvUsers_CellClick and read back by
        /// BtnSaveUser_Click.
        /// </summary>
        private TextBox txtStaffName = null!, txtStaffUsername = null!, txtStaffPassword = null!;
        private ComboBox cmbStaffRole = null!;
        private CheckBox chkStaffActive = null!;
        /// <summary>
        /// Primary key of the staff row loaded into the form. A value of 0 means a new account,
        /// which switches BtnSaveUser_Click from UPDATE to INSERT and makes the password mandatory.
        /// A grid click sets it and ClearUserForm resets it.
        /// </summary>
        private int selectedUserId = 0;
        /// <summary>
        /// Specialty Fields tab controls; cmbFieldSpecialty both scopes which SpecialtyFields rows
        /// the grid shows and names the specialty that new fields are written under.
        /// </summary>
        private ComboBox cmbFieldSpecialty = null!; private TextBox txtNewSpecialty = null!; private ComboBox cmbFieldSection = null!; private ComboBox cmbFieldInputType = null!;
        private TextBox txtFieldLabel = null!, txtFieldKey = null!, txtFieldOptions = null!; private NumericUpDown numFieldOrder = null!; private DataGridView dgvSpecialtyFields = null!;
        /// <summary>
        /// Medicine tab controls; cmbMedSpecialty is both the grid filter and the SpecialtyType
        /// given to new templates.
        /// </summary>
        private ComboBox cmbMedSpecialty = null!, cmbMedTiming = null!; private TextBox txtMedName = null!, txtMedDosage = null!, txtMedDuration = null!, txtMedInstructions = null!; private DataGridView dgvMedicines = null!;
        /// <summary>
        /// Fee tab controls; LoadFeeSettings and BtnSaveFeeSettings_Click translate between the
        /// collector's list index and the stored code.
        /// </summary>
        private NumericUpDown numDefaultFee = null!;
        private ComboBox cmbFeeCollector = null!;

        public MastersControl()
        {
            // Order matters here: BuildMastersUI must run before the loaders, since each loader
            // assigns into controls the builders create, and calling a loader first would
            // dereference a field that is still null.
            InitializeComponent();
            BuildMastersUI();
            // Each loader catches its own errors, so a failing table leaves its tab empty without
            // stopping the remaining loaders.
            LoadClinicProfile();
            LoadUsersGrid();
            LoadSpecialtyFieldsGrid();
            LoadMedicinesGrid();
            LoadFeeSettings();
        }

        /// <summary>
        /// Sets only the container's own name, size, background and padding; every child control is
        /// created in code by BuildMastersUI.
        /// </summary>
        private void InitializeComponent()
        {
            Name = "MastersControl";
            Size = new System.Drawing.Size(1080, 680);
            BackColor = Color.FromArgb(241, 245, 249);
            Padding = new Padding(15);
        }

        private void BuildMastersUI()
        {
            var tabs = new TabControl { Name = "tabMasters", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F) };
            var tabProfile = new TabPage("Clinic Profile") { BackColor = Color.White, Padding = new Padding(25) };
            var tabUsers = new TabPage("Staff User Accounts") { BackColor = Color.White, Padding = new Padding(20) };
            var tabSpecialtyFields = new TabPage("Specialty Fields Editor") { BackColor = Color.White, Padding = new Padding(20) };
            var tabMedicines = new TabPage("Quick Medicine Templates") { BackColor = Color.White, Padding = new Padding(20) };
            var tabFee = new TabPage("Fee Collection Desk") { BackColor = Color.White, Padding = new Padding(20) };

            BuildProfileTab(tabProfile);
            BuildUsersTab(tabUsers);
            BuildSpecialtyFieldsTab(tabSpecialtyFields);
            BuildMedicinesTab(tabMedicines);
            BuildFeeSettingsTab(tabFee);
            // Runs after all five builders because it repopulates cmbFieldSpecialty,
            // cmbDefaultSpecialty and cmbMedSpecialty, which exist only once their tabs are built.
            // It reads the specialty list again and restores each box's current choice.
            RefreshSpecialtyDropdowns();

            // Tabs appear in the order of this array, regardless of the build order above.
            tabs.TabPages.AddRange(new[] { tabProfile, tabUsers, tabSpecialtyFields, tabMedicines, tabFee });
            Controls.Add(tabs);
        }

        private void BuildProfileTab(TabPage page)
        {
            // y is the running top coordinate, and AddLabeledTextBox moves it down after each row.
            // Trace: rows start at 20, 60, 100 and 140, the specialty row at 180, phone at 222 and
            // address at 262, and the save button lands at 350.
            int y = 20;
            txtClinicName = AddLabeledTextBox(page, "Clinic / Hospital Name:", 25, ref y, 420);
            txtDoctorName = AddLabeledTextBox(page, "Primary Doctor Name:", 25, ref y, 420);
            txtQualifications = AddLabeledTextBox(page, "Qualifications:", 25, ref y, 420);
            txtRegNo = AddLabeledTextBox(page, "Medical Council Reg. No.:", 25, ref y, 420);
            
            // Clinic Specialty Selector
            page.Controls.Add(new Label { Text = "Default Clinic Specialty:", Location = new System.Drawing.Point(25, y), AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
            // Placed at x 240, the same column AddLabeledTextBox uses (25 + 215), and 3 pixels
            // higher to line up with its label. DropDownList restricts the choice to names from
            // the specialty list.
            cmbDefaultSpecialty = new ComboBox { Name = "cmbDefaultSpecialty", Location = new System.Drawing.Point(240, y - 3), Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbDefaultSpecialty.Items.AddRange(DbHelper.GetAllSpecialties());
            // An empty specialty list leaves nothing selected instead of throwing on index 0.
            cmbDefaultSpecialty.SelectedIndex = cmbDefaultSpecialty.Items.Count > 0 ? 0 : -1;
            page.Controls.Add(cmbDefaultSpecialty);
            // Advances 42 pixels rather than the 40 used for single-line text rows.
            y += 42;

            txtPhone = AddLabeledTextBox(page, "Clinic Contact Phone:", 25, ref y, 420);
            txtAddress = AddLabeledTextBox(page, "Clinic Address:", 25, ref y, 420, multiline: true);

            // The button sits 10 pixels below the last row, in the input column.
            var saveBtn = CreateActionButton("Save Clinic Profile", Color.FromArgb(0, 128, 128), new System.Drawing.Point(240, y + 10), 200);
            saveBtn.Click += BtnSaveProfile_Click;
            page.Controls.Add(saveBtn);
            // KeyboardHelper receives the controls in on-screen order, with the specialty box
            // between the text rows.
            KeyboardHelper.SetTabSequence(txtClinicName, txtDoctorName, txtQualifications, txtRegNo, cmbDefaultSpecialty, txtPhone, txtAddress, saveBtn);
            KeyboardHelper.EnableEnterAsTab(page);
        }

        private void LoadClinicProfile()
        {
            try
            {
                // Takes a single ClinicSettings row. An empty table hits the early return and
                // leaves the boxes blank.
                const string sql = @"SELECT TOP 1 ClinicName, DoctorName, Qualifications, RegistrationNo, SpecialtyType, Phone, Address FROM ClinicSettings";
                var dt = DbHelper.ExecuteQuery(sql);
                if (dt.Rows.Count == 0) return;
                var row = dt.Rows[0];
                // A DBNull column becomes an empty string through DBNull.ToString, so nulls show
                // as blank boxes and the ?? fallback seldom applies.
                txtClinicName.Text = row["ClinicName"]?.ToString() ?? string.Empty;
                txtDoctorName.Text = row["DoctorName"]?.ToString() ?? string.Empty;
                txtQualifications.Text = row["Qualifications"]?.ToString() ?? string.Empty;
                txtRegNo.Text = row["RegistrationNo"]?.ToString() ?? string.Empty;
                // Because DBNull yields an empty string, a null SpecialtyType gives spec = "",
                // which is not in the list, so the selection falls back to General. A stored name
                // that has since left the specialty list takes the same path.
                var spec = row["SpecialtyType"]?.ToString() ?? "General";
                cmbDefaultSpecialty.SelectedItem = cmbDefaultSpecialty.Items.Contains(spec) ? spec : "General";
                txtPhone.Text = row["Phone"]?.ToString() ?? string.Empty;
                txtAddress.Text = row["Address"]?.ToString() ?? string.Empty;
            }
            catch (Exception ex) { ShowOperationError("Could not load clinic profile", ex); }
        }

        private void BtnSaveProfile_Click(object? sender, EventArgs e)
        {
            try
            {
                // The UPDATE has no WHERE clause, so it writes the same values to every
                // ClinicSettings row; with no row present, nothing is stored.
                const string sql = @"UPDATE ClinicSettings
                    SET ClinicName = @clinicName, DoctorName = @doctorName, Qualifications = @qualifications,
                        RegistrationNo = @registrationNo, SpecialtyType = @specialty, Phone = @phone, Address = @address";
                // Each parameter carries an explicit NVarChar length, from 50 for the phone to 500
                // for the address. Text boxes are trimmed, while the specialty is taken as listed.
                DbHelper.ExecuteNonQuery(sql, new[]
                {
                    new SqlParameter("@clinicName", SqlDbType.NVarChar, 200) { Value = txtClinicName.Text.Trim() },
                    new SqlParameter("@doctorName", SqlDbType.NVarChar, 200) { Value = txtDoctorName.Text.Trim() },
                    new SqlParameter("@qualifications", SqlDbType.NVarChar, 200) { Value = txtQualifications.Text.Trim() },
                    new SqlParameter("@registrationNo", SqlDbType.NVarChar, 100) { Value = txtRegNo.Text.Trim() },
                    new SqlParameter("@specialty", SqlDbType.NVarChar, 100) { Value = cmbDefaultSpecialty.Text },
                    new SqlParameter("@phone", SqlDbType.NVarChar, 50) { Value = txtPhone.Text.Trim() },
                    new SqlParameter("@address", SqlDbType.NVarChar, 500) { Value = txtAddress.Text.Trim() }
                });
                // The session's active specialty changes only after the write returns; an
                // exception jumps straight to the catch and leaves the session as it was.
                UserSession.ActiveSpecialty = cmbDefaultSpecialty.Text;
                MessageBox.Show("Clinic profile updated successfully!", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowOperationError("Could not save clinic profile", ex); }
        }

        private void BuildFeeSettingsTab(TabPage page)
        {
            var panel = new GroupBox
            {
                Name = "grpFeeSettings",
                Text = "Consultancy Fee & Collection Desk",
                BackColor = Color.White,
                Location = new Point(20, 20),
                Size = new Size(480, 275),
                Padding = new Padding(18),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            page.Controls.Add(panel);

            panel.Controls.Add(new Label
            {
                Text = "Default Consultancy Fee (₹)",
                Location = new Point(20, 42), AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            });
            // Range 0 to 100000 with two decimals and a starting value of 300, which stays on
            // screen if LoadFeeSettings fails.
            numDefaultFee = new NumericUpDown
            {
                Name = "numDefaultFee",
                Minimum = 0, Maximum = 100000, DecimalPlaces = 2, Value = 300,
                Location = new Point(20, 68), Width = 420
            };
            panel.Controls.Add(numDefaultFee);

            panel.Controls.Add(new Label
            {
                Text = "Fee collected at",
                Location = new Point(20, 112), AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            });
            cmbFeeCollector = new ComboBox
            {
                Name = "cmbFeeCollector",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(20, 138), Width = 420
            };
            // List position is what gets saved: indexes 0 to 2 map to FrontDesk, VitalsDesk and
            // DoctorDesk, and index 3 maps to BillingCounter. Reordering or inserting items
            // therefore changes what is stored.
            cmbFeeCollector.Items.AddRange(new object[]
            {
                "Front Desk", "Vitals Check-Up", "Doctor End", "Other Counter (Billing)"
            });
            // Defaults to the billing counter, which is also the fallback both mapping switches
            // use.
            cmbFeeCollector.SelectedIndex = 3;
            panel.Controls.Add(cmbFeeCollector);

            var saveBtn = CreateActionButton("Save Fee Settings", Color.FromArgb(0, 128, 128), new Point(20, 185), 180);
            saveBtn.Name = "btnSaveFeeSettings";
            saveBtn.Click += BtnSaveFeeSettings_Click;
            panel.Controls.Add(saveBtn);

            panel.Controls.Add(new Label
            {
                Text = "Fee desk access updates after the affected user signs in again.",
                Location = new Point(20, 224),
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 116, 139)
            });

            KeyboardHelper.SetTabSequence(numDefaultFee, cmbFeeCollector, saveBtn);
            KeyboardHelper.EnableEnterAsTab(page);
        }

        private void LoadFeeSettings()
        {
            try
            {
                var (fee, collector) = DbHelper.GetFeeSettings();
                // Clamps before assigning, because NumericUpDown.Value throws
                // ArgumentOutOfRangeException outside Minimum to Maximum. A stored fee of 150000
                // shows as 100000 and -5 shows as 0, and saving then writes the clamped value.
                numDefaultFee.Value = Math.Min(Math.Max(fee, numDefaultFee.Minimum), numDefaultFee.Maximum);
                // Maps the stored code to a list index; any code not listed, including
                // BillingCounter or an empty value, selects index 3.
                cmbFeeCollector.SelectedIndex = collector switch
                {
                    "FrontDesk" => 0,
                    "VitalsDesk" => 1,
                    "DoctorDesk" => 2,
                    _ => 3
                };
            }
            catch (Exception ex) { ShowOperationError("Could not load fee settings", ex); }
        }

        private void BtnSaveFeeSettings_Click(object? sender, EventArgs e)
        {
            // Inverse of the mapping in LoadFeeSettings. Index -1 (nothing selected) also falls to
            // BillingCounter, so a code is always written.
            string collectionPoint = cmbFeeCollector.SelectedIndex switch
            {
                0 => "FrontDesk",
                1 => "VitalsDesk",
                2 => "DoctorDesk",
                _ => "BillingCounter"
            };
            try
            {
                // Like the profile save, this UPDATE has no WHERE clause and touches every
                // ClinicSettings row. The decimal is declared with precision 10 and scale 2, which
                // holds the control's maximum of 100000.00.
                DbHelper.ExecuteNonQuery(
                    @"UPDATE ClinicSettings
                                     SET DefaultConsultancyFee = @fee, FeeCollectionPoint = @collector",
                    new SqlParameter("@fee", SqlDbType.Decimal) { Precision = 10, Scale = 2, Value = numDefaultFee.Value },
                    new SqlParameter("@collector", SqlDbType.NVarChar, 30) { Value = collectionPoint });

                // The N2 format prints the fee with two decimals and group separators; for
                // example, 1500 becomes 1,500.00 under an English culture.
                MessageBox.Show(
                    $"Consultancy fee (₹ {numDefaultFee.Value:N2}) and collection desk ({cmbFeeCollector.Text}) saved.\n\nRe-login or refresh your workspace to apply access changes.",
                    "Fee Settings Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowOperationError("Could not save fee settings", ex); }
        }

        private void BuildUsersTab(TabPage page)
        {
            // Form inputs go on a 340-pixel panel docked left, and the grid fills the rest of the
            // page.
            var formPanel = new Panel { Dock = DockStyle.Left, Width = 340, Padding = new Padding(0, 0, 15, 0) };
            int y = 10;
            txtStaffName = AddStackedInput(formPanel, "Full Name:", ref y);
            txtStaffUsername = AddStackedInput(formPanel, "Login Username:", ref y);
            // Masks typed characters. The box is also cleared whenever a grid row is loaded, so
            // leaving it blank during an edit keeps the stored hash.
            txtStaffPassword = AddStackedInput(formPanel, "Password:", ref y); txtStaffPassword.UseSystemPasswordChar = true;

            formPanel.Controls.Add(new Label { Text = "Desk Role:", Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            y += 22;
            cmbStaffRole = new ComboBox { Location = new System.Drawing.Point(0, y), Width = 310, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbStaffRole.Items.AddRange(new object[] { "Admin", "Doctor", "Nurse", "Reception", "Billing" });
            // Index 3 selects Reception, the same default that ClearUserForm restores.
            cmbStaffRole.SelectedIndex = 3; formPanel.Controls.Add(cmbStaffRole);
            y += 38;

            chkStaffActive = new CheckBox { Text = "Account Active (Can Login)", Location = new System.Drawing.Point(0, y), Checked = true, AutoSize = true };
            formPanel.Controls.Add(chkStaffActive);
            y += 35;

            var saveUserBtn = CreateActionButton("Save / Update User", Color.FromArgb(0, 128, 128), new System.Drawing.Point(0, y), 180);
            saveUserBtn.Click += BtnSaveUser_Click;
            var clearBtn = CreateActionButton("New / Clear", Color.FromArgb(100, 116, 139), new System.Drawing.Point(190, y), 120);
            // Resetting the form also sets selectedUserId to 0, which turns the next save into an
            // insert.
            clearBtn.Click += (_, _) => ClearUserForm();
            formPanel.Controls.AddRange(new Control[] { saveUserBtn, clearBtn });

            // CellClick, rather than a selection change, drives form loading, so only a user's
            // click copies a row into the form.
            dgvUsers = CreateStyledGrid(); dgvUsers.Name = "dgvUsers"; dgvUsers.CellClick += DgvUsers_CellClick;
            // The grid is added before the panel; WinForms docks later-added controls first, so
            // the Left panel claims its width and the Fill grid takes the remainder.
            page.Controls.Add(dgvUsers); page.Controls.Add(formPanel);
            KeyboardHelper.SetTabSequence(txtStaffName, txtStaffUsername, txtStaffPassword, cmbStaffRole, chkStaffActive, saveUserBtn, clearBtn, dgvUsers);
            KeyboardHelper.EnableEnterAsTab(page);
        }

        private void LoadUsersGrid()
        {
            try
            {
                // Aliases such as [Full Name] and [Active] become grid column names, and
                // DgvUsers_CellClick reads cells by these exact names, so renaming one here needs
                // the same change there. PasswordHash is not selected and never reaches the grid.
                const string sql = "SELECT UserID, FullName AS [Full Name], Username, Role, IsActive AS [Active] FROM Users ORDER BY UserID";
                dgvUsers.DataSource = DbHelper.ExecuteQuery(sql);
                // UserID stays in the bound table for row lookups but is hidden from view; the
                // Contains check skips hiding when binding produced no such column.
                if (dgvUsers.Columns.Contains("UserID")) dgvUsers.Columns["UserID"]!.Visible = false;
            }
            catch (Exception ex) { ShowOperationError("Could not load staff accounts", ex); }
        }

        private void DgvUsers_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A click on a column header gives RowIndex -1 and is ignored, and CurrentRow can be
            // null when the grid is empty.
            if (e.RowIndex < 0 || dgvUsers.CurrentRow is not { } row) return;
            // Loading a row sets a non-zero id, so the next save becomes an UPDATE of that row.
            selectedUserId = Convert.ToInt32(row.Cells["UserID"].Value);
            txtStaffName.Text = row.Cells["Full Name"].Value?.ToString() ?? string.Empty;
            txtStaffUsername.Text = row.Cells["Username"].Value?.ToString() ?? string.Empty;
            cmbStaffRole.Text = row.Cells["Role"].Value?.ToString() ?? "Reception";
            chkStaffActive.Checked = Convert.ToBoolean(row.Cells["Active"].Value);
            // Cleared so that a blank password on save means keep the current hash.
            txtStaffPassword.Clear();
        }

        private void BtnSaveUser_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtStaffName.Text) || string.IsNullOrWhiteSpace(txtStaffUsername.Text))
            {
                MessageBox.Show("Full Name and Username are required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only new accounts must supply a password; edits may leave it blank.
            if (selectedUserId == 0 && string.IsNullOrWhiteSpace(txtStaffPassword.Text))
            {
                MessageBox.Show("Password is required for a new user.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // A blank or whitespace-only password yields an empty hash, which the update
                // branch reads as no password change. For a new account this cannot happen,
                // because of the check above.
                string hash = string.IsNullOrWhiteSpace(txtStaffPassword.Text) ? string.Empty : LoginForm.HashPassword(txtStaffPassword.Text);
                if (selectedUserId == 0)
                {
                    const string ins = "INSERT INTO Users (FullName, Username, PasswordHash, Role, IsActive) VALUES (@fullName, @username, @passwordHash, @role, @active)";
                    // SqlClient binds parameters by name, so their order in the call need not
                    // follow the column list.
                    DbHelper.ExecuteNonQuery(ins,
                        new SqlParameter("@fullName", System.Data.SqlDbType.NVarChar, 200) { Value = txtStaffName.Text.Trim() },
                        new SqlParameter("@username", System.Data.SqlDbType.NVarChar, 100) { Value = txtStaffUsername.Text.Trim() },
                        new SqlParameter("@passwordHash", System.Data.SqlDbType.VarChar, 64) { Value = hash },
                        new SqlParameter("@role", System.Data.SqlDbType.NVarChar, 50) { Value = cmbStaffRole.Text },
                        new SqlParameter("@active", System.Data.SqlDbType.Bit) { Value = chkStaffActive.Checked });
                }
                else
                {
                    // Chooses between two statements so that an empty hash never overwrites the
                    // stored one.
                    string upd = string.IsNullOrEmpty(hash)
                        ? "UPDATE Users SET FullName = @fullName, Username = @username, Role = @role, IsActive = @active WHERE UserID = @userId"
                        : "UPDATE Users SET FullName = @fullName, Username = @username, PasswordHash = @passwordHash, Role = @role, IsActive = @active WHERE UserID = @userId";
                    var args = new List<SqlParameter>
                    {
                        new("@fullName", System.Data.SqlDbType.NVarChar, 200) { Value = txtStaffName.Text.Trim() },
                        new("@username", System.Data.SqlDbType.NVarChar, 100) { Value = txtStaffUsername.Text.Trim() },
                        new("@role", System.Data.SqlDbType.NVarChar, 50) { Value = cmbStaffRole.Text },
                        new("@active", System.Data.SqlDbType.Bit) { Value = chkStaffActive.Checked },
                        new("@userId", System.Data.SqlDbType.Int) { Value = selectedUserId }
                    };
                    // @passwordHash is added only when the chosen statement references it.
                    if (!string.IsNullOrEmpty(hash)) args.Add(new("@passwordHash", System.Data.SqlDbType.VarChar, 64) { Value = hash });
                    DbHelper.ExecuteNonQuery(upd, args.ToArray());
                }
                // Clearing first puts the form back in new-account mode before the grid reloads,
                // so the next Save is validated as a new account.
                ClearUserForm();
                LoadUsersGrid();
                MessageBox.Show("Staff account saved!", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowOperationError("Could not save staff account", ex); }
        }

        /// <summary>
        /// Returns the form to new-account mode with id 0, empty boxes, the Reception role and the
        /// active box checked, then moves focus to the name box for the next entry.
        /// </summary>
        private void ClearUserForm()
        {
            selectedUserId = 0;
            txtStaffName.Clear(); txtStaffUsername.Clear(); txtStaffPassword.Clear();
            cmbStaffRole.SelectedItem = "Reception"; chkStaffActive.Checked = true;
            txtStaffName.Focus();
        }

        private void BuildSpecialtyFieldsTab(TabPage page)
        {
            var panel = new Panel { Dock = DockStyle.Left, Width = 340, Padding = new Padding(0, 0, 15, 0) };
            int y = 5;
            
            // Specialty Picker with inline Remove button
            panel.Controls.Add(new Label { Text = "Select Specialty:", Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            y += 20;
            cmbFieldSpecialty = new ComboBox { Location = new System.Drawing.Point(0, y), Width = 225, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFieldSpecialty.Items.AddRange(DbHelper.GetAllSpecialties());
            // The first item is selected before the change handler is attached and before the grid
            // exists, so no query runs here; the constructor loads the grid afterwards.
            if (cmbFieldSpecialty.Items.Count > 0) cmbFieldSpecialty.SelectedIndex = 0;
            // Each change of specialty reloads the field grid for the newly chosen name.
            cmbFieldSpecialty.SelectedIndexChanged += (_, _) => LoadSpecialtyFieldsGrid();
            // Remove acts on the specialty currently shown in the picker beside it.
            var delSpecialtyBtn = CreateActionButton("Remove", Color.FromArgb(185, 28, 28), new System.Drawing.Point(232, y - 1), 78);
            delSpecialtyBtn.Height = 26; delSpecialtyBtn.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            delSpecialtyBtn.Click += BtnDelSpecialty_Click;
            panel.Controls.AddRange(new Control[] { cmbFieldSpecialty, delSpecialtyBtn });
            y += 32;

            txtNewSpecialty = new TextBox { Name = "txtNewSpecialty", Location = new System.Drawing.Point(0, y), Width = 225 };
            var addSpecialtyBtn = CreateActionButton("+ Add", Color.FromArgb(15, 23, 42), new System.Drawing.Point(232, y - 1), 78);
            addSpecialtyBtn.Height = 26; addSpecialtyBtn.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            addSpecialtyBtn.Click += BtnAddSpecialty_Click;
            panel.Controls.AddRange(new Control[] { txtNewSpecialty, addSpecialtyBtn });
            y += 36;

            panel.Controls.Add(new Label { Text = "Section (Vitals / Exam):", Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            y += 20;
            cmbFieldSection = new ComboBox { Location = new System.Drawing.Point(0, y), Width = 310, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFieldSection.Items.AddRange(new object[] { "Vitals", "Exam" }); cmbFieldSection.SelectedIndex = 0; panel.Controls.Add(cmbFieldSection);
            y += 34;

            // The label is free text shown on forms, and the key is normalized on save by
            // BtnAddField_Click.
            txtFieldLabel = AddStackedInput(panel, "Field Label (e.g., RBS mg/dL):", ref y);
            txtFieldKey = AddStackedInput(panel, "JSON Key (e.g., rbs_sugar):", ref y);

            panel.Controls.Add(new Label { Text = "Input Control Type:", Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            y += 20;
            cmbFieldInputType = new ComboBox { Location = new System.Drawing.Point(0, y), Width = 310, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFieldInputType.Items.AddRange(new object[] { "Text", "Dropdown", "Multiline" }); cmbFieldInputType.SelectedIndex = 0; panel.Controls.Add(cmbFieldInputType);
            y += 34;

            txtFieldOptions = AddStackedInput(panel, "Dropdown Options (comma separated):", ref y);
            panel.Controls.Add(new Label { Text = "Display Order:", Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            // Accepts 1 to 100 with a default of 10; the grid sorts fields by this value.
            numFieldOrder = new NumericUpDown { Location = new System.Drawing.Point(110, y - 2), Width = 80, Minimum = 1, Maximum = 100, Value = 10 }; panel.Controls.Add(numFieldOrder);
            y += 35;

            var addFieldBtn = CreateActionButton("Add Field", Color.FromArgb(0, 128, 128), new System.Drawing.Point(0, y), 145);
            addFieldBtn.Click += BtnAddField_Click;
            var delFieldBtn = CreateActionButton("Delete Selected", Color.FromArgb(185, 28, 28), new System.Drawing.Point(155, y), 155);
            delFieldBtn.Click += BtnDelField_Click;
            panel.Controls.AddRange(new Control[] { addFieldBtn, delFieldBtn });

            dgvSpecialtyFields = CreateStyledGrid(); dgvSpecialtyFields.Name = "dgvSpecialtyFields";
            page.Controls.Add(dgvSpecialtyFields); page.Controls.Add(panel);
            KeyboardHelper.SetTabSequence(cmbFieldSpecialty, txtNewSpecialty, addSpecialtyBtn, delSpecialtyBtn, cmbFieldSection, txtFieldLabel, txtFieldKey, cmbFieldInputType, txtFieldOptions, numFieldOrder, addFieldBtn, delFieldBtn, dgvSpecialtyFields);
            KeyboardHelper.EnableEnterAsTab(page);
        }

        /// <summary>
        /// Reloads the specialty list into all three specialty boxes and reselects each box's
        /// previous text when it is still present. The null checks let the method run before a
        /// given box has been built.
        /// </summary>
        private void RefreshSpecialtyDropdowns()
        {
            var specialties = DbHelper.GetAllSpecialties();
            if (cmbFieldSpecialty != null)
            {
                var currentText = cmbFieldSpecialty.Text;
                cmbFieldSpecialty.Items.Clear(); cmbFieldSpecialty.Items.AddRange(specialties);
                int idx = cmbFieldSpecialty.Items.IndexOf(currentText);
                // If the old choice is gone, for example after a removal, the first specialty is
                // selected, or none when the list is empty. Setting SelectedIndex raises
                // SelectedIndexChanged when the index changes, so the builders' handlers can
                // reload the grids.
                cmbFieldSpecialty.SelectedIndex = idx >= 0 ? idx : (cmbFieldSpecialty.Items.Count > 0 ? 0 : -1);
            }
            if (cmbDefaultSpecialty != null)
            {
                var curClin = cmbDefaultSpecialty.Text;
                cmbDefaultSpecialty.Items.Clear(); cmbDefaultSpecialty.Items.AddRange(specialties);
                int idx = cmbDefaultSpecialty.Items.IndexOf(curClin);
                cmbDefaultSpecialty.SelectedIndex = idx >= 0 ? idx : (cmbDefaultSpecialty.Items.Count > 0 ? 0 : -1);
            }
            if (cmbMedSpecialty != null)
            {
                var curMed = cmbMedSpecialty.Text;
                cmbMedSpecialty.Items.Clear(); cmbMedSpecialty.Items.Add("All"); cmbMedSpecialty.Items.AddRange(specialties);
                int idx = cmbMedSpecialty.Items.IndexOf(curMed);
                // The medicine filter keeps All at index 0, ahead of the specialties, and falls
                // back to it when the old choice has vanished.
                cmbMedSpecialty.SelectedIndex = idx >= 0 ? idx : 0;
            }
        }

        private void BtnAddSpecialty_Click(object? sender, EventArgs e)
        {
            string sName = txtNewSpecialty.Text.Trim();
            if (string.IsNullOrWhiteSpace(sName)) { MessageBox.Show("Enter a specialty name first.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                // One batch covers three cases. An active duplicate raises error 50001, which
                // arrives here as an exception shown by the catch. An inactive row with the name
                // is reactivated, and otherwise a new row is inserted without an IsActive value.
                DbHelper.ExecuteNonQuery(@"IF EXISTS (SELECT 1 FROM Specialties WHERE SpecialtyName = @name AND IsActive = 1)
                          THROW 50001, 'This specialty is already active.', 1;
                      IF EXISTS (SELECT 1 FROM Specialties WHERE SpecialtyName = @name)
                          UPDATE Specialties SET IsActive = 1 WHERE SpecialtyName = @name;
                      ELSE
                          INSERT INTO Specialties (SpecialtyName) VALUES (@name);",
                    new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 100) { Value = sName });
                // Refreshes the dropdowns before selecting the new name, since SelectedItem only
                // finds items already in the list. The explicit grid reload covers the case where
                // the selected index did not change.
                txtNewSpecialty.Clear(); RefreshSpecialtyDropdowns(); cmbFieldSpecialty.SelectedItem = sName; LoadSpecialtyFieldsGrid();
                MessageBox.Show($"Specialty '{sName}' added. You can now configure its fields.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowOperationError("Could not add specialty", ex); }
        }

        private void BtnDelSpecialty_Click(object? sender, EventArgs e)
        {
            string sName = cmbFieldSpecialty.Text;
            if (string.IsNullOrWhiteSpace(sName)) return;
            // Refuses when the picker holds one item or fewer, so the last active specialty cannot
            // be removed.
            if (cmbFieldSpecialty.Items.Count <= 1)
            { MessageBox.Show("At least one specialty must remain active.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var confirm = MessageBox.Show($"Remove '{sName}' and deactivate its specialty fields?", "Confirm Remove Specialty", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;
            // Opens its own connection, rather than going through DbHelper, so that both
            // statements share one Serializable transaction and take effect together or not at
            // all.
            using var connection = new SqlConnection(DbHelper.GetConnectionString());
            connection.Open();
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Field definitions for the specialty are deleted outright before the specialty
                // itself is deactivated.
                using (var cmd = new SqlCommand("DELETE FROM SpecialtyFields WHERE SpecialtyType = @specialty", connection, transaction))
                { cmd.Parameters.Add("@specialty", SqlDbType.NVarChar, 100).Value = sName; cmd.ExecuteNonQuery(); }
                using (var cmd = new SqlCommand("UPDATE Specialties SET IsActive = 0 WHERE SpecialtyName = @specialty AND IsActive = 1", connection, transaction))
                { cmd.Parameters.Add("@specialty", SqlDbType.NVarChar, 100).Value = sName; if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The selected specialty is no longer active."); }
                // Commits before refreshing, so the reloaded lists no longer contain the name and
                // the picker moves to the first remaining specialty.
                transaction.Commit(); RefreshSpecialtyDropdowns(); LoadSpecialtyFieldsGrid();
                MessageBox.Show($"Specialty '{sName}' removed from active lists.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { transaction.Rollback(); ShowOperationError("Could not remove specialty", ex); }
        }

        private void LoadSpecialtyFieldsGrid()
        {
            // Returns early when the grid has not been built yet or no specialty is selected, as
            // can happen during construction or with an empty list.
            if (dgvSpecialtyFields == null || cmbFieldSpecialty.SelectedIndex < 0) return;
            try
            {
                // Rows are sorted by SortOrder, the value numFieldOrder sets. FieldID is selected
                // for BtnDelField_Click and hidden after binding.
                const string sql = @"SELECT FieldID, SectionName AS [Section], FieldLabel AS [Label], FieldKey AS [Key],
                             InputType AS [Type], DropdownOptions AS [Options], SortOrder AS [Order]
                      FROM SpecialtyFields WHERE SpecialtyType = @specialty ORDER BY SortOrder";
                dgvSpecialtyFields.DataSource = DbHelper.ExecuteQuery(sql, new SqlParameter("@specialty", System.Data.SqlDbType.NVarChar, 100) { Value = cmbFieldSpecialty.Text });
                if (dgvSpecialtyFields.Columns.Contains("FieldID")) dgvSpecialtyFields.Columns["FieldID"]!.Visible = false;
            }
            catch (Exception ex) { ShowOperationError("Could not load specialty fields", ex); }
        }

        private void BtnAddField_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtFieldLabel.Text) || string.IsNullOrWhiteSpace(txtFieldKey.Text)) { MessageBox.Show("Field Label and JSON Key are required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                const string sql = @"INSERT INTO SpecialtyFields (SpecialtyType, SectionName, FieldLabel, FieldKey, InputType, DropdownOptions, SortOrder)
                      VALUES (@specialty, @section, @label, @key, @type, @options, @order)";
                DbHelper.ExecuteNonQuery(sql,
                    new SqlParameter("@specialty", System.Data.SqlDbType.NVarChar, 100) { Value = cmbFieldSpecialty.Text },
                    new SqlParameter("@section", System.Data.SqlDbType.NVarChar, 50) { Value = cmbFieldSection.Text },
                    new SqlParameter("@label", System.Data.SqlDbType.NVarChar, 200) { Value = txtFieldLabel.Text.Trim() },
                    new SqlParameter("@key", System.Data.SqlDbType.NVarChar, 100) { Value = txtFieldKey.Text.Trim().ToLowerInvariant().Replace(" ", "_") },
                    new SqlParameter("@type", System.Data.SqlDbType.NVarChar, 30) { Value = cmbFieldInputType.Text },
                    new SqlParameter("@options", System.Data.SqlDbType.NVarChar, -1) { Value = string.IsNullOrWhiteSpace(txtFieldOptions.Text) ? DBNull.Value : txtFieldOptions.Text.Trim() },
                    new SqlParameter("@order", System.Data.SqlDbType.Int) { Value = (int)numFieldOrder.Value });
                // Section, type and order keep their values, so several fields can be added in a
                // row.
                txtFieldLabel.Clear(); txtFieldKey.Clear(); txtFieldOptions.Clear(); LoadSpecialtyFieldsGrid();
                MessageBox.Show("Custom field added. Refresh Vitals or Consultation to load it.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowOperationError("Could not add specialty field", ex); }
        }

        private void BtnDelField_Click(object? sender, EventArgs e)
        {
            // Acts on the grid's current row; nothing happens when the grid is empty or the hidden
            // FieldID cell is null.
            if (dgvSpecialtyFields.CurrentRow is not { } row || row.Cells["FieldID"].Value == null) return;
            int id = Convert.ToInt32(row.Cells["FieldID"].Value);
            // The id is read before the confirmation dialog, so the row deleted is the one that
            // was current when the button was pressed.
            if (MessageBox.Show("Remove this specialty field?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { DbHelper.ExecuteNonQuery("DELETE FROM SpecialtyFields WHERE FieldID = @id", new SqlParameter("@id", System.Data.SqlDbType.Int) { Value = id }); LoadSpecialtyFieldsGrid(); }
            catch (Exception ex) { ShowOperationError("Could not delete specialty field", ex); }
        }

        private void BuildMedicinesTab(TabPage page)
        {
            var panel = new Panel { Dock = DockStyle.Left, Width = 340, Padding = new Padding(0, 0, 15, 0) };
            int y = 5; panel.Controls.Add(new Label { Text = "Specialty Filter:", Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            y += 20; cmbMedSpecialty = new ComboBox { Location = new System.Drawing.Point(0, y), Width = 310, DropDownStyle = ComboBoxStyle.DropDownList };
            // All comes first, matching the fallback in RefreshSpecialtyDropdowns. The change
            // handler is attached after the initial selection, so the constructor's
            // LoadMedicinesGrid performs the first load.
            cmbMedSpecialty.Items.Add("All"); cmbMedSpecialty.Items.AddRange(DbHelper.GetAllSpecialties()); cmbMedSpecialty.SelectedIndex = 0; panel.Controls.Add(cmbMedSpecialty);
            cmbMedSpecialty.SelectedIndexChanged += (_, _) => LoadMedicinesGrid();
            y += 35;

            txtMedName = AddStackedInput(panel, "Medicine Name (e.g., Tab. Dolo 650):", ref y);
            txtMedDosage = AddStackedInput(panel, "Default Dosage (e.g., 1-0-1):", ref y);
            
            panel.Controls.Add(new Label { Text = "Timing:", Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            // DropDown style, unlike the other lists, lets the user type a timing that is not
            // among the suggestions; BtnAddMed_Click trims whatever text is there.
            y += 20; cmbMedTiming = new ComboBox { Location = new System.Drawing.Point(0, y), Width = 310, DropDownStyle = ComboBoxStyle.DropDown };
            cmbMedTiming.Items.AddRange(new object[] { "After Food", "Before Food", "Before Breakfast", "At Bedtime", "SOS" }); cmbMedTiming.SelectedIndex = 0; panel.Controls.Add(cmbMedTiming);
            y += 35;

            txtMedDuration = AddStackedInput(panel, "Default Duration (e.g., 5 Days):", ref y);
            txtMedInstructions = AddStackedInput(panel, "Instructions:", ref y);

            var addMedBtn = CreateActionButton("Save Medicine", Color.FromArgb(0, 128, 128), new System.Drawing.Point(0, y + 5), 150);
            addMedBtn.Click += BtnAddMed_Click;
            var delMedBtn = CreateActionButton("Delete Selected", Color.FromArgb(185, 28, 28), new System.Drawing.Point(160, y + 5), 150);
            delMedBtn.Click += BtnDelMed_Click;
            panel.Controls.AddRange(new Control[] { addMedBtn, delMedBtn });

            dgvMedicines = CreateStyledGrid(); dgvMedicines.Name = "dgvMedicines";
            page.Controls.Add(dgvMedicines); page.Controls.Add(panel);
            KeyboardHelper.SetTabSequence(cmbMedSpecialty, txtMedName, txtMedDosage, cmbMedTiming, txtMedDuration, txtMedInstructions, addMedBtn, delMedBtn, dgvMedicines);
            KeyboardHelper.EnableEnterAsTab(page);
        }

        private void LoadMedicinesGrid()
        {
            try {
                // With All as the filter, the first condition is true and every template is
                // listed. Otherwise the query lists the chosen specialty's templates plus those
                // tagged All; filtering on Pediatrics, for example, shows rows whose SpecialtyType
                // is Pediatrics or All.
                const string sql = @"SELECT TemplateID, SpecialtyType AS [Specialty], MedicineName AS [Medicine], Dosage, Timing, Duration, Instructions
                      FROM MedicineTemplates WHERE @specialty = 'All' OR SpecialtyType IN ('All', @specialty) ORDER BY MedicineName";
                dgvMedicines.DataSource = DbHelper.ExecuteQuery(sql, new SqlParameter("@specialty", System.Data.SqlDbType.NVarChar, 100) { Value = cmbMedSpecialty.Text });
                if (dgvMedicines.Columns.Contains("TemplateID")) dgvMedicines.Columns["TemplateID"]!.Visible = false;
            } catch (Exception ex) { ShowOperationError("Could not load medicine templates", ex); }
        }

        private void BtnAddMed_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtMedName.Text)) { MessageBox.Show("Medicine Name is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                const string sql = @"INSERT INTO MedicineTemplates (SpecialtyType, MedicineName, Dosage, Timing, Duration, Instructions)
                      VALUES (@specialty, @name, @dosage, @timing, @duration, @instructions)";
                // The template takes the filter's current text as its specialty, so saving while
                // the filter shows All creates a template that appears under every filter.
                DbHelper.ExecuteNonQuery(sql,
                    new SqlParameter("@specialty", System.Data.SqlDbType.NVarChar, 100) { Value = cmbMedSpecialty.Text },
                    new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 200) { Value = txtMedName.Text.Trim() },
                    new SqlParameter("@dosage", System.Data.SqlDbType.NVarChar, 100) { Value = txtMedDosage.Text.Trim() },
                    new SqlParameter("@timing", System.Data.SqlDbType.NVarChar, 100) { Value = cmbMedTiming.Text.Trim() },
                    new SqlParameter("@duration", System.Data.SqlDbType.NVarChar, 100) { Value = txtMedDuration.Text.Trim() },
                    new SqlParameter("@instructions", System.Data.SqlDbType.NVarChar, 500) { Value = txtMedInstructions.Text.Trim() });
                // Timing keeps its selection between saves, while the other inputs are cleared.
                txtMedName.Clear(); txtMedDosage.Clear(); txtMedDuration.Clear(); txtMedInstructions.Clear(); LoadMedicinesGrid();
            } catch (Exception ex) { ShowOperationError("Could not save medicine template", ex); }
        }

        private void BtnDelMed_Click(object? sender, EventArgs e)
        {
            // Acts on the grid's current row and returns when the grid is empty or the hidden
            // TemplateID cell is null; the id is captured before the confirmation dialog.
            if (dgvMedicines.CurrentRow is not { } row || row.Cells["TemplateID"].Value == null) return;
            int id = Convert.ToInt32(row.Cells["TemplateID"].Value);
            if (MessageBox.Show("Delete the selected medicine template?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { DbHelper.ExecuteNonQuery("DELETE FROM MedicineTemplates WHERE TemplateID = @id", new SqlParameter("@id", System.Data.SqlDbType.Int) { Value = id }); LoadMedicinesGrid(); }
            catch (Exception ex) { ShowOperationError("Could not delete medicine template", ex); }
        }

        /// <summary>
        /// Adds a bold label at (x, y) and a text box 215 pixels to its right, raised 3 pixels. It
        /// then moves y down by 40, or by 78 for a 65-pixel multiline box, so the caller's next row
        /// starts below.
        /// </summary>
        private TextBox AddLabeledTextBox(Control parent, string label, int x, ref int y, int width, bool multiline = false)
        {
            var lbl = new Label { Text = label, Location = new System.Drawing.Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            var tb = new TextBox { Location = new System.Drawing.Point(x + 215, y - 3), Width = width, Multiline = multiline, Height = multiline ? 65 : 27 };
            parent.Controls.AddRange(new Control[] { lbl, tb });
            y += multiline ? 78 : 40; return tb;
        }

        /// <summary>
        /// Stacks the label above a 310-pixel box that sits 20 pixels lower, and leaves y 53 pixels
        /// below where it started; for example, 10 becomes 63.
        /// </summary>
        private TextBox AddStackedInput(Control parent, string label, ref int y)
        {
            var lbl = new Label { Text = label, Location = new System.Drawing.Point(0, y), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            y += 20; var tb = new TextBox { Location = new System.Drawing.Point(0, y), Width = 310 };
            parent.Controls.AddRange(new Control[] { lbl, tb }); y += 33; return tb;
        }

        /// <summary>
        /// Creates a flat, borderless button 36 pixels high with white bold text. Callers supply
        /// position, width and colour and attach their own Click handler, and the specialty buttons
        /// then shrink it to 26.
        /// </summary>
        private static Button CreateActionButton(string text, Color background, System.Drawing.Point location, int width)
        {
            var btn = new Button { Text = text, Location = location, Size = new System.Drawing.Size(width, 36), FlatStyle = FlatStyle.Flat, BackColor = background, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderSize = 0; return btn;
        }

        /// <summary>
        /// Every grid is read-only with single full-row selection, so CurrentRow is the one record
        /// that the load and delete handlers act on. Fill docking relies on the side panel being
        /// added after the grid.
        /// </summary>
        private static DataGridView CreateStyledGrid()
        {
            return new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, ColumnHeadersHeight = 32, RowTemplate = { Height = 28 } };
        }

        /// <summary>
        /// Shows the action name followed by the exception message; for example, adding an active
        /// duplicate shows "Could not add specialty: This specialty is already active."
        /// </summary>
        private void ShowOperationError(string operation, Exception exception)
        {
            MessageBox.Show(operation + ": " + exception.Message, "Masters Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
