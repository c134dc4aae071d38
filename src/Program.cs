/*
 * Start-up stops at the first step that fails. A schema error is shown with the server name and
 * ends the program. Cancelling the activation or login dialog ends it without a message.
 */
namespace VelraRo;

internal static class Program
{
    /// <summary>
    /// Creates the VelraRoDB schema on the configured server, checks the licence or trial, signs a user in,
    /// then opens the main window.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        try
        {
            DbHelper.EnsureDatabaseSchema();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open the VelraRo database on server '{DbHelper.GetServerName()}':\n{ex.Message}",
                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        LicenseStatusResult status = LicenseManager.CheckStatus();
        if (status.State != LicenseState.Activated)
        {
            using var activation = new ActivationForm(status, allowTrial: true);
            if (activation.ShowDialog() != DialogResult.OK)
                return;
            // The status is read again because an OK from the dialog alone does not prove
            // activation; a running trial also lets start-up go on.
            LicenseState state = LicenseManager.CheckStatus().State;
            if (state != LicenseState.Activated && state != LicenseState.TrialActive)
                return;
        }

        using (var login = new LoginForm())
        {
            if (login.ShowDialog() != DialogResult.OK)
                return;
        }

        Application.Run(new MainForm());
    }
}
