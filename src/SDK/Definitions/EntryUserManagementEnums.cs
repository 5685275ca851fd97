/*
 * Enumerations of the entry user management entity types.
 */
namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// When a user's access applies: always, on the weekly schedule, or within the time interval.
    /// </summary>
    public enum EntryUserManagementAccessType { always, weekly, interval }

    /// <summary>
    /// The outcome of adding a user.
    /// </summary>
    public enum EntryUserManagementErrorCode { success, userExists, invalidCredential, failed }
}
