/*
 * Tests sign-in through LoginForm. On an empty Users table the first sign-in creates an Admin
 * whose full name is the username and whose password is stored as a HashPassword digest. Staff
 * accounts added on the Masters staff tab sign in with their own role. Wrong passwords, unknown
 * users and inactive accounts all get the same refusal, and editing a user through the grid
 * changes the password and active flag.
 */
using System.Reflection;

namespace VelraRo.Tests;

public sealed class LoginTests : ClinicTest
{
    [Fact]
    public void FirstSignInOnAnEmptyUsersTableCreatesTheAdmin()
    {
        // The first-run label warns that the first account entered will become Admin.
        using (var login = new LoginForm())
            Assert.Contains("become the Admin account", Find<Label>(login, "lblFirstRun").Text);

        // Login returns the messages shown during the attempt, so an empty list means sign-in
        // succeeded.
        Assert.Empty(Login("owner", "clinic#1"));

        Assert.Equal(("owner", "Admin"), (UserSession.Username, UserSession.Role));
        DataRow admin = Query("SELECT FullName, Role, PasswordHash FROM Users").Rows.Cast<DataRow>().Single();
        Assert.Equal("owner", admin["FullName"]);
        Assert.Equal("Admin", admin["Role"]);
        // The stored value equals HashPassword of the typed password, so the same password always
        // gives the same stored hash.
        Assert.Equal(LoginForm.HashPassword("clinic#1"), admin["PasswordHash"]);
        // This fixed digest pins the hashing output, so any change to HashPassword would stop
        // existing passwords from matching.
        Assert.Equal("2bb1b87d13acad6621975845e70f331de99e587ba9d7a8235e210fccde5a0411", LoginForm.HashPassword("secret"));
    }

    [Fact]
    public void StaffAddedInMastersSignInWithTheirRoleAndWrongPasswordOrInactiveAccountAreRefused()
    {
        SignIn("Admin");
        var masters = Show(new MastersControl());
        // Tab index 1 of the Masters tabs holds the staff editor.
        Find<TabControl>(masters, "tabMasters").SelectedIndex = 1;
        AddStaff(masters, "Dr. Rao", "rao", "Doctor", active: true);
        AddStaff(masters, "Old Nurse", "nina", "Nurse", active: false);

        Assert.Empty(Login("rao", "pw-rao"));
        Assert.Equal(("Dr. Rao", "Doctor"), (UserSession.FullName, UserSession.Role));

        Assert.Contains("Invalid username or password", Assert.Single(Login("rao", "wrong")));
        // An inactive account gets the same text as a wrong password, so the message does not show
        // which check failed.
        Assert.Contains("Invalid username or password", Assert.Single(Login("nina", "pw-nina")));
        Assert.Contains("Invalid username or password", Assert.Single(Login("nobody", "pw")));
        // An empty password is caught before any lookup, with its own prompt.
        Assert.Equal("Enter your username and password.", Assert.Single(Login("rao", "")));
        // The failed attempts leave the session that Dr. Rao's successful sign-in created.
        Assert.Equal("Doctor", UserSession.Role);

        var users = Find<DataGridView>(masters, "dgvUsers");
        DataGridViewRow nina = users.Rows.Cast<DataGridViewRow>().Single(r => r.Cells["Username"].Value.Equals("nina"));
        users.CurrentCell = nina.Cells["Username"];
        // Setting CurrentCell alone does not raise CellClick, and CellClick is what loads the row
        // into the edit fields, so the handler is invoked by reflection.
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(users, new object[] { new DataGridViewCellEventArgs(users.CurrentCell.ColumnIndex, nina.Index) });
        Field<TextBox>(masters, "txtStaffPassword").Text = "new-pass";
        Field<CheckBox>(masters, "chkStaffActive").Checked = true;
        Dialogs.During(() => ButtonWithText(masters, "Save / Update User").PerformClick());
        // Saving the new password makes the old one fail, and switching the account to active lets
        // it sign in.
        Assert.NotEmpty(Login("nina", "pw-nina"));
        Assert.Empty(Login("nina", "new-pass"));
        Assert.Equal(("Old Nurse", "Nurse"), (UserSession.FullName, UserSession.Role));
    }

    /// <summary>
    /// Fills the staff form with the password "pw-" plus the username, then saves and expects
    /// exactly one confirmation message.
    /// </summary>
    private static void AddStaff(MastersControl masters, string fullName, string username, string role, bool active)
    {
        Field<TextBox>(masters, "txtStaffName").Text = fullName;
        Field<TextBox>(masters, "txtStaffUsername").Text = username;
        Field<TextBox>(masters, "txtStaffPassword").Text = "pw-" + username;
        Field<ComboBox>(masters, "cmbStaffRole").SelectedItem = role;
        Field<CheckBox>(masters, "chkStaffActive").Checked = active;
        Assert.Equal("Staff account saved!", Assert.Single(Dialogs.During(() => ButtonWithText(masters, "Save / Update User").PerformClick())));
    }
}
