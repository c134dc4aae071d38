/*
 * Data types for licensing. LicensePayload holds the licensed fields, defaulting to plan
 * "Lifetime", one PC and no expiry date. SignedLicenseFile carries a payload and its signature as
 * two Base64 strings. LicenseStatusResult reports a check's state, remaining trial days, message
 * and, optionally, the active payload.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelraRo
{
    /// <summary>
    /// License payload.
    /// Note: PlanType is stored as string.
    /// </summary>
    public sealed class LicensePayload
    {
        public string ClinicName { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public string PlanType { get; set; } = "Lifetime";
        public int MaxPcs { get; set; } = 1;
        public DateTime IssuedOn { get; set; }
        public DateTime? ExpiresOn { get; set; }
    }

    /// <summary>Signed license file wrapper.</summary>
    public sealed class SignedLicenseFile
    {
        public string PayloadBase64 { get; set; } = string.Empty;
        public string SignatureBase64 { get; set; } = string.Empty;
    }

    /// <summary>Result of a license validation.</summary>
    public sealed class LicenseStatusResult
    {
        public LicenseState State { get; set; }
        public int TrialDaysRemaining { get; set; }
        public LicensePayload? ActiveLicense { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
