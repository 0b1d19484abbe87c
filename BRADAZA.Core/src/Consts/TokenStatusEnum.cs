/*
 * Status codes for an authentication token check, numbered 1 to 10, with InValid as the lowest
 * value.
 */
namespace BRADAZA.Core.Consts
{
    public enum TokenStatusEnum
    {
        InValid = 1,
        Expired=2,
        Valid = 3,
        LimitDevices = 4,
        NoNetwork = 5,
        ErrorDNS = 6,
        LicenseExpired = 7,
        LicenseDenind = 8,
        ServerMaintaining = 9,
        SystemMaintaining = 10,
    }
}
