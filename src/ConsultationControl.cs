/*
 * Runs the doctor's consultation desk: it lists today's waiting queue, loads the chosen patient's
 * complaints and queued vitals into specialty-specific inputs, shows their past visits, and builds
 * a prescription grid from medicine templates or free text. Selecting a queue entry sets
 * currentQueueId and currentPatientId. Saving reads those ids, writes a Visits row, marks the
 * DailyQueue entry Completed in one transaction, and can print the prescription; a reset then
 * zeroes the ids. The constructor must build the layout and run SetupPrescriptionToolbar before
 * anything that touches cmbQuickMed or chkPrintRxOnSave, because that method is what creates both
 * controls.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using System.Drawing.Printing;

namespace VelraRo
{
    public class ConsultationControl : UserControl
    {
        // Primary Panes Instantiation
        private readonly Panel pnlLeftQueue = new Panel();
        private readonly Panel pnlCenterClinical = new Panel();
        private readonly Panel pnlRightRx = new Panel();

        // Left Pane: Queue List
        private readonly ComboBox cmbSpecialtySwitch = new ComboBox();
        private readonly ListBox lstQueue = new ListBox();
        private readonly Label lblPastVisits = new Label();
        private readonly ListBox lstPastVisits = new ListBox();
        private readonly Label lblPatientBanner = new Label();
        private readonly TextBox txtChiefComplaints = new TextBox();

        // Center Pane: Dynamic Clinical Inputs
        private readonly FlowLayoutPanel flpDynamicFields = new FlowLayoutPanel();
        private readonly TextBox txtDiagnosis = new TextBox();

        // Right Pane: Electronic Prescription Grid
        private readonly DataGridView dgvPrescription = new DataGridView();
        private readonly TextBox txtAdvice = new TextBox();
        private readonly DateTimePicker dtpFollowUp = new DateTimePicker();
        private readonly Label lblFee = new Label();
        private readonly NumericUpDown numFee = new NumericUpDown();
        private readonly Button btnSaveVisit = new Button();
        private readonly Panel prescriptionFooter = new Panel();
        /// <summary>
        /// Created in SetupPrescriptionToolbar rather than at declaration, so it stays null until
        /// then; LoadMedicineTemplates and ApplyConsultationTabOrder dereference it and must not
        /// run earlier.
        /// </summary>
        private ComboBox cmbQuickMed;
        /// <summary>
        /// Rows returned by the last template query; it is the data source of cmbQuickMed, and
        /// after a failed load it is an empty table.
        /// </summary>
        private DataTable dtMedTemplates = new DataTable();
        /// <summary>
        /// Also created in SetupPrescriptionToolbar; the save handler reads it, so a save before
        /// that method runs would fail.
        /// </summary>
        private CheckBox chkPrintRxOnSave;
        private readonly Label lblQueueStatus = new Label();
        /// <summary>
        /// Maps each specialty FieldKey to its input control. It is case-insensitive, so JSON keys
        /// that differ from FieldKey only in case still find their input, and two configured keys
        /// differing only in case count as duplicates.
        /// </summary>
        private readonly Dictionary<string, Control> dynamicInputs = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zero means no queue entry is selected; the save handler refuses to run while either id
        /// is zero.
        /// </summary>
        private int currentQueueId;
        private int currentPatientId;
        /// <summary>
        /// Guards LoadActiveQueue against running again while it is already in progress.
        /// </summary>
        private bool isLoadingQueue;
        /// <summary>
        /// True only when the fee mode is "DoctorDesk" and the user's role is Doctor or Admin. It
        /// decides whether the fee box is shown and whether its value is stored for an unpaid
        /// visit.
        /// </summary>
        private bool canCollectFeeAtDoctorDesk;

        public ConsultationControl()
        {
            InitializeComponent();

            // The fee setting is read once here for the initial fee and visibility; ResetWorkspace
            // reads it again after every save.
            var feeSetting = DbHelper.GetFeeSettings();
            canCollectFeeAtDoctorDesk = feeSetting.FeeMode == "DoctorDesk" &&
                (UserSession.Role.Equals("Doctor", StringComparison.OrdinalIgnoreCase) ||
                 UserSession.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase));
            // InitializeComponent has already set Maximum to 100000, so the clamp works. A
            // configured 150000 becomes 100000, and a negative amount becomes the default Minimum
            // of 0.
            numFee.Value = Math.Min(Math.Max(feeSetting.Amount, numFee.Minimum), numFee.Maximum);
            numFee.Visible = canCollectFeeAtDoctorDesk;
            lblFee.Visible = canCollectFeeAtDoctorDesk;

            // SetupPrescriptionToolbar creates cmbQuickMed and chkPrintRxOnSave and reloads the
            // templates, so it must come before the field build and the tab-order call below, both
            // of which use cmbQuickMed.
            SetupPrescriptionGrid();
            SetupPrescriptionToolbar();
            lstPastVisits.DoubleClick += lstPastVisits_DoubleClick;

            // Configure Specialty Switch
            cmbSpecialtySwitch.Items.Clear();
            // Filled before the selection change handler is attached, so filling and selecting
            // here do not trigger a rebuild.
            cmbSpecialtySwitch.Items.AddRange(DbHelper.GetAllSpecialties());
            cmbSpecialtySwitch.SelectedItem = UserSession.ActiveSpecialty;
            // If the session specialty is not in the list, SelectedItem leaves the index at -1, so
            // the first specialty is picked instead.
            if (cmbSpecialtySwitch.SelectedIndex < 0 && cmbSpecialtySwitch.Items.Count > 0) cmbSpecialtySwitch.SelectedIndex = 0;
            // Writes the actual selection back to the session so the template and field queries
            // use a specialty that exists in the list.
            if (cmbSpecialtySwitch.SelectedIndex >= 0) UserSession.ActiveSpecialty = cmbSpecialtySwitch.Text;

            // A specialty switch rebuilds the clinical inputs and reloads the templates filtered
            // for the new specialty.
            cmbSpecialtySwitch.SelectedIndexChanged += (_, _) =>
            {
                UserSession.ActiveSpecialty = cmbSpecialtySwitch.Text;
                BuildDynamicSpecialtyFields(UserSession.ActiveSpecialty);
                LoadMedicineTemplates();
            };
            // Explicit first build, since the handler above was attached after the initial
            // selection and did not fire for it.
            BuildDynamicSpecialtyFields(UserSession.ActiveSpecialty);
            LoadMedicineTemplates();
            ApplyConsultationTabOrder();
            // Runs last, once the fields exist, so a selected queue entry can fill them with its
            // vitals.
            LoadActiveQueue();

            // Puts keyboard focus in the queue list once the control is first shown.
            Load += (_, _) => lstQueue.Focus();
        }

        /// <summary>
        /// Creates the three white panes, fills each with its Build method, and places them side by
        /// side in a one-row table at 23/36/41 percent. At the default width of 1120 that is about
        /// 258, 403 and 459 pixels.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "ConsultationControl";
            Size = new Size(1120, 700);
            MinimumSize = new Size(900, 600);
            BackColor = Color.FromArgb(241, 245, 249);

            pnlLeftQueue.Name = "pnlLeftQueue";
            pnlLeftQueue.Dock = DockStyle.Fill;
            pnlLeftQueue.BackColor = Color.White;
            pnlLeftQueue.Padding = new Padding(10);

            pnlCenterClinical.Name = "pnlCenterClinical";
            pnlCenterClinical.Dock = DockStyle.Fill;
            pnlCenterClinical.BackColor = Color.White;
            pnlCenterClinical.Padding = new Padding(15);

            pnlRightRx.Name = "pnlRightRx";
            pnlRightRx.Dock = DockStyle.Fill;
            pnlRightRx.BackColor = Color.White;
            pnlRightRx.Padding = new Padding(12);

            BuildQueuePanel();
            BuildClinicalPanel();
            BuildPrescriptionPanel();

            var workspaceLayout = new TableLayoutPanel
            {
                Name = "tlpConsultationWorkspace",
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            workspaceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23F));
            workspaceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
            workspaceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41F));
            workspaceLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            workspaceLayout.Controls.Add(pnlLeftQueue, 0, 0);
            workspaceLayout.Controls.Add(pnlCenterClinical, 1, 0);
            workspaceLayout.Controls.Add(pnlRightRx, 2, 0);

            Controls.Add(workspaceLayout);
            ResumeLayout(true);
        }

        /// <summary>
        /// Docked controls are laid out starting from the last one added. The status label takes
        /// the bottom edge first, then the specialty combo, the queue list and the "Past Visits"
        /// label stack from the top, and the past-visits list fills what is left.
        /// </summary>
        private void BuildQueuePanel()
        {
            lstPastVisits.Name = "lstPastVisits";
            lstPastVisits.Dock = DockStyle.Fill;
            lblPastVisits.Name = "lblPastVisits";
            lblPastVisits.Text = "Past Visits";
            lblPastVisits.Dock = DockStyle.Top;
            lblPastVisits.Height = 28;
            lblPastVisits.TextAlign = ContentAlignment.MiddleLeft;
            lblPastVisits.Font = new Font("Segoe UI", 10, FontStyle.Bold);

            // Today's Queue Listing
            lstQueue.Name = "lstQueue";
            lstQueue.Dock = DockStyle.Top;
            lstQueue.Height = 320;
            // Choosing a queue entry loads that patient into the workspace; see
            // lstQueue_SelectedIndexChanged.
            lstQueue.SelectedIndexChanged += lstQueue_SelectedIndexChanged;

            // Specialty Switcher
            cmbSpecialtySwitch.Name = "cmbSpecialtySwitch";
            cmbSpecialtySwitch.Dock = DockStyle.Top;
            cmbSpecialtySwitch.DropDownStyle = ComboBoxStyle.DropDownList;

            // This label doubles as the message line for queue counts, field loading and load
            // errors across the control.
            lblQueueStatus.AutoSize = false;
            lblQueueStatus.Dock = DockStyle.Bottom;
            lblQueueStatus.Height = 42;
            lblQueueStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblQueueStatus.Font = new Font("Segoe UI", 8.5F);
            lblQueueStatus.Text = "Today's active queue";

            // The Fill control is added first so it gets the space left after the Top and Bottom
            // docked controls are placed.
            pnlLeftQueue.Controls.Add(lstPastVisits);
            pnlLeftQueue.Controls.Add(lblPastVisits);
            pnlLeftQueue.Controls.Add(lstQueue);
            pnlLeftQueue.Controls.Add(cmbSpecialtySwitch);
            pnlLeftQueue.Controls.Add(lblQueueStatus);
        }

        /// <summary>
        /// Builds the middle pane in the same way: the patient banner, complaints label and
        /// complaints box stack from the top, the diagnosis panel sits at the bottom, and the
        /// specialty field list fills the space between them.
        /// </summary>
        private void BuildClinicalPanel()
        {
            lblPatientBanner.Name = "lblPatientBanner";
            lblPatientBanner.Text = "Select a patient from the queue...";
            lblPatientBanner.Dock = DockStyle.Top;
            lblPatientBanner.Height = 54;
            lblPatientBanner.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            lblPatientBanner.ForeColor = Color.FromArgb(0, 128, 128);
            lblPatientBanner.TextAlign = ContentAlignment.MiddleLeft;

            var lblComplaints = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 22, Text = "Chief Complaints", Font = new Font("Segoe UI", 9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            txtChiefComplaints.Name = "txtChiefComplaints";
            txtChiefComplaints.Multiline = true;
            txtChiefComplaints.Height = 65;
            txtChiefComplaints.Dock = DockStyle.Top;
            txtChiefComplaints.ScrollBars = ScrollBars.Vertical;

            flpDynamicFields.Name = "flpDynamicFields";
            flpDynamicFields.Dock = DockStyle.Fill; // Dynamically stretches to fill middle vertical space
            flpDynamicFields.AutoScroll = true;
            flpDynamicFields.FlowDirection = FlowDirection.TopDown;
            flpDynamicFields.WrapContents = false;
            flpDynamicFields.Padding = new Padding(0, 8, 0, 8);

            var lblDx = new Label { Dock = DockStyle.Top, Height = 22, Text = "Final Diagnosis", Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            txtDiagnosis.Name = "txtDiagnosis";
            txtDiagnosis.Dock = DockStyle.Bottom;
            txtDiagnosis.Height = 30;

            // Holds the diagnosis label above its text box so the pair docks to the bottom as one
            // 60-pixel block.
            var dxPanel = new Panel { Dock = DockStyle.Bottom, Height = 60 };
            dxPanel.Controls.Add(txtDiagnosis);
            dxPanel.Controls.Add(lblDx);

            pnlCenterClinical.Controls.Add(flpDynamicFields);
            pnlCenterClinical.Controls.Add(dxPanel);
            pnlCenterClinical.Controls.Add(txtChiefComplaints);
            pnlCenterClinical.Controls.Add(lblComplaints);
            pnlCenterClinical.Controls.Add(lblPatientBanner);
        }

        /// <summary>
        /// Builds the first layout of the right pane. SetupPrescriptionToolbar later clears this
        /// pane and the footer and re-seats the same controls in table layouts, so several sizes
        /// and docks set here are replaced there.
        /// </summary>
        private void BuildPrescriptionPanel()
        {
            prescriptionFooter.Name = "pnlPrescriptionFooter";
            prescriptionFooter.Dock = DockStyle.Bottom;
            prescriptionFooter.Height = 180;

            txtAdvice.Name = "txtAdvice";
            txtAdvice.Multiline = true;
            txtAdvice.Height = 45;
            txtAdvice.Dock = DockStyle.Top;

            var footerOptions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 5, 0, 0) };
            dtpFollowUp.Name = "dtpFollowUp";
            dtpFollowUp.Format = DateTimePickerFormat.Custom;
            dtpFollowUp.CustomFormat = "dd-MM-yyyy";
            // The check box lets the date be left blank. Unchecked means no follow-up: the save
            // stores NULL and the printout leaves the line out.
            dtpFollowUp.ShowCheckBox = true;
            dtpFollowUp.Checked = false;
            dtpFollowUp.Width = 155;
            lblFee.Name = "lblFee";
            lblFee.AutoSize = true;
            lblFee.Text = "Fee ₹";
            lblFee.Margin = new Padding(8, 7, 2, 0);
            numFee.Name = "numFee";
            // Caps the fee at 100000 with two decimals; the constructor and ResetWorkspace clamp
            // the configured fee to this range.
            numFee.Maximum = 100000;
            numFee.DecimalPlaces = 2;
            numFee.Width = 100;
            footerOptions.Controls.Add(dtpFollowUp);
            footerOptions.Controls.Add(lblFee);
            footerOptions.Controls.Add(numFee);

            btnSaveVisit.Name = "btnSaveVisit";
            btnSaveVisit.Text = "Complete & Save Visit";
            btnSaveVisit.Dock = DockStyle.Bottom;
            btnSaveVisit.Height = 40;
            btnSaveVisit.BackColor = Color.FromArgb(0, 128, 128);
            btnSaveVisit.ForeColor = Color.White;
            btnSaveVisit.FlatStyle = FlatStyle.Flat;
            btnSaveVisit.FlatAppearance.BorderSize = 0;
            btnSaveVisit.Click += btnSaveVisit_Click;

            prescriptionFooter.Controls.Add(btnSaveVisit);
            prescriptionFooter.Controls.Add(footerOptions);
            prescriptionFooter.Controls.Add(txtAdvice);

            dgvPrescription.Name = "dgvPrescription";
            dgvPrescription.Dock = DockStyle.Fill; // Fill remaining space above footer
            // The grid keeps a blank new-row placeholder at the bottom; the save loop and the
            // Remove button both skip it.
            dgvPrescription.AllowUserToAddRows = true;
            dgvPrescription.AllowUserToDeleteRows = true;
            dgvPrescription.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvPrescription.RowHeadersVisible = false;
            dgvPrescription.BackgroundColor = Color.White;
            dgvPrescription.Columns.Add("Medicine", "Medicine");
            dgvPrescription.Columns.Add("Dosage", "Dosage");
            dgvPrescription.Columns.Add("Timing", "Timing");
            dgvPrescription.Columns.Add("Duration", "Duration");
            dgvPrescription.Columns.Add("Instructions", "Instructions");

            pnlRightRx.Controls.Add(dgvPrescription);
            pnlRightRx.Controls.Add(prescriptionFooter);
        }

        private void SetupPrescriptionGrid()
        {
            dgvPrescription.SelectionMode = DataGridViewSelectionMode.CellSelect;
        }
        
        /// <summary>
        /// Adds the template picker toolbar, then rebuilds the whole right pane as a three-row
        /// table (toolbar, grid, footer) and the footer as advice, options and save button rows. It
        /// also creates the print-on-save box and ends by loading the templates.
        /// </summary>
        private void SetupPrescriptionToolbar()
        {
            var toolbar = new TableLayoutPanel
            {
                Name = "tlpRxTop",
                Dock = DockStyle.Top,
                Height = 42,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 6)
            };
            // Column widths: the label sizes to its text, the combo takes the remaining width, and
            // the Add and Remove buttons are fixed at 78 and 84 pixels.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var lblQuick = new Label
            {
                Text = "Quick Template:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                Margin = new Padding(0, 6, 8, 0)
            };

            // An editable drop-down, so the user can type a medicine name that has no template;
            // Add then inserts it with default dosing.
            cmbQuickMed = new ComboBox
            {
                Name = "cmbQuickMed",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5F),
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Margin = new Padding(0, 2, 6, 0)
            };

            var btnAdd = new Button
            {
                Text = "+ Add",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 128, 128),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 1, 6, 1)
            };
            btnAdd.FlatAppearance.BorderSize = 0;
            btnAdd.Click += (_, _) => InsertSelectedMedicineTemplate();

            var btnRemove = new Button
            {
                Text = "Remove",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(100, 116, 139),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 1, 0, 1)
            };
            btnRemove.FlatAppearance.BorderSize = 0;
            btnRemove.Click += (_, _) =>
            {
                // Only a real selected row is removed; with no current row, or on the placeholder
                // row, the click does nothing.
                if (dgvPrescription.CurrentRow is DataGridViewRow row && !row.IsNewRow)
                {
                    dgvPrescription.Rows.Remove(row);
                }
            };

            toolbar.Controls.Add(lblQuick, 0, 0);
            toolbar.Controls.Add(cmbQuickMed, 1, 0);
            toolbar.Controls.Add(btnAdd, 2, 0);
            toolbar.Controls.Add(btnRemove, 3, 0);
            toolbar.MinimumSize = new Size(0, 42);

            dgvPrescription.ColumnHeadersVisible = true;
            dgvPrescription.ColumnHeadersHeight = 32;
            dgvPrescription.ScrollBars = ScrollBars.Both;
            foreach (DataGridViewColumn column in dgvPrescription.Columns)
            {
                column.Visible = true;
                column.MinimumWidth = 70;
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                // The fill weights total 560, so Medicine gets about 150/560 of the grid width
                // (roughly 27%) and Dosage about 16%. No column gets narrower than 70 pixels.
                column.FillWeight = column.Name switch
                {
                    "Medicine" => 150,
                    "Dosage" => 90,
                    "Timing" => 100,
                    "Duration" => 90,
                    _ => 130
                };
            }

            if (dgvPrescription.Columns.Count > 0)
            {
                // Keeps the leftmost (Medicine) column in view, both now and after any data
                // binding completes.
                dgvPrescription.FirstDisplayedScrollingColumnIndex = 0;
            }

            dgvPrescription.DataBindingComplete += (_, _) =>
            {
                if (dgvPrescription.Columns.Count > 0)
                {
                    dgvPrescription.FirstDisplayedScrollingColumnIndex = 0;
                }
            };

            var prescriptionWorkspace = new TableLayoutPanel
            {
                Name = "tlpPrescriptionWorkspace",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            prescriptionWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The toolbar row is fixed at 42, the footer at 135, and the grid gets all the height
            // in between.
            prescriptionWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            prescriptionWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            prescriptionWorkspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 135F));
            // Clearing the pane detaches the grid and the footer from where BuildPrescriptionPanel
            // put them, so they can be added to the new table.
            pnlRightRx.SuspendLayout();
            pnlRightRx.Controls.Clear();
            prescriptionWorkspace.Controls.Add(toolbar, 0, 0);
            prescriptionWorkspace.Controls.Add(dgvPrescription, 0, 1);
            prescriptionWorkspace.Controls.Add(prescriptionFooter, 0, 2);
            pnlRightRx.Controls.Add(prescriptionWorkspace);
            pnlRightRx.ResumeLayout(true);

            // A single ampersand in button text marks a keyboard mnemonic and is not drawn;
            // doubling it shows a literal "&".
            btnSaveVisit.Text = "Complete && Save Visit";
            prescriptionFooter.SuspendLayout();
            try
            {
                // The footer's old contents are removed here, and each control is re-added below
                // in a fixed row: 44 + 38 + 40 = 122 pixels of rows plus 6 of top padding fit in
                // the 135-pixel footer row.
                prescriptionFooter.Controls.Clear();
                prescriptionFooter.Height = 135;
                prescriptionFooter.Padding = new Padding(0, 6, 0, 0);

                var footerLayout = new TableLayoutPanel
                {
                    Name = "tlpPrescriptionFooter",
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Margin = Padding.Empty,
                    Padding = Padding.Empty
                };
                footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                footerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                footerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
                footerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

                txtAdvice.Dock = DockStyle.Fill;
                txtAdvice.Height = 44;
                txtAdvice.Margin = new Padding(0, 0, 0, 2);

                var footerOptions = new TableLayoutPanel
                {
                    Name = "tlpPrescriptionOptions",
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 1,
                    Margin = Padding.Empty,
                    Padding = new Padding(0, 3, 0, 2)
                };
                // Options row: a 140-pixel date picker, the print check box taking the spare
                // width, the fee label sized to its text, and a 100-pixel fee box.
                footerOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
                footerOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                footerOptions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                footerOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
                footerOptions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                // Detaches the date picker from the flow panel built in BuildPrescriptionPanel
                // before it moves into the table.
                dtpFollowUp.Parent?.Controls.Remove(dtpFollowUp);
                dtpFollowUp.Dock = DockStyle.Fill;
                dtpFollowUp.Width = 130;
                dtpFollowUp.Margin = new Padding(0, 2, 8, 0);

                // Printing is on by default, so each save opens a print preview unless the doctor
                // unticks this.
                chkPrintRxOnSave = new CheckBox
                {
                    Name = "chkPrintRxOnSave",
                    Text = "Print e-Prescription on Save",
                    Checked = true,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Margin = new Padding(0, 0, 4, 0)
                };

                lblFee.Margin = new Padding(4, 6, 2, 0);
                numFee.Dock = DockStyle.Fill;
                numFee.Margin = new Padding(0, 2, 0, 0);
                footerOptions.Controls.Add(dtpFollowUp, 0, 0);
                footerOptions.Controls.Add(chkPrintRxOnSave, 1, 0);
                footerOptions.Controls.Add(lblFee, 2, 0);
                footerOptions.Controls.Add(numFee, 3, 0);

                btnSaveVisit.Dock = DockStyle.Fill;
                btnSaveVisit.Height = 40;
                btnSaveVisit.Margin = new Padding(0, 0, 0, 0);

                footerLayout.Controls.Add(txtAdvice, 0, 0);
                footerLayout.Controls.Add(footerOptions, 0, 1);
                footerLayout.Controls.Add(btnSaveVisit, 0, 2);
                prescriptionFooter.Controls.Add(footerLayout);
            }
            finally
            {
                prescriptionFooter.ResumeLayout(true);
            }

            pnlCenterClinical.Padding = new Padding(15, 15, 15, 18);
            txtDiagnosis.Height = 32;
            // The first template load. It uses whatever specialty the session holds at this point;
            // the constructor loads again once the specialty combo has settled.
            LoadMedicineTemplates();
        }

        /// <summary>
        /// Reloads the quick-template list: templates marked 'All' plus those for the active
        /// specialty, sorted by medicine name.
        /// </summary>
        private void LoadMedicineTemplates()
        {
            try
            {
                dtMedTemplates = DbHelper.ExecuteQuery(@"SELECT TemplateID, MedicineName, Dosage, Timing, Duration, Instructions
                      FROM MedicineTemplates
                      WHERE SpecialtyType IN ('All', @specialty)
                      ORDER BY MedicineName",
                    new SqlParameter("@specialty", SqlDbType.NVarChar, 100) { Value = UserSession.ActiveSpecialty });

                // The source is unbound before the display and value members change, then rebound,
                // so the combo binds with the new members; index -1 leaves nothing preselected.
                cmbQuickMed.DataSource = null;
                cmbQuickMed.DisplayMember = "MedicineName";
                cmbQuickMed.ValueMember = "TemplateID";
                cmbQuickMed.DataSource = dtMedTemplates;
                cmbQuickMed.SelectedIndex = -1;
            }
            catch (Exception ex)
            {
                // On failure the list is left empty and unbound, and the error shows in the status
                // label rather than a dialog.
                dtMedTemplates = new DataTable();
                cmbQuickMed.DataSource = null;
                lblQueueStatus.Text = "Could not load medicine templates: " + ex.Message;
            }
        }

        /// <summary>
        /// Adds one prescription row. A selected template copies its five columns, with null fields
        /// becoming empty strings; otherwise typed text becomes a row with default dosing. With
        /// neither, nothing is added.
        /// </summary>
        private void InsertSelectedMedicineTemplate()
        {
            if (cmbQuickMed.SelectedItem is DataRowView row)
            {
                dgvPrescription.Rows.Add(
                    row["MedicineName"]?.ToString() ?? string.Empty,
                    row["Dosage"]?.ToString() ?? string.Empty,
                    row["Timing"]?.ToString() ?? string.Empty,
                    row["Duration"]?.ToString() ?? string.Empty,
                    row["Instructions"]?.ToString() ?? string.Empty);
                return;
            }

            if (!string.IsNullOrWhiteSpace(cmbQuickMed.Text))
            {
                // For example, typing " Cough syrup " adds "Cough syrup", "1-0-1", "After Food",
                // "5 Days" and empty instructions.
                dgvPrescription.Rows.Add(cmbQuickMed.Text.Trim(), "1-0-1", "After Food", "5 Days", string.Empty);
            }
        }

        /// <summary>
        /// Opens a read-only text summary of the double-clicked past visit, re-read from the Visits
        /// table by its id.
        /// </summary>
        private void lstPastVisits_DoubleClick(object? sender, EventArgs e)
        {
            // The list's value member is VisitID, so with no selection or no bound data there is
            // nothing to open.
            if (lstPastVisits.SelectedValue == null || lstPastVisits.SelectedValue == DBNull.Value)
            {
                return;
            }

            try
            {
                int visitId = Convert.ToInt32(lstPastVisits.SelectedValue);
                // FORMAT with 'dd-MM-yyyy hh:mm tt' gives a 12-hour time with an AM/PM marker.
                var visit = DbHelper.ExecuteQuery(@"SELECT FORMAT(VisitDate, 'dd-MM-yyyy hh:mm tt') AS VisitDateText,
                             ChiefComplaints, ClinicalDataJson, Diagnosis, PrescriptionJson, Advice
                      FROM Visits WHERE VisitID = @visitId",
                    new SqlParameter("@visitId", SqlDbType.Int) { Value = visitId });

                // If the visit row no longer exists, the double-click does nothing.
                if (visit.Rows.Count == 0) return;
                var row = visit.Rows[0];
                var summary = new StringBuilder();
                summary.AppendLine($"Visit Date: {row["VisitDateText"]}");
                summary.AppendLine($"Complaints: {row["ChiefComplaints"]}");
                summary.AppendLine($"Diagnosis: {row["Diagnosis"]}");

                // The stored clinical data is the flat key-to-string map written by the save
                // handler; blank values are left out of the summary.
                string clinical = row["ClinicalDataJson"] != DBNull.Value ? row["ClinicalDataJson"].ToString() ?? string.Empty : string.Empty;
                if (!string.IsNullOrWhiteSpace(clinical))
                {
                    // Malformed JSON throws here and is reported by the catch below as a
                    // past-visit error.
                    var clinicalData = JsonSerializer.Deserialize<Dictionary<string, string>>(clinical);
                    if (clinicalData != null && clinicalData.Count > 0)
                    {
                        summary.AppendLine();
                        summary.AppendLine("Vitals / Examination:");
                        foreach (var item in clinicalData.Where(item => !string.IsNullOrWhiteSpace(item.Value)))
                        {
                            summary.AppendLine($"  {item.Key}: {item.Value}");
                        }
                    }
                }

                // A NULL prescription is read as an empty array, so the summary shows "None".
                string prescriptionJson = row["PrescriptionJson"] != DBNull.Value ? row["PrescriptionJson"].ToString() ?? "[]" : "[]";
                var prescription = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(prescriptionJson);
                summary.AppendLine();
                summary.AppendLine("Prescribed Medicines:");
                if (prescription != null && prescription.Count > 0)
                {
                    for (int i = 0; i < prescription.Count; i++)
                    {
                        var medicine = prescription[i];
                        medicine.TryGetValue("Medicine", out string? name);
                        medicine.TryGetValue("Dosage", out string? dose);
                        medicine.TryGetValue("Timing", out string? timing);
                        medicine.TryGetValue("Duration", out string? duration);
                        medicine.TryGetValue("Instructions", out string? note);
                        // Each medicine prints as, for example, "1. X | 1-0-1 | After Food (5
                        // Days)", with its instructions on a separate "Note:" line when present.
                        summary.AppendLine($"{i + 1}. {name} | {dose} | {timing} ({duration})");
                        if (!string.IsNullOrWhiteSpace(note)) summary.AppendLine($"   Note: {note}");
                    }
                }
                else
                {
                    summary.AppendLine("None");
                }

                summary.AppendLine();
                summary.Append($"Advice: {row["Advice"]}");
                MessageBox.Show(summary.ToString(), "Past Visit Summary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open past visit details: " + ex.Message, "Past Visit Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a paged prescription from the saved values and opens it in a print preview. Each
        /// page repeats the patient banner and date header, and long items wrap and continue on the
        /// next page. Errors are shown here and do not reach the caller.
        /// </summary>
        private void PrintPrescriptionDocument(
            string patientBannerText,
            string complaints,
            string diagnosis,
            Dictionary<string, string> clinicalData,
            List<Dictionary<string, string>> rxList,
            string advice,
            string followUpText)
        {
            try
            {
                // Margins and paper name come from stored print settings; the first printer paper
                // size whose name contains that name, ignoring case, is used, and if none matches
                // the printer default stays.
                var (topMargin, leftMargin, rightMargin, bottomMargin, paperName) = DbHelper.GetPrintMargins();
                using var pd = new PrintDocument();
                foreach (PaperSize size in pd.PrinterSettings.PaperSizes)
                {
                    if (size.PaperName.Contains(paperName, StringComparison.OrdinalIgnoreCase))
                    {
                        pd.DefaultPageSettings.PaperSize = size;
                        break;
                    }
                }

                // These locals are captured by the PrintPage handler and carry the position
                // between pages: the current content item, the next wrapped line of it, and its
                // lines still to draw.
                int contentIndex = 0;
                int wrappedLineIndex = 0;
                bool pendingIsHeading = false;
                var pendingLines = new List<string>();
                var content = new List<(string Text, bool IsHeading)>();
                // Content order: complaints, each non-blank vital, diagnosis, the Rx heading and
                // medicines, advice, then follow-up. Blank sections are skipped, and only the
                // diagnosis, "Rx" and follow-up lines are bold headings.
                if (!string.IsNullOrWhiteSpace(complaints))
                {
                    content.Add(("Chief Complaints: " + complaints, false));
                }
                foreach (var vital in clinicalData.Where(item => !string.IsNullOrWhiteSpace(item.Value)))
                {
                    // Vital keys are printed in upper case, so a key "bp" prints as "BP: value".
                    content.Add((vital.Key.ToUpperInvariant() + ": " + vital.Value, false));
                }
                if (!string.IsNullOrWhiteSpace(diagnosis))
                {
                    content.Add(("Diagnosis: " + diagnosis, true));
                }
                // The "Rx" heading is always printed, even when no medicines were entered.
                content.Add(("Rx", true));
                for (int i = 0; i < rxList.Count; i++)
                {
                    var medicine = rxList[i];
                    medicine.TryGetValue("Medicine", out string? name);
                    medicine.TryGetValue("Dosage", out string? dose);
                    medicine.TryGetValue("Timing", out string? timing);
                    medicine.TryGetValue("Duration", out string? duration);
                    medicine.TryGetValue("Instructions", out string? note);
                    content.Add(($"{i + 1}. {name}   |   {dose}   |   {timing}   |   {duration}", false));
                    if (!string.IsNullOrWhiteSpace(note))
                    {
                        content.Add(("    Note: " + note, false));
                    }
                }
                if (!string.IsNullOrWhiteSpace(advice))
                {
                    content.Add(("Advice: " + advice, false));
                }
                if (!string.IsNullOrWhiteSpace(followUpText))
                {
                    content.Add(("Next Follow-Up: " + followUpText, true));
                }

                // The preview renders the document, and printing from the preview renders it
                // again; resetting here makes every run start from the first item.
                pd.BeginPrint += (_, _) =>
                {
                    contentIndex = 0;
                    wrappedLineIndex = 0;
                    pendingIsHeading = false;
                    pendingLines = new List<string>();
                };

                // Draws one page. The loop wraps an item, draws its lines while they fit above the
                // bottom margin, and on overflow returns with HasMorePages set. The saved indexes
                // let the next page continue mid-item.
                pd.PrintPage += (_, args) =>
                {
                    var graphics = args.Graphics!;
                    int contentLeft = leftMargin;
                    int contentRight = args.PageBounds.Width - rightMargin;
                    int yPos = topMargin;
                    // The text width never drops below 100 pixels, even if the margins leave less.
                    int width = Math.Max(100, contentRight - contentLeft);

                    using var bodyFont = new Font("Segoe UI", 10, FontStyle.Bold);
                    using var labelFont = new Font("Segoe UI", 9.5f);

                    graphics.DrawLine(Pens.Gray, contentLeft, yPos, contentRight, yPos); yPos += 8;
                    // The banner is clipped to a 34-pixel-high box that stops 155 pixels short of
                    // the right edge, leaving room for the date drawn at 150 pixels from that
                    // edge.
                    graphics.DrawString(patientBannerText, bodyFont, Brushes.Black, new RectangleF(contentLeft, yPos, Math.Max(50, width - 155), 34));
                    graphics.DrawString($"Date: {DateTime.Now:dd-MM-yyyy}", labelFont, Brushes.Black, Math.Max(contentLeft, contentRight - 150), yPos);
                    yPos += 34;
                    graphics.DrawLine(Pens.Gray, contentLeft, yPos, contentRight, yPos); yPos += 12;

                    while (contentIndex < content.Count)
                    {
                        // Wraps a new item only when nothing is pending; after a page break the
                        // pending lines are kept and drawing resumes at wrappedLineIndex.
                        if (pendingLines.Count == 0)
                        {
                            var item = content[contentIndex];
                            pendingIsHeading = item.IsHeading;
                            var wrapFont = item.IsHeading ? bodyFont : labelFont;
                            pendingLines = WrapPrintText(graphics, item.Text, wrapFont, width);
                            wrappedLineIndex = 0;
                        }

                        var currentFont = pendingIsHeading ? bodyFont : labelFont;
                        // Line step is the font height rounded up plus 3; for example, a height of
                        // 17.1 gives 18 + 3 = 21 pixels.
                        int lineHeight = (int)Math.Ceiling(currentFont.GetHeight(graphics)) + 3;
                        while (wrappedLineIndex < pendingLines.Count)
                        {
                            // Stops before any line that would cross the bottom margin; the same
                            // line is drawn first on the next page.
                            if (yPos + lineHeight > args.PageBounds.Height - bottomMargin)
                            {
                                args.HasMorePages = true;
                                return;
                            }

                            graphics.DrawString(pendingLines[wrappedLineIndex], currentFont, Brushes.Black, contentLeft, yPos);
                            yPos += lineHeight;
                            wrappedLineIndex++;
                        }

                        // Moves to the next item and adds a 4-pixel gap between items.
                        contentIndex++;
                        pendingLines.Clear();
                        wrappedLineIndex = 0;
                        yPos += 4;
                    }

                    args.HasMorePages = false;
                };

                using var preview = new PrintPreviewDialog { Document = pd, Width = 820, Height = 650 };
                preview.ShowDialog(FindForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open e-Prescription preview: " + ex.Message, "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Greedy word wrap: splits the text into paragraphs at line breaks, then adds words while
        /// the measured line fits the width. Runs of spaces collapse to one, and blank paragraphs
        /// add no lines.
        /// </summary>
        private static List<string> WrapPrintText(Graphics graphics, string text, Font font, int width)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                string current = string.Empty;
                foreach (var word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = string.IsNullOrEmpty(current) ? word : current + " " + word;
                    // A word wider than the width is still accepted when the line is empty, so it
                    // gets a line of its own. For example, if "Advice: take" fits but "Advice:
                    // take rest" does not, the result is "Advice: take" then "rest".
                    if (graphics.MeasureString(candidate, font).Width <= width || string.IsNullOrEmpty(current))
                    {
                        current = candidate;
                    }
                    else
                    {
                        lines.Add(current);
                        current = word;
                    }
                }
                if (!string.IsNullOrEmpty(current)) lines.Add(current);
            }
            // Text with no words gives one empty line, so every item uses at least one line of
            // height.
            return lines.Count == 0 ? new List<string> { string.Empty } : lines;
        }

        /// <summary>
        /// Replaces the center field list with one label and input per SpecialtyFields row for the
        /// given specialty, in SortOrder. It registers each input in dynamicInputs under its
        /// FieldKey, then reapplies the tab order because the inputs are new controls.
        /// </summary>
        private void BuildDynamicSpecialtyFields(string specialty)
        {
            flpDynamicFields.SuspendLayout();
            try
            {
                // A copy is taken because disposing a control removes it from the collection being
                // iterated.
                foreach (Control control in flpDynamicFields.Controls.Cast<Control>().ToArray())
                {
                    Font font = control.Font;
                    control.Dispose();
                    font.Dispose();
                }
                flpDynamicFields.Controls.Clear();
                dynamicInputs.Clear();

                // Only fields whose SpecialtyType equals the specialty are loaded; unlike the
                // medicine templates, there is no 'All' option here.
                var fields = DbHelper.ExecuteQuery(@"SELECT FieldLabel, FieldKey, InputType, DropdownOptions
                      FROM SpecialtyFields
                      WHERE SpecialtyType = @specialty
                      ORDER BY SortOrder",
                    new SqlParameter("@specialty", SqlDbType.NVarChar, 100) { Value = specialty });

                foreach (DataRow row in fields.Rows)
                {
                    string label = row["FieldLabel"].ToString() ?? string.Empty;
                    string key = row["FieldKey"].ToString() ?? string.Empty;
                    // A NULL InputType gives an empty string from ToString, which falls through to
                    // the plain TextBox branch.
                    string inputType = row["InputType"].ToString() ?? "Text";
                    string options = row["DropdownOptions"].ToString() ?? string.Empty;

                    // Rows without a key get no input, since their values could not be stored or
                    // matched.
                    if (string.IsNullOrWhiteSpace(key)) continue;

                    var lbl = new Label
                    {
                        Text = label,
                        Font = new Font("Segoe UI", 9, FontStyle.Bold),
                        ForeColor = Color.FromArgb(51, 65, 85),
                        AutoSize = true,
                        Margin = new Padding(0, 8, 0, 2)
                    };

                    Control input;
                    if (inputType.Equals("Dropdown", StringComparison.OrdinalIgnoreCase))
                    {
                        var combo = new ComboBox
                        {
                            Width = 370,
                            DropDownStyle = ComboBoxStyle.DropDownList,
                            Font = new Font("Segoe UI", 10)
                        };

                        if (!string.IsNullOrWhiteSpace(options))
                        {
                            // Options are comma separated, trimmed, and empty entries dropped:
                            // "Normal, Raised,,Low" gives three items, and the first is
                            // preselected.
                            combo.Items.AddRange(options.Split(',').Select(option => option.Trim()).Where(option => option.Length > 0).ToArray());
                        }
                        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
                        input = combo;
                    }
                    else
                    {
                        var txt = new TextBox
                        {
                            Width = 370,
                            Font = new Font("Segoe UI", 10),
                            Multiline = inputType.Equals("Multiline", StringComparison.OrdinalIgnoreCase),
                            Height = inputType.Equals("Multiline", StringComparison.OrdinalIgnoreCase) ? 55 : 27,
                            ScrollBars = inputType.Equals("Multiline", StringComparison.OrdinalIgnoreCase) ? ScrollBars.Vertical : ScrollBars.None
                        };
                        input = txt;
                    }

                    input.Name = "field_" + key;
                    flpDynamicFields.Controls.Add(lbl);
                    flpDynamicFields.Controls.Add(input);
                    // A duplicate key (ignoring case) makes Add throw; the catch below then clears
                    // the whole panel and reports the error.
                    dynamicInputs.Add(key, input);
                }

                // The count is of all rows returned, including any skipped for a blank key.
                lblQueueStatus.Text = fields.Rows.Count == 0
                    ? "No specialty fields configured for " + specialty + "."
                    : $"Loaded {fields.Rows.Count} fields for {specialty}.";
            }
            catch (Exception ex)
            {
                lblQueueStatus.Text = "Could not load " + specialty + " fields: " + ex.Message;
                flpDynamicFields.Controls.Clear();
                dynamicInputs.Clear();
            }
            finally
            {
                flpDynamicFields.ResumeLayout(true);
            }

            // Runs after success or failure, so the tab order always matches the inputs now in the
            // panel.
            ApplyConsultationTabOrder();
        }

        /// <summary>
        /// Builds the focus order: quick template, queue, complaints, each specialty input (labels
        /// excluded), diagnosis, grid, advice, follow-up, fee, save. The order is then handed to
        /// KeyboardHelper along with Enter-as-Tab for this control.
        /// </summary>
        private void ApplyConsultationTabOrder()
        {
            var controls = new List<Control> { lstQueue, txtChiefComplaints };
            controls.AddRange(flpDynamicFields.Controls.Cast<Control>().Where(control => control is not Label));
            controls.Add(txtDiagnosis);
            controls.Add(dgvPrescription);
            controls.Add(txtAdvice);
            controls.Add(dtpFollowUp);
            controls.Add(numFee);
            controls.Add(btnSaveVisit);
            // Inserted at the front after the list is built, so the template picker comes before
            // the queue list.
            controls.Insert(0, cmbQuickMed);
            KeyboardHelper.SetTabSequence(controls.ToArray());
            KeyboardHelper.EnableEnterAsTab(this);
        }

        /// <summary>
        /// Reloads today's queue entries still in 'Waiting' or 'VitalsDone' status, ordered by
        /// token, into the queue list, with a computed display text for each entry.
        /// </summary>
        private void LoadActiveQueue()
        {
            // Skips the call when a load is already running or the control has been disposed.
            if (isLoadingQueue || IsDisposed) return;
            isLoadingQueue = true;

            try
            {
                // Completed entries do not match the status filter, so a patient leaves the list
                // after their visit is saved and the queue reloads.
                var queue = DbHelper.ExecuteQuery(@"SELECT q.QueueID, q.PatientID, q.TokenNumber, p.UHID, p.FullName, p.Gender, p.DOB,
                             q.Status, q.ChiefComplaints, q.VitalsJson
                      FROM DailyQueue q
                      INNER JOIN Patients p ON q.PatientID = p.PatientID
                      WHERE q.VisitDate = @visitDate AND q.Status IN ('Waiting', 'VitalsDone')
                      ORDER BY q.TokenNumber ASC",
                    new SqlParameter("@visitDate", SqlDbType.Date) { Value = DateTime.Today });

                // An extra display column is added to the result table and bound as DisplayMember,
                // for example "#7 - Name (age) [Waiting]".
                queue.Columns.Add("Display", typeof(string));
                foreach (DataRow row in queue.Rows)
                {
                    // A missing DOB gives an empty age here, while the patient banner shows "N/A"
                    // instead.
                    string age = row["DOB"] == DBNull.Value ? "" : ReceptionControl.CalculateAgeText(Convert.ToDateTime(row["DOB"]));
                    row["Display"] = $"#{row["TokenNumber"]} - {row["FullName"]} ({age}) [{row["Status"]}]";
                }

                // Unbound before the members change, as with the other lists, then rebound to the
                // new table.
                lstQueue.DataSource = null;
                lstQueue.DisplayMember = "Display";
                lstQueue.ValueMember = "QueueID";
                lstQueue.DataSource = queue;
                lblQueueStatus.Text = $"Active patients: {queue.Rows.Count}";
            }
            catch (Exception ex)
            {
                lblQueueStatus.Text = "Queue load failed: " + ex.Message;
            }
            finally
            {
                isLoadingQueue = false;
            }
        }

        /// <summary>
        /// Loads the selected entry into the workspace: it stores the queue and patient ids used by
        /// the save, fills the banner and complaints, applies the queued vitals to the fields, and
        /// lists past visits.
        /// </summary>
        private void lstQueue_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Items that are not data rows, such as while the list is unbound, are ignored.
            if (lstQueue.SelectedItem is not DataRowView row) return;

            currentQueueId = Convert.ToInt32(row["QueueID"]);
            currentPatientId = Convert.ToInt32(row["PatientID"]);
            string age = row["DOB"] == DBNull.Value ? "N/A" : ReceptionControl.CalculateAgeText(Convert.ToDateTime(row["DOB"]));

            lblPatientBanner.Text = $"Token #{row["TokenNumber"]} | {row["FullName"]} ({age}, {row["Gender"]}) | {row["UHID"]}";
            txtChiefComplaints.Text = row["ChiefComplaints"] != DBNull.Value ? row["ChiefComplaints"].ToString() ?? string.Empty : string.Empty;

            // Vitals saved with the queue entry are used to prefill the specialty inputs.
            string vitalsJson = row["VitalsJson"] != DBNull.Value ? row["VitalsJson"].ToString() ?? string.Empty : string.Empty;
            PopulateDynamicFields(vitalsJson);
            LoadPastVisits(currentPatientId);
        }

        /// <summary>
        /// Resets every specialty input, then applies the values from the JSON key-to-string map to
        /// inputs with matching keys. The reset means the previous patient's values never carry
        /// over.
        /// </summary>
        private void PopulateDynamicFields(string json)
        {
            foreach (Control input in dynamicInputs.Values)
            {
                // Text boxes are cleared and drop-downs go back to their first option.
                if (input is TextBox txt) txt.Clear();
                else if (input is ComboBox combo && combo.Items.Count > 0) combo.SelectedIndex = 0;
            }

            if (string.IsNullOrWhiteSpace(json)) return;
            try
            {
                // Keys with no matching input are ignored. Only JSON errors are caught here; a
                // wrong JSON shape also throws JsonException and is shown in the status label.
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (values == null) return;
                foreach (var pair in values)
                {
                    if (dynamicInputs.TryGetValue(pair.Key, out Control? input))
                    {
                        if (input is TextBox txt) txt.Text = pair.Value;
                        else if (input is ComboBox combo) combo.SelectedItem = pair.Value;
                    }
                }
            }
            catch (JsonException ex)
            {
                lblQueueStatus.Text = "Saved vitals could not be read: " + ex.Message;
            }
        }

        /// <summary>
        /// Lists the patient's visits, newest first. Each item shows the date in dd-mm-yyyy form
        /// (style 105), then the diagnosis, or "Visit" when the diagnosis is NULL or empty. VisitID
        /// is the value, which the double-click handler reads.
        /// </summary>
        private void LoadPastVisits(int patientId)
        {
            try
            {
                var visits = DbHelper.ExecuteQuery(@"SELECT VisitID,
                             CONVERT(varchar(10), VisitDate, 105) + ' - ' + ISNULL(NULLIF(Diagnosis, ''), 'Visit') AS Summary
                      FROM Visits
                      WHERE PatientID = @patientId
                      ORDER BY VisitDate DESC",
                    new SqlParameter("@patientId", SqlDbType.Int) { Value = patientId });

                lstPastVisits.DataSource = null;
                lstPastVisits.DisplayMember = "Summary";
                lstPastVisits.ValueMember = "VisitID";
                lstPastVisits.DataSource = visits;
            }
            catch (Exception ex)
            {
                // On failure the list is emptied so the previous patient's visits are not left
                // showing.
                lstPastVisits.DataSource = null;
                lblQueueStatus.Text = "Could not load past visits: " + ex.Message;
            }
        }


        /// <summary>
        /// Collects the form, saves the visit and completes the queue entry, optionally previews
        /// the printout, then resets the workspace and reloads the queue. On any error the entered
        /// data stays on screen so the user can retry.
        /// </summary>
        private void btnSaveVisit_Click(object? sender, EventArgs e)
        {
            if (currentPatientId == 0 || currentQueueId == 0)
            {
                MessageBox.Show("Please select a patient from today's queue first.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabled for the duration of the save so a second click cannot start another save;
            // it is re-enabled in finally.
            btnSaveVisit.Enabled = false;
            try
            {
                // Commits any cell still being edited, so a value typed but not yet confirmed is
                // included in the prescription.
                dgvPrescription.EndEdit();
                // Every specialty input is stored, including empty ones, keyed by FieldKey.
                var clinicalData = dynamicInputs.ToDictionary(pair => pair.Key, pair => GetControlValue(pair.Value));
                string clinicalJson = JsonSerializer.Serialize(clinicalData);

                var rxList = new List<Dictionary<string, string>>();
                foreach (DataGridViewRow row in dgvPrescription.Rows)
                {
                    // Skips the placeholder row, and any row whose trimmed medicine name is empty.
                    if (row.IsNewRow) continue;
                    string med = row.Cells["Medicine"].Value?.ToString()?.Trim() ?? string.Empty;
                    if (med.Length > 0)
                    {
                        rxList.Add(new Dictionary<string, string>
                        {
                            ["Medicine"] = med,
                            ["Dosage"] = row.Cells["Dosage"].Value?.ToString() ?? string.Empty,
                            ["Timing"] = row.Cells["Timing"].Value?.ToString() ?? string.Empty,
                            ["Duration"] = row.Cells["Duration"].Value?.ToString() ?? string.Empty,
                            ["Instructions"] = row.Cells["Instructions"].Value?.ToString() ?? string.Empty
                        });
                    }
                }
                string prescriptionJson = JsonSerializer.Serialize(rxList);

                // Throws if the queue entry is no longer open. The exception jumps to the catch,
                // so no success message, printing or reset happens.
                SaveVisitAndCompleteQueue(clinicalJson, prescriptionJson);

                MessageBox.Show("Consultation saved and patient marked completed.", "Visit Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The printout is built from the controls before ResetWorkspace clears them, so
                // this step has to come first. Print errors are handled inside the print method
                // and do not count as save errors.
                if (chkPrintRxOnSave.Checked)
                {
                    string followUpText = dtpFollowUp.Checked ? dtpFollowUp.Value.ToString("dd-MM-yyyy") : string.Empty;
                    PrintPrescriptionDocument(lblPatientBanner.Text, txtChiefComplaints.Text.Trim(), txtDiagnosis.Text.Trim(), clinicalData, rxList, txtAdvice.Text.Trim(), followUpText);
                }
                ResetWorkspace();
                // Reloading drops the now-completed entry from the list.
                LoadActiveQueue();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving visit: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnSaveVisit.Enabled = true;
            }
        }

        /// <summary>
        /// Writes the visit and completes the queue entry as one serializable transaction. Either
        /// both happen or neither does.
        /// </summary>
        private void SaveVisitAndCompleteQueue(string clinicalJson, string prescriptionJson)
        {
            using var conn = new SqlConnection(DbHelper.GetConnectionString());
            conn.Open();
            // Serializable isolation together with UPDLOCK/HOLDLOCK below keeps the queue row
            // locked until commit. A second save of the same entry waits, then finds it Completed
            // and fails.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

            try
            {
                decimal queuedFee;
                string paymentStatus;
                string? queuedPaymentMode;
                string? queuedReceiptNo;

                // Reads the fee and payment details of the selected entry, but only if it still
                // belongs to this patient and is not Completed.
                using (var queueCommand = new SqlCommand(@"SELECT FeeAmount, PaymentStatus, PaymentMode, ReceiptNo
                      FROM DailyQueue WITH (UPDLOCK, HOLDLOCK)
                      WHERE QueueID = @queueId AND PatientID = @patientId AND Status <> 'Completed'", conn, tx))
                {
                    queueCommand.Parameters.Add("@queueId", SqlDbType.Int).Value = currentQueueId;
                    queueCommand.Parameters.Add("@patientId", SqlDbType.Int).Value = currentPatientId;
                    // The reader is disposed at the end of this block, before the next command
                    // runs on the same connection.
                    using var reader = queueCommand.ExecuteReader();
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("The selected queue entry is no longer active. Refresh the queue before saving.");
                    }

                    // A NULL fee counts as 0, and a NULL payment status as "Pending".
                    queuedFee = reader["FeeAmount"] == DBNull.Value ? 0M : Convert.ToDecimal(reader["FeeAmount"]);
                    paymentStatus = reader["PaymentStatus"] == DBNull.Value ? "Pending" : reader["PaymentStatus"].ToString() ?? "Pending";
                    queuedPaymentMode = reader["PaymentMode"] == DBNull.Value ? null : reader["PaymentMode"].ToString();
                    queuedReceiptNo = reader["ReceiptNo"] == DBNull.Value ? null : reader["ReceiptNo"].ToString();
                }

                bool alreadyPaid = paymentStatus.Equals("Paid", StringComparison.OrdinalIgnoreCase);
                // A paid entry keeps its queued fee. An unpaid one uses the desk fee only when
                // desk collection is allowed. For example, queued 300 Pending with desk fee 500
                // stores 500 Pending; queued 300 Paid stores 300 Paid whatever the desk shows.
                decimal visitFee = alreadyPaid ? queuedFee : (canCollectFeeAtDoctorDesk ? numFee.Value : queuedFee);

                using (var insertCommand = new SqlCommand(@"INSERT INTO Visits
                          (PatientID, ChiefComplaints, ClinicalDataJson, Diagnosis, PrescriptionJson, Advice, NextFollowUpDate, ConsultationFee, PaymentStatus, PaymentMode, ReceiptNo, PaidAt)
                      VALUES
                          (@patientId, @complaints, @clinicalData, @diagnosis, @prescription, @advice, @followUp, @fee, @paymentStatus, @paymentMode, @receiptNo, @paidAt)",
                    conn, tx))
                {
                    insertCommand.Parameters.Add("@patientId", SqlDbType.Int).Value = currentPatientId;
                    // A size of -1 sends the parameter as nvarchar(max).
                    insertCommand.Parameters.Add("@complaints", SqlDbType.NVarChar, -1).Value = txtChiefComplaints.Text.Trim();
                    insertCommand.Parameters.Add("@clinicalData", SqlDbType.NVarChar, -1).Value = clinicalJson;
                    insertCommand.Parameters.Add("@diagnosis", SqlDbType.NVarChar, 500).Value = txtDiagnosis.Text.Trim();
                    insertCommand.Parameters.Add("@prescription", SqlDbType.NVarChar, -1).Value = prescriptionJson;
                    insertCommand.Parameters.Add("@advice", SqlDbType.NVarChar, -1).Value = txtAdvice.Text.Trim();
                    // An unchecked follow-up picker stores NULL, and only the date part is kept.
                    insertCommand.Parameters.Add("@followUp", SqlDbType.Date).Value = dtpFollowUp.Checked ? dtpFollowUp.Value.Date : DBNull.Value;
                    insertCommand.Parameters.Add("@fee", SqlDbType.Decimal).Value = visitFee;
                    // Precision 10 and scale 2 send the fee as decimal(10,2).
                    insertCommand.Parameters["@fee"].Precision = 10;
                    insertCommand.Parameters["@fee"].Scale = 2;
                    insertCommand.Parameters.Add("@paymentStatus", SqlDbType.NVarChar, 20).Value = alreadyPaid ? "Paid" : "Pending";
                    // Payment mode, receipt number and paid time are copied or set only for a
                    // visit already paid at the queue; a pending visit stores NULL for all three.
                    insertCommand.Parameters.Add("@paymentMode", SqlDbType.NVarChar, 20).Value = alreadyPaid ? (object?)queuedPaymentMode ?? DBNull.Value : DBNull.Value;
                    insertCommand.Parameters.Add("@receiptNo", SqlDbType.NVarChar, 50).Value = alreadyPaid ? (object?)queuedReceiptNo ?? DBNull.Value : DBNull.Value;
                    insertCommand.Parameters.Add("@paidAt", SqlDbType.DateTime).Value = alreadyPaid ? DateTime.Now : DBNull.Value;
                    insertCommand.ExecuteNonQuery();
                }

                // The same open-entry condition is checked again; exactly one row must change.
                using (var queueCommand = new SqlCommand(@"UPDATE DailyQueue SET Status = 'Completed' WHERE QueueID = @queueId AND PatientID = @patientId AND Status <> 'Completed'", conn, tx))
                {
                    queueCommand.Parameters.Add("@queueId", SqlDbType.Int).Value = currentQueueId;
                    queueCommand.Parameters.Add("@patientId", SqlDbType.Int).Value = currentPatientId;
                    // Any other count means the entry was completed or changed elsewhere, and the
                    // throw rolls back the inserted visit.
                    if (queueCommand.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("The selected queue entry is no longer active. Refresh the queue before saving.");
                    }
                }

                tx.Commit();
            }
            catch
            {
                // Undoes the visit insert and any queue change, then rethrows so the click handler
                // shows the error.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Reads a specialty input as trimmed text. For a drop-down that is the selected option's
        /// text; any other control type gives an empty string.
        /// </summary>
        private static string GetControlValue(Control control)
        {
            return control switch
            {
                ComboBox combo => combo.Text.Trim(),
                TextBox textBox => textBox.Text.Trim(),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Clears the workspace after a save: it zeroes the ids so saving is blocked until a new
        /// selection, empties the text boxes, grid and past visits, and unchecks the follow-up
        /// date.
        /// </summary>
        private void ResetWorkspace()
        {
            currentQueueId = 0;
            currentPatientId = 0;
            lblPatientBanner.Text = "Select a patient from the queue...";
            lstPastVisits.DataSource = null;
            txtChiefComplaints.Clear();
            txtDiagnosis.Clear();
            txtAdvice.Clear();
            dgvPrescription.Rows.Clear();
            dtpFollowUp.Checked = false;
            // The fee is reset from the current setting, clamped the same way as in the
            // constructor.
            var feeSetting = DbHelper.GetFeeSettings();
            numFee.Value = Math.Min(Math.Max(feeSetting.Amount, numFee.Minimum), numFee.Maximum);
            // Rebuilding the fields gives fresh empty inputs and reapplies the tab order.
            BuildDynamicSpecialtyFields(UserSession.ActiveSpecialty);
        }
    }
}
