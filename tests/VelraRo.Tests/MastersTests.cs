/*
 * Tests the Masters screen signed in as Admin; xUnit runs the constructor again for each test. It
 * covers saving and reloading the clinic profile and fee settings, adding and removing
 * specialties, and adding and deleting specialty fields and medicine templates. Each action is
 * done by filling named controls, clicking buttons by their text and checking both the dialog
 * messages and the stored rows.
 */
namespace VelraRo.Tests;

public sealed class MastersTests : ClinicTest
{
    /// <summary>
    /// Each test starts signed in as Admin, because Masters changes are made by an administrator.
    /// </summary>
    public MastersTests() => SignIn("Admin");

    [Fact]
    public void ClinicProfileAndFeeSettingsSaveAndReload()
    {
        var masters = Show(new MastersControl());
        Field<TextBox>(masters, "txtClinicName").Text = "Sunrise Clinic";
        Field<TextBox>(masters, "txtDoctorName").Text = "Dr. Anil Rao";
        Field<TextBox>(masters, "txtPhone").Text = "080-2345678";
        // Saving the profile with this specialty also updates UserSession.ActiveSpecialty straight
        // away, with no need to sign in again.
        Find<ComboBox>(masters, "cmbDefaultSpecialty").SelectedItem = "Pediatrics";
        Assert.Equal("Clinic profile updated successfully!", Dialogs.During(() => ButtonWithText(masters, "Save Clinic Profile").PerformClick()).Single());
        Assert.Equal("Pediatrics", UserSession.ActiveSpecialty);

        // Tab index 4 holds the consultancy fee and collection desk settings.
        Find<TabControl>(masters, "tabMasters").SelectedIndex = 4;
        Find<NumericUpDown>(masters, "numDefaultFee").Value = 450;
        // Collector index 0 is shown as Front Desk and stored as FrontDesk.
        Find<ComboBox>(masters, "cmbFeeCollector").SelectedIndex = 0;
        Assert.StartsWith("Consultancy fee (₹ 450.00) and collection desk (Front Desk) saved.",
            Dialogs.During(() => Find<Button>(masters, "btnSaveFeeSettings").PerformClick()).Single());
        Close(masters);

        // Profile fields left untouched come back as empty strings, not null.
        Assert.Equal(("Sunrise Clinic", "Dr. Anil Rao", "", "080-2345678", ""), DbHelper.GetClinicProfile());
        Assert.Equal((450m, "FrontDesk"), DbHelper.GetFeeSettings());
        var reloaded = Show(new MastersControl());
        Assert.Equal("Sunrise Clinic", Field<TextBox>(reloaded, "txtClinicName").Text);
        Assert.Equal("Pediatrics", Find<ComboBox>(reloaded, "cmbDefaultSpecialty").Text);
        // On reload the fee and the desk index are read back from storage.
        Assert.Equal((450m, 0), (Find<NumericUpDown>(reloaded, "numDefaultFee").Value, Find<ComboBox>(reloaded, "cmbFeeCollector").SelectedIndex));
    }

    [Fact]
    public void AnActiveSpecialtyIsRefusedAgainAndARemovedOneComesBackWithoutItsFields()
    {
        // Pediatrics is given a field first, so removing it below also has fields to deactivate.
        AddField("Pediatrics", "Weight", "weight", "Text");
        var masters = Show(new MastersControl());
        Find<TabControl>(masters, "tabMasters").SelectedIndex = 2;
        var newSpecialty = Find<TextBox>(masters, "txtNewSpecialty");
        // The lowercase name still matches the active Dermatology, so the duplicate check ignores
        // case.
        newSpecialty.Text = "dermatology";
        Assert.Equal("Could not add specialty: This specialty is already active.",
            Dialogs.During(() => ButtonWithText(masters, "+ Add").PerformClick()).Single());

        Field<ComboBox>(masters, "cmbFieldSpecialty").SelectedItem = "Pediatrics";
        // Remove asks for confirmation, and answering Yes gives the success message.
        Assert.Equal(new[] { "Remove 'Pediatrics' and deactivate its specialty fields?", "Specialty 'Pediatrics' removed from active lists." },
            Dialogs.During(() => ButtonWithText(masters, "Remove").PerformClick(), "Yes"));
        // The removed specialty no longer appears in GetAllSpecialties.
        Assert.Equal(new[] { "General", "Dermatology", "Ophthalmology" }, DbHelper.GetAllSpecialties());
        // Removing the specialty leaves no rows in SpecialtyFields, so it comes back later without
        // its fields.
        Assert.Empty(Query("SELECT FieldID FROM SpecialtyFields").Rows);

        newSpecialty.Text = "Pediatrics";
        Assert.Equal("Specialty 'Pediatrics' added. You can now configure its fields.", Dialogs.During(() => ButtonWithText(masters, "+ Add").PerformClick()).Single());
        newSpecialty.Text = "ENT";
        Dialogs.During(() => ButtonWithText(masters, "+ Add").PerformClick());
        // Re-added Pediatrics returns to its earlier place between Dermatology and Ophthalmology,
        // while the new ENT goes to the end.
        Assert.Equal(new[] { "General", "Dermatology", "Pediatrics", "Ophthalmology", "ENT" }, DbHelper.GetAllSpecialties());
        // The most recently added specialty becomes the one selected for field editing.
        Assert.Equal("ENT", Field<ComboBox>(masters, "cmbFieldSpecialty").Text);
    }

    [Fact]
    public void SpecialtyFieldsAndMedicineTemplatesAreAddedAndDeleted()
    {
        var masters = Show(new MastersControl());
        var tabs = Find<TabControl>(masters, "tabMasters");
        tabs.SelectedIndex = 2;
        // Adding a field with an empty label and key is refused before anything is stored.
        Assert.Equal("Field Label and JSON Key are required.", Dialogs.During(() => ButtonWithText(masters, "Add Field").PerformClick()).Single());
        Field<ComboBox>(masters, "cmbFieldSpecialty").SelectedItem = "Dermatology";
        Field<TextBox>(masters, "txtFieldLabel").Text = "Itch Level";
        // The key is typed with a space and mixed case to show how it is normalised.
        Field<TextBox>(masters, "txtFieldKey").Text = "Itch Level";
        Field<ComboBox>(masters, "cmbFieldInputType").SelectedItem = "Dropdown";
        Field<TextBox>(masters, "txtFieldOptions").Text = "Mild, Severe";
        Dialogs.During(() => ButtonWithText(masters, "Add Field").PerformClick());
        var fields = Find<DataGridView>(masters, "dgvSpecialtyFields");
        // The key is stored lowercased with the space turned into an underscore, and the options
        // keep their original text.
        Assert.Equal("itch_level Dropdown Mild, Severe", $"{fields.Rows[0].Cells["Key"].Value} {fields.Rows[0].Cells["Type"].Value} {fields.Rows[0].Cells["Options"].Value}");
        fields.CurrentCell = fields.Rows[0].Cells["Key"];
        Dialogs.During(() => ButtonWithText(fields.Parent!, "Delete Selected").PerformClick(), "Yes");
        Assert.Equal(0, fields.Rows.Count);

        tabs.SelectedIndex = 3;
        Field<TextBox>(masters, "txtMedName").Text = "Syp. Ascoril";
        Field<TextBox>(masters, "txtMedDosage").Text = "5 ml";
        ButtonWithText(masters, "Save Medicine").PerformClick();
        var medicines = Find<DataGridView>(masters, "dgvMedicines");
        // With no specialty chosen, the template is saved under All, and the typed dosage is kept
        // with the default timing of After Food.
        Assert.Equal("All Syp. Ascoril 5 ml After Food", $"{medicines.Rows[0].Cells["Specialty"].Value} {medicines.Rows[0].Cells["Medicine"].Value} {medicines.Rows[0].Cells["Dosage"].Value} {medicines.Rows[0].Cells["Timing"].Value}");
        medicines.CurrentCell = medicines.Rows[0].Cells["Medicine"];
        Dialogs.During(() => ButtonWithText(medicines.Parent!, "Delete Selected").PerformClick(), "Yes");
        // Delete removes the template row from storage, not only from the grid.
        Assert.Empty(Query("SELECT TemplateID FROM MedicineTemplates").Rows);

        var filter = Field<ComboBox>(masters, "cmbMedSpecialty");
        // The specialty filter also decides which specialty a new template is saved under.
        filter.SelectedItem = "Dermatology";
        Field<TextBox>(masters, "txtMedName").Text = "Cream Fusidic";
        ButtonWithText(masters, "Save Medicine").PerformClick();
        Assert.Equal(1, medicines.Rows.Count);
        // Changing the filter reloads the grid without any dialog; Pediatrics has no templates, so
        // the grid is empty.
        Assert.Empty(Dialogs.During(() => filter.SelectedItem = "Pediatrics"));
        Assert.Equal(0, medicines.Rows.Count);
    }
}
