using Microsoft.Data.SqlClient;

namespace VelraRo;

/// <summary>
/// Static class to hold the authenticated user login state for the current session.
/// </summary>
public static class UserSession
{
    /// <summary>
    /// Stays 0 until set; static, so the whole process shares one signed-in user.
    /// </summary>
    public static int UserID { get; set; }
    /// <summary>
    /// Starts empty, not null, before login.
    /// </summary>
    public static string FullName { get; set; } = string.Empty;
    public static string Username { get; set; } = string.Empty;
    public static string Role { get; set; } = string.Empty;

    /// <summary>
    /// Currently active specialty view (e.g. "Physiotherapy", "Ayurveda", "General").
    /// Determines which EHR form is loaded in the Consultation tab.
    /// </summary>
    public static string ActiveSpecialty { get; set; } = "General";
}
