/*
 * Drives the billing page as the Billing role. It checks that collecting needs a selected visit,
 * and that collecting a pending visit by card records Paid, the mode, the receipt number and
 * today's paid time, and updates today's total. It checks that a paid visit is refused and that a
 * reprint keeps the recorded mode. It also checks that a visit moved to yesterday still prints
 * with its patient's name.
 */
namespace VelraRo.Tests;

public sealed class BillingTests : ClinicTest
{
    [Fact]
    public void CollectingAPendingVisitMarksItPaidWithAReceiptAndAPaidVisitIsRefused()
    {
        SignIn("Billing");
        var none = Show(new BillingControl());
        // With no patients yet, the page has no visit selected.
        Assert.Equal("Please select a patient visit first.", Dialogs.During(() => Find<Button>(none, "btnCollectAndPrint").PerformClick()).Single());
        Close(none);

        RegisterPatient("Gita Menon", "9777777777");
        CompleteConsultation("Allergy");
        var billing = Show(new BillingControl());
        // The amount field starts at 300 for the pending visit.
        Assert.Equal(300m, Find<NumericUpDown>(billing, "numAmount").Value);
        Assert.Equal("Select a paid visit to reprint its receipt.", Dialogs.During(() => Find<Button>(billing, "btnReprintReceipt").PerformClick()).Single());
        Find<ComboBox>(billing, "cmbPaymentMode").SelectedItem = "Card";
        Assert.Equal("Preview: 1 page(s)", Dialogs.During(() => Find<Button>(billing, "btnCollectAndPrint").PerformClick()).Single());

        DataRow visit = Query("SELECT VisitID, ConsultationFee, PaymentStatus, PaymentMode, ReceiptNo, PaidAt FROM Visits").Rows[0];
        // The receipt number is "RCP-", the date as yyyyMMdd, then the visit ID padded to four
        // digits, so visit 1 ends in "-0001".
        Assert.Equal((300m, "Paid", "Card", $"RCP-{Today("yyyyMMdd")}-{Convert.ToInt32(visit["VisitID"]):D4}"),
            (Convert.ToDecimal(visit["ConsultationFee"]), visit["PaymentStatus"], visit["PaymentMode"], visit["ReceiptNo"]));
        Assert.Equal(DateTime.Today, Convert.ToDateTime(visit["PaidAt"]).Date);
        Assert.Equal("Today's Collection: ₹ 300.00", Find<Label>(billing, "lblTodaySummary").Text);

        Assert.Equal("This visit is already paid. Use Reprint Receipt if needed.", Dialogs.During(() => Find<Button>(billing, "btnCollectAndPrint").PerformClick()).Single());
        Find<ComboBox>(billing, "cmbPaymentMode").SelectedItem = "UPI";
        Assert.Equal("Preview: 1 page(s)", Dialogs.During(() => Find<Button>(billing, "btnReprintReceipt").PerformClick()).Single());
        // Choosing UPI before the reprint does not change the page's mode field, which still holds
        // the Card recorded at collection.
        Assert.Equal("Card", Field<string>(billing, "selectedPaymentMode")); // as recorded

        // Paid after midnight: the visit has left today's list, and its receipt still names its patient.
        RegisterPatient("Ravi Nair", "9777777778");
        CompleteConsultation("Sprain");
        var next = Show(new BillingControl());
        // The visit is backdated after the page has loaded, so the collection still acts on the
        // visit the page already selected.
        DbHelper.ExecuteNonQuery("UPDATE Visits SET VisitDate = @d WHERE Diagnosis = 'Sprain'", new SqlParameter("@d", SqlDbType.DateTime) { Value = DateTime.Today.AddDays(-1) });
        string? printedFor = null;
        Dialogs.During(() => Find<Button>(next, "btnCollectAndPrint").PerformClick(), onPreview: () => printedFor = Field<string>(next, "selectedPatientName"));
        Assert.Equal("Ravi Nair", printedFor);
    }
}
