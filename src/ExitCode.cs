/*
 * Process exit codes: zero for success, and a distinct negative value for each kind of failure.
 */
namespace Dalrilor.Utilities
{
    public enum ExitCode
    {
        Success = 0,
        LicenseNotFound = -1,
        LicenseInvalid = -2,
        DeviceNotFound = -3,
        InvalidOperation = -4,
        InsufficientPermissions = -5,
        NotSupported = -6
    }
}
