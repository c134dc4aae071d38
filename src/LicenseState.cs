/*
 * Names five license outcomes: activated, trial running or expired, license expired, and hardware
 * mismatch.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace VelraRo
{
    public enum LicenseState
    {
        Activated,
        TrialActive,
        TrialExpired,
        LicenseExpired,
        InvalidHardware
    }
}
