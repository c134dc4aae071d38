/*
 * Tests the reception desk. Family members who share one mobile number each get their own UHID and
 * a daily token. A mobile search lists the family, and picking an existing patient turns the visit
 * into a follow-up without creating a new patient row. Front-desk fees are stored with a receipt
 * number and a printed slip. Invalid mobiles and missing names are refused, and CalculateAgeText
 * is checked across its three bands.
 */
namespace VelraRo.Tests;

public sealed class ReceptionTests : ClinicTest
{
    [Fact]
    public void FamilyMembersOnOneMobileGetTokensAndUhidsAndAnExistingPatientComesBackAsFollowUp()
    {
        SignIn("Reception");
        // Tokens are numbered from 1 within the day, whether or not a patient shares a mobile
        // number with another.
        Assert.Equal("Token #1 generated for Meena Shah!", RegisterPatient("Meena Shah", "9000000001").Single());
        Assert.Equal("Token #2 generated for Arjun Shah!", RegisterPatient("Arjun Shah", "9000000001").Single());
        // UHIDs take the form CR-year-NNNN, numbered by registration order and padded to four
        // digits.
        string year = Today("yyyy");
        Assert.Equal(new[] { $"CR-{year}-0001 Meena Shah", $"CR-{year}-0002 Arjun Shah" },
            Query("SELECT UHID, FullName FROM Patients ORDER BY PatientID").Rows.Cast<DataRow>().Select(r => $"{r["UHID"]} {r["FullName"]}"));

        var reception = Show(new ReceptionControl());
        Find<TextBox>(reception, "txtMobile").Text = "9000000001";
        // A search by mobile reports how many patients are linked to that number.
        Assert.Equal("2 patient(s) found. Select a family member or enter a new patient.",
            Dialogs.During(() => Find<Button>(reception, "btnSearchMobile").PerformClick()).Single());
        var family = Find<ListBox>(reception, "lstFamily");
        Assert.Equal(2, family.Items.Count);
        Assert.Equal(("", "New"), (Find<TextBox>(reception, "txtFullName").Text, Find<ComboBox>(reception, "cmbVisitType").Text)); // no one picked yet
        family.SelectedIndex = 1; // Meena (ordered by name)
        // Picking an existing patient fills in the name and switches the visit type from New to
        // FollowUp.
        Assert.Equal(("Meena Shah", "FollowUp"), (Find<TextBox>(reception, "txtFullName").Text, Find<ComboBox>(reception, "cmbVisitType").Text));
        Assert.Equal("Token #3 generated for Meena Shah!", Dialogs.During(() => Find<Button>(reception, "btnGenerateToken").PerformClick()).Single());

        // The follow-up token reuses Meena's patient row, so there are still only two patients.
        Assert.Equal(2, Query("SELECT PatientID FROM Patients").Rows.Count);
        Assert.Equal(new[] { "1 New Meena Shah", "2 New Arjun Shah", "3 FollowUp Meena Shah" },
            Query("SELECT q.TokenNumber, q.VisitType, p.FullName FROM DailyQueue q JOIN Patients p ON p.PatientID = q.PatientID ORDER BY q.TokenNumber")
                .Rows.Cast<DataRow>().Select(r => $"{r[0]} {r[1]} {r[2]}"));
        // The queue grid is bound to a DataTable, and its Age column holds age text, not a number.
        var queue = (DataTable)Find<DataGridView>(reception, "dgvQueue").DataSource;
        Assert.Equal(3, queue.Rows.Count);
        Assert.Equal("5 Years", queue.Rows[0]["Age"]);
    }

    [Fact]
    public void FrontDeskFeeIsSavedPaidWithAReceiptAndTheHeaderSlipPreviews()
    {
        SetFeeDesk("FrontDesk");
        SignIn("Reception");
        var reception = Show(new ReceptionControl());
        // The front-desk fee panel is shown because the fee desk is set to FrontDesk.
        Assert.True(Find<Panel>(reception, "pnlFrontDeskFee").Visible);
        Find<TextBox>(reception, "txtMobile").Text = "9111111111";
        Find<TextBox>(reception, "txtFullName").Text = "Kiran Rao";
        Find<ComboBox>(reception, "cmbRegPayMode").SelectedItem = "UPI";
        Find<CheckBox>(reception, "chkAutoPrintSlip").Checked = true;
        // With auto-print ticked, generating a token is followed at once by a slip preview.
        Assert.Equal(new[] { "Token #1 generated for Kiran Rao!", "Preview: 1 page(s)" },
            Dialogs.During(() => Find<Button>(reception, "btnGenerateToken").PerformClick()));

        // The token row stores the fee, paid status, payment mode and a receipt number in the form
        // RCP-yyyyMMdd-NNNN.
        DataRow token = Query("SELECT FeeAmount, PaymentStatus, PaymentMode, ReceiptNo FROM DailyQueue").Rows[0];
        Assert.Equal((300m, "Paid", "UPI", $"RCP-{Today("yyyyMMdd")}-0001"),
            (Convert.ToDecimal(token["FeeAmount"]), token["PaymentStatus"], token["PaymentMode"], token["ReceiptNo"]));

        // Print Slip prints the queue row that holds the current cell.
        var grid = Find<DataGridView>(reception, "dgvQueue");
        grid.CurrentCell = grid.Rows[0].Cells[0];
        Assert.Equal("Preview: 1 page(s)", Dialogs.During(() => Find<Button>(reception, "btnPrintSlip").PerformClick()).Single());

        // A second patient is added so that the selection has to survive a refresh.
        RegisterPatient("Asha Rao", "9111111112");
        Find<Button>(reception, "btnRefreshQueue").PerformClick();
        grid.CurrentCell = grid.Rows[1].Cells[0];
        Find<Button>(reception, "btnRefreshQueue").PerformClick(); // as the 3-second live sync does
        Dialogs.During(() => Find<Button>(reception, "btnPrintSlip").PerformClick());
        // The refresh keeps the second row selected, so the slip holds that patient's name in
        // uppercase.
        Assert.Equal("ASHA RAO", Field<string>(reception, "printName"));
    }

    [Fact]
    public void AnInvalidMobileOrAMissingNameIsRefused()
    {
        SignIn("Reception");
        // Mobiles shorter than 10 digits, names left empty and mobiles containing letters all get
        // the same message.
        Assert.Equal("Enter a valid 10-digit mobile number and patient name.", RegisterPatient("Short Number", "98765").Single());
        Assert.Equal("Enter a valid 10-digit mobile number and patient name.", RegisterPatient("", "9876543210").Single());
        Assert.Equal("Enter a valid 10-digit mobile number and patient name.", RegisterPatient("Letters", "98765abcde").Single());
        // None of the refused attempts wrote a queue row.
        Assert.Empty(Query("SELECT QueueID FROM DailyQueue").Rows);

        var reception = Show(new ReceptionControl());
        Find<TextBox>(reception, "txtMobile").Text = "123";
        // Search checks the number for 10 digits before looking anything up.
        Assert.Equal("Please enter a valid 10-digit mobile number.", Dialogs.During(() => Find<Button>(reception, "btnSearchMobile").PerformClick()).Single());
    }

    [Fact]
    public void AgeTextIsNewbornMonthsUnderTwoYearsThenYears()
    {
        // Under one month old the text is Newborn.
        Assert.Equal("Newborn (< 1 Month)", ReceptionControl.CalculateAgeText(DateTime.Today.AddDays(-10)));
        Assert.Equal("1 Month", ReceptionControl.CalculateAgeText(DateTime.Today.AddMonths(-1)));
        Assert.Equal("23 Months", ReceptionControl.CalculateAgeText(DateTime.Today.AddMonths(-23)));
        Assert.Equal("2 Years", ReceptionControl.CalculateAgeText(DateTime.Today.AddYears(-2)));
        // A birth date in the future gives "0 Years" rather than an error or a negative age.
        Assert.Equal("0 Years", ReceptionControl.CalculateAgeText(DateTime.Today.AddDays(3)));
    }
}
