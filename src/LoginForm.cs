/*
 * Signs staff in by hashing the typed password with SHA-256 and looking for an active Users row
 * with that username and hash. On success it copies the row into UserSession and closes with OK.
 * The constructor counts users once. If there are none, the next sign-in first inserts the typed
 * credentials as an active Admin whose full name is the username, then runs the same lookup.
 * HashPassword is public, so any code storing accounts can produce the same hex form that the
 * lookup compares.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace VelraRo;

/// <summary>
/// Staff sign-in: an active user with the right password fills UserSession. While the Users table is empty
/// (a new clinic), the first sign-in creates that account as Admin so that staff can then be added in Masters.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly TextBox txtUsername = new();
    private readonly TextBox txtPassword = new();
    private readonly Label lblFirstRun = new();
    private readonly Button btnSignIn = new();
    private readonly Button btnCancel = new();
    /// <summary>
    /// Set only by LoadFirstRunState during construction. It stays false if the user count cannot
    /// be read, so sign-in then falls back to the normal lookup.
    /// </summary>
    private bool isFirstRun;

    public LoginForm()
    {
        Icon = IconGenerator.LoadVelraRoIcon();
        Text = "VelraRo — Sign In";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(400, 360);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        BuildLayout();
        LoadFirstRunState();
        // Tab moves from username to password, then to Sign In, then to Cancel.
        KeyboardHelper.SetTabSequence(txtUsername, txtPassword, btnSignIn, btnCancel);
    }

    /// <summary>SHA-256 of the UTF-8 text as 64 lower-case hex characters (Users.PasswordHash).</summary>
    public static string HashPassword(string password)
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
        // BitConverter gives upper-case pairs joined by dashes, for example bytes 0xAB,0x01 become
        // "AB-01". Stripping the dashes and lower-casing gives "ab01", so 32 hash bytes become 64
        // characters.
        return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
    }

    private void BuildLayout()
    {
        // The branding strip is docked to the top at 86 pixels. The field labels start at 104,
        // just below it.
        var pnlBrand = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Color.FromArgb(15, 23, 42) }; // Slate 900
        pnlBrand.Controls.Add(new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(28, 12),
            Text = "VelraRo"
        });
        pnlBrand.Controls.Add(new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5F),
            ForeColor = Color.FromArgb(148, 163, 184),
            Location = new Point(30, 52),
            Text = "Outpatient Management System — Staff Sign In"
        });
        Controls.Add(pnlBrand);

        AddFieldLabel("Username", 104);
        txtUsername.Name = "txtUsername";
        txtUsername.Location = new Point(30, 127);
        txtUsername.Size = new Size(340, 27);
        Controls.Add(txtUsername);

        AddFieldLabel("Password", 164);
        txtPassword.Name = "txtPassword";
        txtPassword.Location = new Point(30, 187);
        txtPassword.Size = new Size(340, 27);
        txtPassword.UseSystemPasswordChar = true;
        Controls.Add(txtPassword);

        lblFirstRun.Name = "lblFirstRun";
        lblFirstRun.Location = new Point(30, 224);
        lblFirstRun.Size = new Size(340, 54);
        lblFirstRun.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblFirstRun.ForeColor = Color.FromArgb(180, 83, 9);
        Controls.Add(lblFirstRun);

        btnSignIn.Name = "btnSignIn";
        btnSignIn.Text = "Sign In";
        btnSignIn.Location = new Point(30, 290);
        btnSignIn.Size = new Size(220, 42);
        btnSignIn.BackColor = Color.FromArgb(0, 128, 128); // Teal
        btnSignIn.ForeColor = Color.White;
        btnSignIn.FlatStyle = FlatStyle.Flat;
        btnSignIn.FlatAppearance.BorderSize = 0;
        btnSignIn.Click += btnSignIn_Click;
        Controls.Add(btnSignIn);

        btnCancel.Name = "btnCancel";
        btnCancel.Text = "Cancel";
        btnCancel.Location = new Point(260, 290);
        btnCancel.Size = new Size(110, 42);
        btnCancel.DialogResult = DialogResult.Cancel;
        Controls.Add(btnCancel);

        // Enter triggers Sign In. Escape triggers Cancel, which closes with DialogResult.Cancel.
        AcceptButton = btnSignIn;
        CancelButton = btnCancel;
    }

    private void AddFieldLabel(string text, int top)
    {
        Controls.Add(new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(51, 65, 85), // Slate 700
            Location = new Point(30, top),
            Text = text
        });
    }

    private void LoadFirstRunState()
    {
        try
        {
            // Reads the aliased COUNT(*) from the single result row. Only an exact zero marks a
            // first run.
            isFirstRun = Convert.ToInt32(DbHelper.ExecuteQuery("SELECT COUNT(*) AS UserCount FROM Users").Rows[0]["UserCount"]) == 0;
        }
        catch (Exception ex)
        {
            // On failure the message is shown in red where the first-run hint would be, and the
            // hint is not set.
            lblFirstRun.Text = "Could not read staff accounts: " + ex.Message;
            lblFirstRun.ForeColor = Color.FromArgb(185, 28, 28);
            return;
        }

        lblFirstRun.Text = isFirstRun
            ? "No staff accounts exist yet. The username and password you sign in with now become the Admin account."
            : string.Empty;
    }

    private void btnSignIn_Click(object? sender, EventArgs e)
    {
        // The username is trimmed but the password is not, so leading or trailing spaces in a
        // password change its hash.
        string username = txtUsername.Text.Trim();
        string password = txtPassword.Text;
        // Either field empty stops the sign-in before any database call.
        if (username.Length == 0 || password.Length == 0)
        {
            MessageBox.Show("Enter your username and password.", "VelraRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            string hash = HashPassword(password);
            if (isFirstRun)
            {
                // IF NOT EXISTS re-checks at insert time. If another account appeared after the
                // form counted users, nothing is inserted and the typed credentials must match an
                // existing account. The VarChar(64) size matches HashPassword's output length.
                DbHelper.ExecuteNonQuery(@"IF NOT EXISTS (SELECT 1 FROM Users)
                          INSERT INTO Users (FullName, Username, PasswordHash, Role, IsActive)
                          VALUES (@username, @username, @passwordHash, 'Admin', 1);",
                    new SqlParameter("@username", SqlDbType.NVarChar, 50) { Value = username },
                    new SqlParameter("@passwordHash", SqlDbType.VarChar, 64) { Value = hash });
            }

            // Both paths end in this one lookup, so a newly created first-run Admin signs in the
            // same way as any other user. IsActive = 1 keeps deactivated accounts out.
            DataTable user = DbHelper.ExecuteQuery(
                @"SELECT UserID, FullName, Username, Role FROM Users
                  WHERE Username = @username AND PasswordHash = @passwordHash AND IsActive = 1",
                new SqlParameter("@username", SqlDbType.NVarChar, 50) { Value = username },
                new SqlParameter("@passwordHash", SqlDbType.VarChar, 64) { Value = hash });

            // One message covers a wrong username, a wrong password and an inactive account, so
            // the reply does not say which check failed. The password box is then cleared and
            // focused for retyping.
            if (user.Rows.Count == 0)
            {
                MessageBox.Show("Invalid username or password, or the account is inactive.", "Sign In Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPassword.Clear();
                txtPassword.Focus();
                return;
            }

            // The first matching row fills the session. Setting DialogResult closes a modally
            // shown form with OK.
            DataRow row = user.Rows[0];
            UserSession.UserID = Convert.ToInt32(row["UserID"]);
            UserSession.FullName = row["FullName"].ToString() ?? string.Empty;
            UserSession.Username = row["Username"].ToString() ?? string.Empty;
            UserSession.Role = row["Role"].ToString() ?? string.Empty;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // Any exception, from the database or elsewhere in the block, leaves the form open and
            // UserSession unchanged.
            MessageBox.Show("Could not sign in: " + ex.Message, "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
