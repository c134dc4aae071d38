/*
 * Lists today's visits with their patients, takes a fee and payment mode for the chosen visit,
 * records the payment and shows a receipt print preview. LoadTodayBilling fills the grid and the
 * day's paid total, then selects a row, and PopulateSelectedVisit copies that row into the
 * selected* fields. Collecting writes those fields to the Visits table, prints from them, then
 * reloads with the same visit reselected. The patient and fee details on the receipt come only
 * from the selected* fields, so they must be filled before PrintReceipt runs.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace VelraRo;

public sealed class BillingControl : UserControl
{
    private readonly DataGridView dgvVisits = new();
    private readonly Label lblSelectedPatient = new();
    private readonly NumericUpDown numAmount = new();
    private readonly ComboBox cmbPaymentMode = new();
    private readonly Label lblTodaySummary = new();

    /// <summary>
    /// Zero means no visit is selected, and both the collect and reprint handlers refuse to act on
    /// it.
    /// </summary>
    private int selectedVisitId;
    private decimal selectedAmount;
    private string selectedPatientName = string.Empty;
    private string selectedUhid = string.Empty;
    private string selectedDiagnosis = string.Empty;
    /// <summary>
    /// Holds "-" when the visit has no receipt yet, because the query substitutes "-" for a null
    /// ReceiptNo.
    /// </summary>
    private string selectedReceiptNo = string.Empty;
    /// <summary>
    /// Set only when collecting or reprinting, not on selection, because it is used only by the
    /// receipt.
    /// </summary>
    private string selectedPaymentMode = string.Empty;

    public BillingControl()
    {
        InitializeComponent();
        // Must come after InitializeComponent, which adds the items, so index 0 selects "Cash".
        cmbPaymentMode.SelectedIndex = 0;
        dgvVisits.SelectionChanged += dgvVisits_SelectionChanged;
        // Finds the buttons by the names given in InitializeComponent, and indexing [0] throws if
        // either name changes.
        KeyboardHelper.SetTabSequence(dgvVisits, numAmount, cmbPaymentMode,
            Controls.Find("btnCollectAndPrint", true)[0],
            Controls.Find("btnReprintReceipt", true)[0]);
        KeyboardHelper.EnableEnterAsTab(this);
        // Queries the database during construction, and a failure shows a message instead of
        // throwing.
        LoadTodayBilling();
    }

    private void InitializeComponent()
    {
        Name = "BillingControl";
        Size = new Size(1080, 680);
        BackColor = Color.FromArgb(241, 245, 249);

        Panel pnlTable = new Panel { Name = "pnlBillingList", Dock = DockStyle.Left, Width = 620, BackColor = Color.White, Padding = new Padding(15) };
        
        Panel pnlHeader = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        pnlHeader.Controls.Add(new Label { Name = "lblTitle", Text = "Today's Consultations & Billing", AutoSize = true, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(0, 8) });
        Button btnRefresh = new Button { Name = "btnRefresh", Text = "Refresh", Size = new Size(82, 32), Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(485, 3) };
        btnRefresh.Click += btnRefresh_Click;
        pnlHeader.Controls.Add(btnRefresh);

        dgvVisits.Name = "dgvVisits";
        dgvVisits.Dock = DockStyle.Fill;
        dgvVisits.ReadOnly = true;
        dgvVisits.AllowUserToAddRows = false;
        dgvVisits.AllowUserToDeleteRows = false;
        dgvVisits.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvVisits.MultiSelect = false;
        dgvVisits.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvVisits.RowHeadersVisible = false;
        dgvVisits.BackgroundColor = Color.White;

        pnlTable.Controls.Add(dgvVisits);
        pnlTable.Controls.Add(pnlHeader);

        Panel pnlCollect = new Panel { Name = "pnlCollect", Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(20) };

        lblSelectedPatient.Name = "lblSelectedPatient";
        lblSelectedPatient.Text = "Select a visit from the table...";
        lblSelectedPatient.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        lblSelectedPatient.ForeColor = Color.FromArgb(0, 128, 128);
        lblSelectedPatient.AutoSize = true;
        lblSelectedPatient.MaximumSize = new Size(350, 0);
        lblSelectedPatient.Location = new Point(20, 28);
        pnlCollect.Controls.Add(lblSelectedPatient);

        AddFieldLabel(pnlCollect, "Consultation & Procedure Fee (₹)", 95);
        numAmount.Name = "numAmount";
        numAmount.Maximum = 100000;
        numAmount.DecimalPlaces = 2;
        numAmount.Font = new Font("Segoe UI", 12F);
        numAmount.Location = new Point(20, 124);
        numAmount.Size = new Size(300, 34);
        pnlCollect.Controls.Add(numAmount);

        AddFieldLabel(pnlCollect, "Payment Mode", 185);
        cmbPaymentMode.Name = "cmbPaymentMode";
        cmbPaymentMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbPaymentMode.Items.AddRange(new object[] { "Cash", "UPI", "Card", "Online" });
        cmbPaymentMode.Location = new Point(20, 214);
        cmbPaymentMode.Size = new Size(300, 32);
        pnlCollect.Controls.Add(cmbPaymentMode);

        Button btnCollect = new Button { Name = "btnCollectAndPrint", Text = "Collect Payment & Print Receipt", Location = new Point(20, 275), Size = new Size(320, 45), BackColor = Color.FromArgb(0, 128, 128), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnCollect.FlatAppearance.BorderSize = 0;
        btnCollect.Click += btnCollectAndPrint_Click;
        pnlCollect.Controls.Add(btnCollect);

        Button btnReprint = new Button { Name = "btnReprintReceipt", Text = "Reprint Receipt", Location = new Point(20, 335), Size = new Size(320, 38), BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnReprint.FlatAppearance.BorderSize = 0;
        btnReprint.Click += btnReprintReceipt_Click;
        pnlCollect.Controls.Add(btnReprint);

        lblTodaySummary.Name = "lblTodaySummary";
        lblTodaySummary.Text = "Today's Collection: ₹ 0.00";
        lblTodaySummary.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        lblTodaySummary.Dock = DockStyle.Bottom;
        lblTodaySummary.Height = 35;
        lblTodaySummary.TextAlign = ContentAlignment.MiddleLeft;
        pnlCollect.Controls.Add(lblTodaySummary);

        Controls.Add(pnlCollect);
        Controls.Add(pnlTable);
    }

    private static void AddFieldLabel(Control parent, string text, int top)
    {
        parent.Controls.Add(new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(51, 65, 85), Location = new Point(20, top) });
    }

    /// <summary>
    /// When visitIdToSelect matches a loaded row, that row stays selected after the reload.
    /// Otherwise the first row is selected, which is the newest visit because of the descending
    /// order, and an empty grid clears the selection.
    /// </summary>
    private void LoadTodayBilling(int? visitIdToSelect = null)
    {
        try
        {
            // The column aliases are the cell keys that the other methods read, so renaming one
            // breaks them. The ISNULL defaults give Status "Pending" and "-" for a missing mode or
            // receipt.
            string sql = @"SELECT v.VisitID, p.UHID, p.FullName AS [Patient Name], p.Mobile,
                                        ISNULL(v.Diagnosis, '-') AS [Diagnosis],
                                        v.ConsultationFee AS [Fee],
                                        ISNULL(v.PaymentStatus, 'Pending') AS [Status],
                                        ISNULL(v.PaymentMode, '-') AS [Mode],
                                        ISNULL(v.ReceiptNo, '-') AS [Receipt No]
                                 FROM Visits v
                                 INNER JOIN Patients p ON v.PatientID = p.PatientID
                                 WHERE CAST(v.VisitDate AS DATE) = CAST(GETDATE() AS DATE)
                                 ORDER BY v.VisitID DESC";

            DataTable dt = DbHelper.ExecuteQuery(sql);
            dgvVisits.DataSource = dt;

            // Only hidden, because the selection code still reads VisitID from each row.
            if (dgvVisits.Columns.Contains("VisitID")) dgvVisits.Columns["VisitID"].Visible = false;

            // Counts only today's visits marked Paid. ISNULL turns an empty sum into 0, so row 0
            // always exists.
            DataTable totalDt = DbHelper.ExecuteQuery("SELECT ISNULL(SUM(ConsultationFee), 0) AS Total FROM Visits WHERE CAST(VisitDate AS DATE) = CAST(GETDATE() AS DATE) AND PaymentStatus = 'Paid'");
            decimal total = Convert.ToDecimal(totalDt.Rows[0]["Total"]);
            lblTodaySummary.Text = $"Today's Collection: ₹ {total:N2}";

            DataGridViewRow? rowToSelect = null;
            if (visitIdToSelect.HasValue)
            {
                rowToSelect = dgvVisits.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => Convert.ToInt32(row.Cells["VisitID"].Value) == visitIdToSelect.Value);
            }

            // Falls back to the first row when no id was given or the id is no longer in today's
            // list.
            rowToSelect ??= dgvVisits.Rows.Count > 0 ? dgvVisits.Rows[0] : null;

            if (rowToSelect is not null)
            {
                rowToSelect.Selected = true;
                // A hidden column cannot be made current, so the first visible cell (UHID) is
                // used. The explicit populate call below still fills the fields if no selection
                // event fires.
                dgvVisits.CurrentCell = rowToSelect.Cells.Cast<DataGridViewCell>().First(cell => cell.Visible);
                PopulateSelectedVisit(rowToSelect);
            }
            else
            {
                ClearSelectedVisit();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not load today's billing: " + ex.Message, "Billing Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Skips moments with no current row, such as while the grid is being rebound.
    /// </summary>
    private void dgvVisits_SelectionChanged(object? sender, EventArgs e)
    {
        if (dgvVisits.CurrentRow is not null && dgvVisits.CurrentRow.Cells["VisitID"].Value is not null)
            PopulateSelectedVisit(dgvVisits.CurrentRow);
    }

    private void PopulateSelectedVisit(DataGridViewRow row)
    {
        selectedVisitId = Convert.ToInt32(row.Cells["VisitID"].Value);
        selectedUhid = row.Cells["UHID"].Value?.ToString() ?? string.Empty;
        selectedPatientName = row.Cells["Patient Name"].Value?.ToString() ?? string.Empty;
        selectedDiagnosis = row.Cells["Diagnosis"].Value?.ToString() ?? "-";
        // A fee of 0 is treated as unset and replaced by the default fee from the stored settings.
        selectedAmount = Convert.ToDecimal(row.Cells["Fee"].Value ?? 0m);
        if (selectedAmount == 0m)
            selectedAmount = DbHelper.GetFeeSettings().Amount;
        selectedReceiptNo = row.Cells["Receipt No"].Value?.ToString() ?? "-";

        string status = row.Cells["Status"].Value?.ToString() ?? "Pending";

        lblSelectedPatient.Text = $"{selectedPatientName} ({selectedUhid}) — [{status}]";
        // Clamps the fee into the control's range (minimum 0, maximum 100000), so a fee of 150000
        // shows as 100000 instead of throwing.
        numAmount.Value = Math.Min(Math.Max(selectedAmount, numAmount.Minimum), numAmount.Maximum);

        string mode = row.Cells["Mode"].Value?.ToString() ?? "Cash";
        // An unpaid row's mode is "-", which is not in the list, so the box falls back to Cash.
        cmbPaymentMode.SelectedItem = cmbPaymentMode.Items.Contains(mode) ? mode : "Cash";
    }

    /// <summary>
    /// Resets the same fields PopulateSelectedVisit sets, so the buttons treat the form as having
    /// no visit selected.
    /// </summary>
    private void ClearSelectedVisit()
    {
        selectedVisitId = 0;
        selectedPatientName = string.Empty;
        selectedUhid = string.Empty;
        selectedDiagnosis = string.Empty;
        selectedReceiptNo = string.Empty;
        selectedAmount = 0;
        selectedPaymentMode = string.Empty;
        lblSelectedPatient.Text = "Select a visit from the table...";
        numAmount.Value = 0;
    }

    private void btnCollectAndPrint_Click(object? sender, EventArgs e)
    {
        if (selectedVisitId == 0)
        {
            MessageBox.Show("Please select a patient visit first.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A quick check against the grid; the UPDATE's own WHERE clause is the check that holds if
        // the row is stale.
        if (dgvVisits.CurrentRow?.Cells["Status"].Value?.ToString()?.Equals("Paid", StringComparison.OrdinalIgnoreCase) is true)
        {
            MessageBox.Show("This visit is already paid. Use Reprint Receipt if needed.", "Already Paid", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The amount typed into the box may differ from the row's Fee, and the typed amount is
        // what gets stored and printed.
        selectedAmount = numAmount.Value;
        selectedPaymentMode = cmbPaymentMode.Text;
        // D4 pads the visit id to at least four digits, so visit 37 gives the suffix -0037 while
        // 12345 keeps all five digits.
        selectedReceiptNo = $"RCP-{DateTime.Now:yyyyMMdd}-{selectedVisitId:D4}";

        try
        {
            // The status condition makes the update conditional, so a visit already paid elsewhere
            // matches no row.
            string updateSql = @"UPDATE Visits
                      SET ConsultationFee = @fee, PaymentStatus = 'Paid',
                          PaymentMode = @mode, ReceiptNo = @receipt, PaidAt = GETDATE()
                      WHERE VisitID = @visitId AND ISNULL(PaymentStatus, 'Pending') <> 'Paid'";
            int updated = DbHelper.ExecuteNonQuery(updateSql,
                new SqlParameter("@fee", SqlDbType.Decimal) { Precision = 10, Scale = 2, Value = selectedAmount },
                new SqlParameter("@mode", SqlDbType.NVarChar, 20) { Value = selectedPaymentMode },
                new SqlParameter("@receipt", SqlDbType.NVarChar, 50) { Value = selectedReceiptNo },
                new SqlParameter("@visitId", SqlDbType.Int) { Value = selectedVisitId });

            // Any count other than 1 means nothing was recorded. The reload shows the row's
            // current status.
            if (updated != 1)
            {
                MessageBox.Show("The visit was already paid or is no longer available. Refresh the billing list.", "Payment Not Recorded", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LoadTodayBilling(selectedVisitId);
                return;
            }
            
            // Runs only after the update succeeded. PrintReceipt catches its own errors, so a
            // preview failure leaves the payment recorded.
            PrintReceipt();
            // Reselects the same visit, which now shows Paid, its mode and its receipt number.
            LoadTodayBilling(selectedVisitId);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not record payment: " + ex.Message, "Payment Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void btnReprintReceipt_Click(object? sender, EventArgs e)
    {
        // Requires a selected visit with a receipt number whose grid status reads Paid.
        if (selectedVisitId == 0 || selectedReceiptNo == "-" ||
            !string.Equals(dgvVisits.CurrentRow?.Cells["Status"].Value?.ToString(), "Paid", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Select a paid visit to reprint its receipt.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        
        // Read from the row because selectedPaymentMode is otherwise set only when collecting.
        // Amount and receipt number come from the fields filled on selection.
        selectedPaymentMode = dgvVisits.CurrentRow!.Cells["Mode"].Value?.ToString() ?? string.Empty;
        PrintReceipt();
    }

    private void PrintReceipt()
    {
        try
        {
            var margins = DbHelper.GetPrintMargins();
            using PrintDocument pd = new PrintDocument();

            // Uses the first paper size whose name contains the configured paper text. If none
            // matches, the printer's default size stays.
            foreach (PaperSize size in pd.PrinterSettings.PaperSizes)
                if (size.PaperName.Contains(margins.paper, StringComparison.OrdinalIgnoreCase)) { pd.DefaultPageSettings.PaperSize = size; break; }

            // Draws one page top-down, advancing top by fixed pixel steps after each line or rule.
            pd.PrintPage += (_, args) =>
            {
                Graphics g = args.Graphics!;
                // Read on every page render, so the preview and an actual print from it each fetch
                // the profile again.
                var profile = DbHelper.GetClinicProfile();
                int left = margins.left;
                int top = margins.top;
                // Right-hand columns sit at fixed offsets left of this edge, such as 230 for the
                // receipt number, date and mode.
                int right = args.PageBounds.Width - margins.right;

                using var titleFont = new Font("Segoe UI", 14, FontStyle.Bold);
                using var addressFont = new Font("Segoe UI", 9, FontStyle.Regular);
                using var subFont = new Font("Segoe UI", 11.5f, FontStyle.Bold);
                using var boldFont = new Font("Segoe UI", 10, FontStyle.Bold);
                using var regFont = new Font("Segoe UI", 10, FontStyle.Regular);

                // Header with clinic profile
                g.DrawString(profile.clinicName, titleFont, Brushes.Black, left, top); top += 24;
                // Drops blank parts before joining, so with only an address or only a phone no
                // separator appears.
                string clinicLine = string.Join("  |  ", new[] { profile.address, string.IsNullOrWhiteSpace(profile.phone) ? string.Empty : "Ph: " + profile.phone }.Where(value => !string.IsNullOrWhiteSpace(value)));
                // Advances 18 pixels per line when the address itself contains newlines.
                if (!string.IsNullOrWhiteSpace(clinicLine)) { g.DrawString(clinicLine, addressFont, Brushes.DimGray, left, top); top += 18 * clinicLine.Split('\n').Length; }
                g.DrawLine(Pens.Black, left, top + 4, right, top + 4); top += 12;

                g.DrawString("OPD CONSULTATION RECEIPT", subFont, Brushes.Black, left, top);
                g.DrawString("Receipt No: " + selectedReceiptNo, boldFont, Brushes.Black, right - 230, top + 2);
                top += 28;

                g.DrawString("Patient Name: " + selectedPatientName, boldFont, Brushes.Black, left, top);
                g.DrawString($"Date: {DateTime.Now:dd-MM-yyyy hh:mm tt}", regFont, Brushes.Black, right - 230, top);
                top += 22;
                g.DrawString("UHID: " + selectedUhid, regFont, Brushes.Black, left, top);
                g.DrawString("Payment Mode: " + selectedPaymentMode, regFont, Brushes.Black, right - 230, top);
                top += 28;

                g.DrawLine(Pens.Gray, left, top, right, top); top += 7;
                g.DrawString("Description", boldFont, Brushes.Black, left, top);
                g.DrawString("Amount (INR)", boldFont, Brushes.Black, right - 115, top);
                top += 22;
                g.DrawLine(Pens.Gray, left, top, right, top);
                top += 10;

                g.DrawString("OPD Consultation Charges (" + selectedDiagnosis + ")", regFont, Brushes.Black, left, top);
                g.DrawString($"₹ {selectedAmount:N2}", boldFont, Brushes.Black, right - 115, top);
                top += 32;

                g.DrawLine(Pens.Black, left, top, right, top);
                top += 10;
                // The total equals the single line amount, since the receipt has only one charge.
                g.DrawString($"Total Paid: ₹ {selectedAmount:N2}", subFont, Brushes.Black, right - 210, top);

                // The signature line sits 65 pixels below the total, with the doctor's name and
                // qualifications under it.
                int signY = top + 65;
                int signX = right - 210;
                g.DrawLine(Pens.Gray, signX, signY, right, signY);
                g.DrawString(profile.doctorName, boldFont, Brushes.Black, signX, signY + 5);
                if (!string.IsNullOrWhiteSpace(profile.qualifications))
                    g.DrawString(profile.qualifications, addressFont, Brushes.DimGray, signX, signY + 23);
                DbHelper.DrawPrintFooter(g, left, right, args.PageBounds.Height, margins.bottom);
                // Every receipt is a single page.
                args.HasMorePages = false;
            };

            // Printing happens from the modal preview, so the document stays alive until the
            // dialog closes and the using statements dispose it.
            using var preview = new PrintPreviewDialog { Document = pd, Width = 820, Height = 650 };
            preview.ShowDialog(FindForm());
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open receipt preview: " + ex.Message, "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void btnRefresh_Click(object? sender, EventArgs e)
    {
        // Keeps the current visit selected across the refresh, or picks the newest row when none
        // is selected.
        LoadTodayBilling(selectedVisitId == 0 ? new int?() : selectedVisitId);
    }
}
