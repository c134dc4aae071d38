/*
 * Tests the reports screen. Each report type is filtered to a date range that starts at today
 * only, and each shows its own summary line. Print goes to a preview. A range whose From date is
 * after its To date is refused. The database backup button writes a file that can be opened as
 * SQLite and still holds the registered patients.
 */
namespace VelraRo.Tests;

public sealed class ReportsTests : ClinicTest
{
    [Fact]
    public void EachReportListsTodaysRowsWithItsSummaryAndPrints()
    {
        // Fees are taken at the front desk, so registration records the payment status that the
        // reports read.
        SetFeeDesk("FrontDesk");
        SignIn("Admin");
        RegisterPatient("Paid Patient", "9888888881");
        var reception = Show(new ReceptionControl());
        Find<TextBox>(reception, "txtMobile").Text = "9888888882";
        Find<TextBox>(reception, "txtFullName").Text = "Pending Patient";
        Find<ComboBox>(reception, "cmbRegPayMode").SelectedItem = "Pending";
        Dialogs.During(() => Find<Button>(reception, "btnGenerateToken").PerformClick());
        // The paid visit is moved to yesterday so that the default range of today holds only the
        // pending one.
        DbHelper.ExecuteNonQuery("UPDATE DailyQueue SET VisitDate = @d WHERE TokenNumber = 1",
            new SqlParameter("@d", SqlDbType.Date) { Value = DateTime.Today.AddDays(-1) }); // yesterday's visit

        var reports = Show(new ReportsControl());
        var type = Find<ComboBox>(reports, "cmbReportType");
        var grid = Find<DataGridView>(reports, "dgvReport");
        Label summary = Field<Label>(reports, "lblSummary");
        // Pending fees are left out of the paid collection total.
        Assert.Equal(("Total Records: 1   |   Paid Collection in Range: ₹ 0.00", "Pending"), (summary.Text, grid.Rows[0].Cells["Payment"].Value));

        // Moving From back a day and regenerating brings the paid visit into range.
        Find<DateTimePicker>(reports, "dtpFrom").Value = DateTime.Today.AddDays(-1);
        Find<Button>(reports, "btnGenerate").PerformClick();
        Assert.Equal("Total Records: 2   |   Paid Collection in Range: ₹ 300.00", summary.Text);
        // Rows are listed newest first, with dates formatted as dd-MM-yyyy.
        Assert.Equal(new[] { Today("dd-MM-yyyy"), DateTime.Today.AddDays(-1).ToString("dd-MM-yyyy") }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Date"].Value));

        // Report 1 groups paid fees by payment mode; only the cash payment counts.
        type.SelectedIndex = 1;
        Assert.Equal(("Payment Modes: 1   |   Total Collected: ₹ 300.00", "Cash"), (summary.Text, grid.Rows[0].Cells["Payment Mode"].Value));
        // Report 2 lists unpaid visits and totals the dues.
        type.SelectedIndex = 2;
        Assert.Equal(("Total Records: 1   |   Pending Dues: ₹ 300.00", "Pending Patient"), (summary.Text, grid.Rows[0].Cells["Patient Name"].Value));
        // Report 3 counts registered patients, whatever their visit dates.
        type.SelectedIndex = 3;
        Assert.Equal("Total Registered Patients: 2", summary.Text);
        // The newest patient, UHID 0002, is listed first.
        Assert.Matches(@"^CR-\d{4}-0002$", grid.Rows[0].Cells["UHID"].Value.ToString());
        Assert.Equal("Preview: 1 page(s)", Dialogs.During(() => Find<Button>(reports, "btnPrintReport").PerformClick()).Single());
    }

    [Fact]
    public void FromAfterToIsRefusedAndTheBackupIsADatabaseThatHoldsThePatients()
    {
        SignIn("Admin");
        RegisterPatient("Backup Patient", "9999999999");
        var reports = Show(new ReportsControl());
        Find<DateTimePicker>(reports, "dtpFrom").Value = DateTime.Today.AddDays(1);
        Assert.Equal("The From date must be on or before the To date.", Dialogs.During(() => Find<Button>(reports, "btnGenerate").PerformClick()).Single());

        // For the click, the working directory is pointed at a new empty folder, and it is
        // restored in finally so later tests run from the original directory.
        string started = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // The message holds the backup path on its second line.
            string message = Dialogs.During(() => Find<Button>(reports, "btnBackupDb").PerformClick()).Single();
            Assert.StartsWith("Database backup saved to:\n", message);
            string backup = message.Split('\n')[1];
            // The backup is opened directly as a SQLite file, which shows that it is a complete
            // database holding the patient rows.
            using var copy = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + backup);
            copy.Open();
            using var count = new Mono.Data.Sqlite.SqliteCommand("SELECT FullName FROM Patients", copy);
            Assert.Equal("Backup Patient", count.ExecuteScalar());
        }
        finally
        {
            Environment.CurrentDirectory = started;
        }
    }
}
