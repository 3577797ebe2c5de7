/*
 * Reports the local machine's disk shares, with the free and total bytes of each share's volume.
 * EnumerateWindowsShares reads level-2 share records from NetShareEnum and keeps disk shares that
 * have a path, marking names that end in '$' as hidden. GetShares then attaches capacity figures,
 * which are null wherever they cannot be read. On non-Windows systems the list is empty.
 */
using System.Runtime.InteropServices;

namespace Velmenia.WindowsAgent;

public sealed class ShareInventory
{
    private sealed record WindowsShareEntry(string Name, string Path, bool IsHidden, string? Remark);

    public IReadOnlyList<SharedResourceSnapshot> GetShares()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<SharedResourceSnapshot>();
        }

        var results = new List<SharedResourceSnapshot>();
        foreach (var entry in EnumerateWindowsShares())
        {
            // Entries with blank paths are dropped and get no capacity lookup.
            if (string.IsNullOrWhiteSpace(entry.Path))
            {
                continue;
            }

            var (freeBytes, totalBytes) = TryGetVolumeCapacity(entry.Path);
            results.Add(new SharedResourceSnapshot(entry.Name, entry.Path, entry.IsHidden, freeBytes, totalBytes, entry.Remark));
        }

        return results;
    }

    /// <summary>
    /// Uses the drive holding the path: "C:\Shares\Docs" gives root "C:\". A missing root, a drive
    /// that is not ready, or any exception gives (null, null).
    /// </summary>
    private static (long? FreeBytes, long? TotalBytes) TryGetVolumeCapacity(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root))
            {
                return (null, null);
            }

            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                return (null, null);
            }

            return (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch
        {
            return (null, null);
        }
    }

    private static IReadOnlyList<WindowsShareEntry> EnumerateWindowsShares()
    {
        var results = new List<WindowsShareEntry>();
        var resumeHandle = 0u;
        // A null server means the local machine; the largest preferred length asks for all entries
        // in a single buffer.
        var status = WindowsApi.NetShareEnum(null, 2, out var buffer, 0xFFFFFFFF, out var entriesRead, out _, ref resumeHandle);

        try
        {
            // Any nonzero status, or no entries, yields an empty list; the finally block still
            // frees a returned buffer.
            if (status != 0 || buffer == IntPtr.Zero || entriesRead == 0)
            {
                return results;
            }

            var itemSize = Marshal.SizeOf<WindowsApi.SHARE_INFO_2>();
            for (var i = 0; i < entriesRead; i++)
            {
                // The buffer holds the records back to back, so each one is at offset i times the
                // structure size.
                var current = IntPtr.Add(buffer, i * itemSize);
                var share = Marshal.PtrToStructure<WindowsApi.SHARE_INFO_2>(current);
                if (share.shi2_path is null)
                {
                    continue;
                }

                // Only the low two type bits are tested, so flags in higher bits do not exclude a
                // share: type 0x80000000 masks to 0 and counts as a disk share.
                var isDisk = (share.shi2_type & 0x3) == 0;
                if (!isDisk)
                {
                    continue;
                }

                var name = share.shi2_netname ?? string.Empty;
                var isHidden = name.EndsWith('$');
                results.Add(new WindowsShareEntry(name, share.shi2_path, isHidden, share.shi2_remark));
            }
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                // The buffer was allocated by the API and must be released with NetApiBufferFree,
                // on every path.
                _ = WindowsApi.NetApiBufferFree(buffer);
            }
        }

        return results;
    }
}
