/*
 * Centralises SQL Server access for the application: a text file beside the executable holds the
 * server name, and each call rebuilds a Windows-authenticated connection string from it.
 * EnsureDatabaseSchema should run before the query helpers, since it creates the database, its
 * tables and the seed rows. The read helpers for clinic settings, specialties and fees mostly
 * catch errors and return hard-coded defaults that match the seeded rows. Print helpers turn
 * stored millimetre margins into print units and draw a common page footer.
 */
using System;
using System.IO;
using Microsoft.Data.SqlClient;
using System.Data;

namespace VelraRo
{
    public static class DbHelper
    {
        /// <summary>
        /// Resolved against the application base directory rather than the working directory, so
        /// the file is found however the program is launched.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "server_config.txt");

        /// <summary>
        /// Creates the config file with a default local SQL Express instance on first use, so this
        /// always returns a value. Whitespace and newlines from hand-editing are trimmed.
        /// </summary>
        public static string GetServerName()
        {
            if (!File.Exists(ConfigFilePath))
            {
                File.WriteAllText(ConfigFilePath, @".\SQLEXPRESS");
            }

            return File.ReadAllText(ConfigFilePath).Trim();
        }

        /// <summary>
        /// serverName must not be null, because Trim is called on it. Nothing is cached, so the
        /// next connection string built picks up the new value at once.
        /// </summary>
        public static void SaveServerName(string serverName)
        {
            File.WriteAllText(ConfigFilePath, serverName.Trim());
        }

        /// <summary>
        /// Rereads the config file on every call. Every helper here that opens a connection goes
        /// through this method.
        /// </summary>
        public static string GetConnectionString()
        {
            string server = GetServerName();
            return $"Server={server};Database=VelraRoDB;Integrated Security=True;TrustServerCertificate=True;";
        }

        /// <summary>
        /// Reports failure through errorMessage instead of throwing, so the caller can show the
        /// driver's message to the user.
        /// </summary>
        public static bool TestConnection(out string errorMessage)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(GetConnectionString());
                // Connects to master instead of the application database so that a reachable
                // server passes even before EnsureDatabaseSchema has created the database.
                builder.InitialCatalog = "master";
                using var conn = new SqlConnection(builder.ConnectionString);
                conn.Open();
                errorMessage = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public static void EnsureDatabaseSchema()
        {
            // CREATE DATABASE must run while connected to master. This step has to finish before
            // the schema batch below, which connects to the application database itself and would
            // fail if it did not exist.
            var masterBuilder = new SqlConnectionStringBuilder(GetConnectionString());
            masterBuilder.InitialCatalog = "master";
            using (var conn = new SqlConnection(masterBuilder.ConnectionString))
            using (var cmd = new SqlCommand(
                "IF DB_ID(N'VelraRoDB') IS NULL CREATE DATABASE [VelraRoDB];", conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }

            // Each table is guarded by an OBJECT_ID check, so the batch can run on every start
            // without touching existing tables or data. Seed rows go in only when Specialties or
            // ClinicSettings is empty. Patients is created before DailyQueue and Visits because
            // both have foreign keys to it. DailyQueue's unique (VisitDate, TokenNumber) stops the
            // same token number from being used twice on one day.
            const string schemaSql = @"
IF OBJECT_ID(N'dbo.Specialties', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Specialties
    (
        SpecialtyID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        SpecialtyName NVARCHAR(80) NOT NULL UNIQUE,
        IsActive BIT NOT NULL CONSTRAINT DF_Specialties_IsActive DEFAULT (1)
    );
END;
IF NOT EXISTS (SELECT 1 FROM dbo.Specialties)
    INSERT INTO dbo.Specialties (SpecialtyName) VALUES
        (N'General'), (N'Dermatology'), (N'Pediatrics'), (N'Ophthalmology');

IF OBJECT_ID(N'dbo.ClinicSettings', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ClinicSettings
    (
        ClinicID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ClinicName NVARCHAR(150) NOT NULL,
        DoctorName NVARCHAR(150) NOT NULL,
        Qualifications NVARCHAR(150) NULL,
        RegistrationNo NVARCHAR(80) NULL,
        SpecialtyType NVARCHAR(50) NOT NULL,
        Phone NVARCHAR(20) NULL,
        Address NVARCHAR(250) NULL,
        MarginTopMM INT NOT NULL CONSTRAINT DF_ClinicSettings_MarginTop DEFAULT (40),
        MarginLeftMM INT NOT NULL CONSTRAINT DF_ClinicSettings_MarginLeft DEFAULT (15),
        MarginRightMM INT NOT NULL CONSTRAINT DF_ClinicSettings_MarginRight DEFAULT (15),
        MarginBottomMM INT NOT NULL CONSTRAINT DF_ClinicSettings_MarginBottom DEFAULT (15),
        PaperSize NVARCHAR(20) NOT NULL CONSTRAINT DF_ClinicSettings_PaperSize DEFAULT (N'A4'),
        DefaultConsultancyFee DECIMAL(10,2) NOT NULL CONSTRAINT DF_ClinicSettings_DefaultFee DEFAULT (300.00),
        FeeCollectionPoint NVARCHAR(30) NOT NULL CONSTRAINT DF_ClinicSettings_FeePoint DEFAULT (N'BillingCounter')
    );
END;
IF NOT EXISTS (SELECT 1 FROM dbo.ClinicSettings)
    INSERT INTO dbo.ClinicSettings (ClinicName, DoctorName, SpecialtyType)
    VALUES (N'VelraRo OPD', N'Dr. Admin', N'General');

IF OBJECT_ID(N'dbo.Users', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Users
    (
        UserID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FullName NVARCHAR(120) NOT NULL,
        Username NVARCHAR(50) NOT NULL UNIQUE,
        PasswordHash NVARCHAR(150) NOT NULL,
        Role NVARCHAR(30) NOT NULL,
        IsActive BIT NOT NULL CONSTRAINT DF_Users_IsActive DEFAULT (1),
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_Users_CreatedAt DEFAULT (GETDATE())
    );
END;

IF OBJECT_ID(N'dbo.MedicineTemplates', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.MedicineTemplates
    (
        TemplateID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        SpecialtyType NVARCHAR(100) NOT NULL CONSTRAINT DF_MedicineTemplates_Specialty DEFAULT (N'All'),
        MedicineName NVARCHAR(200) NOT NULL,
        Dosage NVARCHAR(100) NULL,
        Timing NVARCHAR(100) NULL,
        Duration NVARCHAR(100) NULL,
        Instructions NVARCHAR(500) NULL
    );
END;

IF OBJECT_ID(N'dbo.SpecialtyFields', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SpecialtyFields
    (
        FieldID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        SpecialtyType NVARCHAR(100) NOT NULL,
        SectionName NVARCHAR(50) NOT NULL,
        FieldLabel NVARCHAR(200) NOT NULL,
        FieldKey NVARCHAR(100) NOT NULL,
        InputType NVARCHAR(30) NOT NULL,
        DropdownOptions NVARCHAR(MAX) NULL,
        SortOrder INT NOT NULL CONSTRAINT DF_SpecialtyFields_SortOrder DEFAULT (10)
    );
END;

IF OBJECT_ID(N'dbo.Patients', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Patients
    (
        PatientID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        UHID NVARCHAR(25) NOT NULL UNIQUE,
        Mobile VARCHAR(10) NOT NULL,
        FullName NVARCHAR(200) NOT NULL,
        Gender NVARCHAR(20) NOT NULL,
        DOB DATE NOT NULL,
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_Patients_CreatedAt DEFAULT (GETDATE())
    );
END;

IF OBJECT_ID(N'dbo.DailyQueue', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DailyQueue
    (
        QueueID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        VisitDate DATE NOT NULL,
        TokenNumber INT NOT NULL,
        PatientID INT NOT NULL,
        VisitType NVARCHAR(20) NOT NULL,
        Status NVARCHAR(30) NOT NULL CONSTRAINT DF_DailyQueue_Status DEFAULT (N'Waiting'),
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_DailyQueue_CreatedAt DEFAULT (GETDATE()),
        ChiefComplaints NVARCHAR(MAX) NULL,
        VitalsJson NVARCHAR(MAX) NULL,
        FeeAmount DECIMAL(10,2) NOT NULL CONSTRAINT DF_DailyQueue_FeeAmount DEFAULT (0),
        PaymentStatus NVARCHAR(20) NULL,
        PaymentMode NVARCHAR(20) NULL,
        ReceiptNo NVARCHAR(50) NULL,
        CONSTRAINT FK_DailyQueue_Patients FOREIGN KEY (PatientID) REFERENCES dbo.Patients(PatientID),
        CONSTRAINT UQ_DailyQueue_DateToken UNIQUE (VisitDate, TokenNumber)
    );
END;

IF OBJECT_ID(N'dbo.Visits', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Visits
    (
        VisitID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        PatientID INT NOT NULL,
        VisitDate DATETIME NOT NULL CONSTRAINT DF_Visits_VisitDate DEFAULT (GETDATE()),
        ChiefComplaints NVARCHAR(MAX) NULL,
        ClinicalDataJson NVARCHAR(MAX) NULL,
        Diagnosis NVARCHAR(500) NULL,
        PrescriptionJson NVARCHAR(MAX) NULL,
        Advice NVARCHAR(MAX) NULL,
        NextFollowUpDate DATE NULL,
        ConsultationFee DECIMAL(10,2) NULL,
        PaymentStatus NVARCHAR(20) NULL,
        PaymentMode NVARCHAR(20) NULL,
        ReceiptNo NVARCHAR(50) NULL,
        PaidAt DATETIME NULL,
        CONSTRAINT FK_Visits_Patients FOREIGN KEY (PatientID) REFERENCES dbo.Patients(PatientID)
    );
END;";

            ExecuteNonQuery(schemaSql);
        }

        /// <summary>
        /// SqlDataAdapter.Fill opens and closes the connection itself, which is why no Open call
        /// appears here. A null or empty parameter list runs the query as plain text.
        /// </summary>
        public static DataTable ExecuteQuery(string query, params SqlParameter[]? parameters)
        {
            var dt = new DataTable();
            using (var conn = new SqlConnection(GetConnectionString()))
            using (var cmd = new SqlCommand(query, conn))
            {
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                using (var adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(dt);
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns the number of rows affected as reported by SQL Server. A failure in the SQL
        /// propagates as an exception.
        /// </summary>
        public static int ExecuteNonQuery(string query, params SqlParameter[]? parameters)
        {
            using (var conn = new SqlConnection(GetConnectionString()))
            using (var cmd = new SqlCommand(query, conn))
            {
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Divides by 25.4 mm per inch and multiplies by 100, giving hundredths of an inch.
        /// Math.Round uses banker's rounding by default. For example, 40 mm gives 157.48, which
        /// becomes 157, and 15 mm gives 59.06, which becomes 59.
        /// </summary>
        public static int MmToPrintUnits(int mm)
        {
            return (int)Math.Round(mm / 25.4 * 100);
        }

        public static (int top, int left, int right, int bottom, string paper) GetPrintMargins()
        {
            // This method has no try/catch, unlike the settings readers below, so a failed query
            // reaches the caller.
            DataTable dt = ExecuteQuery("SELECT TOP 1 MarginTopMM, MarginLeftMM, MarginRightMM, MarginBottomMM, PaperSize FROM ClinicSettings");
            if (dt.Rows.Count > 0)
            {
                DataRow row = dt.Rows[0];
                // The margin columns are NOT NULL in the schema, so Convert.ToInt32 always gets a
                // number. A blank PaperSize falls back to A4.
                return (
                    MmToPrintUnits(Convert.ToInt32(row["MarginTopMM"])),
                    MmToPrintUnits(Convert.ToInt32(row["MarginLeftMM"])),
                    MmToPrintUnits(Convert.ToInt32(row["MarginRightMM"])),
                    MmToPrintUnits(Convert.ToInt32(row["MarginBottomMM"])),
                    string.IsNullOrWhiteSpace(row["PaperSize"].ToString()) ? "A4" : row["PaperSize"].ToString()!);
            }
            // Used when ClinicSettings has no rows. The values equal the column defaults in the
            // schema: top 40 mm and the other sides 15 mm, which convert to (157, 59, 59, 59).
            return (MmToPrintUnits(40), MmToPrintUnits(15), MmToPrintUnits(15), MmToPrintUnits(15), "A4");
        }

        public static (string clinicName, string doctorName, string qualifications, string phone, string address) GetClinicProfile()
        {
            try
            {
                // When more than one row exists, only the first returned row is read, and without
                // ORDER BY that row is not guaranteed to be any particular one.
                DataTable dt = ExecuteQuery("SELECT TOP 1 ClinicName, DoctorName, Qualifications, Phone, Address FROM ClinicSettings");
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    // A blank clinic or doctor name gets a placeholder. NULL optional columns
                    // arrive as DBNull, whose ToString gives an empty string.
                    return (
                        string.IsNullOrWhiteSpace(row["ClinicName"]?.ToString()) ? "VelraRo OPD" : row["ClinicName"].ToString()!,
                        string.IsNullOrWhiteSpace(row["DoctorName"]?.ToString()) ? "Dr. Name" : row["DoctorName"].ToString()!,
                        row["Qualifications"]?.ToString() ?? string.Empty,
                        row["Phone"]?.ToString() ?? string.Empty,
                        row["Address"]?.ToString() ?? string.Empty);
                }
            }
            catch
            {
                // fall through to defaults
            }
            // Also returned when the query throws, because the empty catch above swallows the
            // error.
            return ("VelraRo OPD", "Dr. Name", string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Coordinates are in the Graphics object's current units, which the callers supply.
        /// </summary>
        public static void DrawPrintFooter(System.Drawing.Graphics graphics, int left, int rightEdge, int pageHeight, int bottomMargin)
        {
            // Reserves at least 45 units above the page bottom for the footer. A bottom margin of
            // 59 puts the rule line at pageHeight - 59, while a margin of 20 still puts it at
            // pageHeight - 45.
            int footerTop = pageHeight - Math.Max(bottomMargin, 45);
            graphics.DrawLine(System.Drawing.Pens.Gray, left, footerTop, rightEdge, footerTop);

            using var brandFont = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            using var tagFont = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Regular);
            using var center = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center };
            // The two text lines are centred between left and rightEdge and sit 5 and 20 units
            // below the rule line.
            float centerX = left + (rightEdge - left) / 2f;
            graphics.DrawString("VelraRo", brandFont, System.Drawing.Brushes.DimGray, centerX, footerTop + 5, center);
            graphics.DrawString("A product of softworks.example", tagFont, System.Drawing.Brushes.Gray, centerX, footerTop + 20, center);
        }

        public static string[] GetAllSpecialties()
        {
            try
            {
                // Only active specialties are returned, in insertion order by identity value.
                DataTable dt = ExecuteQuery("SELECT SpecialtyName FROM Specialties WHERE IsActive = 1 ORDER BY SpecialtyID");
                if (dt.Rows.Count > 0)
                {
                    var list = new System.Collections.Generic.List<string>();
                    foreach (DataRow row in dt.Rows)
                    {
                        // Blank names are skipped. If every row is blank, the method falls through
                        // to the defaults instead of returning an empty array.
                        string name = row["SpecialtyName"]?.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            list.Add(name);
                        }
                    }
                    if (list.Count > 0)
                    {
                        return list.ToArray();
                    }
                }
            }
            catch
            {
                // fall through to defaults
            }
            // The same four names that the schema seeds into an empty Specialties table.
            return new[] { "General", "Dermatology", "Pediatrics", "Ophthalmology" };
        }

        public static (decimal Amount, string FeeMode) GetFeeSettings()
        {
            try
            {
                DataTable dt = ExecuteQuery("SELECT TOP 1 DefaultConsultancyFee, FeeCollectionPoint FROM ClinicSettings");
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    // 300 matches the column default used when the database value is NULL.
                    decimal fee = row["DefaultConsultancyFee"] != DBNull.Value ? Convert.ToDecimal(row["DefaultConsultancyFee"]) : 300m;
                    string point = row["FeeCollectionPoint"]?.ToString() ?? "BillingCounter";
                    return (fee, point);
                }
            }
            catch
            {
                // fall through to defaults
            }
            // Returned when ClinicSettings is empty or the query fails.
            return (300m, "BillingCounter");
        }
    }
}
