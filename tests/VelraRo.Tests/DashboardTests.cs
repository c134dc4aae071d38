/*
 * The dashboard cards start at zero. After two registrations, one consultation and one collection,
 * Refresh shows the counts, the revenue and the patient-flow rows, newest token first, with a
 * 12-hour check-in time. The main window's front-desk button opens the reception page in
 * pnlContent.
 */
namespace VelraRo.Tests;

public sealed class DashboardTests : ClinicTest
{
    [Fact]
    public void CardsAndPatientFlowShowTodaysTokensAndCollectionOnRefresh()
    {
        SignIn("Admin");
        var dashboard = Show(new DashboardControl());
        Assert.Equal("0", Field<Label>(dashboard, "lblTotalTokensVal").Text);

        RegisterPatient("Asha Kumar", "9876543210");
        RegisterPatient("Ravi Kumar", "9876543211");
        CompleteConsultation();
        var billing = Show(new BillingControl());
        Dialogs.During(() => Find<Button>(billing, "btnCollectAndPrint").PerformClick());

        // The cards and flow grid do not change until Refresh is pressed, so this press is needed
        // before the asserts.
        ButtonWithText(dashboard, "Refresh").PerformClick();
        Assert.Equal(new[] { "2", "1", "0", "1", "₹ 300" }, new[] { "lblTotalTokensVal", "lblWaitingVal", "lblVitalsDoneVal", "lblCompletedVal", "lblRevenueVal" }
            .Select(name => Field<Label>(dashboard, name).Text));
        var flow = (DataTable)Field<DataGridView>(dashboard, "dgvRecentQueue").DataSource;
        Assert.Equal(new[] { "2 Ravi Kumar Waiting Pending", "1 Asha Kumar Completed Pending" },
            flow.Rows.Cast<DataRow>().Select(r => $"{r["Token"]} {r["Patient Name"]} {r["OPD Stage"]} {r["Fee Status"]}"));
        // Check-in is shown as two-digit hours and minutes with AM or PM.
        Assert.Matches(@"^\d\d:\d\d [AP]M$", flow.Rows[0]["Check-In"].ToString());

        using var main = new MainForm();
        main.Show();
        ButtonWithText(main, "+ Register New Patient (Front Desk)").PerformClick();
        Assert.IsType<ReceptionControl>(Find<Control>(main, "pnlContent").Controls[0]);
    }
}
