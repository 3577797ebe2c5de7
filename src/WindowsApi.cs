/*
 * Declares the native Windows calls the agent uses: share enumeration with its buffer release, and
 * system CPU times.
 */
using System.Runtime.InteropServices;

namespace Velmenia.WindowsAgent;

internal static class WindowsApi
{
    /// <summary>
    /// At level 2 the buffer holds SHARE_INFO_2 entries, and the caller must release it with
    /// NetApiBufferFree.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int NetShareEnum(
        string? serverName,
        int level,
        out IntPtr buffer,
        uint preferredMaximumLength,
        out uint entriesRead,
        out uint totalEntries,
        ref uint resumeHandle);

    [DllImport("netapi32.dll")]
    internal static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// Each time is a FILETIME, a count of 100-nanosecond intervals; kernel time includes idle time.
    /// </summary>
    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    /// <summary>
    /// Field order and Unicode strings must match the native level-2 share record so that each
    /// entry marshals from the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SHARE_INFO_2
    {
        public string? shi2_netname;
        public uint shi2_type;
        public string? shi2_remark;
        public uint shi2_permissions;
        public uint shi2_max_uses;
        public uint shi2_current_uses;
        public string? shi2_path;
        public string? shi2_passwd;
    }
}
