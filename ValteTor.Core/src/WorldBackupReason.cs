/*
 * Lists the reasons a world backup is made. Automatic is 0 and so is the default.
 */
namespace ValteTor.Core
{
public enum WorldBackupReason
{
    Automatic,
    Manual,
    BeforeRestore,
    SessionStart
}
}
