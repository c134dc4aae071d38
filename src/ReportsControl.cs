/*
 * Builds a reporting screen: the user picks a date range and one of four report types, and the
 * matching SQL query fills a read-only grid and a one-line summary. RunSelectedReport is the only
 * code that fills dgvReport and lblSummary. Printing and CSV export read back from the grid, and
 * printing also reads the summary, so both reflect the last report that loaded. The report reruns
 * when the report type changes or Generate is clicked, but not when a date changes. A separate
 * button runs a full database backup into a fixed folder and records the file name in
 * lblBackupStatus.
 */
using System.Data;
using System.Drawing.Printing;
using System.Text;
using Microsoft.Data.SqlClient;

namespace VelraRo;

public sealed class ReportsControl : UserControl
{
    private readonly DateTimePicker dtpFrom = new();
    private readonly DateTimePicker dtpTo = new();
    private readonly ComboBox cmbReportType = new();
    private readonly DataGridView dgvReport = new();
    private readonly Label lblSummary = new();
    private readonly Label lblBackupStatus = new();

    /// <summary>
    /// The UI is built before the first report runs, because RunSelectedReport reads the pickers
    /// and combo box and writes to the grid and summary label. As a result, creating the control
    /// already queries the database for today's OPD report.
    /// </summary>
    public ReportsControl()
    {
        InitializeComponent();
        BuildReportsUI();
        RunSelectedReport();
    }

    private void InitializeComponent()
    {
        Name = "ReportsControl";
        Size = new Size(1080, 680);
        BackColor = Color.FromArgb(241, 245, 249);
        Padding = new Padding(20);
    }

    private void BuildReportsUI()
    {
        Padding = new Padding(20);
        BackColor = Color.FromArgb(241, 245, 249);

        Panel filterPanel = new()
        {
            Dock = DockStyle.Top,
            Height = 108,
            BackColor = Color.White,
            Padding = new Padding(15, 12, 15, 8)
        };

        // Flow panel prevents clipping on narrow windows — controls wrap to second row
        FlowLayoutPanel rowFlow = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = true
        };

        Label fromLabel = new() { Text = "From:", AutoSize = true, Margin = new Padding(0, 9, 6, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        dtpFrom.Name = "dtpFrom";
        dtpFrom.Width = 115;
        dtpFrom.Format = DateTimePickerFormat.Custom;
        dtpFrom.CustomFormat = "dd-MM-yyyy";
        dtpFrom.Value = DateTime.Today;
        dtpFrom.Margin = new Padding(0, 4, 12, 0);

        Label toLabel = new() { Text = "To:", AutoSize = true, Margin = new Padding(0, 9, 6, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        dtpTo.Name = "dtpTo";
        dtpTo.Width = 115;
        dtpTo.Format = DateTimePickerFormat.Custom;
        dtpTo.CustomFormat = "dd-MM-yyyy";
        dtpTo.Value = DateTime.Today;
        dtpTo.Margin = new Padding(0, 4, 12, 0);

        cmbReportType.Name = "cmbReportType";
        cmbReportType.Width = 230;
        cmbReportType.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbReportType.Items.AddRange(new object[]
        {
            "Daily OPD & Fee Collection",
            "Payment Mode Summary (Cash/UPI/Card)",
            "Pending Fee Dues",
            "Patient Master Directory"
        });
        cmbReportType.SelectedIndex = 0;
        cmbReportType.Margin = new Padding(0, 4, 10, 0);
        // Only a change of report type reruns the query at once; after moving either date picker
        // the user must press Generate.
        cmbReportType.SelectedIndexChanged += (_, _) => RunSelectedReport();

        // Point.Empty is passed because the FlowLayoutPanel positions its children and ignores
        // Location.
        Button btnGenerate = CreateButton("Generate", Color.FromArgb(0, 128, 128), Point.Empty, 95);
        btnGenerate.Name = "btnGenerate";
        btnGenerate.Click += (_, _) => RunSelectedReport();
        btnGenerate.Margin = new Padding(0, 2, 8, 0);

        Button btnPrint = CreateButton("Print", Color.FromArgb(71, 85, 105), Point.Empty, 80);
        btnPrint.Name = "btnPrintReport";
        btnPrint.Click += BtnPrintReport_Click;
        btnPrint.Margin = new Padding(0, 2, 8, 0);

        Button btnExport = CreateButton("Export CSV", Color.FromArgb(51, 65, 85), Point.Empty, 105);
        btnExport.Name = "btnExportCsv";
        btnExport.Click += BtnExportCsv_Click;
        btnExport.Margin = new Padding(0, 2, 8, 0);

        Button btnBackupDb = CreateButton("Backup DB (.bak)", Color.FromArgb(30, 64, 175), Point.Empty, 145);
        btnBackupDb.Name = "btnBackupDb";
        btnBackupDb.Click += BtnBackupDb_Click;
        btnBackupDb.Margin = new Padding(0, 2, 8, 0);

        rowFlow.Controls.AddRange(new Control[] { fromLabel, dtpFrom, toLabel, dtpTo, cmbReportType, btnGenerate, btnPrint, btnExport, btnBackupDb });
        filterPanel.Controls.Add(rowFlow);

        // Summary bar
        Panel summaryBar = new()
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            BackColor = Color.White,
            Padding = new Padding(15, 10, 15, 8)
        };

        lblSummary.Text = "Total Records: 0  |  Total Collection: ₹ 0.00";
        lblSummary.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        lblSummary.ForeColor = Color.FromArgb(15, 23, 42);
        lblSummary.Dock = DockStyle.Left;
        lblSummary.AutoSize = true;

        lblBackupStatus.Text = @"Backup Folder: C:\VelraRoBackups";
        lblBackupStatus.Font = new Font("Segoe UI", 9f);
        lblBackupStatus.ForeColor = Color.FromArgb(100, 116, 139);
        lblBackupStatus.Dock = DockStyle.Right;
        lblBackupStatus.AutoSize = true;

        summaryBar.Controls.Add(lblSummary);
        summaryBar.Controls.Add(lblBackupStatus);

        Panel gridPanel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(15, 5, 15, 10)
        };

        dgvReport.Name = "dgvReport";
        dgvReport.Dock = DockStyle.Fill;
        dgvReport.ReadOnly = true;
        dgvReport.AllowUserToAddRows = false;
        dgvReport.AllowUserToDeleteRows = false;
        dgvReport.RowHeadersVisible = false;
        dgvReport.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvReport.MultiSelect = false;
        dgvReport.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvReport.BackgroundColor = Color.White;
        dgvReport.BorderStyle = BorderStyle.None;
        dgvReport.ColumnHeadersHeight = 34;
        dgvReport.RowTemplate.Height = 28;
        gridPanel.Controls.Add(dgvReport);

        // Add in reverse dock z-order so Fill fits properly
        Controls.Add(gridPanel);
        Controls.Add(summaryBar);
        Controls.Add(filterPanel);

        // The tab order follows the visual left-to-right order of the filter row and ends on the
        // grid.
        KeyboardHelper.SetTabSequence(new Control[] { dtpFrom, dtpTo, cmbReportType, btnGenerate, btnPrint, btnExport, btnBackupDb, dgvReport });
        KeyboardHelper.EnableEnterAsTab(this);
    }


    /// <summary>
    /// Fills the grid and summary for the selected report. If the dates are invalid or the query
    /// throws, the grid keeps its previous rows, because dgvReport.DataSource is assigned only
    /// after the query returns.
    /// </summary>
    private void RunSelectedReport()
    {
        // Only the date parts are compared, so the same day chosen at different times of day
        // counts as a valid range.
        if (dtpFrom.Value.Date > dtpTo.Value.Date)
        {
            MessageBox.Show("The From date must be on or before the To date.", "Invalid Date Range",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Date-range flexible reporting queries
            DateTime start = dtpFrom.Value.Date;
            // The upper bound is exclusive and one day past To, so every visit on the To date is
            // included whatever its time of day. For example, From 05-03 and To 07-03 gives 05-03
            // 00:00 <= VisitDate < 08-03 00:00.
            DateTime endExclusive = dtpTo.Value.Date.AddDays(1);

            SqlParameter[] rangeParams =
            {
                new("@from", System.Data.SqlDbType.DateTime) { Value = start },
                new("@toExclusive", System.Data.SqlDbType.DateTime) { Value = endExclusive }
            };

            // Index 1 sums paid visits by payment mode, index 2 lists unpaid visits, index 3 lists
            // all patients, and any other index (0 by default) lists every queue entry. In the
            // queue-based queries, OUTER APPLY takes the visit with the highest VisitID for the
            // same patient on the same calendar day. That visit's fee is used when it is positive;
            // otherwise the queue's FeeAmount is used, or 0. Payment status falls back from visit
            // to queue to 'Pending'. In the mode summary, a null or empty mode is grouped as
            // 'Cash'.
            string sql = cmbReportType.SelectedIndex switch
            {
                1 => @"SELECT ISNULL(NULLIF(PaymentMode, ''), 'Cash') AS [Payment Mode],
                                  COUNT(*) AS [Total Visits], SUM(Amount) AS [Total Collected (INR)]
                           FROM
                           (
                               SELECT ISNULL(v.PaymentMode, q.PaymentMode) AS PaymentMode,
                                      CASE WHEN v.ConsultationFee IS NOT NULL AND v.ConsultationFee > 0
                                           THEN v.ConsultationFee ELSE ISNULL(q.FeeAmount, 0) END AS Amount
                               FROM DailyQueue q
                               OUTER APPLY
                               (
                                   SELECT TOP 1 VisitID, ConsultationFee, PaymentStatus, PaymentMode
                                   FROM Visits visit
                                   WHERE visit.PatientID = q.PatientID
                                     AND CAST(visit.VisitDate AS DATE) = q.VisitDate
                                   ORDER BY visit.VisitID DESC
                               ) v
                               WHERE q.VisitDate >= @from AND q.VisitDate < @toExclusive
                                 AND ISNULL(v.PaymentStatus, ISNULL(q.PaymentStatus, 'Pending')) = 'Paid'
                           ) paid
                           GROUP BY ISNULL(NULLIF(PaymentMode, ''), 'Cash')
                           ORDER BY [Total Collected (INR)] DESC",

                2 => @"SELECT q.TokenNumber AS [Token], FORMAT(q.VisitDate, 'dd-MM-yyyy') AS [Date],
                                  p.UHID, p.FullName AS [Patient Name], p.Mobile, q.Status AS [Stage],
                                  CASE WHEN v.ConsultationFee IS NOT NULL AND v.ConsultationFee > 0
                                       THEN v.ConsultationFee ELSE ISNULL(q.FeeAmount, 0) END AS [Amount (INR)]
                           FROM DailyQueue q
                           INNER JOIN Patients p ON q.PatientID = p.PatientID
                           OUTER APPLY
                           (
                               SELECT TOP 1 VisitID, ConsultationFee, PaymentStatus
                               FROM Visits visit
                               WHERE visit.PatientID = q.PatientID
                                 AND CAST(visit.VisitDate AS DATE) = q.VisitDate
                               ORDER BY visit.VisitID DESC
                           ) v
                           WHERE ISNULL(v.PaymentStatus, ISNULL(q.PaymentStatus, 'Pending')) <> 'Paid'
                             AND q.VisitDate >= @from AND q.VisitDate < @toExclusive
                           ORDER BY q.VisitDate DESC, q.TokenNumber DESC",

                3 => @"SELECT UHID, FullName AS [Patient Name], Mobile, Gender,
                                  FORMAT(DOB, 'dd-MM-yyyy') AS [DOB], FORMAT(CreatedAt, 'dd-MM-yyyy') AS [Registered On]
                           FROM Patients
                           ORDER BY PatientID DESC",

                _ => @"SELECT FORMAT(q.VisitDate, 'dd-MM-yyyy') AS [Date], q.TokenNumber AS [Token],
                                  p.UHID, p.FullName AS [Patient Name], p.Mobile, q.VisitType AS [Type],
                                  q.Status AS [OPD Stage], ISNULL(v.PaymentStatus, ISNULL(q.PaymentStatus, 'Pending')) AS [Payment],
                                  ISNULL(v.PaymentMode, ISNULL(q.PaymentMode, '-')) AS [Mode],
                                  CASE WHEN v.ConsultationFee IS NOT NULL AND v.ConsultationFee > 0
                                       THEN v.ConsultationFee ELSE ISNULL(q.FeeAmount, 0) END AS [Amount (INR)]
                           FROM DailyQueue q
                           INNER JOIN Patients p ON q.PatientID = p.PatientID
                           OUTER APPLY
                           (
                               SELECT TOP 1 VisitID, ConsultationFee, PaymentStatus, PaymentMode
                               FROM Visits visit
                               WHERE visit.PatientID = q.PatientID
                                 AND CAST(visit.VisitDate AS DATE) = q.VisitDate
                               ORDER BY visit.VisitID DESC
                           ) v
                           WHERE q.VisitDate >= @from AND q.VisitDate < @toExclusive
                           ORDER BY q.VisitDate DESC, q.TokenNumber DESC"
            };

            // The patient directory query has no date filter, so no parameters are sent for index
            // 3.
            DataTable report = cmbReportType.SelectedIndex == 3
                ? DbHelper.ExecuteQuery(sql, null)
                : DbHelper.ExecuteQuery(sql, rangeParams);

            dgvReport.DataSource = report;

            decimal totalCollection = 0;

            // The column present tells which report was loaded. "Total Collected (INR)" exists
            // only in the payment-mode summary, and there every row is added to the total.
            if (report.Columns.Contains("Total Collected (INR)"))
            {
                foreach (DataRow row in report.Rows)
                {
                    if (row["Total Collected (INR)"] != DBNull.Value)
                    {
                        totalCollection += Convert.ToDecimal(row["Total Collected (INR)"]);
                    }
                }
                lblSummary.Text = $"Payment Modes: {report.Rows.Count}   |   Total Collected: ₹ {totalCollection:N2}";
            }
            else if (report.Columns.Contains("Amount (INR)"))
            {
                // Reports 0 and 2 both have "Amount (INR)". Only report 0 has a "Payment" column,
                // so report 0 totals paid rows only, while report 2 totals every row as
                // outstanding dues. Example: in report 0, a Paid row of 300 and a Pending row of
                // 200 give 300.00.
                foreach (DataRow row in report.Rows)
                {
                    if (report.Columns.Contains("Payment"))
                    {
                        // The comparison ignores case, so "paid" and "PAID" count too; any other
                        // value, including an empty one, is skipped.
                        string paymentValue = row["Payment"]?.ToString() ?? string.Empty;
                        if (!string.Equals(paymentValue, "Paid", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    if (row["Amount (INR)"] != DBNull.Value)
                    {
                        totalCollection += Convert.ToDecimal(row["Amount (INR)"]);
                    }
                }
                // Report 2 is the only one that reaches this branch with a dues meaning; report 0
                // shows the paid total for the range.
                string summaryCaption = cmbReportType.SelectedIndex == 2 ? "Pending Dues" : "Paid Collection in Range";
                lblSummary.Text = $"Total Records: {report.Rows.Count}   |   {summaryCaption}: ₹ {totalCollection:N2}";
            }
            else
            {
                // Only the patient directory lacks both amount columns, so it gets a count and no
                // money total.
                lblSummary.Text = $"Total Registered Patients: {report.Rows.Count}";
            }
        }
        catch (Exception ex)
        {
            // The label is reset so the summary never shows a total from an earlier report beside
            // a failed run.
            lblSummary.Text = "Report could not be generated.";
            MessageBox.Show("Could not generate report: " + ex.Message, "Report Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Renders the grid's current rows in a print preview. The PrintPage handler is called once per
    /// page and shares currentRowIndex across calls, so each page resumes where the previous one
    /// stopped.
    /// </summary>
    private void BtnPrintReport_Click(object sender, EventArgs e)
    {
        // Use the generic PrintPreviewDialog with manual PrintPage drawing for paginated report grids
        if (dgvReport.Rows.Count == 0)
        {
            MessageBox.Show("No records to print.", "VelraRo");
            return;
        }

        using PrintDocument doc = new();
        // Seven or more columns switch to landscape; reports 0 and 2 have that many, while reports
        // 1 and 3 stay portrait.
        doc.DefaultPageSettings.Landscape = dgvReport.Columns.Count >= 7;

        // This local is captured by the PrintPage lambda and so survives between pages. It is
        // reset to 0 after the last page, so a later rendering of the same document, such as
        // printing from the preview, starts again from the first row.
        int currentRowIndex = 0;

        doc.PrintPage += (_, args) =>
        {
            // The clinic name is read again and the title, period line and column headers are
            // redrawn on every page, so each page has its own heading.
            System.Drawing.Graphics g = args.Graphics!;
            (string name, _, _, _, _) = DbHelper.GetClinicProfile();
            int left = 40, top = 40;
            int right = args.PageBounds.Width - 40;
            int usableWidth = right - left;

            using Font clinicFont = new("Segoe UI", 13, FontStyle.Bold);
            using Font bodyFont = new("Segoe UI", 9.5f);
            using Font headerFont = new("Segoe UI", 8.5f, FontStyle.Bold);
            using Font cellFont = new("Segoe UI", 8.5f);
            using Font summaryFont = new("Segoe UI", 10.5f, FontStyle.Bold);

            using StringFormat cellFmt = new()
            {
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter,
                LineAlignment = StringAlignment.Center
            };

            g.DrawString(name + " — " + cmbReportType.Text, clinicFont, Brushes.Black, left, top);
            top += 25;

            g.DrawString($"Period: {dtpFrom.Value:dd-MM-yyyy} to {dtpTo.Value:dd-MM-yyyy}   |   Printed: {DateTime.Now:dd-MM-yyyy hh:mm tt}",
                bodyFont, Brushes.DimGray, left, top);
            top += 22;

            g.DrawLine(Pens.Black, left, top, right, top);
            top += 6;

            // Column widths
            int colCount = dgvReport.Columns.Count;
            // Each column gets a weight from its header text, and the columns share usableWidth in
            // proportion to those weights. Example: usableWidth 747 with "Token" (0.55) and
            // "Patient Name" (1.65) gives a total of 2.2, so widths of 187 and 560.
            float[] weights = new float[colCount];
            float totalWeight = 0;
            for (int c = 0; c < colCount; c++)
            {
                string h = dgvReport.Columns[c].HeaderText;
                weights[c] = h switch
                {
                    "Token" => 0.55f,
                    "Type" or "Mode" or "Gender" => 0.75f,
                    "Date" or "DOB" or "Registered On" or "Payment" => 0.95f,
                    "Amount (INR)" or "Total Visits" or "Fee (INR)" or "Total Collected (INR)" => 1.05f,
                    "UHID" or "Mobile" or "OPD Stage" => 1.15f,
                    "Patient Name" or "Payment Mode" => 1.65f,
                    _ => 1.0f
                };
                totalWeight += weights[c];
            }

            int[] colWidths = new int[colCount];
            for (int c = 0; c < colCount; c++)
                colWidths[c] = (int)Math.Round(weights[c] / totalWeight * usableWidth);

            // Header row
            int x = left;
            for (int c = 0; c < colCount; c++)
            {
                // Text is drawn 4 units narrower than its column to leave a gap before the next
                // column. Math.Max keeps the rectangle at least 1 wide when a column rounds very
                // small; cellFmt then trims overlong text with an ellipsis instead of wrapping it.
                RectangleF headerBounds = new(x, top, Math.Max(1, colWidths[c] - 4), 22);
                g.DrawString(dgvReport.Columns[c].HeaderText, headerFont, Brushes.Black, headerBounds, cellFmt);
                x += colWidths[c];
            }
            top += 24;
            g.DrawLine(Pens.Gray, left, top, right, top);
            top += 5;

            // Data rows — paginate until page full
            while (currentRowIndex < dgvReport.Rows.Count)
            {
                // Once the next row would start within 95 units of the page bottom, the page gets
                // its footer and HasMorePages asks for another page. The row at currentRowIndex is
                // not advanced, so it is the first row drawn on the next page.
                if (top > args.PageBounds.Height - 95)
                {
                    DbHelper.DrawPrintFooter(g, left, right, args.PageBounds.Height, 50);
                    args.HasMorePages = true;
                    return;
                }

                DataGridViewRow row = dgvReport.Rows[currentRowIndex];

                // Odd row indexes get a light background; the index counts across pages, so the
                // striping continues unbroken over page breaks.
                if (currentRowIndex % 2 == 1)
                {
                    using SolidBrush stripeBrush = new(Color.FromArgb(248, 250, 252));
                    g.FillRectangle(stripeBrush, left, top, usableWidth, 21);
                }

                x = left;
                for (int c = 0; c < colCount; c++)
                {
                    string cell = row.Cells[c].Value?.ToString() ?? string.Empty;
                    RectangleF cellBounds = new(x, top, Math.Max(1, colWidths[c] - 4), 21);
                    g.DrawString(cell, cellFont, Brushes.Black, cellBounds, cellFmt);
                    x += colWidths[c];
                }
                // Rows advance by 22 while the stripe and cell are 21 high, which leaves a
                // one-unit gap between rows.
                top += 22;
                currentRowIndex++;
            }

            top += 8;
            g.DrawLine(Pens.Black, left, top, right, top);
            top += 8;
            // The summary line is printed once, below the last row on the final page, using
            // whatever text the label holds at that moment.
            g.DrawString(lblSummary.Text, summaryFont, Brushes.Black, left, top);

            DbHelper.DrawPrintFooter(g, left, right, args.PageBounds.Height, 50);

            args.HasMorePages = false;
            currentRowIndex = 0;
        };

        using PrintPreviewDialog preview = new()
        {
            Document = doc,
            Width = 950,
            Height = 680
        };
        preview.ShowDialog(FindForm());
    }

    /// <summary>
    /// Writes the grid as CSV, starting with a header row of column titles and then one line per
    /// row. Every field is quoted, so commas inside names or dates need no special handling.
    /// </summary>
    private void BtnExportCsv_Click(object sender, EventArgs e)
    {
        if (dgvReport.Rows.Count == 0)
        {
            MessageBox.Show("There are no report rows to export.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using SaveFileDialog saveDialog = new()
        {
            Filter = "CSV File (*.csv)|*.csv",
            FileName = $"VelraRo_Report_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            AddExtension = true,
            DefaultExt = "csv"
        };

        // Closing the dialog without OK ends the export silently and writes no file.
        if (saveDialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        try
        {
            StringBuilder csv = new();

            for (int i = 0; i < dgvReport.Columns.Count; i++)
            {
                if (i > 0)
                {
                    csv.Append(',');
                }
                csv.Append(EscapeCsv(dgvReport.Columns[i].HeaderText));
            }
            csv.AppendLine();

            foreach (DataGridViewRow row in dgvReport.Rows)
            {
                // This skips the grid's placeholder row for entering new data, so only real data
                // rows are written.
                if (row.IsNewRow)
                {
                    continue;
                }
                for (int i = 0; i < dgvReport.Columns.Count; i++)
                {
                    if (i > 0)
                    {
                        csv.Append(',');
                    }
                    string value = row.Cells[i].Value?.ToString() ?? string.Empty;
                    csv.Append(EscapeCsv(value));
                }
                csv.AppendLine();
            }

            // UTF8Encoding(true) writes a byte-order mark at the start of the file, so spreadsheet
            // programs can detect UTF-8 for non-ASCII patient names.
            File.WriteAllText(saveDialog.FileName, csv.ToString(), new UTF8Encoding(true));
            MessageBox.Show("Report exported to CSV successfully!", "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not export report: " + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it. Example: He said "hi"
    /// becomes "He said ""hi""".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Runs a full backup into a new time-stamped .bak file. The status label changes only when the
    /// backup command returns without an exception.
    /// </summary>
    private void BtnBackupDb_Click(object sender, EventArgs e)
    {
        try
        {
            const string backupFolder = @"C:\VelraRoBackups";
            // CreateDirectory makes the folder on this computer and does nothing if it already
            // exists. BACKUP DATABASE is carried out by the SQL Server service on its own host,
            // which is why both messages refer to the service's write permission.
            Directory.CreateDirectory(backupFolder);

            // The timestamp includes seconds, so two backups taken in different seconds get
            // different files.
            string fileName = $"VelraRoDB_{DateTime.Now:yyyyMMdd_HHmmss}.bak";
            string fullPath = Path.Combine(backupFolder, fileName);
            // Single quotes are doubled because the path is placed inside an N'...' string literal
            // in the BACKUP statement.
            string sqlPath = fullPath.Replace("'", "''");

            // WITH INIT overwrites any backup sets already in the target file instead of appending
            // to them.
            string sql = "BACKUP DATABASE [VelraRoDB] TO DISK = N'" + sqlPath + "' WITH INIT, NAME = N'VelraRo Full Backup'";
            DbHelper.ExecuteNonQuery(sql, null);

            lblBackupStatus.Text = $"Last Backup: {DateTime.Now:dd-MM-yyyy HH:mm} ({fileName})";
            MessageBox.Show("Database backup saved to:\n" + fullPath + "\n\nThe configured SQL Server service must have permission to write to this path on its host computer.",
                "Backup Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Database backup failed. Ensure the SQL Server service has write permission to C:\\VelraRoBackups:\n" + ex.Message,
                "Backup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Creates the flat, borderless, white-on-colour 32-high button used in the filter row; the
    /// caller sets its Name, click handler and Margin.
    /// </summary>
    private static Button CreateButton(string text, Color background, Point location, int width)
    {
        Button button = new()
        {
            Text = text,
            Location = location,
            Size = new Size(width, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = background,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
