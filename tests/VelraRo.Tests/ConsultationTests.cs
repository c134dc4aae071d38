/*
 * Three tests drive the consultation page. The first checks that vitals JSON and complaints
 * entered earlier fill the page. It also checks that switching specialty rebuilds the dynamic
 * fields and the template list, that a template fills a prescription row, and that saving writes
 * the visit, completes the token and previews two pages. The second checks the past-visit list and
 * its summary box, and that a 45-medicine prescription previews on three pages. The third checks
 * that saving with no patient is refused, and that a fee typed on the page is stored when
 * DoctorDesk is the fee desk.
 */
using System.Reflection;

namespace VelraRo.Tests;

public sealed class ConsultationTests : ClinicTest
{
    [Fact]
    public void VitalsComeBackTemplatesFillThePrescriptionAndSavingWritesTheVisitAndCompletesTheToken()
    {
        // A field keyed "pulse" shows up on the page as a control named field_pulse.
        AddField("General", "Pulse", "pulse", "Text");
        AddField("Dermatology", "Lesion", "lesion", "Text");
        AddTemplate("All", "Tab. Dolo 650");
        AddTemplate("Dermatology", "Cream Fusidic");
        SignIn("Doctor");
        RegisterPatient("Neha Joshi", "9444444444");
        // Writing the queue row directly puts the patient at the vitals-done stage, with pulse 88
        // and complaints already recorded.
        DbHelper.ExecuteNonQuery("UPDATE DailyQueue SET Status = 'VitalsDone', ChiefComplaints = 'Headache', VitalsJson = '{\"pulse\":\"88\"}'");

        var consultation = Show(new ConsultationControl());
        Assert.Equal("88", Find<TextBox>(consultation, "field_pulse").Text);
        Assert.Equal("Headache", Find<TextBox>(consultation, "txtChiefComplaints").Text);
        var templates = Find<ComboBox>(consultation, "cmbQuickMed");
        // With General active, only the "All" template is listed and the Dermatology one is left
        // out.
        Assert.Equal(new[] { "Tab. Dolo 650" }, templates.Items.Cast<DataRowView>().Select(r => r["MedicineName"]));

        var specialty = Find<ComboBox>(consultation, "cmbSpecialtySwitch");
        var pulse = Find<TextBox>(consultation, "field_pulse");
        // Switching specialty disposes the old field controls and builds the new specialty's
        // fields. The list then holds the Dermatology template and the "All" one, in the asserted
        // order.
        specialty.SelectedItem = "Dermatology";
        Assert.True(pulse.IsDisposed);
        Assert.Single(consultation.Controls.Find("field_lesion", true));
        Assert.Empty(consultation.Controls.Find("field_pulse", true));
        Assert.Equal(new[] { "Cream Fusidic", "Tab. Dolo 650" }, templates.Items.Cast<DataRowView>().Select(r => r["MedicineName"]));
        specialty.SelectedItem = "General";
        // Setting -1 and then 0 is needed because assigning a ListBox the index it already has
        // raises no change event. This reloads the patient into the General fields.
        Find<ListBox>(consultation, "lstQueue").SelectedIndex = -1;
        Find<ListBox>(consultation, "lstQueue").SelectedIndex = 0;

        templates.SelectedIndex = 0;
        // "+ Add" copies the chosen template's dosage, timing and duration into a new prescription
        // row.
        ButtonWithText(consultation, "+ Add").PerformClick();
        var rx = Find<DataGridView>(consultation, "dgvPrescription");
        Assert.Equal("Tab. Dolo 650 | 1-0-1 | After Food | 5 Days", string.Join(" | ", Enumerable.Range(0, 4).Select(c => rx.Rows[0].Cells[c].Value)));
        Find<TextBox>(consultation, "txtDiagnosis").Text = "Migraine";
        // Sixty advice lines, one printed line each, push the printout onto a second page.
        Find<TextBox>(consultation, "txtAdvice").Text = string.Join(Environment.NewLine, Enumerable.Range(1, 60).Select(i => $"Advice {i}")); // one printed line each
        Assert.Equal(new[] { "Consultation saved and patient marked completed.", "Preview: 2 page(s)" },
            Dialogs.During(() => Find<Button>(consultation, "btnSaveVisit").PerformClick()));

        DataRow visit = Query("SELECT Diagnosis, ChiefComplaints, ClinicalDataJson, PrescriptionJson, ConsultationFee, PaymentStatus FROM Visits").Rows[0];
        // With the fee desk left at its default, the visit is saved with fee 0 and status Pending,
        // unlike the DoctorDesk case in the third test.
        Assert.Equal(("Migraine", "Headache", "{\"pulse\":\"88\"}", 0m, "Pending"),
            (visit["Diagnosis"], visit["ChiefComplaints"], visit["ClinicalDataJson"], Convert.ToDecimal(visit["ConsultationFee"]), visit["PaymentStatus"]));
        // A blank Instructions cell is stored as an empty string in the prescription JSON.
        Assert.Equal("[{\"Medicine\":\"Tab. Dolo 650\",\"Dosage\":\"1-0-1\",\"Timing\":\"After Food\",\"Duration\":\"5 Days\",\"Instructions\":\"\"}]", visit["PrescriptionJson"]);
        Assert.Equal("Completed", Query("SELECT Status FROM DailyQueue").Rows[0]["Status"]);
        // Once completed, the patient no longer appears in the consultation queue.
        Assert.Empty(Find<ListBox>(consultation, "lstQueue").Items);
    }

    [Fact]
    public void PastVisitsListWithASummaryAndALongPrescriptionPrintsOnMorePages()
    {
        SignIn("Doctor");
        RegisterPatient("Vikram Das", "9555555555");
        // The first visit is completed. The patient is then found by mobile number and given a new
        // token, so the page has a past visit to show.
        CompleteConsultation("Seasonal flu");
        var reception = Show(new ReceptionControl());
        Find<TextBox>(reception, "txtMobile").Text = "9555555555";
        Dialogs.During(() => Find<Button>(reception, "btnSearchMobile").PerformClick());
        Find<ListBox>(reception, "lstFamily").SelectedIndex = 0;
        Dialogs.During(() => Find<Button>(reception, "btnGenerateToken").PerformClick());

        var consultation = Show(new ConsultationControl());
        var past = Find<ListBox>(consultation, "lstPastVisits");
        // Each past visit is listed as the visit date in dd-MM-yyyy, a dash, and then the
        // diagnosis.
        Assert.Equal($"{Today("dd-MM-yyyy")} - Seasonal flu", ((DataRowView)past.Items[0]!)["Summary"]);
        past.SelectedIndex = 0;
        // OnDoubleClick is protected, so it is invoked by reflection to raise the list's
        // DoubleClick. The summary appears as a single message box.
        string summary = Dialogs.During(() => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(past, new object[] { EventArgs.Empty })).Single();
        Assert.Contains("Diagnosis: Seasonal flu", summary);
        // A visit saved with no medicines lists "None" under the prescription heading.
        Assert.Contains("Prescribed Medicines:" + Environment.NewLine + "None", summary);

        var rx = Find<DataGridView>(consultation, "dgvPrescription");
        // The print box is left at its default here, so saving previews the printout. Forty-five
        // rows fill three pages.
        for (int i = 1; i <= 45; i++)
            rx.Rows.Add($"Medicine {i}", "1-0-1", "After Food", "5 Days", "Take with warm water");
        Assert.Equal(new[] { "Consultation saved and patient marked completed.", "Preview: 3 page(s)" },
            Dialogs.During(() => Find<Button>(consultation, "btnSaveVisit").PerformClick()));
    }

    [Fact]
    public void SavingWithNoPatientIsRefusedAndTheDoctorDeskFeeIsWrittenWhenItIsTheFeeDesk()
    {
        // The fee desk is set before the page is created, so the page opens with DoctorDesk
        // already in effect.
        SetFeeDesk("DoctorDesk");
        SignIn("Doctor");
        var empty = Show(new ConsultationControl());
        // An empty queue leaves nothing selected, so the save is refused with this message.
        Assert.Equal("Please select a patient from today's queue first.", Dialogs.During(() => Find<Button>(empty, "btnSaveVisit").PerformClick()).Single());
        Close(empty);

        RegisterPatient("Sunil Roy", "9666666666");
        var consultation = Show(new ConsultationControl());
        Find<NumericUpDown>(consultation, "numFee").Value = 450;
        Find<CheckBox>(consultation, "chkPrintRxOnSave").Checked = false;
        Dialogs.During(() => Find<Button>(consultation, "btnSaveVisit").PerformClick());
        // The 450 typed on the page is stored as the visit's fee.
        Assert.Equal(450m, Convert.ToDecimal(Query("SELECT ConsultationFee FROM Visits").Rows[0][0]));
    }

    /// <summary>
    /// Every template gets the same dosage, timing and duration, so the grid row asserted in the
    /// first test is predictable.
    /// </summary>
    private static void AddTemplate(string specialty, string medicine) =>
        DbHelper.ExecuteNonQuery(
            "INSERT INTO MedicineTemplates (SpecialtyType, MedicineName, Dosage, Timing, Duration) VALUES (@s, @m, '1-0-1', 'After Food', '5 Days')",
            Text("@s", specialty), Text("@m", medicine));
}
