// -------------------------------------------------------------------------
//  VelraRo  -  Reception Desk
//
//  LAYOUT:
//    [ Patient Registration  (left panel, fixed width, scrollable)
//          Mobile -------------- Search
//          Existing family members list
//          Name
//          Gender  / Date of Birth
//          Age (Years)          / Age label - auto updates from Date of Birth
//          Visit Type
//          Registration Fee, Payment Mode (front-desk path)
//          [ Register & Generate Token ]
//          [ Print Patient Header ]                                   ]
//                          ||
//    [ Today's Live Queue  (main panel, fills remaining space) ]
//          - Header + status line + a "Refresh Now" button
//          - Queue DataGridView with Age and Gender columns
// -------------------------------------------------------------------------

using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace VelraRo
{
    /// <summary>
    /// Reception screen. The left panel finds patients by mobile number and registers a visit,
    /// creating the patient if needed, with the patient and queue rows written in one database
    /// transaction. The right panel is a grid of today's tokens that reloads every three seconds
    /// and supplies the rows for the patient-header print preview. Form state lives in the controls
    /// plus selectedPatientId. Slip data is copied into the print fields before the preview renders
    /// it.
    /// </summary>
    public class ReceptionControl : UserControl
    {
        // ---------------------------------------------------------------------
        // Controls - built once in InitializeComponent()
        // ---------------------------------------------------------------------
        private readonly Panel pnlRegister = new();
        private readonly Panel pnlQueue = new();
        private readonly Panel pnlQueueHeader = new();

        private readonly TextBox txtMobile = new();
        private readonly Button btnSearchMobile = new();
        private readonly ListBox lstFamily = new();
        private readonly TextBox txtFullName = new();
        private readonly ComboBox cmbGender = new();
        private readonly DateTimePicker dtpDOB = new();
        private readonly NumericUpDown numAgeYears = new();
        private readonly Label lblCalculatedAge = new();
        private readonly ComboBox cmbVisitType = new();
        private readonly Button btnGenerateToken = new();
        private readonly Button btnPrintSlip = new();
        private readonly CheckBox chkAutoPrintSlip = new();
        private readonly Panel pnlFrontDeskFee = new();
        private readonly NumericUpDown numRegFee = new();
        private readonly ComboBox cmbRegPayMode = new();
        private readonly Label lblQueueHeader = new();
        private readonly Label lblQueueStatus = new();
        private readonly Button btnRefreshQueue = new();
        private readonly DataGridView dgvQueue = new();
        /// <summary>
        /// A Forms timer, so Tick runs on the UI thread and can rebind the grid directly. Its
        /// interval and handler are set in InitializeComponent, and it is started at the end of the
        /// constructor, after the first queue load.
        /// </summary>
        private readonly System.Windows.Forms.Timer tmrLiveSync = new();

        // ---------------------------------------------------------------------
        // State
        // ---------------------------------------------------------------------
        private int selectedPatientId;
        /// <summary>
        /// Set while LoadTodayQueue runs, so an overlapping call from a timer tick or the Refresh
        /// button returns at once instead of rebinding the grid mid-load.
        /// </summary>
        private bool isLoadingQueue;
        /// <summary>
        /// Lets ClearForm empty the mobile box without txtMobile_TextChanged also running its own
        /// reset of the family list and selection.
        /// </summary>
        private bool isClearingForm;
        /// <summary>
        /// Breaks the age/DOB feedback loop. UpdateAgeLabel sets it while writing the age box, so
        /// numAgeYears_ValueChanged does not recompute the DOB. numAgeYears_ValueChanged sets it
        /// while writing the picker.
        /// </summary>
        private bool isUpdatingDob;

        /// <summary>
        /// Slip values copied by PrintPatientHeaderSlip and read by Pd_PrintPatientHeaderPage,
        /// because the PrintPage handler receives no patient arguments. They keep the last slip's
        /// data until the next print call, and the name is stored upper-cased.
        /// </summary>
        private string printToken    = string.Empty;
        private string printUhid     = string.Empty;
        private string printName     = string.Empty;
        private string printAgeGender = string.Empty;
        private string printMobile   = string.Empty;
        private string printVisitType = string.Empty;

        // =====================================================================
        // Constructor
        // =====================================================================
        public ReceptionControl()
        {
            // Must run first: it creates the layout and sets numRegFee.Maximum, which the clamp
            // below relies on.
            InitializeComponent();

            var (feeAmount, feeMode) = DbHelper.GetFeeSettings();
            // The fee panel is shown only when the stored fee mode is exactly "FrontDesk" and the
            // signed-in role is Reception or Admin, compared case-insensitively.
            // RegisterPatientAndCreateQueueEntry later reads this visibility to decide whether a
            // fee and payment are recorded.
            bool frontDeskFee = feeMode == "FrontDesk"
                && (UserSession.Role.Equals("Reception", StringComparison.OrdinalIgnoreCase)
                    || UserSession.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase));
            pnlFrontDeskFee.Visible = frontDeskFee;
            // NumericUpDown throws when Value is outside Minimum..Maximum, so the stored fee is
            // clamped to 0..100000 first. For example, a stored 150000 shows as 100000, and a
            // negative amount shows as 0.
            numRegFee.Value = Math.Min(Math.Max(feeAmount, numRegFee.Minimum), numRegFee.Maximum);
            // Defaults the payment mode to the first item, Cash.
            cmbRegPayMode.SelectedIndex = 0;

            // Today is the latest selectable birth date, so every later assignment to Value must
            // be today or earlier.
            dtpDOB.MaxDate = DateTime.Today;
            dtpDOB.Format = DateTimePickerFormat.Custom;
            dtpDOB.CustomFormat = "dd-MM-yyyy";
            // Default birth date five years back. The ValueChanged handler is attached only after
            // this assignment, so no age update fires here. The explicit UpdateAgeLabel call at
            // the end of the constructor brings the age box and label into line.
            dtpDOB.Value = DateTime.Today.AddYears(-5);
            // Workflow tab order: mobile/search -> name -> gender -> DOB -> age ->
            // visit type -> fee -> payment -> register.
            dtpDOB.ValueChanged += dtpDOB_ValueChanged;
            dtpDOB.Enter += dtpDOB_Enter;

            KeyboardHelper.SetTabSequence(
                txtMobile,          // 1  Mobile
                btnSearchMobile,    // 2  Search
                lstFamily,          // 3  Family Members (existing patients for this mobile)
                txtFullName,        // 4  Name
                cmbGender,          // 5  Gender
                dtpDOB,             // 6  DOB
                numAgeYears,        // 7  Age (auto-filled from DOB)
                cmbVisitType,       // 8  Visit Type (New / FollowUp)
                chkAutoPrintSlip,   // 9  Auto-print on Token (checkbox)
                numRegFee,          // 10 Front-desk fee
                cmbRegPayMode,      // 11 Payment Mode
                btnGenerateToken,   // 12 Register & Generate Token
                dgvQueue,           // 13 Today's Queue
                btnPrintSlip        // 14 Print
            );
            KeyboardHelper.EnableEnterAsTab(this);

            // Focus is deferred to Load because a control cannot take focus before it has been
            // created and shown.
            Load += (_, _) => txtMobile.Focus();

            cmbGender.SelectedIndex = 0;
            cmbVisitType.SelectedIndex = 0;
            // Syncs the age box and label with the five-year default DOB, which was set before the
            // ValueChanged handler existed. Until this call the box still shows 0.
            UpdateAgeLabel();
            // The first load runs before the timer starts, so the grid fills immediately instead
            // of after the first 3-second tick.
            LoadTodayQueue();
            tmrLiveSync.Start();
        }

        // =====================================================================
        // Build the whole screen as plain controls inside this UserControl.
        // The Queue panel fills the space beside the registration panel.
        // =====================================================================
        private void InitializeComponent()
        {
            SuspendLayout();

            Name = nameof(ReceptionControl);
            Size = new Size(1040, 680);
            // Clinic pastel background.
            BackColor = Color.FromArgb(241, 245, 249); // #F1F5F9
            MinimumSize = new Size(800, 500);

            pnlQueue.Name = nameof(pnlQueue);
            pnlQueue.Dock = DockStyle.Fill;
            pnlQueue.BackColor = Color.White;
            pnlQueue.Padding = new Padding(20);

            pnlRegister.Name = nameof(pnlRegister);
            pnlRegister.Dock = DockStyle.Left;
            pnlRegister.Width = 380;
            pnlRegister.BackColor = Color.White;
            pnlRegister.Padding = new Padding(20);
            pnlRegister.AutoScroll = true;

            dtpDOB.Format = DateTimePickerFormat.Custom;
            dtpDOB.CustomFormat = "dd-MM-yyyy";
            dtpDOB.MaxDate = DateTime.Today;
            dtpDOB.Value = DateTime.Today;

            numAgeYears.Minimum = 0;
            numAgeYears.Maximum = 120;
            numAgeYears.ValueChanged += numAgeYears_ValueChanged;

            BuildRegistrationForm();
            BuildQueuePanel();

            Controls.Add(pnlQueue);
            Controls.Add(pnlRegister);

            // Live-refresh timer.
            tmrLiveSync.Interval = 3000;
            tmrLiveSync.Tick += tmrLiveSync_Tick;
            Disposed += (_, _) => tmrLiveSync.Dispose();

            ResumeLayout(false);
        }

        // ---------------------
        // Registration panel (left)
        // ---------------------
        private void BuildRegistrationForm()
        {
            // --- Title ---
            var lblTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42), // Slate900
                Location = new Point(20, 18),
                Text = "Patient Registration"
            };
            pnlRegister.Controls.Add(lblTitle);

            // --- Mobile + Search ---
            AddFieldLabel("Mobile Number (10 digits)", 66);

            txtMobile.Name = nameof(txtMobile);
            txtMobile.Location = new Point(20, 91);
            txtMobile.Size = new Size(215, 27);
            // The 10-character limit matches IsValidMobile and the VarChar(10) parameters used by
            // the search and the insert.
            txtMobile.MaxLength = 10;
            // Any edit to the number discards the earlier search result; see
            // txtMobile_TextChanged.
            txtMobile.TextChanged += txtMobile_TextChanged;
            pnlRegister.Controls.Add(txtMobile);

            btnSearchMobile.Name = nameof(btnSearchMobile);
            btnSearchMobile.Text = "Search";
            btnSearchMobile.Location = new Point(243, 89);
            btnSearchMobile.Size = new Size(97, 31);
            btnSearchMobile.Click += btnSearchMobile_Click;
            pnlRegister.Controls.Add(btnSearchMobile);

            // --- Family member picker ---
            AddFieldLabel("Existing family members", 130);

            lstFamily.Name = nameof(lstFamily);
            lstFamily.Location = new Point(20, 155);
            lstFamily.Size = new Size(320, 65);
            // Picking an entry loads that patient into the form and switches the visit type to
            // FollowUp.
            lstFamily.SelectedIndexChanged += lstFamily_SelectedIndexChanged;
            pnlRegister.Controls.Add(lstFamily);

            // --- Full Name ---
            AddFieldLabel("Patient Full Name", 230);
            ConfigureTextBox(txtFullName, nameof(txtFullName), "Patient name",
                top: 255);

            // --- Gender + DOB ---
            AddFieldLabel("Gender", 294);
            // Gender items are matched by text in SetComboBoxValue, which falls back to "Other"
            // when a stored gender is not in this list.
            ConfigureComboBox(cmbGender, nameof(cmbGender),
                ["Male", "Female", "Other"], top: 319);

            AddFieldLabel("Date of Birth", 358);
            dtpDOB.Name = nameof(dtpDOB);
            dtpDOB.Location = new Point(20, 383);
            dtpDOB.Size = new Size(180, 27);
            pnlRegister.Controls.Add(dtpDOB);

            // Age (Years) - editable, typing it back-calculates and syncs the DOB picker.
            pnlRegister.Controls.Add(new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(215, 358),
                Text = "Age (Years)"
            });

            numAgeYears.Name = nameof(numAgeYears);
            // The 0..120 range and the ValueChanged handler for the age box were set in
            // InitializeComponent. Here it only gets its place beside the DOB picker.
            numAgeYears.Location = new Point(215, 383);
            numAgeYears.Size = new Size(75, 27);
            pnlRegister.Controls.Add(numAgeYears);

            // Calculated-age label (refreshed from the DOB)
            lblCalculatedAge.Name = nameof(lblCalculatedAge);
            lblCalculatedAge.AutoSize = true;
            lblCalculatedAge.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            lblCalculatedAge.ForeColor = Color.FromArgb(0, 128, 128);
            lblCalculatedAge.Location = new Point(20, 416);
            // Placeholder text only; UpdateAgeLabel replaces it during construction.
            lblCalculatedAge.Text = "Age: 0 Years";
            pnlRegister.Controls.Add(lblCalculatedAge);

            // --- Visit Type ---
            AddFieldLabel("Visit Type", top: 450);
            // lstFamily_SelectedIndexChanged selects "FollowUp" by exact text, and the chosen text
            // is saved as the VisitType column.
            ConfigureComboBox(cmbVisitType, nameof(cmbVisitType),
                ["New", "FollowUp"], top: 475);

            // --- Front-desk fee (optional) ---
            pnlFrontDeskFee.Name = nameof(pnlFrontDeskFee);
            // Visibility is decided in the constructor from the fee settings and the role. That
            // same visibility also decides what the queue insert records for fee and payment.
            pnlFrontDeskFee.Location = new Point(20, 515);
            pnlFrontDeskFee.Size = new Size(320, 65);
            pnlFrontDeskFee.BackColor = Color.White;

            pnlFrontDeskFee.Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(0, 0),
                Text = "Fee (₹)"
            });
            numRegFee.Name = nameof(numRegFee);
            // Set here, before the constructor clamps the stored fee into range. Minimum stays at
            // the NumericUpDown default of 0.
            numRegFee.Maximum = 100000;
            numRegFee.DecimalPlaces = 2;
            numRegFee.Location = new Point(0, 24);
            numRegFee.Size = new Size(125, 27);
            pnlFrontDeskFee.Controls.Add(numRegFee);

            cmbRegPayMode.Name = nameof(cmbRegPayMode);
            cmbRegPayMode.DropDownStyle = ComboBoxStyle.DropDownList;
            // "Pending" is treated as unpaid when saving: the row gets Pending status, Cash as the
            // mode and no receipt number. Index 0, Cash, is the default.
            cmbRegPayMode.Items.AddRange(["Cash", "UPI", "Card", "Pending"]);
            cmbRegPayMode.Location = new Point(140, 24);
            cmbRegPayMode.Size = new Size(180, 27);
            pnlFrontDeskFee.Controls.Add(cmbRegPayMode);
            pnlRegister.Controls.Add(pnlFrontDeskFee);

            // --- Buttons - Register & Generate Token, Print Patient Header ---
            btnGenerateToken.Name = nameof(btnGenerateToken);
            btnGenerateToken.Text = "Register & Generate Token";
            btnGenerateToken.Location = new Point(20, 590);
            btnGenerateToken.Size = new Size(320, 42);
            btnGenerateToken.BackColor = Color.FromArgb(0, 128, 128); // Teal
            btnGenerateToken.ForeColor = Color.White;
            btnGenerateToken.FlatStyle = FlatStyle.Flat;
            btnGenerateToken.FlatAppearance.BorderSize = 0;
            btnGenerateToken.Click += btnGenerateToken_Click;
            pnlRegister.Controls.Add(btnGenerateToken);

            // When checked, a successful registration opens the header preview for the newly
            // issued token.
            chkAutoPrintSlip.Name = nameof(chkAutoPrintSlip);
            chkAutoPrintSlip.Text = "Auto-print on Token";
            chkAutoPrintSlip.AutoSize = true;
            chkAutoPrintSlip.Location = new Point(20, 638);
            pnlRegister.Controls.Add(chkAutoPrintSlip);

            btnPrintSlip.Name = nameof(btnPrintSlip);
            btnPrintSlip.Text = "Print Patient Header";
            btnPrintSlip.Location = new Point(20, 670);
            btnPrintSlip.Size = new Size(320, 40);
            btnPrintSlip.BackColor = Color.FromArgb(51, 65, 85);  // Slate700
            btnPrintSlip.ForeColor = Color.White;
            btnPrintSlip.FlatStyle = FlatStyle.Flat;
            btnPrintSlip.FlatAppearance.BorderSize = 0;
            // Prints from the row currently selected in the queue grid, not from the values in the
            // form.
            btnPrintSlip.Click += btnPrintSlip_Click;
            pnlRegister.Controls.Add(btnPrintSlip);
        }

        // ---------------------
        // Queue panel (right / fills the rest)
        // ---------------------
        private void BuildQueuePanel()
        {
            // --- Dock.Top header bar: Today's Live Queue title + Refresh Now button ---
            pnlQueueHeader.Name = nameof(pnlQueueHeader);
            pnlQueueHeader.Dock = DockStyle.Top;
            pnlQueueHeader.Height = 64;

            lblQueueHeader.Name = nameof(lblQueueHeader);
            lblQueueHeader.AutoSize = true;
            lblQueueHeader.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            lblQueueHeader.ForeColor = Color.FromArgb(15, 23, 42);
            lblQueueHeader.Location = new Point(0, 0);
            lblQueueHeader.Text = "Today's Live Queue";

            btnRefreshQueue.Name = nameof(btnRefreshQueue);
            btnRefreshQueue.Text = "Refresh Now";
            btnRefreshQueue.Size = new Size(110, 32);
            btnRefreshQueue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRefreshQueue.Click += btnRefreshQueue_Click;

            lblQueueStatus.Name = nameof(lblQueueStatus);
            lblQueueStatus.AutoSize = false;
            lblQueueStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblQueueStatus.Font = new Font("Segoe UI", 9);
            lblQueueStatus.Location = new Point(0, 34);
            lblQueueStatus.Size = new Size(500, 24);
            // Initial text only; every load replaces it with the last-updated time or an error
            // message.
            lblQueueStatus.Text = "Queue refreshes automatically every 3 seconds.";

            pnlQueueHeader.Controls.Add(lblQueueHeader);
            pnlQueueHeader.Controls.Add(lblQueueStatus);
            pnlQueueHeader.Controls.Add(btnRefreshQueue);

            // Keep the Refresh button pinned to the right edge as the window resizes.
            pnlQueueHeader.SizeChanged += (_, _) =>
                btnRefreshQueue.Location = new Point(
                    Math.Max(0, pnlQueueHeader.ClientSize.Width - btnRefreshQueue.Width), 0);

            // --- DataGridView - fills everything below the header bar ---
            dgvQueue.Name = nameof(dgvQueue);
            // Added to pnlQueue before the Top-docked header. WinForms docks from the back of the
            // z-order, that is, the later-added header first, so the header takes its 64 pixels
            // and the grid fills what remains.
            dgvQueue.Dock = DockStyle.Fill;
            // The grid only displays rows: it is read-only, with no add or delete rows, and is
            // rebound from the database on every refresh.
            dgvQueue.ReadOnly = true;
            dgvQueue.AllowUserToAddRows = false;
            dgvQueue.AllowUserToDeleteRows = false;
            // Full-row, single selection, so CurrentRow identifies exactly one token for printing
            // and for re-selection after a refresh.
            dgvQueue.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvQueue.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvQueue.MultiSelect = false;
            dgvQueue.RowHeadersVisible = false;
            dgvQueue.BackgroundColor = Color.White;
            dgvQueue.BorderStyle = BorderStyle.None;

            pnlQueue.Controls.Add(dgvQueue);
            pnlQueue.Controls.Add(pnlQueueHeader);
        }

        // =====================================================================
        // Small layout helpers
        // =====================================================================
        private void AddFieldLabel(string text, int top)
        {
            // Field captions share the left edge 20 and a bold 9-point font. Callers pass a top
            // that sits 25 pixels above the matching input.
            pnlRegister.Controls.Add(new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85), // Slate700
                Location = new Point(20, top),
                Text = text
            });
        }

        private void ConfigureTextBox(TextBox textBox, string name, string placeholder, int top)
        {
            textBox.Name = name;
            textBox.Location = new Point(20, top);
            textBox.Size = new Size(320, 27);
            pnlRegister.Controls.Add(textBox);
        }

        private void ConfigureComboBox(ComboBox comboBox, string name, string[] items, int top)
        {
            comboBox.Name = name;
            comboBox.Location = new Point(20, top);
            comboBox.Size = new Size(320, 27);
            // DropDownList prevents free typing, so the saved Gender and VisitType text is always
            // one of the listed items.
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Items.AddRange(items);
            // Selecting the first item means the combo box never starts empty.
            comboBox.SelectedIndex = 0;
            pnlRegister.Controls.Add(comboBox);
        }

        // Age text:
        //   future DOB     -> "0 Years"
        //   < 1 month      -> "Newborn (< 1 Month)"
        //   < 2 years      -> X Months (or 1 Month)
        //   2 years and +  -> X Years
        // Shared by registration, queue and print slip so age is always calculated the same way.
        public static string CalculateAgeText(DateTime dob)
        {
            // Age is measured against the local date only; time of day plays no part.
            DateTime today = DateTime.Today;
            // A future date would give negative values, so it short-circuits to "0 Years".
            if (dob.Date > today) return "0 Years";

            // Whole years: subtract the calendar years, then take one off if this year's birthday
            // has not arrived yet. Example: born on the 20th of a month, today the 10th of that
            // month ten years later. Today minus ten years is the 10th, which is before the birth
            // date, so years becomes 9.
            int years = today.Year - dob.Year;
            if (dob.Date > today.AddYears(-years)) years--;

            // Two years and older are always shown in years; only younger children fall through to
            // the month count.
            if (years >= 2) return $"{years} Years";

            // Under two years, count whole months: the calendar month difference, minus one if
            // today's day of the month is before the birth day. Example: born on the 25th, today
            // the 15th, 14 calendar months later gives 14 - 1 = 13, so "13 Months".
            int totalMonths = (today.Year - dob.Year) * 12 + today.Month - dob.Month;
            if (today.Day < dob.Day) totalMonths--;

            // Exactly one month reads "1 Month". Zero months falls through to Newborn; for
            // example, born on the 25th of last month with today the 15th gives 1 - 1 = 0.
            if (totalMonths > 0)
                return $"{totalMonths} {(totalMonths == 1 ? "Month" : "Months")}";

            return "Newborn (< 1 Month)";
        }

        // =====================================================================
        // Age/DOB
        // =====================================================================
        private void dtpDOB_Enter(object? sender, EventArgs e)
        {
            // Sends the Home key to the picker so editing starts at its first segment.
            // Deferred with BeginInvoke so the control's own focus handling has finished first.
            BeginInvoke(new Action(() => SendKeys.Send("{HOME}")));
        }

        private void dtpDOB_ValueChanged(object? sender, EventArgs e) => UpdateAgeLabel();

        private void numAgeYears_ValueChanged(object? sender, EventArgs e)
        {
            // Returns when the change came from UpdateAgeLabel, so a DOB-driven age update never
            // snaps the DOB back to an exact-years date.
            if (isUpdatingDob) return;
            isUpdatingDob = true;
            try
            {
                int years = (int)numAgeYears.Value;
                // Typing an age sets the DOB to today minus that many years, keeping today's day
                // and month. Example: 30 gives the same day and month, 30 years back.
                DateTime candidate = DateTime.Today.AddYears(-years);
                // Only sync the DOB when the back-calculated date fits the picker's range.
                if (candidate >= dtpDOB.MinDate && candidate <= dtpDOB.MaxDate)
                {
                    // Setting the picker raises ValueChanged, which runs UpdateAgeLabel and
                    // rewrites the label. The next line then overwrites that text. No event fires
                    // if the picker already holds this date.
                    dtpDOB.Value = candidate;
                    // The label reads "Age: N Years" even for 0 or 1, where CalculateAgeText would
                    // show months or Newborn.
                    lblCalculatedAge.Text = $"Age: {years} Years";   // reflect the exact number typed
                }
            }
            finally { isUpdatingDob = false; }
        }

        private void UpdateAgeLabel()
        {
            DateTime dob = dtpDOB.Value.Date;
            // Same whole-year rule as CalculateAgeText, kept as an integer for the age box.
            int years = DateTime.Today.Year - dob.Year;
            if (dob > DateTime.Today.AddYears(-years)) years--;

            // While set, the write to numAgeYears below does not trigger a DOB back-calculation.
            isUpdatingDob = true;
            try
            {
                // Clamped to the box's 0..120 range because NumericUpDown throws on out-of-range
                // values. A DOB 130 years back shows 120 in the box, while the label still says
                // 130 Years.
                numAgeYears.Value = Math.Min(Math.Max(years, (int)numAgeYears.Minimum), (int)numAgeYears.Maximum);
                // The label gets the full text, such as "Age: 8 Months" or "Age: Newborn (< 1
                // Month)".
                lblCalculatedAge.Text = "Age: " + CalculateAgeText(dob);
            }
            finally { isUpdatingDob = false; }
        }

        // =====================================================================
        // Events
        // =====================================================================
        private void txtMobile_TextChanged(object? sender, EventArgs e)
        {
            // During ClearForm the form resets these itself.
            if (isClearingForm) return;
            // Any change to the number invalidates the earlier search, so the chosen patient and
            // the list are dropped. Registering then creates a new patient unless a family member
            // is searched and picked again.
            selectedPatientId = 0;
            // The DataSource must be released before Items.Clear, because a bound ListBox does not
            // allow direct item changes.
            lstFamily.DataSource = null;
            lstFamily.Items.Clear();
        }

        private void btnSearchMobile_Click(object? sender, EventArgs e)
        {
            // Trim removes spaces at the ends only; an inner space still fails the digit check.
            string mobile = txtMobile.Text.Trim();
            if (!IsValidMobile(mobile))
            {
                MessageBox.Show("Please enter a valid 10-digit mobile number.", "VelraRo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtMobile.Focus();
                return;
            }

            try
            {
                // Lists every patient sharing this mobile number, sorted by name. A failed query
                // throws before anything below runs, leaving the list and form as they were.
                DataTable table = DbHelper.ExecuteQuery(
                    "SELECT PatientID, UHID, FullName, Gender, DOB FROM Patients WHERE Mobile = @mob ORDER BY FullName",
                    new SqlParameter("@mob", SqlDbType.VarChar, 10) { Value = mobile });

                selectedPatientId = 0;
                lstFamily.DataSource = null;
                lstFamily.Items.Clear();

                if (table.Rows.Count > 0)
                {
                    // Display shows Age + Gender right beside the name.
                    table.Columns.Add("Display", typeof(string));
                    // Builds the text shown for each entry as "Name (Age / Gender) - UHID", for
                    // example "Name (34 Years / Female) - UHID". A missing DOB shows "N/A" as the
                    // age.
                    foreach (DataRow row in table.Rows)
                    {
                        string age = row["DOB"] == DBNull.Value
                            ? "N/A"
                            : CalculateAgeText(Convert.ToDateTime(row["DOB"]));
                        row["Display"] = $"{row["FullName"]} ({age} / {row["Gender"]}) - {row["UHID"]}";
                    }

                    lstFamily.DisplayMember = "Display";
                    lstFamily.ValueMember = "PatientID";
                    // Binding a non-empty table normally makes the first row current and raises
                    // SelectedIndexChanged, which loads that patient into the form. The next lines
                    // undo that.
                    lstFamily.DataSource = table;

                    // Nothing auto-selected: the operator either enters a new family
                    // member or clicks an existing one to load their details.
                    lstFamily.ClearSelected();
                    // Repeated because the SelectedIndexChanged raised during binding may have set
                    // a patient ID and filled the details.
                    selectedPatientId = 0;
                    ClearPatientDetails();

                    MessageBox.Show(
                        $"{table.Rows.Count} patient(s) found. Select a family member or enter a new patient.",
                        "Patient Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // No match: the mobile number stays, the details are emptied and focus moves
                    // to the name for a new patient.
                    ClearPatientDetails();
                    txtFullName.Focus();

                    MessageBox.Show(
                        "No patient found for this number. Enter the new patient's details.",
                        "New Patient", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Patient search failed: " + ex.Message,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void lstFamily_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Ignores deselection, such as ClearSelected, and anything that is not a bound row.
            if (lstFamily.SelectedItem is not DataRowView selected) return;

            // From here on, registration reuses this patient's row instead of inserting a new one.
            selectedPatientId = Convert.ToInt32(selected["PatientID"]);
            txtFullName.Text = selected["FullName"].ToString() ?? string.Empty;
            // Gender text not in the combo box falls back to "Other".
            SetComboBoxValue(cmbGender, selected["Gender"].ToString() ?? string.Empty);

            if (selected["DOB"] != DBNull.Value)
            {
                DateTime dob = Convert.ToDateTime(selected["DOB"]).Date;
                // The picker's MaxDate is today, so a stored future DOB is clamped rather than
                // assigned.
                dtpDOB.Value = dob > DateTime.Today ? DateTime.Today : dob;
            }
            else
            {
                // A missing DOB uses the same five-year default as a cleared form.
                dtpDOB.Value = DateTime.Today.AddYears(-5);
            }
            // Called directly because ValueChanged does not fire when the date equals the current
            // value, and the label may still hold text written from the age box.
            UpdateAgeLabel();

            // Existing patient chosen -> this is a follow-up visit by default.
            cmbVisitType.SelectedItem = "FollowUp";
        }

        private void btnGenerateToken_Click(object? sender, EventArgs e)
        {
            string mobile = txtMobile.Text.Trim();
            string fullName = txtFullName.Text.Trim();

            // Only the mobile number and name need checking before any database work; gender, DOB
            // and visit type always hold a value.
            if (!IsValidMobile(mobile) || string.IsNullOrWhiteSpace(fullName))
            {
                MessageBox.Show("Enter a valid 10-digit mobile number and patient name.",
                    "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabled for the whole call so a second click cannot issue another token while this
            // one is being saved. The finally block re-enables it after success or failure.
            btnGenerateToken.Enabled = false;
            try
            {
                // Throws on any database error. The transaction inside is then rolled back, so
                // nothing is saved and the form keeps its values.
                int tokenNumber = RegisterPatientAndCreateQueueEntry(mobile, fullName);
                MessageBox.Show($"Token #{tokenNumber} generated for {fullName}!",
                    "Token Generated", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // The form is cleared before the auto-print. Auto-print reloads the token from the
                // database, so it does not depend on form values.
                ClearForm();
                LoadTodayQueue();

                // Auto-print prints the patient header (Name / Age / Gender / Mobile / UHID).
                if (chkAutoPrintSlip.Checked) PrintTokenSlip(tokenNumber);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error generating token: " + ex.Message,
                    "Registration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnGenerateToken.Enabled = true;
            }
        }

        /// <summary>
        /// Uses its own connection and a serializable transaction, so the patient insert, the token
        /// number and the queue insert commit together or not at all. Returns the token number
        /// issued.
        /// </summary>
        private int RegisterPatientAndCreateQueueEntry(string mobile, string fullName)
        {
            using var connection = new SqlConnection(DbHelper.GetConnectionString());
            connection.Open();
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);

            try
            {
                // A non-zero selectedPatientId reuses the existing patient. Edits to name, gender
                // or DOB made on the form are then not written to Patients; only a queue row is
                // added.
                int patientId = selectedPatientId;
                if (patientId == 0)
                {
                    // Stores a random temporary UHID, reads the new identity with SCOPE_IDENTITY,
                    // then rewrites the UHID as 'CR-', the current year, '-', and the ID
                    // zero-padded to four digits. For example, PatientID 7 becomes CR-<year>-0007.
                    // The final SELECT returns the ID to ExecuteScalar.
                    using var insertCommand = new SqlCommand(
                        @"INSERT INTO Patients (UHID, Mobile, FullName, Gender, DOB)
                          VALUES (LEFT('T-' + REPLACE(CAST(NEWID() AS NVARCHAR(36)), '-', ''), 25), @mob, @name, @gen, @dob);

                          DECLARE @NewID INT = CAST(SCOPE_IDENTITY() AS INT);
                          UPDATE Patients
                          SET UHID = 'CR-' + CAST(YEAR(GETDATE()) AS VARCHAR(4)) + '-' + RIGHT('0000' + CAST(@NewID AS VARCHAR(10)), 4)
                          WHERE PatientID = @NewID;

                          SELECT @NewID;",
                        connection, transaction);
                    insertCommand.Parameters.Add("@mob", SqlDbType.VarChar, 10).Value = mobile;
                    insertCommand.Parameters.Add("@name", SqlDbType.NVarChar, 200).Value = fullName;
                    insertCommand.Parameters.Add("@gen", SqlDbType.NVarChar, 20).Value = cmbGender.Text;
                    // Only the date part of the picker value is stored.
                    insertCommand.Parameters.Add("@dob", SqlDbType.Date).Value = dtpDOB.Value.Date;
                    object? result = insertCommand.ExecuteScalar();
                    if (result == null || result == DBNull.Value)
                        throw new InvalidOperationException("Could not retrieve new Patient ID.");
                    patientId = Convert.ToInt32(result);
                }

                // One local date is used for both the token lookup and the insert, so the two
                // agree even if midnight passes between them.
                DateTime today = DateTime.Today;
                int tokenNumber;
                // The next token is today's highest token plus one, or 1 for the first
                // registration of the day. UPDLOCK and HOLDLOCK hold the locks on today's rows
                // until commit, so a second desk registering at the same moment waits instead of
                // reading the same maximum.
                using (var tokenCommand = new SqlCommand(
                    @"SELECT ISNULL(MAX(TokenNumber), 0) + 1
                      FROM DailyQueue WITH (UPDLOCK, HOLDLOCK)
                      WHERE VisitDate = @visitDate",
                    connection, transaction))
                {
                    tokenCommand.Parameters.Add("@visitDate", SqlDbType.Date).Value = today;
                    tokenNumber = Convert.ToInt32(tokenCommand.ExecuteScalar());
                }

                // Paid only when the fee panel is shown and the mode is not "Pending".
                bool paid = pnlFrontDeskFee.Visible && cmbRegPayMode.Text != "Pending";
                // Example: token 7 paid gives "RCP-" plus the day as yyyyMMdd plus "-0007"; D4
                // pads the token to four digits.
                string receiptNo = paid
                    ? $"RCP-{DateTime.Now:yyyyMMdd}-{tokenNumber:D4}"
                    : string.Empty;

                using var command = new SqlCommand(
                    @"INSERT INTO DailyQueue
                          (VisitDate, TokenNumber, PatientID, VisitType, Status, FeeAmount, PaymentStatus, PaymentMode, ReceiptNo)
                      VALUES
                          (@visitDate, @token, @patientId, @visitType, 'Waiting', @fee, @paymentStatus, @paymentMode, @receiptNo)",
                    connection, transaction);
                command.Parameters.Add("@visitDate", SqlDbType.Date).Value = today;
                command.Parameters.Add("@token", SqlDbType.Int).Value = tokenNumber;
                command.Parameters.Add("@patientId", SqlDbType.Int).Value = patientId;
                command.Parameters.Add("@visitType", SqlDbType.NVarChar, 20).Value = cmbVisitType.Text;
                // The fee is stored only when the panel is shown, otherwise 0, and is sent as
                // decimal(10,2).
                command.Parameters.Add("@fee", SqlDbType.Decimal).Value = pnlFrontDeskFee.Visible ? numRegFee.Value : 0m;
                command.Parameters["@fee"].Precision = 10;
                command.Parameters["@fee"].Scale = 2;
                command.Parameters.Add("@paymentStatus", SqlDbType.NVarChar, 20).Value = paid ? "Paid" : "Pending";
                // Unpaid rows get Pending status, Cash as the mode and a NULL receipt number.
                command.Parameters.Add("@paymentMode", SqlDbType.NVarChar, 20).Value = paid ? cmbRegPayMode.Text : "Cash";
                command.Parameters.Add("@receiptNo", SqlDbType.NVarChar, 50).Value = paid ? receiptNo : DBNull.Value;
                command.ExecuteNonQuery();

                transaction.Commit();
                return tokenNumber;
            }
            catch
            {
                // Any failure undoes everything, including a newly inserted patient. The exception
                // then goes up to btnGenerateToken_Click for display.
                transaction.Rollback();
                throw;
            }
        }

        private void LoadTodayQueue()
        {
            // Skips a call that overlaps a running load, and any call after the control is
            // disposed.
            if (isLoadingQueue || IsDisposed) return;
            isLoadingQueue = true;
            try
            {
                // Columns are aliased to the headers the grid shows. btnPrintSlip_Click reads
                // cells by these same names: "Token", "Patient Name" and "Visit".
                DataTable table = DbHelper.ExecuteQuery(
                    @"SELECT q.TokenNumber AS [Token], p.UHID, p.FullName AS [Patient Name],
                                        p.Mobile, p.DOB, p.Gender, q.VisitType AS [Visit],
                                        q.Status, FORMAT(q.CreatedAt, 'hh:mm tt') AS [Time]
                                 FROM DailyQueue q
                                 INNER JOIN Patients p ON q.PatientID = p.PatientID
                                 WHERE q.VisitDate = @visitDate
                                 ORDER BY q.TokenNumber",
                    new SqlParameter("@visitDate", SqlDbType.Date) { Value = DateTime.Today });

                // Add a real Age column (computed) and drop the raw DOB column.
                table.Columns.Add("Age", typeof(string));
                // The computed Age column is appended last, and a missing DOB shows "N/A".
                foreach (DataRow row in table.Rows)
                {
                    row["Age"] = row["DOB"] == DBNull.Value
                        ? "N/A"
                        : CalculateAgeText(Convert.ToDateTime(row["DOB"]));
                }
                // The raw DOB is removed so the grid shows only the computed age.
                table.Columns.Remove("DOB");

                // Remembers the selected token before rebinding, so the 3-second refresh does not
                // move the operator's selection. It is null when nothing is selected.
                object? selectedToken = dgvQueue.CurrentRow?.Cells["Token"].Value;
                dgvQueue.DataSource = table;
                // Looks for the row with the same token in the new data. If that token is gone or
                // nothing was selected, the grid keeps whatever selection the new binding gave it.
                DataGridViewRow? selectedRow = dgvQueue.Rows.Cast<DataGridViewRow>().FirstOrDefault(gridRow => Equals(gridRow.Cells["Token"].Value, selectedToken));
                if (selectedRow != null) dgvQueue.CurrentCell = selectedRow.Cells["Token"];
                lblQueueStatus.Text = $"Last updated {DateTime.Now:t}  |  Auto-refresh every 3 seconds";
                lblQueueStatus.ForeColor = Color.FromArgb(71, 85, 105);
            }
            catch (Exception ex)
            {
                // Errors go to the status line in red instead of a message box, so a failing
                // refresh does not open a dialog on every tick. The next successful load restores
                // the normal colour.
                lblQueueStatus.Text = "Queue refresh failed: " + ex.Message;
                lblQueueStatus.ForeColor = Color.FromArgb(185, 28, 28);
            }
            finally { isLoadingQueue = false; }
        }

        // =====================================================================
        // Print patient header slip
        // =====================================================================
        private void btnPrintSlip_Click(object? sender, EventArgs e)
        {
            if (dgvQueue.CurrentRow == null)
            {
                MessageBox.Show("Select a patient from Today's Queue first.",
                    "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Reads the bound grid cells by column name. Null cells become empty text, and a
                // missing age becomes "N/A".
                var row = dgvQueue.CurrentRow;
                string ageGender = (row.Cells["Age"].Value?.ToString() ?? "N/A") + " / "
                                 + (row.Cells["Gender"].Value?.ToString() ?? string.Empty);

                PrintPatientHeaderSlip(
                    row.Cells["Token"].Value?.ToString() ?? string.Empty,
                    row.Cells["UHID"].Value?.ToString() ?? string.Empty,
                    row.Cells["Patient Name"].Value?.ToString() ?? string.Empty,
                    ageGender,
                    row.Cells["Mobile"].Value?.ToString() ?? string.Empty,
                    row.Cells["Visit"].Value?.ToString() ?? string.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open patient header print preview: " + ex.Message,
                    "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Token slips (including the auto-print path after register) reuse the
        // same single-column patient header sticker.
        private void PrintTokenSlip(int tokenNumber)
        {
            try
            {
                // Reloads the row by today's date and the token, so the slip shows the UHID
                // generated inside SQL, which the form never received.
                DataTable table = DbHelper.ExecuteQuery(
                    @"SELECT q.TokenNumber, p.UHID, p.FullName, p.DOB, p.Gender, p.Mobile, q.VisitType
                      FROM DailyQueue q
                      INNER JOIN Patients p ON p.PatientID = q.PatientID
                      WHERE q.VisitDate = @visitDate AND q.TokenNumber = @tokenNumber",
                    new SqlParameter("@visitDate", SqlDbType.Date) { Value = DateTime.Today },
                    new SqlParameter("@tokenNumber", SqlDbType.Int) { Value = tokenNumber });

                // The failure surfaces through the catch below as a message box; the registration
                // itself is already committed.
                if (table.Rows.Count == 0)
                    throw new InvalidOperationException(
                        $"Token #{tokenNumber} was saved but could not be reloaded for printing.");

                DataRow row = table.Rows[0];
                string age = row["DOB"] == DBNull.Value
                    ? "N/A"
                    : CalculateAgeText(Convert.ToDateTime(row["DOB"]));

                PrintPatientHeaderSlip(
                    row["TokenNumber"].ToString() ?? string.Empty,
                    row["UHID"].ToString() ?? string.Empty,
                    row["FullName"].ToString() ?? string.Empty,
                    $"{age} / {row["Gender"]}",
                    row["Mobile"].ToString() ?? string.Empty,
                    row["VisitType"].ToString() ?? string.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not print the token header: " + ex.Message,
                    "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void PrintPatientHeaderSlip(string token, string uhid, string name,
            string ageGender, string mobile, string visitType)
        {
            // Stored in fields for the PrintPage handler, which runs while the preview renders and
            // again if the user prints from it.
            printToken = token; printUhid = uhid;
            printName = name.ToUpperInvariant(); printAgeGender = ageGender;
            printMobile = mobile; printVisitType = visitType;

            // Only the paper name is used here; the margins are read again in the page handler.
            var (_, _, _, _, paperName) = DbHelper.GetPrintMargins();
            using var pd = new PrintDocument();
            // The first installed paper size whose name contains the configured name, ignoring
            // case, becomes the page size. With no match the printer's default stays.
            foreach (PaperSize size in pd.PrinterSettings.PaperSizes)
            {
                if (size.PaperName.Contains(paperName, StringComparison.OrdinalIgnoreCase))
                { pd.DefaultPageSettings.PaperSize = size; break; }
            }

            pd.PrintPage += Pd_PrintPatientHeaderPage;
            using var preview = new PrintPreviewDialog { Document = pd, Width = 800, Height = 600 };
            // Modal preview owned by the parent form. The document and the dialog are disposed
            // when this method returns after the dialog closes.
            preview.ShowDialog(FindForm());
        }

        // Single-column patient header sticker.
        private void Pd_PrintPatientHeaderPage(object? sender, PrintPageEventArgs e)
        {
            var g = e.Graphics!;
            using var nameFont = new Font("Segoe UI", 11, FontStyle.Bold);
            using var detailFont = new Font("Segoe UI", 10);
            // Text starts at the stored left margin. The right edge is the page width minus the
            // right margin.
            var (top, left, rightMargin, _, _) = DbHelper.GetPrintMargins();
            int x = left;
            int right = e.PageBounds.Width - rightMargin;
            // The right-hand column starts 260 units left of that edge. For example, page width
            // 827 and right margin 20 give right 807 and the column at 547.
            int rightCol = right - 260;

            // ROW 1: Patient name (left) + date + token (right)
            g.DrawLine(Pens.Gray, x, top - 10, right, top - 10);
            // Rows sit at top, top+26 and top+50, between rules drawn at top-10 and top+78.
            g.DrawString("Patient Name: " + printName, nameFont, Brushes.Black, x, top);
            // The date printed is the moment of printing, not the visit date stored in the queue.
            g.DrawString($"Date: {DateTime.Now:dd-MM-yyyy}   |   Token: #{printToken}", nameFont, Brushes.Black, rightCol, top);

            // ROW 2: Age/Gender + UHID
            g.DrawString("Age / Gender: " + printAgeGender, detailFont, Brushes.Black, x, top + 26);
            g.DrawString($"UHID: {printUhid}   ({printVisitType})", detailFont, Brushes.Black, rightCol, top + 26);

            // ROW 3: Mobile
            g.DrawString("Mobile: " + printMobile, detailFont, Brushes.Black, x, top + 50);

            g.DrawLine(Pens.Gray, x, top + 78, right, top + 78);
            // The header always fits on a single page.
            e.HasMorePages = false;
        }

        // =====================================================================
        // Helpers
        // =====================================================================
        private void ClearForm()
        {
            // Suppresses txtMobile_TextChanged while the mobile box is cleared below.
            isClearingForm = true;
            try
            {
                selectedPatientId = 0;
                txtMobile.Clear();
                txtFullName.Clear();
                // Same five-year default DOB as at start-up, with the age box and label resynced
                // right after.
                dtpDOB.Value = DateTime.Today.AddYears(-5);
                UpdateAgeLabel();
                lstFamily.DataSource = null;
                lstFamily.Items.Clear();
                cmbGender.SelectedIndex = 0;
                cmbVisitType.SelectedIndex = 0;
            }
            finally { isClearingForm = false; }
            // Focus is moved after the finally block, so the next registration starts at the
            // mobile box. Fee, payment mode and the auto-print choice keep their values.
            txtMobile.Focus();
        }

        /// <summary>
        /// Keeps the mobile number and the family list, so another family member can be entered or
        /// picked after a search.
        /// </summary>
        private void ClearPatientDetails()
        {
            selectedPatientId = 0;
            txtFullName.Clear();
            dtpDOB.Value = DateTime.Today.AddYears(-5);
            UpdateAgeLabel();
            cmbGender.SelectedIndex = 0;
            cmbVisitType.SelectedIndex = 0;
        }

        /// <summary>
        /// Example: "9876543210" passes; "98765" fails on length, and "98765x4321" fails on the
        /// digit check.
        /// </summary>
        private static bool IsValidMobile(string mobile) =>
            mobile.Length == 10 && mobile.All(char.IsDigit);

        /// <summary>
        /// Selects the item matching value, otherwise the fallback. If neither exists, IndexOf
        /// gives -1 and the selection is cleared.
        /// </summary>
        private static void SetComboBoxValue(ComboBox comboBox, string value, string fallback = "Other")
        {
            int index = comboBox.Items.IndexOf(value);
            comboBox.SelectedIndex = index >= 0 ? index : comboBox.Items.IndexOf(fallback);
        }

        /// <summary>
        /// Every 3-second tick reloads the queue. The isLoadingQueue guard drops a tick that
        /// overlaps a load still running.
        /// </summary>
        private void tmrLiveSync_Tick(object? sender, EventArgs e) => LoadTodayQueue();
        private void btnRefreshQueue_Click(object? sender, EventArgs e) => LoadTodayQueue();
    }
}
