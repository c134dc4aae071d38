/*
 * Tests licensing on top of the ClinicTest fixture. A fresh machine starts a 7-day trial, and the
 * activation dialog shows that status, the machine id and buttons that depend on allowTrial.
 * Licence files that fail the signature check or cannot be parsed are refused and leave the trial
 * in place. LAN seats are counted against MaxPcs in the LicensedWorkstations table, and freeing a
 * seat from the dialog lets this PC register again.
 */
namespace VelraRo.Tests;

public sealed class LicenceTests : ClinicTest
{
    [Fact]
    public void AFreshPcIsInA7DayTrialAndTheActivationDialogShowsItWithTheMachineId()
    {
        LicenseStatusResult status = LicenseManager.CheckStatus();
        Assert.Equal(LicenseState.TrialActive, status.State);
        Assert.Equal(7, status.TrialDaysRemaining);
        Assert.Equal("Trial mode — 7 day(s) remaining.", status.Message);

        using var activation = new ActivationForm(status, allowTrial: true);
        Assert.Equal(status.Message, Find<Label>(activation, "lblLicenseStatus").Text);
        // The machine id is four dash-separated groups of four uppercase hex digits, and the form
        // shows exactly the GetMachineId value.
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", Find<TextBox>(activation, "txtMachineId").Text);
        Assert.Equal(LicenseManager.GetMachineId(), Find<TextBox>(activation, "txtMachineId").Text);
        // Continue Trial closes the dialog with OK, which is the caller's signal to go on in trial
        // mode.
        Assert.Equal(DialogResult.OK, Find<Button>(activation, "btnContinueTrial").DialogResult);
        // Opened with allowTrial false, the dialog has no trial button and shows a Close button
        // instead.
        using var fromSettings = new ActivationForm(status, allowTrial: false);
        Assert.Empty(fromSettings.Controls.Find("btnContinueTrial", true));
        Assert.Equal("Close", Find<Button>(fromSettings, "btnClose").Text);

        DbHelper.ExecuteNonQuery("CREATE TABLE LicensedWorkstations (MachineId NVARCHAR(50))"); // a seat list the query can't read
        // The seat query fails on that table, yet the form is still built; the failure comes out
        // as one message with a fixed prefix.
        Assert.StartsWith("Could not list the registered workstations: ", Dialogs.During(() => new ActivationForm(status, allowTrial: false).Dispose()).Single());
    }

    [Fact]
    public void ALicenceFileNotSignedByTheMakerIsRefusedAndNothingIsInstalled()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The payload carries this PC's own machine id, so the refusal can only come from the
        // signature check and not from a hardware mismatch.
        string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $"{{\"ClinicName\":\"Self Made\",\"MachineId\":\"{LicenseManager.GetMachineId()}\",\"PlanType\":\"Lifetime\",\"MaxPcs\":5,\"IssuedOn\":\"2026-01-01T00:00:00Z\"}}"));
        string forged = Path.Combine(folder, "forged.lic");
        // The signature field is well-formed Base64 but was not produced by the licence signing
        // key.
        File.WriteAllText(forged, $"{{\"PayloadBase64\":\"{payload}\",\"SignatureBase64\":\"{Convert.ToBase64String(new byte[256])}\"}}");
        string garbled = Path.Combine(folder, "garbled.lic");
        File.WriteAllText(garbled, "not a licence");

        // A failed signature check is reported with the InvalidHardware state, not a separate
        // state.
        LicenseStatusResult result = LicenseManager.ImportAndActivate(forged);
        Assert.Equal(LicenseState.InvalidHardware, result.State);
        Assert.Equal("License signature verification failed.", result.Message);
        // Text that is not a licence envelope is refused with the parser's reason appended to a
        // fixed prefix.
        Assert.StartsWith("License validation failed: ", LicenseManager.ImportAndActivate(garbled).Message);
        Assert.Equal("License file is missing, empty, or too large.", LicenseManager.ImportAndActivate(Path.Combine(folder, "none.lic")).Message);
        // After all three refusals the PC is still in its trial, so no failed import replaced the
        // status.
        Assert.Equal(LicenseState.TrialActive, LicenseManager.CheckStatus().State);
    }

    [Fact]
    public void LanSeatsAreRegisteredUpToMaxPcsListedAndFreedByDeactivating()
    {
        SignIn("Admin");
        string machineId = LicenseManager.GetMachineId();
        // With MaxPcs 1, registering twice from the same machine id succeeds both times and uses
        // only one seat.
        Assert.True(LicenseManager.CheckAndRegisterLanSeat(1, out _));
        Assert.True(LicenseManager.CheckAndRegisterLanSeat(1, out _)); // this PC again keeps its seat
        // The seat list exposes display columns named Machine ID, Computer Name and Last Active.
        DataRow seat = LicenseManager.GetRegisteredWorkstations().Rows.Cast<DataRow>().Single();
        Assert.Equal((machineId, Environment.MachineName), (seat["Machine ID"], seat["Computer Name"]));
        // Last Active is formatted as NN-NN-NNNN NN:NN followed by AM or PM.
        Assert.Matches(@"^\d\d-\d\d-\d{4} \d\d:\d\d [AP]M$", seat["Last Active"].ToString());

        // Another PC holds the only seat: this PC is refused until that seat is deactivated in the dialog.
        LicenseManager.DeactivateWorkstationSeat(machineId);
        // A second machine takes the only seat, so this PC now counts as new.
        DbHelper.ExecuteNonQuery("INSERT INTO LicensedWorkstations (MachineId, PcName) VALUES ('0000-0000-0000-0001', 'FRONT-DESK')");
        // The refusal reports registered and allowed counts as (1/1 PCs registered).
        Assert.False(LicenseManager.CheckAndRegisterLanSeat(1, out string refused));
        Assert.StartsWith("LAN seat limit reached (1/1 PCs registered).", refused);
        // MaxPcs 0 is refused with its own message before any seat counting.
        Assert.False(LicenseManager.CheckAndRegisterLanSeat(0, out string none));
        Assert.Equal("The license does not allow any workstations. Contact TalmeVel.", none);

        using var activation = new ActivationForm(LicenseManager.CheckStatus(), allowTrial: false);
        activation.Show();
        var grid = Find<DataGridView>(activation, "dgvWorkstations");
        Assert.Equal("FRONT-DESK", grid.Rows[0].Cells["Computer Name"].Value);
        // Deactivate acts on the row holding the current cell, so a cell has to be selected first.
        grid.CurrentCell = grid.Rows[0].Cells[0];
        Assert.Contains("Deactivate workstation 0000-0000-0000-0001?",
            Assert.Single(Dialogs.During(() => Find<Button>(activation, "btnDeactivateSeat").PerformClick(), "Yes")));
        // Once the confirmation is answered Yes, the seat is deleted and the grid reloads empty.
        Assert.Equal(0, grid.Rows.Count);
        // With the other seat freed, this PC gets the single seat again.
        Assert.True(LicenseManager.CheckAndRegisterLanSeat(1, out _));
    }
}
