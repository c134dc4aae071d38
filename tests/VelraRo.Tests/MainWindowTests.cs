/*
 * Tests the main window. The sidebar shows only the pages each role may open, and the Billing role
 * loses its Billing page when fees are collected at the front desk. The header shows the user,
 * specialty, server and trial link. F-key shortcuts go through ProcessCmdKey, which switches the
 * content panel and highlights the matching nav button only when the role has that page.
 */
using System.Reflection;

namespace VelraRo.Tests;

public sealed class MainWindowTests : ClinicTest
{
    [Fact]
    public void SidebarShowsEachRoleItsPagesAndBillingOnlyWhenTheFeeDeskIsTheBillingCounter()
    {
        // Admin sees every page; the other roles get smaller sets, and every role keeps Dashboard
        // and License.
        Assert.Equal(new[] { "Dashboard", "Reception", "Vitals", "Consult", "Billing", "Masters", "Reports", "Settings", "License" }, Sidebar("Admin"));
        Assert.Equal(new[] { "Dashboard", "Reception", "Vitals", "Consult", "Reports", "License" }, Sidebar("Doctor"));
        Assert.Equal(new[] { "Dashboard", "Vitals", "License" }, Sidebar("Nurse"));
        Assert.Equal(new[] { "Dashboard", "Reception", "Vitals", "License" }, Sidebar("Reception"));
        // With the default collection desk, Billing users get the Billing page.
        Assert.Equal(new[] { "Dashboard", "Billing", "License" }, Sidebar("Billing"));
        // Once fees are taken at the front desk, the Billing page is hidden even from the Billing
        // role.
        SetFeeDesk("FrontDesk");
        Assert.Equal(new[] { "Dashboard", "License" }, Sidebar("Billing"));
    }

    [Fact]
    public void HeaderShowsUserSpecialtyServerAndTrialAndF4OpensConsultationForADoctorOnly()
    {
        SignIn("Doctor", "drmehta");
        using var main = new MainForm();
        main.Show();
        Label userInfo = Find<Control>(main, "pnlHeader").Controls.OfType<Label>().Single(l => l.Text.StartsWith("Logged in"));
        // The header joins the user, role, active specialty and server mode with its instance and
        // connection state into one label.
        Assert.Equal(@"Logged in: drmehta (Doctor)  |  Specialty: General  |  Server: Single-PC (.\SQLEXPRESS) — Connected", userInfo.Text);
        Assert.Equal("Trial mode — 7 day(s) remaining. - click to activate", Find<Control>(main, "pnlHeader").Controls.OfType<LinkLabel>().Single().Text);

        // ProcessCmdKey returns true when it handles F4 for a doctor, which loads a
        // ConsultationControl into pnlContent.
        Assert.True(PressKey(main, Keys.F4));
        Assert.Equal("Doctor Consultation Desk", PageTitle(main));
        Assert.IsType<ConsultationControl>(Find<Control>(main, "pnlContent").Controls[0]);
        // The selected nav button gets a different back colour from the other sidebar buttons.
        Assert.Equal((Color.FromArgb(0, 128, 128), Color.FromArgb(15, 23, 42)),
            (Find<Button>(main, "btnNavConsult").BackColor, Find<Button>(main, "btnNavDashboard").BackColor));

        SignIn("Nurse");
        using var nurseWindow = new MainForm();
        nurseWindow.Show();
        // A nurse has no consultation page, so F4 is not handled, while F3 still opens Vitals.
        Assert.False(PressKey(nurseWindow, Keys.F4));
        Assert.True(PressKey(nurseWindow, Keys.F3));
        Assert.Equal("Vitals & Pre-Checkup Desk", PageTitle(nurseWindow));
    }

    /// <summary>
    /// Signs in as the role and returns the visible nav buttons top to bottom, without the btnNav
    /// prefix.
    /// </summary>
    private static string[] Sidebar(string role)
    {
        SignIn(role);
        using var main = new MainForm();
        main.Show();
        return Find<Control>(main, "pnlSidebar").Controls.OfType<Button>()
            .Where(b => b.Visible && b.Name.StartsWith("btnNav")).OrderBy(b => b.Top)
            .Select(b => b.Name.Substring("btnNav".Length)).ToArray();
    }

    /// <summary>
    /// ProcessCmdKey is protected, so it is invoked by reflection with an empty Message; the bool
    /// it returns says whether the key was handled.
    /// </summary>
    private static bool PressKey(MainForm main, Keys key)
    {
        var args = new object[] { new Message(), key };
        return (bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, args)!;
    }

    /// <summary>
    /// The page title is the first label in the header panel.
    /// </summary>
    private static string PageTitle(MainForm main) =>
        Find<Control>(main, "pnlHeader").Controls.OfType<Label>().First().Text;
}
