/*
 * Drives the nurse's vitals screen. Fields configured per specialty become named controls, the
 * registered patient is listed, and saving writes the complaints and a JSON object of field values
 * onto the queue row. The second case covers refusal with an empty queue, and fee collection when
 * the vitals desk is the fee desk.
 */
namespace VelraRo.Tests;

public sealed class VitalsTests : ClinicTest
{
    [Fact]
    public void SpecialtyFieldsAreSavedAsJsonWithComplaintsAndTheTokenGoesToTheDoctor()
    {
        // The expected items show that options are split on commas and trimmed, and that the empty
        // entry from the double comma is dropped.
        AddField("General", "BP Status", "bp_status", "Dropdown", " Normal , High ,, Low ");
        AddField("General", "Pulse", "pulse", "Text");
        AddField("General", "Notes", "notes", "Multiline");
        SignIn("Nurse");
        RegisterPatient("Lata Iyer", "9222222222");

        var vitals = Show(new VitalsControl());
        var status = Find<ComboBox>(vitals, "field_bp_status");
        Assert.Equal(new[] { "Normal", "High", "Low" }, status.Items.Cast<string>());
        Assert.True(Find<TextBox>(vitals, "field_notes").Multiline);
        // The registered patient starts selected, so neither test has to pick one before saving.
        Assert.Equal(0, Find<ListBox>(vitals, "lstWaitingQueue").SelectedIndex);
        Find<TextBox>(vitals, "txtChiefComplaints").Text = "Fever since 2 days";
        status.SelectedItem = "High";
        Find<TextBox>(vitals, "field_pulse").Text = " 96 ";
        Find<Button>(vitals, "btnRefresh").PerformClick(); // typed vitals stay
        Assert.Equal("Pre-checkup saved and sent to the doctor.", Dialogs.During(() => Find<Button>(vitals, "btnSaveVitals").PerformClick()).Single());

        DataRow token = Query("SELECT Status, ChiefComplaints, VitalsJson, PaymentStatus FROM DailyQueue").Rows[0];
        // Keys follow the order the fields were added. The pulse is trimmed, and the untouched
        // multiline field is stored as an empty string. Payment stays Pending because the default
        // fee desk is the billing counter.
        Assert.Equal(("VitalsDone", "Fever since 2 days", "{\"bp_status\":\"High\",\"pulse\":\"96\",\"notes\":\"\"}", "Pending"),
            (token["Status"], token["ChiefComplaints"], token["VitalsJson"], token["PaymentStatus"]));
        Assert.False(Find<Panel>(vitals, "pnlVitalsFee").Visible);
    }

    [Fact]
    public void SavingWithNoPatientIsRefusedAndTheVitalsDeskCollectsTheFeeWhenItIsTheFeeDesk()
    {
        SetFeeDesk("VitalsDesk");
        SignIn("Nurse");
        var empty = Show(new VitalsControl());
        Assert.Equal("Please select a patient from the waiting list first.", Dialogs.During(() => Find<Button>(empty, "btnSaveVitals").PerformClick()).Single());
        Close(empty);

        RegisterPatient("Farah Khan", "9333333333");
        var vitals = Show(new VitalsControl());
        Assert.True(Find<Panel>(vitals, "pnlVitalsFee").Visible);
        Dialogs.During(() => Find<Button>(vitals, "btnSaveVitals").PerformClick());
        DataRow token = Query("SELECT QueueID, FeeAmount, PaymentStatus, PaymentMode, ReceiptNo FROM DailyQueue").Rows[0];
        // The receipt number joins today's date with the queue ID padded to four digits, so ID 7
        // ends in -0007.
        Assert.Equal((300m, "Paid", "Cash", $"RCP-{Today("yyyyMMdd")}-{Convert.ToInt32(token["QueueID"]):D4}"),
            (Convert.ToDecimal(token["FeeAmount"]), token["PaymentStatus"], token["PaymentMode"], token["ReceiptNo"]));
    }
}
