/*
 * Checks a repeated start: the schema helper runs again, the seeded specialties, the single
 * settings row and the default fee are read back, and an admin then opens the main form on the
 * dashboard.
 */
namespace VelraRo.Tests;

public sealed class StartTests : ClinicTest
{
    [Fact]
    public void SchemaIsCreatedWithItsSeedsRunsAgainAndMainFormOpensOnTheDashboard()
    {
        DbHelper.EnsureDatabaseSchema(); // a second start changes nothing

        Assert.Equal(new[] { "General", "Dermatology", "Pediatrics", "Ophthalmology" }, DbHelper.GetAllSpecialties());
        // Exactly one row proves that rerunning the schema did not add a second settings row.
        Assert.Equal(1, Query("SELECT COUNT(*) AS N FROM ClinicSettings").Rows[0]["N"] is var n ? Convert.ToInt32(n) : -1);
        Assert.Equal((300m, "BillingCounter"), DbHelper.GetFeeSettings());

        SignIn("Admin");
        using var main = new MainForm();
        main.Show();
        Assert.Equal("Live OPD Dashboard", main.Controls.Find("pnlHeader", true)[0].Controls.OfType<Label>().First().Text);
        Assert.Single(main.Controls.Find("pnlContent", true)[0].Controls.OfType<DashboardControl>());
    }
}
