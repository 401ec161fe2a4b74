/*
 * Reports whether the process runs as root or with administrator rights.
 */
namespace CrossPlatformService.Auto;

public static class CrossPlatformElevation
{
    public static bool IsElevated() => Environment.IsPrivilegedProcess;
}
