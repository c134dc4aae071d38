/*
 * Tests the Settings screen signed in as Admin. Print margins entered in millimetres are saved as
 * print units and reloaded as millimetres. The LAN tab's connection test reports failures without
 * changing the server, and saving stores the name. Dispose restores the default server name so
 * later tests connect normally.
 */
namespace VelraRo.Tests;

public sealed class SettingsTests : ClinicTest
{
    /// <summary>
    /// Each test starts signed in as Admin, because only an administrator changes settings.
    /// </summary>
    public SettingsTests() => SignIn("Admin");

    /// <summary>
    /// One test saves an unreachable server, so the default name is restored before the base
    /// cleanup runs.
    /// </summary>
    public override void Dispose()
    {
        DbHelper.SaveServerName(@".\SQLEXPRESS");
        base.Dispose();
    }

    [Fact]
    public void MarginsAndPaperAreSavedReloadedAndUsedAsPrintUnits()
    {
        var settings = Show(new SettingsControl());
        Find<NumericUpDown>(settings, "numTopMM").Value = 30;
        Find<NumericUpDown>(settings, "numLeftMM").Value = 20;
        Find<NumericUpDown>(settings, "numRightMM").Value = 10;
        Find<NumericUpDown>(settings, "numBottomMM").Value = 25;
        Find<ComboBox>(settings, "cmbPaperSize").SelectedItem = "A5";
        Assert.Equal("Print margins & paper size saved!", Dialogs.During(() => Find<Button>(settings, "btnSaveMargins").PerformClick()).Single());
        Assert.Equal("Preview: 1 page(s)", Dialogs.During(() => Find<Button>(settings, "btnTestPrintRuler").PerformClick()).Single());
        Close(settings);

        // The margins are stored in hundredths of an inch, rounded: 30 mm is 118.1, so 118, and 20
        // mm is 78.7, so 79. The order is top, left, right, bottom.
        Assert.Equal((118, 79, 39, 98, "A5"), DbHelper.GetPrintMargins());
        var reloaded = Show(new SettingsControl());
        // On reload the stored units are converted back to the whole millimetres that were
        // entered.
        Assert.Equal((30m, 25m, "A5"), (Find<NumericUpDown>(reloaded, "numTopMM").Value, Find<NumericUpDown>(reloaded, "numBottomMM").Value, Find<ComboBox>(reloaded, "cmbPaperSize").Text));
        // The Settings screen also shows the licence status line.
        Assert.Equal("Trial mode — 7 day(s) remaining.", Field<Label>(reloaded, "lblLicenseStatus").Text);
    }

    [Fact]
    public void AServerThatIsNotOnThisPcFailsTheTestWithItsMessageAndTheServerNameSaves()
    {
        // Tab index 1 holds the LAN server settings.
        var settings = Show(new SettingsControl());
        Find<TabControl>(settings, "tabSettings").SelectedIndex = 1;
        Find<RadioButton>(settings, "rbMultiPC").Checked = true;
        var server = Find<TextBox>(settings, "txtServerName");
        server.Text = @"CLINIC-MAIN\SQLEXPRESS";
        // A failed test shows the SqlClient error text after "Could not connect: ".
        Assert.StartsWith("Could not connect: A network-related or instance-specific error occurred while establishing a connection to SQL Server.",
            Dialogs.During(() => Find<Button>(settings, "btnTestLan").PerformClick()).Single());
        // Testing a connection never saves the server name, even when the test fails.
        Assert.Equal(@".\SQLEXPRESS", DbHelper.GetServerName());

        server.Text = @"localhost\SQLEXPRESS";
        Assert.Equal("Connection successful: localhost\\SQLEXPRESS", Dialogs.During(() => Find<Button>(settings, "btnTestLan").PerformClick()).Single());
        Assert.Equal("Server configuration saved. Restart VelraRo if switching servers.", Dialogs.During(() => Find<Button>(settings, "btnSaveLan").PerformClick()).Single());
        // Only Save LAN stores the new name, and the clinic profile can still be read afterwards.
        Assert.Equal(@"localhost\SQLEXPRESS", DbHelper.GetServerName());
        Assert.Equal("Dr. Admin", DbHelper.GetClinicProfile().doctorName);

        DbHelper.SaveServerName(@"CLINIC-MAIN\SQLEXPRESS");
        // When the saved server is unreachable, EnsureDatabaseSchema throws the SqlException from
        // the connection rather than swallowing it.
        Assert.Equal(53, Assert.Throws<SqlException>(DbHelper.EnsureDatabaseSchema).Number);
    }
}
