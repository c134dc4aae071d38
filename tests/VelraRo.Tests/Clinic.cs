using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraRo.Tests;

/// <summary>
/// Each test class runs on a SQL Server stand-in folder of its own: a fresh VelraRoDB made by the program's
/// EnsureDatabaseSchema, and a staff member signed in through LoginForm.
/// </summary>
public abstract class ClinicTest : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and a fresh
    /// database.
    /// </summary>
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "velraro-tests", Guid.NewGuid().ToString("N"));
    private readonly List<Form> hosts = new();

    protected ClinicTest()
    {
        // This variable is process-wide. The assembly attribute runs tests one at a time, so they
        // do not share it.
        Environment.SetEnvironmentVariable("VELRARO_SQLSERVER_DATA", dataFolder); // the stand-in server's folder
        DbHelper.EnsureDatabaseSchema();
        UserSession.ActiveSpecialty = "General"; // as MainForm loads it from the new clinic's profile
    }

    public virtual void Dispose()
    {
        foreach (Form host in hosts)
            host.Dispose();
        Application.DoEvents();
        Directory.Delete(dataFolder, recursive: true);
    }

    /// <summary>Adds a staff account as Masters stores it, then signs it in through the login window.</summary>
    protected static void SignIn(string role, string username = "", string password = "pass123", bool active = true)
    {
        // An empty username becomes the lowercase role: "Billing" gives "billing".
        username = username.Length == 0 ? role.ToLowerInvariant() : username;
        // An existing account is reused as is; its password, role and active flag are not updated.
        if (Query("SELECT UserID FROM Users WHERE Username = @u", Text("@u", username)).Rows.Count == 0)
        {
            DbHelper.ExecuteNonQuery("INSERT INTO Users (FullName, Username, PasswordHash, Role, IsActive) VALUES (@u, @u, @h, @r, @a)",
                Text("@u", username), Text("@h", LoginForm.HashPassword(password)), Text("@r", role),
                new SqlParameter("@a", SqlDbType.Bit) { Value = active });
        }
        // A sign-in that shows no message counts as success.
        Assert.Empty(Login(username, password));
    }

    /// <summary>Types into the login window and presses Sign In; returns the messages it showed.</summary>
    protected static List<string> Login(string username, string password)
    {
        using var login = new LoginForm();
        login.Show();
        Find<TextBox>(login, "txtUsername").Text = username;
        Find<TextBox>(login, "txtPassword").Text = password;
        return Dialogs.During(() => Find<Button>(login, "btnSignIn").PerformClick());
    }

    /// <summary>Hosts a page in a shown window, as MainForm hosts it.</summary>
    protected T Show<T>(T page) where T : Control
    {
        var host = new Form { Size = new Size(1280, 800) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        host.Show();
        // Lets Load handlers, such as the queue focus, run before the test acts.
        Application.DoEvents();
        hosts.Add(host);
        return page;
    }

    /// <summary>Closes a page's window, as leaving the page does.</summary>
    protected static void Close(Control page)
    {
        page.FindForm()?.Dispose();
        Application.DoEvents();
    }

    /// <summary>
    /// Single throws when the name is missing or used twice, for example by duplicated field_ keys.
    /// </summary>
    protected static T Find<T>(Control root, string name) where T : Control =>
        root.Controls.Find(name, true).OfType<T>().Single();

    /// <summary>A control the page keeps in a field but gives no Name.</summary>
    protected static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    protected static Button ButtonWithText(Control root, string text) =>
        All(root).OfType<Button>().Single(b => b.Text == text);

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Registers a new patient at the front desk; returns the messages it showed.</summary>
    protected List<string> RegisterPatient(string name, string mobile)
    {
        var reception = Show(new ReceptionControl());
        Find<TextBox>(reception, "txtMobile").Text = mobile;
        Find<TextBox>(reception, "txtFullName").Text = name;
        List<string> messages = Dialogs.During(() => Find<Button>(reception, "btnGenerateToken").PerformClick());
        Close(reception);
        return messages;
    }

    /// <summary>The doctor completes the first patient in the consultation queue.</summary>
    protected List<string> CompleteConsultation(string diagnosis = "Viral fever")
    {
        var consultation = Show(new ConsultationControl());
        Find<TextBox>(consultation, "txtDiagnosis").Text = diagnosis;
        Find<CheckBox>(consultation, "chkPrintRxOnSave").Checked = false;
        List<string> messages = Dialogs.During(() => Find<Button>(consultation, "btnSaveVisit").PerformClick());
        Close(consultation);
        return messages;
    }

    protected static void SetFeeDesk(string collectionPoint) =>
        DbHelper.ExecuteNonQuery("UPDATE ClinicSettings SET FeeCollectionPoint = @p", Text("@p", collectionPoint));

    protected static void AddField(string specialty, string label, string key, string inputType, string? options = null) =>
        DbHelper.ExecuteNonQuery(
            "INSERT INTO SpecialtyFields (SpecialtyType, SectionName, FieldLabel, FieldKey, InputType, DropdownOptions) VALUES (@s, 'Vitals', @l, @k, @t, @o)",
            Text("@s", specialty), Text("@l", label), Text("@k", key), Text("@t", inputType),
            new SqlParameter("@o", SqlDbType.NVarChar, -1) { Value = (object?)options ?? DBNull.Value });

    /// <summary>
    /// Local time, matching the DateTime.Now used in receipt numbers.
    /// </summary>
    protected static string Today(string format) => DateTime.Now.ToString(format);

    protected static DataTable Query(string sql, params SqlParameter[] parameters) => DbHelper.ExecuteQuery(sql, parameters);

    protected static SqlParameter Text(string name, string value) => new(name, SqlDbType.NVarChar, 200) { Value = value };
}

/// <summary>Answers the modal dialogs (message boxes, print previews) that open while an action runs.</summary>
public static class Dialogs
{
    /// <summary>
    /// Runs the action while a timer on the UI thread answers each new dialog with the given button (print
    /// previews are closed, after onPreview has looked at the page) and records its text: a message box's
    /// message, or "Preview: N page(s)".
    /// </summary>
    public static List<string> During(Action action, string answer = "OK", Action? onPreview = null)
    {
        var seen = new List<string>();
        // Forms already open are skipped, so only dialogs opened by the action are answered.
        var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        // A WinForms timer ticks on the UI thread, and a modal dialog runs its own message loop,
        // so ticks still fire while the action is blocked showing it.
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !before.Contains(f) && f.Visible).ToList())
            {
                // Added here so each dialog is answered only once, even if it is still visible on
                // the next tick.
                before.Add(form);
                if (form is PrintPreviewDialog preview)
                {
                    seen.Add($"Preview: {CountPages(preview.Document)} page(s)");
                    onPreview?.Invoke();
                    form.Close();
                    continue;
                }
                // Reads a private msgbox_text field when the form has one; otherwise it records
                // the caption.
                seen.Add(form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text);
                // Mnemonic markers are stripped, so "&OK" matches "OK".
                Button? button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer);
                if (button != null) button.PerformClick();
                else form.Close();
            }
        };
        timer.Start();
        action();
        return seen;
    }

    private static int CountPages(System.Drawing.Printing.PrintDocument document)
    {
        var controller = new System.Drawing.Printing.PreviewPrintController();
        document.PrintController = controller;
        // The preview controller renders pages in memory, not on a printer. This runs the
        // document's page handlers again.
        document.Print();
        return controller.GetPreviewPageInfo().Length;
    }
}
