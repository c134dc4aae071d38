/*
 * Decides whether this installation is licensed or still inside its seven-day trial. CheckStatus
 * validates a stored licence file when one exists; otherwise it runs the trial from an install
 * time stored in two DPAPI-encrypted stamps (a file and a registry value) and anchored to the
 * earliest install time in the clinic database. ValidateLicenseFile checks the RSA signature,
 * machine ID, plan and dates, then claims a seat in the shared LicensedWorkstations table, which
 * caps how many PCs one licence may run. The machine ID, the trial stamps and the seat table form
 * the state these methods share.
 */
using System;
using System.Data;
using System.IO;
using System.Management; 
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace VelraRo
{
    public static partial class LicenseManager
    {
        private const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>rAcMtUoqWYASfneA+lPZSmziH6cVoVcQcRXD6+PSWkTkN0cWndSo6d+K4TfC7PV/5GsyGDStdgCtPynIMeRj5cIOT0Z2jxjNVPDpfU7JrPcGBmrQu55iw1gHakK4jOT0LvgnZ7ewqWGQoe0D0fZLic95+slqD54m7dZOBJ4X9gwor8ePEaF4nK+ApjGA6kbef/gyHkdQ92vUGH6v85nSGkomL9sp+Mw0cPorkXhB65XCiAlW1h+9fHPlyFY0H8mCcORFn1KlGiXP/KCpd7usSSZeUvNB1jlCfgexqZ2X7VtCzZV9W648dXmgNB/L5WGXNt6bwYV3VNaxoaQNSmUyuQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const int TrialDurationDays = 7;
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalmeVel", "VelraRo");
        private static readonly string LicenseFilePath = Path.Combine(AppDataFolder, "velraro.lic");
        private static readonly string TrialMarkerPath = Path.Combine(AppDataFolder, "trial.dat");
        private const string RegistryPath = @"Software\TalmeVel\VelraRo";

        /// <summary>
        /// Both values are UTC DateTime ticks: the first recorded install time and the latest run
        /// seen. DecodeTrialStamp rejects any stamp whose LastRunTicks is earlier than its
        /// InstallTicks.
        /// </summary>
        private sealed record TrialStamp(long InstallTicks, long LastRunTicks);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName, 
            StringBuilder volumeNameBuffer, 
            uint volumeNameSize, 
            out uint volumeSerialNumber, 
            out uint maximumComponentLength, 
            out uint fileSystemFlags, 
            StringBuilder fileSystemNameBuffer, 
            uint fileSystemNameSize);

        /// <summary>
        /// This PC's ID for licences and LAN seats: the system drive's volume serial number, the processor ID and the
        /// machine name, hashed with SHA-256 into 16 upper-case hex digits in groups of four. A source this PC cannot
        /// give (no WMI or kernel32, as under Mono) counts as empty, so the ID stays the same from one run to the next.
        /// </summary>
        public static string GetMachineId()
        {
            string volumeSerial = string.Empty;
            try
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty;
                if (GetVolumeInformation(root, new StringBuilder(261), 261, out uint serial, out _, out _, new StringBuilder(261), 261))
                    volumeSerial = serial.ToString("X8");
            }
            catch (Exception) { /* no volume serial on this PC */ }

            string processorId = string.Empty;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementBaseObject processor in searcher.Get())
                    processorId += processor["ProcessorId"]?.ToString();
            }
            catch (Exception) { /* no WMI on this PC */ }

            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{volumeSerial}|{processorId}|{Environment.MachineName}"));
            // Only the first 8 of the 32 hash bytes are used, which gives 16 hex characters once
            // the dashes are removed.
            string hex = BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
            // Splits the 16 characters into four blocks of four joined by dashes, giving an ID
            // shaped like XXXX-XXXX-XXXX-XXXX.
            return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
        }

        public static LicenseStatusResult CheckStatus()
        {
            try
            {
                string currentMachineId = GetMachineId();
                // A licence file on disk takes precedence, and its result is returned without
                // looking at the trial stamps.
                if (File.Exists(LicenseFilePath))
                    return ValidateLicenseFile(LicenseFilePath, currentMachineId);

                DateTime utcNow = DateTime.UtcNow;
                TrialStamp? registryStamp = ReadTrialStampFromRegistry();
                TrialStamp? fileStamp = ReadTrialStampFromFile();
                // The file and the registry value are written together with the same payload, so
                // different install times mean one was edited or replaced; the trial is then
                // ended. A stamp that cannot be decrypted or parsed throws instead, and the catch
                // below also reports TrialExpired.
                if (registryStamp is not null && fileStamp is not null && registryStamp.InstallTicks != fileStamp.InstallTicks)
                    return TrialResult(LicenseState.TrialExpired, 0, "Trial data is inconsistent. Activate VelraRo to continue.");

                // The registry stamp wins when both exist; the file is used alone when the
                // registry key is absent.
                TrialStamp? installStamp = registryStamp ?? fileStamp;
                if (installStamp is null)
                {
                    // First run on this PC: both stamps are created with install time and last run
                    // set to now.
                    installStamp = new TrialStamp(utcNow.Ticks, utcNow.Ticks);
                    SaveTrialStamp(installStamp);
                }

                long latestLocalRun = Math.Max(registryStamp?.LastRunTicks ?? 0, fileStamp?.LastRunTicks ?? 0);
                // A two-hour tolerance is allowed. If the last recorded run is 10:00 UTC, a clock
                // reading 08:30 passes and one reading 07:30 ends the trial.
                if (latestLocalRun > 0 && utcNow < new DateTime(latestLocalRun, DateTimeKind.Utc).AddHours(-2))
                    return TrialResult(LicenseState.TrialExpired, 0, "System clock rollback detected. Activate VelraRo to continue.");

                // Returns the earlier of the local install time and the database anchor, or the
                // local time when the database cannot be used.
                DateTime serverInstallUtc = SyncTrialWithDatabase(new DateTime(installStamp.InstallTicks, DateTimeKind.Utc));
                if (utcNow < serverInstallUtc.AddHours(-2))
                    return TrialResult(LicenseState.TrialExpired, 0, "System clock is earlier than the database trial anchor. Activate VelraRo to continue.");

                // Rewrites both stamps with the database-adjusted install time, and never lowers
                // the last-run time, so the rollback check stays armed on later runs.
                SaveTrialStamp(new TrialStamp(serverInstallUtc.Ticks, Math.Max(utcNow.Ticks, latestLocalRun)));

                // Run counts elapsed time, not calendar days passed. Same-day restarts therefore count.
                double elapsedDays = (utcNow - serverInstallUtc).TotalDays;
                // Example: 2.3 days elapsed gives ceil(4.7) = 5 days. Within the two-hour
                // tolerance elapsed time can be slightly negative, giving ceil(7.08) = 8, which
                // the Min caps back to 7.
                int remainingDays = Math.Min(TrialDurationDays, (int)Math.Ceiling(TrialDurationDays - elapsedDays));
                if (remainingDays <= 0)
                    return TrialResult(LicenseState.TrialExpired, 0, "The 7-day free trial has ended. Activate VelraRo to continue.");

                return TrialResult(LicenseState.TrialActive, remainingDays, $"Trial mode — {remainingDays} day(s) remaining.");
            }
            catch (Exception ex)
            {
                // Any unexpected failure ends the trial rather than granting it.
                return TrialResult(LicenseState.TrialExpired, 0, "License/trial status could not be verified: " + ex.Message);
            }
        }

        public static LicenseStatusResult ImportAndActivate(string sourceLicensePath)
        {
            // Validation also claims a LAN seat, so a licence that is valid but has no free seat
            // is never copied into place.
            LicenseStatusResult result = ValidateLicenseFile(sourceLicensePath, GetMachineId());
            if (result.State != LicenseState.Activated)
                return result;

            Directory.CreateDirectory(AppDataFolder);
            // The file is copied to a temporary file first and then swapped into place, so the
            // stored licence is never left half-written. IO errors here are not caught and reach
            // the caller.
            string tempPath = LicenseFilePath + ".tmp";
            File.Copy(sourceLicensePath, tempPath, true);
            if (File.Exists(LicenseFilePath)) File.Replace(tempPath, LicenseFilePath, null);
            else File.Move(tempPath, LicenseFilePath);
            return result;
        }

        public static LicenseStatusResult ValidateLicenseFile(string path, string currentMachineId)
        {
            try
            {
                if (RsaPublicKeyXml.IndexOf("REPLACE_WITH_YOUR", StringComparison.Ordinal) >= 0)
                    return InvalidLicense("Developer Notice: Paste your generated public_key.xml into LicenseManager.RsaPublicKeyXml before activating.");
                if (string.IsNullOrWhiteSpace(RsaPublicKeyXml))
                    return InvalidLicense("License verification key is not configured. Contact the software provider.");

                var info = new FileInfo(path);
                // Files over 64 KiB are refused before anything is read or parsed.
                if (!info.Exists || info.Length <= 0 || info.Length > 64 * 1024)
                    return InvalidLicense("License file is missing, empty, or too large.");

                var signedFile = JsonSerializer.Deserialize<SignedLicenseFile>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
                if (signedFile is null || string.IsNullOrWhiteSpace(signedFile.PayloadBase64) || string.IsNullOrWhiteSpace(signedFile.SignatureBase64))
                    return InvalidLicense("The license file format is invalid.");

                byte[] payloadBytes = Convert.FromBase64String(signedFile.PayloadBase64);
                byte[] signatureBytes = Convert.FromBase64String(signedFile.SignatureBase64);

                using var rsa = RSA.Create();
                rsa.FromXmlString(RsaPublicKeyXml);
                // The signature covers the raw payload bytes (SHA-256, PKCS#1 v1.5). Those same
                // verified bytes are parsed next, so no field can be changed without breaking the
                // signature.
                if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return InvalidLicense("License signature verification failed.");

                var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOptions);
                if (payload is null || string.IsNullOrWhiteSpace(payload.ClinicName) || payload.MaxPcs < 1)
                    return InvalidLicense("License details are incomplete or invalid.");
                // Machine IDs are compared without regard to case, against the value GetMachineId
                // produces on this PC.
                if (!string.Equals(payload.MachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
                    return InvalidLicense($"This license is for machine {payload.MachineId}. This PC's ID is {currentMachineId}.");
                // An issue date up to one day ahead of the current UTC time is tolerated; anything
                // later, or an unset date, is rejected.
                if (payload.IssuedOn == default || payload.IssuedOn.ToUniversalTime() > DateTime.UtcNow.AddDays(1))
                    return InvalidLicense("The license issue date is invalid.");

                bool isLifetime = payload.PlanType.Equals("Lifetime", StringComparison.OrdinalIgnoreCase) || payload.PlanType.Equals("One-Time", StringComparison.OrdinalIgnoreCase);
                bool isAnnual = payload.PlanType.Equals("Annual", StringComparison.OrdinalIgnoreCase);
                // Lifetime and One-Time plans must have no expiry date, and Annual plans must have
                // one; any other plan type is rejected.
                if ((!isLifetime && !isAnnual) || (isAnnual && !payload.ExpiresOn.HasValue) || (isLifetime && payload.ExpiresOn.HasValue))
                    return InvalidLicense("The license plan or expiry date is invalid.");
                if (payload.ExpiresOn.HasValue && payload.ExpiresOn.Value.Date < payload.IssuedOn.ToUniversalTime().Date)
                    return InvalidLicense("The license expiry date is earlier than its issue date.");
                // Only dates are compared, so a licence expiring on a given day still works for
                // the whole of that day. Expiry is checked before the seat step, so an expired
                // licence never takes or refreshes a seat.
                if (payload.ExpiresOn.HasValue && DateTime.UtcNow.Date > payload.ExpiresOn.Value.Date)
                    return new LicenseStatusResult { State = LicenseState.LicenseExpired, ActiveLicense = payload, Message = $"Your license expired on {payload.ExpiresOn.Value:dd-MMM-yyyy}. Please renew." };
                // A seat failure is reported as InvalidHardware, but the payload is still attached
                // so callers can show the licence details.
                if (!CheckAndRegisterLanSeat(payload.MaxPcs, out string seatMessage))
                    return new LicenseStatusResult { State = LicenseState.InvalidHardware, ActiveLicense = payload, Message = seatMessage };

                string expiryText = payload.ExpiresOn.HasValue ? $"Valid until {payload.ExpiresOn.Value:dd-MMM-yyyy}" : "Lifetime license";
                return new LicenseStatusResult { State = LicenseState.Activated, ActiveLicense = payload, Message = $"Licensed to {payload.ClinicName} ({payload.PlanType} — {expiryText}; maximum {payload.MaxPcs} PC(s))." };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or CryptographicException or ArgumentException)
            {
                return InvalidLicense("License validation failed: " + ex.Message);
            }
        }


        // =========================================================
        // ★ THE GLOBAL MULTI-PC LAN SEAT CONTROL ENGINE
        // =========================================================
        public static bool CheckAndRegisterLanSeat(int maxPcsAllowed, out string seatMessage)
        {
            seatMessage = string.Empty;

            // Treat 0 as unlicensed, not unlimited.
            if (maxPcsAllowed < 1)
            {
                seatMessage = "The license does not allow any workstations. Contact TalmeVel.";
                return false;
            }

            try
            {
                // Creates the seat table on first use. It runs through DbHelper on its own
                // connection, outside the transaction opened below.
                string createSql = @"
IF OBJECT_ID(N'dbo.LicensedWorkstations', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.LicensedWorkstations
    (
        MachineId NVARCHAR(50) NOT NULL PRIMARY KEY,
        PcName NVARCHAR(100) NOT NULL,
        RegisteredAt DATETIME NOT NULL CONSTRAINT DF_LicensedWorkstations_RegisteredAt DEFAULT (GETDATE()),
        LastSeenAt DATETIME NOT NULL CONSTRAINT DF_LicensedWorkstations_LastSeenAt DEFAULT (GETDATE())
    );
END;";
                DbHelper.ExecuteNonQuery(createSql);

                string localMachineId = GetMachineId();

                using (var conn = new SqlConnection(DbHelper.GetConnectionString()))
                {
                    conn.Open();

                    // Serializable holds the key range, preventing two PCs from inserting the last
                    // seat simultaneously. This closes the count-then-insert race condition.
                    using var transaction = conn.BeginTransaction(IsolationLevel.Serializable);

                    using var existingCommand = new SqlCommand(
                        "SELECT MachineId FROM dbo.LicensedWorkstations WITH (UPDLOCK, HOLDLOCK) WHERE MachineId = @machineId",
                        conn,
                        transaction);
                    existingCommand.Parameters.Add("@machineId", SqlDbType.NVarChar, 50).Value = localMachineId;

                    // A PC that already holds a seat only refreshes its name and LastSeenAt, so
                    // restarting or re-activating never uses a second seat.
                    if (existingCommand.ExecuteScalar() is not null)
                    {
                        using var updateCommand = new SqlCommand(
                            "UPDATE dbo.LicensedWorkstations SET LastSeenAt = GETDATE(), PcName = @pcName WHERE MachineId = @machineId",
                            conn,
                            transaction);
                        updateCommand.Parameters.Add("@pcName", SqlDbType.NVarChar, 100).Value = Environment.MachineName;
                        updateCommand.Parameters.Add("@machineId", SqlDbType.NVarChar, 50).Value = localMachineId;
                        updateCommand.ExecuteNonQuery();
                        transaction.Commit();
                        return true;
                    }

                    // The count includes every registered PC. Example: with maxPcsAllowed 3 and
                    // three rows present, a fourth PC gets the message with 3/3 and no row is
                    // added.
                    using (var countCommand = new SqlCommand("SELECT COUNT(*) FROM dbo.LicensedWorkstations WITH (UPDLOCK, HOLDLOCK)", conn, transaction))
                    {
                        int registeredPcs = Convert.ToInt32(countCommand.ExecuteScalar());
                        if (registeredPcs >= maxPcsAllowed)
                        {
                            // Ending the transaction here releases the range locks at once instead
                            // of holding them until disposal.
                            transaction.Rollback();
                            seatMessage = $"LAN seat limit reached ({registeredPcs}/{maxPcsAllowed} PCs registered). Deactivate an old workstation or contact TalmeVel to upgrade the license.";
                            return false;
                        }
                    }

                    using (var insertCommand = new SqlCommand(
                        "INSERT INTO dbo.LicensedWorkstations (MachineId, PcName) VALUES (@machineId, @pcName)",
                        conn,
                        transaction))
                    {
                        insertCommand.Parameters.Add("@machineId", SqlDbType.NVarChar, 50).Value = localMachineId;
                        insertCommand.Parameters.Add("@pcName", SqlDbType.NVarChar, 100).Value = Environment.MachineName;
                        insertCommand.ExecuteNonQuery();
                    }

                    // Nothing is committed on an exception. Disposing an uncommitted transaction
                    // rolls it back, and the catch below decides the result.
                    transaction.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Never grant LAN seats if the registry cannot be proven.
                try
                {
                    // A second connection attempt tells the two failure kinds apart. If the
                    // database can be reached, the seat step failed for another reason and the
                    // seat is refused.
                    using var conn = new SqlConnection(DbHelper.GetConnectionString());
                    conn.Open();
                    seatMessage = "Could not verify or register this workstation with the clinic database. Check database permissions and retry. Details: " + ex.Message;
                    return false;
                }
                catch (SqlException)
                {
                    // No database yet (fresh machine before activation). Cryptography, expiry and
                    // MachineId already passed, so allow first activation only when the DB is absent/unavailable.
                    return true;
                }
            }
        }

        // =========================================================
        // ★ ADMIN REPORTING TOOL FOR RECEPTION
        // =========================================================
        public static DataTable GetRegisteredWorkstations()
        {
            try
            {
                // Rows are listed with the most recently active PC first. LastSeenAt is formatted
                // on a 12-hour clock with an AM/PM marker.
                return DbHelper.ExecuteQuery("SELECT MachineId AS [Machine ID], PcName AS [Computer Name], FORMAT(LastSeenAt, 'dd-MM-yyyy hh:mm tt') AS [Last Active] FROM LicensedWorkstations ORDER BY LastSeenAt DESC");
            }
            catch (SqlException ex) when (ex.Number == 208) { return new DataTable(); } // no seat yet: the first activation creates the table
        }

        public static void DeactivateWorkstationSeat(string machineId)
        {
            // Deleting the row frees one seat. If the PC activates again later, it is inserted as
            // new when a seat is free. An unknown ID deletes nothing and raises no error.
            var param = new SqlParameter("@mid", SqlDbType.NVarChar, 50) { Value = machineId };
            DbHelper.ExecuteNonQuery("DELETE FROM LicensedWorkstations WHERE MachineId = @mid", param);
        }

        // =========================================================
        // TRIAL MODE: server-anchored time and two local stamps
        // =========================================================
        public static DateTime SyncTrialWithDatabase(DateTime localInstallUtc)
        {
            // Local values are converted, so the tick comparisons below always use UTC.
            DateTime installUtc = localInstallUtc.Kind == DateTimeKind.Utc ? localInstallUtc : localInstallUtc.ToUniversalTime();
            try
            {
                // Adds the anchor column to an existing ClinicSettings table when it is missing.
                // The anchor is stored as text holding a tick count.
                DbHelper.ExecuteNonQuery(@"
IF COL_LENGTH(N'dbo.ClinicSettings', N'InstallAnchor') IS NULL
    ALTER TABLE dbo.ClinicSettings ADD InstallAnchor NVARCHAR(100) NULL;");

                DataTable table = DbHelper.ExecuteQuery("SELECT TOP 1 InstallAnchor FROM dbo.ClinicSettings");
                DateTime effectiveInstallUtc = installUtc;
                if (table.Rows.Count > 0)
                {
                    string? stored = table.Rows[0]["InstallAnchor"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(stored))
                    {
                        // A stored value that is not a valid tick count throws. The catch below
                        // then falls back to the local install time.
                        if (!long.TryParse(stored, out long ticks) || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                            throw new InvalidDataException("The database trial anchor is invalid.");
                        var storedUtc = new DateTime(ticks, DateTimeKind.Utc);
                        // The earliest time wins. Example: a local install on day 10 and a
                        // database anchor on day 3 give day 3, so a reinstalled PC cannot restart
                        // the trial.
                        if (storedUtc < effectiveInstallUtc)
                            effectiveInstallUtc = storedUtc;
                    }
                }

                // The anchor can only move earlier. Every ClinicSettings row whose value is empty,
                // not numeric, or later than the effective time is overwritten. With no rows in
                // the table, nothing is stored.
                DbHelper.ExecuteNonQuery(@"UPDATE dbo.ClinicSettings
                      SET InstallAnchor = @ticks
                      WHERE InstallAnchor IS NULL OR TRY_CONVERT(BIGINT, InstallAnchor) IS NULL
                         OR TRY_CONVERT(BIGINT, InstallAnchor) > @ticks",
                    new SqlParameter("@ticks", SqlDbType.NVarChar, 100) { Value = effectiveInstallUtc.Ticks.ToString() });
                return effectiveInstallUtc;
            }
            catch
            {
                // The shared clinic database may not exist or may be offline during first setup.
                // Cross-checked, fail-safe local UTC timestamps remain effective.
                return installUtc;
            }
        }

        private static void SaveTrialStamp(TrialStamp stamp)
        {
            Directory.CreateDirectory(AppDataFolder);
            // The payload text is install ticks and last-run ticks separated by a pipe, encrypted
            // with DPAPI in machine scope. The same encrypted text goes to both the file and the
            // registry.
            string protectedPayload = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes($"{stamp.InstallTicks}|{stamp.LastRunTicks}"),
                null,
                DataProtectionScope.LocalMachine));
            // The marker is written to a temporary file and then swapped into place, so a crash
            // cannot leave a partly written stamp.
            string temp = TrialMarkerPath + ".tmp";
            File.WriteAllText(temp, protectedPayload, Encoding.UTF8);
            if (File.Exists(TrialMarkerPath)) File.Replace(temp, TrialMarkerPath, null);
            else File.Move(temp, TrialMarkerPath);

            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath, true)
                ?? throw new InvalidOperationException("Could not create the trial registry key.");
            // The registry copy is under the current user, while the file is under the shared
            // application data folder, so another Windows user on this PC finds only the file
            // stamp.
            key.SetValue("InstallToken", protectedPayload, RegistryValueKind.String);
        }

        private static TrialStamp? ReadTrialStampFromRegistry()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
            string? token = key?.GetValue("InstallToken")?.ToString();
            // A missing key or an empty value means no stamp. Bad content throws from
            // DecodeTrialStamp instead of returning null.
            return string.IsNullOrWhiteSpace(token) ? null : DecodeTrialStamp(token);
        }

        private static TrialStamp? ReadTrialStampFromFile()
        {
            if (!File.Exists(TrialMarkerPath))
                return null;
            // An unreadable or tampered file throws, and CheckStatus turns that into TrialExpired.
            return DecodeTrialStamp(File.ReadAllText(TrialMarkerPath, Encoding.UTF8));
        }

        private static TrialStamp DecodeTrialStamp(string encoded)
        {
            // Invalid Base64 or data that DPAPI cannot decrypt on this machine throws before any
            // parsing happens.
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encoded), null, DataProtectionScope.LocalMachine);
            string[] parts = Encoding.UTF8.GetString(decrypted).Split('|');
            // Both parts must parse and fall inside the DateTime tick range, and the last run may
            // not be earlier than the install time.
            if (parts.Length != 2 || !long.TryParse(parts[0], out long installTicks) || !long.TryParse(parts[1], out long lastRunTicks)
                || installTicks < DateTime.MinValue.Ticks || installTicks > DateTime.MaxValue.Ticks
                || lastRunTicks < installTicks || lastRunTicks > DateTime.MaxValue.Ticks)
            {
                throw new InvalidDataException("Trial timestamp data is invalid.");
            }
            return new TrialStamp(installTicks, lastRunTicks);
        }

        /// <summary>
        /// Builds trial results. Every caller passes 0 days for an expired trial and the computed
        /// count for an active one.
        /// </summary>
        private static LicenseStatusResult TrialResult(LicenseState state, int days, string message) => new()
        { State = state, TrialDaysRemaining = days, Message = message };

        /// <summary>
        /// Every licence rejection is reported with the InvalidHardware state; only the message
        /// tells the causes apart.
        /// </summary>
        private static LicenseStatusResult InvalidLicense(string message) => new() { State = LicenseState.InvalidHardware, Message = message };
    }
}
