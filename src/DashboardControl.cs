/*
 * Shows a live overview of today's outpatient queue: a header with the date and sync status, five
 * count cards, quick navigation buttons and a grid of today's tokens. The constructor builds the
 * layout once, then LoadDashboardMetrics fills the card labels, the collection total and the grid
 * from three database queries. It runs at startup, on every five-second timer tick and on each
 * Refresh click. The value labels are fields shared between CreateKpiCard, which places and styles
 * them, and the refresh code, which writes their Text. Quick buttons build a new page on click and
 * hand it to the hosting MainForm.
 */
namespace VelraRo;

public sealed class DashboardControl : UserControl
{
    /// <summary>
    /// The five value labels below are placed inside the cards by CreateKpiCard, and
    /// LoadDashboardMetrics overwrites their Text in place on each refresh.
    /// </summary>
    private readonly Label lblTotalTokensVal = new();
    private readonly Label lblWaitingVal = new();
    private readonly Label lblVitalsDoneVal = new();
    private readonly Label lblCompletedVal = new();
    private readonly Label lblRevenueVal = new();
    private readonly Label lblLastUpdated = new();
    private readonly DataGridView dgvRecentQueue = new();
    private readonly System.Windows.Forms.Timer tmrDashboardSync = new();
    private readonly Button btnRefreshNow = new();
    /// <summary>
    /// Set for the duration of LoadDashboardMetrics and cleared in its finally block. A tick or
    /// Refresh click that arrives while it is true returns without querying.
    /// </summary>
    private bool isLoading;

    public DashboardControl()
    {
        InitializeComponent();
        BuildDashboardUI();
        // The first load runs here so the cards and grid hold data right away instead of waiting
        // five seconds for the first tick.
        LoadDashboardMetrics();

        tmrDashboardSync.Interval = 5000;
        tmrDashboardSync.Tick += (_, _) => LoadDashboardMetrics();
        tmrDashboardSync.Start();
        // The timer is not in the Controls tree, so it is disposed explicitly along with this
        // control. OnHandleDestroyed also stops it earlier.
        Disposed += (_, _) => tmrDashboardSync.Dispose();
    }

    private void InitializeComponent()
    {
        Name = "DashboardControl";
        Size = new Size(1080, 680);
        BackColor = Color.FromArgb(241, 245, 249);
        Padding = new Padding(20);
    }

    private void BuildDashboardUI()
    {
        // Header Area
        var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 45 };
        var lblDate = new Label
        {
            Text = $"Today's OPD Overview — {DateTime.Now:dddd, dd MMM yyyy}",
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            AutoSize = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        lblLastUpdated.Text = "Live Sync: Active";
        lblLastUpdated.Font = new Font("Segoe UI", 9F);
        lblLastUpdated.ForeColor = Color.FromArgb(100, 116, 139);
        lblLastUpdated.TextAlign = ContentAlignment.MiddleRight;

        btnRefreshNow.Text = "Refresh";
        btnRefreshNow.Size = new Size(90, 30);
        btnRefreshNow.FlatStyle = FlatStyle.Flat;
        btnRefreshNow.BackColor = Color.White;
        btnRefreshNow.ForeColor = Color.FromArgb(15, 23, 42);
        btnRefreshNow.Cursor = Cursors.Hand;
        btnRefreshNow.Click += (_, _) => LoadDashboardMetrics();

        pnlHeader.Controls.AddRange(new Control[] { lblDate, lblLastUpdated, btnRefreshNow });
        // Switches between a stacked two-row header and a single row at 700 pixels. For example,
        // at width 600 the date takes the full first row and the status label is 500 wide at y 38,
        // with the button at x 510. At width 1000 the date is 610 wide, the status sits at x 750
        // and the button at x 905.
        pnlHeader.Resize += (_, _) =>
        {
            int w = pnlHeader.ClientSize.Width;
            if (w < 700)
            {
                pnlHeader.Height = 72;
                lblDate.SetBounds(0, 0, w, 30);
                // Math.Max and Math.Min keep widths and positions non-negative, and the button no
                // wider than the panel, when the panel is very narrow.
                lblLastUpdated.SetBounds(0, 38, Math.Max(0, w - 100), 30);
                btnRefreshNow.SetBounds(Math.Max(0, w - 90), 36, Math.Min(90, w), 30);
            }
            else
            {
                pnlHeader.Height = 45;
                lblDate.SetBounds(0, 7, Math.Max(0, w - 390), 30);
                lblLastUpdated.SetBounds(Math.Max(0, w - 250), 8, 145, 28);
                btnRefreshNow.SetBounds(Math.Max(0, w - 95), 5, 90, 30);
            }
        };

        // KPI Cards Row
        var pnlKpi = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 125,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Resizes every card to share the row evenly and sets the panel height to fit the wrapped
        // rows. The 12 per column matches each card's Margin of 6 on both sides.
        void LayoutKpiCards()
        {
            int w = pnlKpi.ClientSize.Width;
            // At 1000 pixels this gives 5 columns and cards (1000 − 60) / 5 = 188 wide. At 700
            // pixels it gives 3 columns of (700 − 36) / 3 = 221.
            int columns = w >= 900 ? 5 : w >= 650 ? 3 : 2;
            // The 120-pixel floor can make a row wider than the panel, in which case the flow
            // panel wraps the extra cards onto another line.
            int cardWidth = Math.Max(120, (w - (columns * 12)) / columns);
            foreach (Control card in pnlKpi.Controls)
            {
                card.Width = cardWidth;
            }
            // Rounds the row count up at 130 pixels per row. Five cards in 3 columns give (5 + 2)
            // / 3 = 2 rows, or 260 pixels, and 5 columns give a single row of 130.
            pnlKpi.Height = ((pnlKpi.Controls.Count + columns - 1) / columns) * 130;
        }

        lblTotalTokensVal.Text = "0";
        lblWaitingVal.Text = "0";
        lblVitalsDoneVal.Text = "0";
        lblCompletedVal.Text = "0";
        lblRevenueVal.Text = "₹ 0";

        pnlKpi.Controls.Add(CreateKpiCard("TOTAL TOKENS TODAY", lblTotalTokensVal, Color.FromArgb(15, 23, 42)));
        pnlKpi.Controls.Add(CreateKpiCard("WAITING AT RECEPTION", lblWaitingVal, Color.FromArgb(217, 119, 6)));
        pnlKpi.Controls.Add(CreateKpiCard("READY FOR DOCTOR", lblVitalsDoneVal, Color.FromArgb(2, 132, 199)));
        pnlKpi.Controls.Add(CreateKpiCard("CONSULTATIONS DONE", lblCompletedVal, Color.FromArgb(22, 163, 74)));
        pnlKpi.Controls.Add(CreateKpiCard("TODAY'S COLLECTION", lblRevenueVal, Color.FromArgb(0, 128, 128)));
        pnlKpi.SizeChanged += (_, _) => LayoutKpiCards();
        pnlHeader.PerformLayout();
        // Called once directly so the cards have widths and the panel has a height before any
        // SizeChanged event arrives.
        LayoutKpiCards();

        // Quick Navigation Buttons
        var pnlActions = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(0, 8, 0, 8) };
        var quickActionRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true
        };

        // Each lambda builds its page only when the button is clicked, so no page exists until it
        // is needed.
        AddQuickButton(quickActionRow, "+ Register New Patient (Front Desk)", Color.FromArgb(0, 128, 128), () => OpenPage(new ReceptionControl(), "Front Desk & Patient Queue"));
        AddQuickButton(quickActionRow, "Open Vitals & Pre-Check", Color.FromArgb(51, 65, 85), () => OpenPage(new VitalsControl(), "Vitals & Pre-Checkup Desk"));
        AddQuickButton(quickActionRow, "Open Doctor Consultation", Color.FromArgb(15, 23, 42), () => OpenPage(new ConsultationControl(), "Doctor Consultation Desk"));
        // Only the second value of the fee settings tuple is used here. The billing button appears
        // when that value is exactly "BillingCounter" or the session role is Admin in any letter
        // case.
        var (_, opdBillingFlow) = DbHelper.GetFeeSettings();
        if (opdBillingFlow == "BillingCounter" || UserSession.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase))
        {
            AddQuickButton(quickActionRow, "Open Billing & Receipts", Color.FromArgb(30, 64, 175), () => OpenPage(new BillingControl(), "Billing & Receipts"));
        }

        pnlActions.Controls.Add(quickActionRow);

        // Recent Tokens Queue Grid
        var pnlRecent = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(15) };
        var lblRecentTitle = new Label
        {
            Text = "Live Patient Flow & Fee Status (Today)",
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 41, 59),
            Dock = DockStyle.Top,
            Height = 30
        };

        dgvRecentQueue.Dock = DockStyle.Fill;
        dgvRecentQueue.ReadOnly = true;
        dgvRecentQueue.AllowUserToAddRows = false;
        dgvRecentQueue.AllowUserToDeleteRows = false;
        dgvRecentQueue.RowHeadersVisible = false;
        dgvRecentQueue.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvRecentQueue.MultiSelect = false;
        dgvRecentQueue.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvRecentQueue.BackgroundColor = Color.White;
        dgvRecentQueue.BorderStyle = BorderStyle.None;
        dgvRecentQueue.ColumnHeadersHeight = 34;
        dgvRecentQueue.RowTemplate.Height = 30;
        dgvRecentQueue.Font = new Font("Segoe UI", 9.5F);

        // With docking, the control added last is laid out first. So the title, added after the
        // grid, takes the top edge and the grid fills what remains.
        pnlRecent.Controls.Add(dgvRecentQueue);
        pnlRecent.Controls.Add(lblRecentTitle);

        // Assemble controls
        Controls.Add(pnlRecent);
        // The same docking order applies here: the header, added last, sits at the very top,
        // followed by the cards, then the actions, and the recent-queue panel fills the rest.
        Controls.Add(pnlActions);
        Controls.Add(pnlKpi);
        Controls.Add(pnlHeader);
    }


    /// <summary>
    /// Styles the caller's label in place rather than copying it, so later Text changes show in the
    /// card. The accent bar is added last and so docks topmost, with the title below it and the
    /// value filling the remainder. Known titles are split into two lines, and any other title is
    /// used unchanged.
    /// </summary>
    private static Panel CreateKpiCard(string title, Label value, Color accentColor)
    {
        var card = new Panel
        {
            Size = new Size(180, 118),
            BackColor = Color.White,
            Margin = new Padding(6),
            Padding = new Padding(11, 10, 11, 8)
        };

        var accent = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = accentColor };
        var titleLabel = new Label
        {
            Text = title switch
            {
                "TOTAL TOKENS TODAY" => "TOTAL TOKENS\nTODAY",
                "WAITING AT RECEPTION" => "WAITING AT\nRECEPTION",
                "READY FOR DOCTOR" => "READY FOR\nDOCTOR",
                "CONSULTATIONS DONE" => "CONSULTATIONS\nDONE",
                "TODAY'S COLLECTION" => "TODAY'S\nCOLLECTION",
                _ => title
            },
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = Color.FromArgb(100, 116, 139),
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(0, 4, 0, 0)
        };
        value.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        value.ForeColor = accentColor;
        value.Dock = DockStyle.Fill;
        value.TextAlign = ContentAlignment.MiddleLeft;

        card.Controls.Add(value);
        card.Controls.Add(titleLabel);
        card.Controls.Add(accent);
        return card;
    }

    /// <summary>
    /// The button sizes its width to its text, and clicking it runs the given action.
    /// </summary>
    private static void AddQuickButton(FlowLayoutPanel panel, string text, Color background, Action onClick)
    {
        var btn = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 36,
            Padding = new Padding(12, 0, 12, 0),
            Margin = new Padding(0, 0, 10, 0)
        };
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.BackColor = background;
        btn.ForeColor = Color.White;
        btn.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        btn.Cursor = Cursors.Hand;
        btn.Click += (_, _) => onClick();
        panel.Controls.Add(btn);
    }

    /// <summary>
    /// Only a MainForm host can show the page. Otherwise the freshly built page has no owner, so it
    /// is disposed here.
    /// </summary>
    private void OpenPage(UserControl page, string title)
    {
        if (FindForm() is MainForm main)
        {
            main.LoadPage(page, title);
        }
        else
        {
            page.Dispose();
        }
    }

    /// <summary>
    /// Every query filters to the database server's current date, not the local clock. Nothing runs
    /// while a load is in progress or after the control is disposed.
    /// </summary>
    private void LoadDashboardMetrics()
    {
        if (isLoading || IsDisposed)
        {
            return;
        }

        isLoading = true;

        try
        {
            // COUNT(*) with no GROUP BY returns one row even on an empty day. ISNULL turns the
            // NULL that SUM gives over zero rows into 0, so all four cards then read 0.
            string metricsSql = @"SELECT COUNT(*) AS TotalTokens,
                        ISNULL(SUM(CASE WHEN Status = 'Waiting' THEN 1 ELSE 0 END), 0) AS WaitingCount,
                        ISNULL(SUM(CASE WHEN Status = 'VitalsDone' THEN 1 ELSE 0 END), 0) AS VitalsCount,
                        ISNULL(SUM(CASE WHEN Status = 'Completed' THEN 1 ELSE 0 END), 0) AS CompletedCount
                    FROM DailyQueue
                    WHERE VisitDate = CAST(GETDATE() AS DATE)";

            var dt = DbHelper.ExecuteQuery(metricsSql);

            // The labels keep their previous values if no row comes back.
            if (dt.Rows.Count > 0)
            {
                lblTotalTokensVal.Text = Convert.ToInt32(dt.Rows[0]["TotalTokens"]).ToString();
                lblWaitingVal.Text = Convert.ToInt32(dt.Rows[0]["WaitingCount"]).ToString();
                lblVitalsDoneVal.Text = Convert.ToInt32(dt.Rows[0]["VitalsCount"]).ToString();
                lblCompletedVal.Text = Convert.ToInt32(dt.Rows[0]["CompletedCount"]).ToString();
            }

            // Dashboard collection = money received today from BOTH paths:
            //  (1) Visits.ConsultationFee — OPD bill paid by receptionist (Reception Pay Now)
            //  (2) DailyQueue.FeeAmount   — vitals/doctor path paid at Billing Counter
            // Counting both avoids double-counting the same visit (each pays exactly once).
            const string revenueSql = @"SELECT
                        ISNULL((SELECT SUM(ConsultationFee) FROM Visits
                                WHERE CAST(VisitDate AS DATE) = CAST(GETDATE() AS DATE) AND PaymentStatus = 'Paid'), 0) +
                        ISNULL((SELECT SUM(FeeAmount) FROM DailyQueue
                                WHERE VisitDate = CAST(GETDATE() AS DATE) AND PaymentStatus = 'Paid' AND Status <> 'Completed'), 0) AS TotalRevenue";

            var dtRev = DbHelper.ExecuteQuery(revenueSql);

            // N0 drops the decimals with rounding, so 12345.60 shows as "₹ 12,346" under a culture
            // that uses commas for grouping.
            decimal rev = dtRev.Rows.Count > 0 ? Convert.ToDecimal(dtRev.Rows[0]["TotalRevenue"]) : 0m;
            lblRevenueVal.Text = $"₹ {rev:N0}";

            // Paid rows show their payment mode, with Cash used when the mode is NULL. The newest
            // token is listed first. Queue rows without a matching patient are left out by the
            // inner join.
            string querySql = @"SELECT q.TokenNumber AS [Token], p.UHID,
                        p.FullName AS [Patient Name], p.Mobile, q.VisitType AS [Visit],
                        q.Status AS [OPD Stage],
                        CASE WHEN q.PaymentStatus = 'Paid'
                             THEN 'Paid (' + ISNULL(q.PaymentMode, 'Cash') + ')'
                             ELSE 'Pending' END AS [Fee Status],
                        FORMAT(q.CreatedAt, 'hh:mm tt') AS [Check-In]
                    FROM DailyQueue q
                    INNER JOIN Patients p ON q.PatientID = p.PatientID
                    WHERE q.VisitDate = CAST(GETDATE() AS DATE)
                    ORDER BY q.TokenNumber DESC";

            // The grid columns are generated from the SQL aliases, and the whole table is replaced
            // on each refresh.
            dgvRecentQueue.DataSource = DbHelper.ExecuteQuery(querySql);
            lblLastUpdated.Text = $"Updated: {DateTime.Now:hh:mm:ss tt}";
            lblLastUpdated.ForeColor = Color.FromArgb(100, 116, 139);
        }
        catch (Exception ex)
        {
            // On any failure the status turns red while the cards and grid keep their last values.
            // The exception text goes into AccessibleDescription. The timer keeps running, so the
            // next tick tries again.
            lblLastUpdated.Text = "Sync failed — use Refresh to retry";
            lblLastUpdated.ForeColor = Color.FromArgb(185, 28, 28);
            lblLastUpdated.AccessibleDescription = ex.Message;
        }
        finally
        {
            // Clearing the flag here means a failed load never blocks later refreshes.
            isLoading = false;
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Stopping the timer here prevents further database queries once the control's window is
        // gone, even before disposal.
        tmrDashboardSync.Stop();
        base.OnHandleDestroyed(e);
    }
}
