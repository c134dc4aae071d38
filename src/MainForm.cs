/*
 * Hosts the clinic application's main window: a left sidebar of navigation buttons chosen by the
 * user's role, a header with the page title, a user and server status line and a license banner,
 * and a content panel that shows one page at a time. The constructor builds the controls first,
 * then loads the clinic profile, then fills the status text, which reads the profile's error and
 * specialty, then applies role rules and sets the banner. Sidebar clicks and F1–F5 shortcuts both
 * go through HighlightNavButton and then open a page. LoadPage disposes the previous page.
 * activeNavButton tracks the one highlighted button.
 */
using System.ComponentModel;
using System.Drawing;

namespace VelraRo
{
    public class MainForm : Form
    {
        private readonly Panel pnlSidebar = new Panel();
        private readonly Panel pnlHeader = new Panel();
        private readonly Panel pnlContent = new Panel();
        private readonly Label lblPageTitle = new Label();
        private readonly Label lblUserInfo = new Label();
        private readonly LinkLabel lblLicenseBanner = new LinkLabel();
        /// <summary>
        /// Holds only the buttons created by the latest BuildSidebarMenu run, so lookups by Name
        /// find nothing for pages the current role cannot see.
        /// </summary>
        private readonly List<Button> navigationButtons = new List<Button>();
        private readonly Button btnLogout = new Button();
        private readonly ToolTip statusToolTip = new ToolTip();
        /// <summary>
        /// Null until the first highlight. Afterwards it is the single button drawn in the active
        /// colour.
        /// </summary>
        private Button? activeNavButton;
        /// <summary>
        /// Set only when LoadClinicProfile throws. UpdateServerStatus turns it into a status suffix
        /// and a tooltip line, so the profile must load before the status is built.
        /// </summary>
        private string? profileLoadError;

        public MainForm()
        {
            Icon = IconGenerator.LoadVelraRoIcon();
            KeyPreview = true;
            Text = "VelraRo — Outpatient Management System";
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.WindowsDefaultLocation;
            Size = new Size(1280, 760);
            MinimumSize = new Size(1000, 600);

            // Order matters: BuildShell fills navigationButtons before ApplyRolePermissions and
            // the dashboard highlight search it, and LoadClinicProfile sets ActiveSpecialty and
            // profileLoadError before UpdateServerStatus prints them.
            BuildShell();
            LoadClinicProfile();
            UpdateServerStatus();
            ApplyRolePermissions();
            UpdateLicenseBanner();

            // Highlight Dashboard on load
            var dashBtn = navigationButtons.FirstOrDefault(b => b.Name == "btnNavDashboard");
            // The lookup is guarded, so if no dashboard button exists, the page still loads
            // without a highlight.
            if (dashBtn != null)
            {
                HighlightNavButton(dashBtn);
            }

            LoadPage(new DashboardControl(), "Live OPD Dashboard");
        }

        /// <summary>
        /// Swaps the content panel's page and header title, then moves keyboard focus forward to
        /// the first tab stop inside the new page, searching nested controls and wrapping.
        /// </summary>
        public void LoadPage(UserControl page, string title)
        {
            pnlContent.TabStop = true;
            page.TabStop = true;
            ReplaceContent(page);
            lblPageTitle.Text = title;
            page.SelectNextControl(page, true, true, true, true);
        }

        /// <summary>
        /// Handles F1–F5 before child controls see them. The role checks mirror the sidebar
        /// visibility flags, so a shortcut only opens pages whose button the role would get. When a
        /// role is not allowed, the case breaks and the key passes to the base handling. keyData
        /// carries modifiers, so Shift+F2 matches no case.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var role = UserSession.Role;
            var isAdmin = role.Equals("Admin", StringComparison.OrdinalIgnoreCase);
            var isReception = role.Equals("Reception", StringComparison.OrdinalIgnoreCase);
            var isNurse = role.Equals("Nurse", StringComparison.OrdinalIgnoreCase);
            var isDoctor = role.Equals("Doctor", StringComparison.OrdinalIgnoreCase);
            var isBilling = role.Equals("Billing", StringComparison.OrdinalIgnoreCase);

            switch (keyData)
            {
                case Keys.F1:
                    HighlightNavButton("btnNavDashboard");
                    LoadPage(new DashboardControl(), "Live OPD Dashboard");
                    return true;
                case Keys.F2:
                    if (isAdmin || isReception || isDoctor) { HighlightNavButton("btnNavReception"); LoadPage(new ReceptionControl(), "Front Desk & Patient Queue"); return true; }
                    break;
                case Keys.F3:
                    if (isAdmin || isNurse || isReception || isDoctor) { HighlightNavButton("btnNavVitals"); LoadPage(new VitalsControl(), "Vitals & Pre-Checkup Desk"); return true; }
                    break;
                case Keys.F4:
                    if (isAdmin || isDoctor) { HighlightNavButton("btnNavConsult"); LoadPage(new ConsultationControl(), "Doctor Consultation Desk"); return true; }
                    break;
                case Keys.F5:
                    // Billing staff get the billing page only when the fee mode is exactly
                    // "BillingCounter" (case-sensitive). Fee settings are read again on every F5
                    // press.
                    if (isAdmin || (isBilling && DbHelper.GetFeeSettings().FeeMode == "BillingCounter"))
                    {
                        HighlightNavButton("btnNavBilling");
                        LoadPage(new BillingControl(), "Billing & Receipts"); return true;
                    }
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Opens the activation dialog modally with the current license status, then refreshes the
        /// banner so a change made in the dialog shows at once.
        /// </summary>
        private void ShowLicenseActivation()
        {
            using var form = new ActivationForm(LicenseManager.CheckStatus(), false);
            form.ShowDialog(this);
            UpdateLicenseBanner();
        }
        /// <summary>
        /// Picks banner text and colour from the license state: green when activated, amber during
        /// a trial, red otherwise. The full status message goes into the tooltip.
        /// </summary>
        private void UpdateLicenseBanner()
        {
            var status = LicenseManager.CheckStatus();
            lblLicenseBanner.Text = status.State switch
            {
                LicenseState.Activated => $"Licensed to {status.ActiveLicense?.ClinicName ?? "VelraRo"} - click for details",
                LicenseState.TrialActive => status.Message + " - click to activate",
                _ => "License needs attention - click to activate",
            };
            // The link range is rebuilt on each call because the text length changes with the
            // state. For example, "License needs attention - click to activate" gets one link
            // covering all 43 characters, so the whole label is clickable.
            lblLicenseBanner.Links.Clear();
            if (lblLicenseBanner.Text.Length > 0)
            {
                lblLicenseBanner.Links.Add(0, lblLicenseBanner.Text.Length);
            }
            lblLicenseBanner.LinkColor = status.State switch
            {
                LicenseState.Activated => Color.FromArgb(22, 163, 74),
                LicenseState.TrialActive => Color.FromArgb(180, 83, 9),
                _ => Color.FromArgb(185, 28, 28),
            };
            statusToolTip.SetToolTip(lblLicenseBanner, status.Message);
        }
        /// <summary>
        /// Creates the three docked panels and their fixed children. The sidebar width must be set
        /// before BuildSidebarMenu, because each nav button copies it.
        /// </summary>
        private void BuildShell()
        {
            // Sidebar
            pnlSidebar.Name = "pnlSidebar";
            pnlSidebar.Dock = DockStyle.Left;
            pnlSidebar.Width = 230;
            pnlSidebar.BackColor = Color.FromArgb(15, 23, 42); // Slate 900

            // Header
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 76;
            pnlHeader.BackColor = Color.White;

            // Content Area
            pnlContent.Name = "pnlContent";
            pnlContent.Dock = DockStyle.Fill;
            pnlContent.BackColor = Color.FromArgb(241, 245, 249); // Slate 100

            // Branded Header in Sidebar
            var lblBrand = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(20, 20),
                Text = "VelraRo"
            };
            pnlSidebar.Controls.Add(lblBrand);

            // Navigation Menu Options
            BuildSidebarMenu();

            // Logout Button
            btnLogout.Name = "btnLogout";
            btnLogout.Text = "  Logout";
            btnLogout.TabStop = false;
            // Docked to the bottom, so it stays at the foot of the sidebar regardless of how many
            // nav buttons sit above it.
            btnLogout.Dock = DockStyle.Bottom;
            btnLogout.Height = 45;
            btnLogout.BackColor = Color.FromArgb(185, 28, 28); // Red 700
            btnLogout.ForeColor = Color.White;
            btnLogout.FlatStyle = FlatStyle.Flat;
            btnLogout.FlatAppearance.BorderSize = 0;
            btnLogout.TextAlign = ContentAlignment.MiddleLeft;
            btnLogout.Padding = new Padding(20, 0, 0, 0);
            btnLogout.Click += btnLogout_Click;
            pnlSidebar.Controls.Add(btnLogout);

            // Header Label setup
            lblPageTitle.AutoSize = false;
            lblPageTitle.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            lblPageTitle.ForeColor = Color.FromArgb(15, 23, 42);
            lblPageTitle.Location = new Point(20, 0);
            lblPageTitle.TextAlign = ContentAlignment.MiddleLeft;
            lblPageTitle.AutoEllipsis = true;
            lblPageTitle.Text = "Live OPD Dashboard";

            lblUserInfo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblUserInfo.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            lblUserInfo.ForeColor = Color.FromArgb(71, 85, 105);
            lblUserInfo.TextAlign = ContentAlignment.MiddleRight;
            lblUserInfo.AutoEllipsis = true;

            lblLicenseBanner.AutoSize = false;
            lblLicenseBanner.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            lblLicenseBanner.LinkClicked += (_, _) => ShowLicenseActivation();
            // Re-runs the header layout on every resize, because the label widths are computed
            // from the header width rather than anchored.
            pnlHeader.SizeChanged += (_, _) => LayoutHeaderLabels();
            pnlHeader.Controls.Add(lblPageTitle);
            pnlHeader.Controls.Add(lblUserInfo);
            pnlHeader.Controls.Add(lblLicenseBanner);
            LayoutHeaderLabels();

            // Add panels to Form
            Controls.Add(pnlContent);
            Controls.Add(pnlHeader);
            Controls.Add(pnlSidebar);
        }
        /// <summary>
        /// The title column is a third of the header width, clamped to 240–430. For a 1050 px
        /// header: 350, so the title is 315 px wide at x = 20 and the user info runs from x = 350
        /// for 685 px. At 600 px the clamp gives 240. Math.Max keeps widths at zero or above on
        /// very narrow headers.
        /// </summary>
        private void LayoutHeaderLabels()
        {
            var titleWidth = Math.Min(430, Math.Max(240, pnlHeader.ClientSize.Width / 3));
            lblPageTitle.SetBounds(20, 0, Math.Max(0, titleWidth - 35), 38);
            lblUserInfo.SetBounds(titleWidth, 0, Math.Max(0, pnlHeader.ClientSize.Width - titleWidth - 15), 38);
            lblLicenseBanner.SetBounds(20, 43, Math.Max(0, pnlHeader.ClientSize.Width - 40), 25);
        }

        /// <summary>
        /// Can be called again to rebuild the menu. It removes every sidebar Button except Logout,
        /// walking backwards so each RemoveAt does not shift indices still to be visited.
        /// </summary>
        private void BuildSidebarMenu()
        {
            // Clear old navigation buttons before rebuilding
            for (int i = pnlSidebar.Controls.Count - 1; i >= 0; i--)
            {
                if (pnlSidebar.Controls[i] is Button btn && btn.Name != "btnLogout")
                {
                    pnlSidebar.Controls.RemoveAt(i);
                }
            }
            navigationButtons.Clear();

            var role = UserSession.Role;
            var isAdmin = role.Equals("Admin", StringComparison.OrdinalIgnoreCase);
            var isDoctor = role.Equals("Doctor", StringComparison.OrdinalIgnoreCase);
            var isNurse = role.Equals("Nurse", StringComparison.OrdinalIgnoreCase);
            var isReception = role.Equals("Reception", StringComparison.OrdinalIgnoreCase);
            var isBilling = role.Equals("Billing", StringComparison.OrdinalIgnoreCase);
            var feeSettings = DbHelper.GetFeeSettings();

            // Menu Items
            var menuItems = new List<(string name, string text, bool visible, Action click)>
            {
                ("btnNavDashboard", "  Dashboard", true, () => LoadPage(new DashboardControl(), "Live OPD Dashboard")),
                ("btnNavReception", "  Front Desk && Queue", isAdmin || isReception || isDoctor, () => LoadPage(new ReceptionControl(), "Front Desk & Patient Queue")),
                ("btnNavVitals", "  Vitals && Pre-Check", isAdmin || isNurse || isReception || isDoctor, () => LoadPage(new VitalsControl(), "Vitals & Pre-Checkup Desk")),
                ("btnNavConsult", "  Doctor Consultation", isAdmin || isDoctor, () => LoadPage(new ConsultationControl(), "Doctor Consultation Desk")),
                ("btnNavBilling", "  Billing && Receipts", (isBilling && feeSettings.FeeMode == "BillingCounter") || isAdmin, () => LoadPage(new BillingControl(), "Billing & Receipts")),
                ("btnNavMasters", "  Specialty && Masters", isAdmin, () => LoadPage(new MastersControl(), "Clinic & Specialty Masters")),
                ("btnNavReports", "  Reports && Backup", isAdmin || isDoctor, () => LoadPage(new ReportsControl(), "Reports & Database Backup")),
                ("btnNavSettings", "  Settings", isAdmin, () => LoadPage(new SettingsControl(), "Settings")),
                ("btnNavLicense", "  Activation && License", true, ShowLicenseActivation)
            };

            // Visible buttons are 45 px tall and stacked 48 px apart, leaving 3 px gaps. An Admin
            // sees all nine, at y = 75, 123, … up to 459. Hidden entries leave no gap.
            int yPos = 75; // Spacing following the header logo

            foreach (var item in menuItems)
            {
                if (!item.visible)
                    continue;

                var navButton = new Button
                {
                    Name = item.name,
                    Text = item.text,
                    Size = new Size(pnlSidebar.Width, 45),
                    Location = new Point(0, yPos),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(15, 23, 42), // Slate 900
                    Font = new Font("Segoe UI", 10.5F, FontStyle.Regular),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(15, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                navButton.FlatAppearance.BorderSize = 0;

                // Each iteration captures its own navButton and item. The highlight happens before
                // the action, so the license entry stays highlighted while the previous page
                // remains in the content panel.
                navButton.Click += (_, _) =>
                {
                    HighlightNavButton(navButton);
                    item.click();
                };

                navigationButtons.Add(navButton);
                pnlSidebar.Controls.Add(navButton);
                yPos += 48;
            }
        }

        /// <summary>
        /// Reads SpecialtyType from the first ClinicSettings row, trimmed. A missing row or a
        /// DBNull value yields an empty string. If a known specialty matches case-insensitively,
        /// the known list's spelling is stored; for example " dental " becomes "Dental" when the
        /// list holds it. Otherwise the first known specialty is used, or "General" if the list is
        /// empty. On any exception, ActiveSpecialty is left unchanged and the message is kept.
        /// </summary>
        private void LoadClinicProfile()
        {
            try
            {
                var dt = DbHelper.ExecuteQuery("SELECT TOP 1 ClinicName, SpecialtyType FROM ClinicSettings");
                var specialty = dt.Rows.Count > 0 ? dt.Rows[0]["SpecialtyType"].ToString()?.Trim() ?? string.Empty : string.Empty;
                var knownSpecialties = DbHelper.GetAllSpecialties();
                UserSession.ActiveSpecialty = knownSpecialties.Contains(specialty, StringComparer.OrdinalIgnoreCase)
                    ? knownSpecialties.First(name => name.Equals(specialty, StringComparison.OrdinalIgnoreCase))
                    : knownSpecialties.FirstOrDefault() ?? "General";
            }
            catch (Exception ex)
            {
                profileLoadError = ex.Message;
            }
        }

        /// <summary>
        /// Builds the header status line and its tooltip. If GetServerName or TestConnection
        /// throws, the server shows as "Unknown" and is unavailable. The suffix "; profile
        /// unavailable" is added only when connected but the profile failed. The tooltip lists the
        /// non-null error lines, or just "Connected"/"Unavailable" when there are none.
        /// </summary>
        private void UpdateServerStatus()
        {
            string serverName;
            string? connectionError = null;
            var isConnected = false;

            try
            {
                serverName = DbHelper.GetServerName();
                isConnected = DbHelper.TestConnection(out var error);
                if (!isConnected)
                {
                    connectionError = error;
                }
            }
            catch (Exception ex)
            {
                serverName = "Unknown";
                connectionError = ex.Message;
            }
            // "Unknown" matches no local alias, so a failed name lookup is reported as LAN.
            var deployment = IsLocalServer(serverName) ? "Single-PC" : "LAN";
            var connectivity = isConnected ? "Connected" : "Unavailable";
            if (isConnected && profileLoadError != null)
                connectivity += "; profile unavailable";
            // Falls back to the username when the full name is blank or whitespace.
            var user = string.IsNullOrWhiteSpace(UserSession.FullName) ? UserSession.Username : UserSession.FullName;
            lblUserInfo.Text = $"Logged in: {user} ({UserSession.Role})  |  Specialty: {UserSession.ActiveSpecialty}  |  Server: {deployment} ({serverName}) — {connectivity}";
            var details = string.Join(Environment.NewLine, new[]
            {
                connectionError == null ? null : "Connection: " + connectionError,
                profileLoadError == null ? null : "Clinic profile: " + profileLoadError
            }.Where(message => message != null));
            statusToolTip.SetToolTip(lblUserInfo, string.IsNullOrEmpty(details) ? connectivity : details);

        }

        /// <summary>
        /// Counts a server as local only for the aliases ".", "(local)" and "localhost", or a named
        /// instance on them such as ".\Instance". This PC's machine name or IP address counts as
        /// LAN.
        /// </summary>
        private static bool IsLocalServer(string serverName)
        {
            var name = serverName.Trim();
            return name.Equals(".", StringComparison.OrdinalIgnoreCase)
                || name.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(".\\", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("(local)\\", StringComparison.OrdinalIgnoreCase);
        }



        /// <summary>
        /// Applies a second visibility pass after the menu is built. Names whose button was never
        /// created for this role are ignored by SetNavigationVisibility.
        /// </summary>
        private void ApplyRolePermissions()
        {
            if (UserSession.Role.Equals("Reception", StringComparison.OrdinalIgnoreCase))
            {
                SetNavigationVisibility("btnNavConsult", false);
                SetNavigationVisibility("btnNavMasters", false);
                SetNavigationVisibility("btnNavSettings", false);
            }
            else if (UserSession.Role.Equals("Nurse", StringComparison.OrdinalIgnoreCase))
            {
                SetNavigationVisibility("btnNavConsult", false);
                SetNavigationVisibility("btnNavBilling", false);
                SetNavigationVisibility("btnNavMasters", false);
                SetNavigationVisibility("btnNavSettings", false);
            }
        }

        /// <summary>
        /// Changes the first button with that Name and does nothing if none matches.
        /// </summary>
        private void SetNavigationVisibility(string name, bool visible)
        {
            var button = navigationButtons.FirstOrDefault(candidate => candidate.Name == name);
            if (button != null)
            {
                button.Visible = visible;
            }
        }

        /// <summary>
        /// Builds a plain page with a large title and a description label, then shows it through
        /// LoadPage so it gets the same disposal of the old page and focus handling.
        /// </summary>
        private void ShowWorkspacePage(string title, string description)
        {
            var page = new UserControl
            {
                BackColor = Color.FromArgb(241, 245, 249),
                Padding = new Padding(32)
            };
            page.Controls.Add(new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(32, 32),
                Text = title
            });
            page.Controls.Add(new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(34, 88),
                Text = description
            });

            LoadPage(page, title);
        }

        /// <summary>
        /// Iterates over a snapshot array because removing from the live collection while
        /// enumerating it would fail. Every old page is disposed, so it must not be reused after
        /// replacement. ResumeLayout sits in finally so layout restarts even if adding the new page
        /// throws.
        /// </summary>
        private void ReplaceContent(Control page)
        {
            pnlContent.SuspendLayout();
            try
            {
                foreach (Control control in pnlContent.Controls.Cast<Control>().ToArray())
                {
                    pnlContent.Controls.Remove(control);
                    control.Dispose();
                }

                page.Dock = DockStyle.Fill;
                pnlContent.Controls.Add(page);
            }
            finally
            {
                pnlContent.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Does nothing when the role has no button of that name, so a shortcut still loads its
        /// page unhighlighted.
        /// </summary>
        private void HighlightNavButton(string name)
        {
            var button = navigationButtons.FirstOrDefault(candidate => candidate.Name == name);
            if (button != null)
            {
                HighlightNavButton(button);
            }
        }

        /// <summary>
        /// Resets the previous button to the sidebar background before colouring the new one teal.
        /// Highlighting the same button twice leaves it teal.
        /// </summary>
        private void HighlightNavButton(Button button)
        {
            if (activeNavButton != null)
            {
                activeNavButton.BackColor = Color.FromArgb(15, 23, 42); // Slate 900
            }
            activeNavButton = button;
            activeNavButton.BackColor = Color.FromArgb(0, 128, 128); // Teal active
        }

        /// <summary>
        /// Application.Restart closes this instance and starts a new one, so this window and all
        /// in-memory session state are discarded.
        /// </summary>
        private void btnLogout_Click(object sender, EventArgs e)
        {
            Application.Restart();
        }
    }
}
