/*
 * Runs a pre-checkup desk where staff pick one of today's unfinished queue entries, enter chief
 * complaints and specialty-specific fields, and write them back to DailyQueue. The constructor
 * builds input controls from the SpecialtyFields rows for the active specialty into dynamicInputs,
 * then loads the queue. Selecting an entry stores its QueueID in selectedQueueId and fills the
 * inputs from its saved VitalsJson. Saving turns every dynamic input into one JSON object, marks
 * the row VitalsDone, optionally writes fee columns, then clears the form and reloads the list.
 * Fields must exist before JSON is applied, because only keys already present in dynamicInputs get
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace VelraRo
{
    public class VitalsControl : UserControl
    {
        private readonly Panel pnlLeft = new Panel();
        private readonly Panel pnlRight = new Panel();
        private readonly Label lblTitle = new Label();
        private readonly ListBox lstWaitingQueue = new ListBox();
        private readonly Button btnRefresh = new Button();
        private readonly Label lblPatientBanner = new Label();
        private readonly Label lblCC = new Label();
        private readonly TextBox txtChiefComplaints = new TextBox();
        private readonly FlowLayoutPanel flpDynamicFields = new FlowLayoutPanel();
        private readonly Button btnSaveVitals = new Button();
        private readonly Panel pnlVitalsFee = new Panel();
        private readonly NumericUpDown numVitalsFee = new NumericUpDown();
        private readonly ComboBox cmbVitalsPayMode = new ComboBox();
        private readonly Label lblStatus = new Label();
        /// <summary>
        /// Maps each FieldKey to its input control and is the only source of what gets saved.
        /// Lookups ignore case, so a stored key "bp" fills the input built for "BP".
        /// </summary>
        private readonly Dictionary<string, Control> dynamicInputs = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Zero means no entry is selected, and saving is refused. LoadWaitingQueue uses a non-zero
        /// value to select the same entry again after rebinding.
        /// </summary>
        private int selectedQueueId;
        /// <summary>
        /// Set while the queue is being rebound. It blocks re-entry and lets the selection handler
        /// ignore changes raised by the binding itself.
        /// </summary>
        private bool isLoadingQueue;

        public VitalsControl()
        {
            InitializeComponent();
            var (fee, feeMode) = DbHelper.GetFeeSettings();
            // The fee panel appears only in the "VitalsDesk" fee mode and only for the Nurse or
            // Admin role, with role case ignored. Its visibility later decides whether a save
            // writes the fee columns.
            bool vitalsFeeAllowed = feeMode == "VitalsDesk" && (UserSession.Role.Equals("Nurse", StringComparison.OrdinalIgnoreCase) || UserSession.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase));
            pnlVitalsFee.Visible = vitalsFeeAllowed;
            // Clamps the configured fee into the control's 0 to 100000 range, because assigning a
            // Value outside that range throws. For example, 150000 becomes 100000. This relies on
            // InitializeComponent having set Maximum first.
            numVitalsFee.Value = Math.Min(Math.Max(fee, numVitalsFee.Minimum), numVitalsFee.Maximum);
            // Defaults the payment mode to "Cash", the first item.
            cmbVitalsPayMode.SelectedIndex = 0;
            BuildDynamicFields(UserSession.ActiveSpecialty);
            ApplyVitalsTabOrder();
            LoadWaitingQueue();
            // Focus is deferred to Load because the control cannot take focus while it is still
            // being constructed.
            Load += (_, _) => lstWaitingQueue.Focus();
        }

        /// <summary>
        /// Docking follows reverse add order. On the right, the banner, the label and the
        /// complaints box stack from the top, the save button sits at the very bottom with the fee
        /// panel and the status line above it, and the field panel fills what is left. pnlLeft is
        /// added last, so it claims the left edge before pnlRight fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "VitalsControl";
            Size = new Size(1120, 700);
            BackColor = Color.FromArgb(241, 245, 249);
            MinimumSize = new Size(800, 550);

            pnlLeft.Name = "pnlLeft";
            pnlLeft.Dock = DockStyle.Left;
            pnlLeft.Width = 300;
            pnlLeft.BackColor = Color.White;
            pnlLeft.Padding = new Padding(15);

            pnlRight.Name = "pnlRight";
            pnlRight.Dock = DockStyle.Fill;
            pnlRight.BackColor = Color.White;
            pnlRight.Padding = new Padding(20);

            lblTitle.Name = "lblTitle";
            lblTitle.Text = "Waiting Patients";
            lblTitle.Dock = DockStyle.Top;
            lblTitle.Height = 36;
            lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;

            btnRefresh.Name = "btnRefresh";
            btnRefresh.Text = "Refresh Queue";
            btnRefresh.Dock = DockStyle.Bottom;
            btnRefresh.Height = 35;
            btnRefresh.Click += btnRefresh_Click;

            lstWaitingQueue.Name = "lstWaitingQueue";
            lstWaitingQueue.Dock = DockStyle.Fill;
            lstWaitingQueue.SelectedIndexChanged += lstWaitingQueue_SelectedIndexChanged;

            lblPatientBanner.Name = "lblPatientBanner";
            lblPatientBanner.Text = "Select a patient from the queue...";
            lblPatientBanner.Dock = DockStyle.Top;
            lblPatientBanner.Height = 46;
            lblPatientBanner.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblPatientBanner.ForeColor = Color.FromArgb(0, 128, 128);
            lblPatientBanner.TextAlign = ContentAlignment.MiddleLeft;

            lblCC.Name = "lblCC";
            lblCC.Text = "Chief Complaints";
            lblCC.Dock = DockStyle.Top;
            lblCC.Height = 24;
            lblCC.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblCC.TextAlign = ContentAlignment.MiddleLeft;

            txtChiefComplaints.Name = "txtChiefComplaints";
            txtChiefComplaints.Multiline = true;
            txtChiefComplaints.Height = 65;
            txtChiefComplaints.Dock = DockStyle.Top;
            txtChiefComplaints.ScrollBars = ScrollBars.Vertical;
            txtChiefComplaints.KeyDown += txtChiefComplaints_KeyDown;

            flpDynamicFields.Name = "flpDynamicFields";
            flpDynamicFields.Dock = DockStyle.Fill;
            flpDynamicFields.AutoScroll = true;
            flpDynamicFields.FlowDirection = FlowDirection.TopDown;
            flpDynamicFields.WrapContents = false;
            flpDynamicFields.Padding = new Padding(0, 8, 0, 8);

            pnlVitalsFee.Name = "pnlVitalsFee";
            pnlVitalsFee.Dock = DockStyle.Bottom;
            pnlVitalsFee.Height = 54;
            pnlVitalsFee.BackColor = Color.White;
            pnlVitalsFee.Controls.Add(new Label { AutoSize = true, Location = new Point(0, 5), Text = "Fee (₹)" });
            numVitalsFee.Name = "numVitalsFee";
            numVitalsFee.Maximum = 100000;
            numVitalsFee.DecimalPlaces = 2;
            numVitalsFee.Location = new Point(75, 2);
            numVitalsFee.Width = 130;
            pnlVitalsFee.Controls.Add(numVitalsFee);
            cmbVitalsPayMode.Name = "cmbVitalsPayMode";
            cmbVitalsPayMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbVitalsPayMode.Items.AddRange(new[] { "Cash", "UPI", "Card", "Pending" });
            cmbVitalsPayMode.Location = new Point(220, 2);
            cmbVitalsPayMode.Width = 150;
            pnlVitalsFee.Controls.Add(cmbVitalsPayMode);

            btnSaveVitals.Name = "btnSaveVitals";
            btnSaveVitals.Text = "Save & Send to Doctor";
            btnSaveVitals.Dock = DockStyle.Bottom;
            btnSaveVitals.Height = 42;
            btnSaveVitals.BackColor = Color.FromArgb(0, 128, 128);
            btnSaveVitals.ForeColor = Color.White;
            btnSaveVitals.FlatStyle = FlatStyle.Flat;
            btnSaveVitals.FlatAppearance.BorderSize = 0;
            btnSaveVitals.Click += btnSaveVitals_Click;

            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.Height = 30;
            lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;

            pnlLeft.Controls.Add(lstWaitingQueue);
            pnlLeft.Controls.Add(btnRefresh);
            pnlLeft.Controls.Add(lblTitle);

            pnlRight.Controls.Add(flpDynamicFields);
            pnlRight.Controls.Add(lblStatus);
            pnlRight.Controls.Add(pnlVitalsFee);
            pnlRight.Controls.Add(btnSaveVitals);
            pnlRight.Controls.Add(txtChiefComplaints);
            pnlRight.Controls.Add(lblCC);
            pnlRight.Controls.Add(lblPatientBanner);

            Controls.Add(pnlRight);
            Controls.Add(pnlLeft);
            ResumeLayout(false);
        }

        private void BuildDynamicFields(string specialty)
        {
            // Suspends layout so adding many labels and inputs does not relayout the panel after
            // each one. The finally block resumes it.
            flpDynamicFields.SuspendLayout();
            try
            {
                flpDynamicFields.Controls.Clear();
                dynamicInputs.Clear();

                DataTable fields = DbHelper.ExecuteQuery(
                    @"SELECT FieldLabel, FieldKey, InputType, DropdownOptions
                      FROM SpecialtyFields
                      WHERE SpecialtyType = @specialty
                      ORDER BY SortOrder",
                    new SqlParameter("@specialty", SqlDbType.NVarChar, 100) { Value = specialty });

                foreach (DataRow row in fields.Rows)
                {
                    // ToString on a DBNull gives an empty string, not null. A NULL InputType
                    // therefore reaches the text-box branch as "" rather than through the "Text"
                    // fallback.
                    string label = row["FieldLabel"].ToString() ?? string.Empty;
                    string key = row["FieldKey"].ToString() ?? string.Empty;
                    string inputType = row["InputType"].ToString() ?? "Text";
                    string options = row["DropdownOptions"].ToString() ?? string.Empty;
                    // A row without a key gets neither a label nor an input, because there would
                    // be no key to save its value under.
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    flpDynamicFields.Controls.Add(new Label
                    {
                        Text = label,
                        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                        ForeColor = Color.FromArgb(30, 41, 59),
                        AutoSize = true,
                        Margin = new Padding(0, 10, 0, 3)
                    });

                    Control input;
                    // "Dropdown" builds a combo box and "Multiline" builds a 65-pixel scrolling
                    // text box, both matched ignoring case. Any other type builds a single-line
                    // text box.
                    if (inputType.Equals("Dropdown", StringComparison.OrdinalIgnoreCase))
                    {
                        var combo = new ComboBox
                        {
                            Width = 420,
                            DropDownStyle = ComboBoxStyle.DropDownList,
                            Font = new Font("Segoe UI", 10F)
                        };
                        if (!string.IsNullOrWhiteSpace(options))
                        {
                            // Options are comma-separated, trimmed, and empty entries are dropped,
                            // so "Normal, ,High" yields two items: Normal and High.
                            combo.Items.AddRange(options.Split(',').Select(option => option.Trim()).Where(option => option.Length > 0).ToArray());
                        }
                        // Preselects the first option so a dropdown always has a value to save.
                        if (combo.Items.Count > 0)
                        {
                            combo.SelectedIndex = 0;
                        }
                        input = combo;
                    }
                    else
                    {
                        bool multiline = inputType.Equals("Multiline", StringComparison.OrdinalIgnoreCase);
                        input = new TextBox
                        {
                            Width = 420,
                            Height = multiline ? 65 : 27,
                            Multiline = multiline,
                            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
                            Font = new Font("Segoe UI", 10F)
                        };
                    }

                    input.Name = "field_" + key;
                    flpDynamicFields.Controls.Add(input);
                    // The indexer overwrites, so if a key repeats, only the last control is saved
                    // or filled, although both stay on screen.
                    dynamicInputs[key] = input;
                }

                lblStatus.Text = fields.Rows.Count == 0
                    ? "No fields configured for " + specialty + "."
                    : $"Loaded {fields.Rows.Count} fields for {specialty}.";
            }
            catch (Exception ex)
            {
                // On failure, any partly built controls are removed so the panel and dynamicInputs
                // still agree. A save then writes an empty JSON object.
                flpDynamicFields.Controls.Clear();
                dynamicInputs.Clear();
                lblStatus.Text = "Could not load specialty fields: " + ex.Message;
            }
            finally
            {
                flpDynamicFields.ResumeLayout(true);
            }
            // Tab order is reapplied because the field controls were just replaced.
            ApplyVitalsTabOrder();
        }

        /// <summary>
        /// Each TabIndex is relative to its own container. Inside the field panel, labels and
        /// inputs are numbered in the order they were added, but only the inputs are tab stops.
        /// </summary>
        private void ApplyVitalsTabOrder()
        {
            pnlLeft.TabIndex = 0;
            lstWaitingQueue.TabIndex = 0;
            lstWaitingQueue.TabStop = true;
            pnlRight.TabIndex = 1;
            lblPatientBanner.TabIndex = 0;
            lblCC.TabIndex = 1;
            txtChiefComplaints.TabIndex = 2;
            txtChiefComplaints.TabStop = true;
            flpDynamicFields.TabIndex = 3;
            flpDynamicFields.TabStop = true;
            btnSaveVitals.TabIndex = 4;
            lblStatus.TabIndex = 5;
            int index = 0;
            foreach (Control control in flpDynamicFields.Controls)
            {
                control.TabIndex = index++;
                control.TabStop = control is not Label;
            }
            btnRefresh.TabStop = false;
            KeyboardHelper.EnableEnterAsTab(this);
        }

        /// <summary>
        /// Sends a plain Tab from the complaints box to the first visible, enabled input in the
        /// field panel. Shift+Tab, or a panel with no such input, falls through to default
        /// handling.
        /// </summary>
        private void txtChiefComplaints_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Tab || e.Shift)
            {
                return;
            }
            Control? first = flpDynamicFields.Controls.Cast<Control>().FirstOrDefault(control => control.TabStop && control.Enabled && control.Visible);
            if (first is null)
            {
                return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            first.Focus();
        }

        private void LoadWaitingQueue()
        {
            // Ignores calls made while a load is already running or after disposal.
            if (isLoadingQueue || IsDisposed) return;
            isLoadingQueue = true;
            try
            {
                // Loads only today's entries that are not Completed, in token order.
                DataTable table = DbHelper.ExecuteQuery(
                    @"SELECT q.QueueID, q.TokenNumber, p.UHID, p.FullName, p.Gender, p.DOB,
                             q.Status, q.ChiefComplaints, q.VitalsJson
                      FROM DailyQueue q
                      INNER JOIN Patients p ON p.PatientID = q.PatientID
                      WHERE q.VisitDate = @visitDate AND q.Status <> 'Completed'
                      ORDER BY q.TokenNumber",
                    new SqlParameter("@visitDate", SqlDbType.Date) { Value = DateTime.Today });

                // Adds a computed Display column for the list text, for example "#7 - <FullName>
                // (<age>) [<Status>]". The age part is blank when DOB is NULL.
                table.Columns.Add("Display", typeof(string));
                foreach (DataRow row in table.Rows)
                {
                    string age = row["DOB"] == DBNull.Value
                        ? string.Empty
                        : ReceptionControl.CalculateAgeText(Convert.ToDateTime(row["DOB"]));
                    row["Display"] = $"#{row["TokenNumber"]} - {row["FullName"]} ({age}) [{row["Status"]}]";
                }

                // Detaches the old table before DisplayMember and ValueMember are reassigned, then
                // binds the new one.
                lstWaitingQueue.DataSource = null;
                lstWaitingQueue.DisplayMember = "Display";
                lstWaitingQueue.ValueMember = "QueueID";
                lstWaitingQueue.DataSource = table;
                // Selects the previous entry again by QueueID. FindIndex returns -1 when that
                // entry has gone, which clears the selection.
                if (selectedQueueId != 0) lstWaitingQueue.SelectedIndex = table.Rows.Cast<DataRow>().ToList().FindIndex(row => Convert.ToInt32(row["QueueID"]) == selectedQueueId);
                lblStatus.Text = $"Waiting patients: {table.Rows.Count}";
            }
            catch (Exception ex)
            {
                // A failed load keeps whatever list was bound before and reports the error in the
                // status line.
                lblStatus.Text = "Queue load failed: " + ex.Message;
            }
            finally
            {
                isLoadingQueue = false;
            }
        }

        private void lstWaitingQueue_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Changes raised during a reload are ignored only while an entry is already selected.
            // When selectedQueueId is 0, a selection made by the binding passes through and loads
            // that row.
            if ((isLoadingQueue && selectedQueueId != 0) || lstWaitingQueue.SelectedItem is not DataRowView row)
            {
                return;
            }

            selectedQueueId = Convert.ToInt32(row["QueueID"]);
            string age = row["DOB"] == DBNull.Value
                ? "N/A"
                : ReceptionControl.CalculateAgeText(Convert.ToDateTime(row["DOB"]));

            lblPatientBanner.Text = $"Token #{row["TokenNumber"]} | {row["FullName"]} ({age}, {row["Gender"]}) | {row["UHID"]}";
            // A NULL complaint shows as an empty box.
            txtChiefComplaints.Text = row["ChiefComplaints"] is DBNull ? string.Empty : row["ChiefComplaints"].ToString() ?? string.Empty;
            PopulateDynamicFields(row["VitalsJson"] is DBNull ? string.Empty : row["VitalsJson"].ToString() ?? string.Empty);
        }

        private void PopulateDynamicFields(string? json)
        {
            // Resets every input first so the previous patient's values never carry over. Combo
            // boxes go back to their first option.
            foreach (Control control in dynamicInputs.Values)
            {
                if (control is TextBox textBox)
                {
                    textBox.Clear();
                }
                else if (control is ComboBox comboBox && comboBox.Items.Count > 0)
                {
                    comboBox.SelectedIndex = 0;
                }
            }

            // With no JSON, the inputs stay reset. The save path relies on this to clear the form.
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            try
            {
                // Expects a flat object with string values, such as {"BP":"120/80"}. A numeric
                // value makes deserialization throw before any input is set, so the fields stay
                // reset.
                Dictionary<string, string>? values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (values is null)
                {
                    return;
                }

                foreach (KeyValuePair<string, string> value in values)
                {
                    // Keys that have no matching field for the current specialty are skipped.
                    if (!dynamicInputs.TryGetValue(value.Key, out Control? control))
                    {
                        continue;
                    }
                    if (control is TextBox textBox)
                    {
                        textBox.Text = value.Value;
                    }
                    else if (control is ComboBox comboBox)
                    {
                        comboBox.SelectedItem = value.Value;
                    }
                }
            }
            catch (JsonException ex)
            {
                lblStatus.Text = "Saved vitals could not be read: " + ex.Message;
            }
        }

        private void btnSaveVitals_Click(object? sender, EventArgs e)
        {
            // Nothing is written without a selected entry.
            if (selectedQueueId == 0)
            {
                MessageBox.Show("Please select a patient from the waiting list first.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button stays disabled during the save so a second click cannot send the update
            // twice.
            btnSaveVitals.Enabled = false;
            try
            {
                // Every field is saved, including blank ones. For example,
                // {"BP":"120/80","Pulse":""}.
                var jsonPayload = dynamicInputs.ToDictionary(pair => pair.Key, pair => GetInputValue(pair.Value));
                string serialized = JsonSerializer.Serialize(jsonPayload);
                // Fee columns are appended only when the fee panel is visible. The WHERE clause is
                // appended last so it follows either form of SET.
                string updateSql = @"UPDATE DailyQueue
                                    SET ChiefComplaints = @complaints, VitalsJson = @vitals, Status = 'VitalsDone'";
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@complaints", SqlDbType.NVarChar, -1) { Value = txtChiefComplaints.Text.Trim() },
                    new SqlParameter("@vitals", SqlDbType.NVarChar, -1) { Value = serialized },
                    new SqlParameter("@queueId", SqlDbType.Int) { Value = selectedQueueId }
                };
                if (pnlVitalsFee.Visible)
                {
                    bool paid = cmbVitalsPayMode.Text != "Pending";
                    // The receipt number is built from today's date and the QueueID padded to at
                    // least four digits. QueueID 42 gives "RCP-<yyyyMMdd>-0042", while 12345 keeps
                    // all five digits.
                    string receipt = paid ? $"RCP-{DateTime.Now:yyyyMMdd}-{selectedQueueId:D4}" : string.Empty;
                    updateSql += ", FeeAmount = @fee, PaymentStatus = @paymentStatus, PaymentMode = @paymentMode, ReceiptNo = @receiptNo";
                    parameters.Add(new SqlParameter("@fee", SqlDbType.Decimal) { Precision = 10, Scale = 2, Value = numVitalsFee.Value });
                    parameters.Add(new SqlParameter("@paymentStatus", SqlDbType.NVarChar, 20) { Value = paid ? "Paid" : "Pending" });
                    // A Pending payment is stored with mode "Cash" and a NULL receipt number.
                    parameters.Add(new SqlParameter("@paymentMode", SqlDbType.NVarChar, 20) { Value = paid ? cmbVitalsPayMode.Text : "Cash" });
                    parameters.Add(new SqlParameter("@receiptNo", SqlDbType.NVarChar, 50) { Value = paid ? receipt : DBNull.Value });
                }
                // The update does not touch entries that are already Completed.
                updateSql += " WHERE QueueID = @queueId AND Status <> 'Completed'";

                int rows = DbHelper.ExecuteNonQuery(updateSql, parameters.ToArray());

                // Any count other than exactly one, such as an entry completed or removed since
                // loading, is raised here and reported by the catch. The entered values stay on
                // the form.
                if (rows != 1)
                {
                    throw new InvalidOperationException("The selected queue entry is no longer active. Refresh the queue before saving.");
                }

                MessageBox.Show("Pre-checkup saved and sent to the doctor.", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Clears the selection before the reload so the saved entry is not selected again.
                selectedQueueId = 0;
                lblPatientBanner.Text = "Select a patient from the queue...";
                txtChiefComplaints.Clear();
                PopulateDynamicFields(string.Empty);
                LoadWaitingQueue();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save pre-checkup: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enabled whether the save succeeded or failed.
                btnSaveVitals.Enabled = true;
            }
        }

        /// <summary>
        /// Returns trimmed text. For a drop-down-list combo this is the selected item's text. Other
        /// control types give an empty string.
        /// </summary>
        private static string GetInputValue(Control control)
        {
            return control switch
            {
                TextBox textBox => textBox.Text.Trim(),
                ComboBox comboBox => comboBox.Text.Trim(),
                _ => string.Empty
            };
        }

        private void btnRefresh_Click(object? sender, EventArgs e)
        {
            // A manual reload keeps the current entry selected if it is still in the queue.
            LoadWaitingQueue();
        }
    }
}
