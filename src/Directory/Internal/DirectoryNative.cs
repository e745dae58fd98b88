/*
 * Opens the installation's update state file under a non-blocking shared or exclusive OS lock and
 * returns the stream that holds it, turning a held lock into DirectoryLockBusyException. It also
 * pairs the current process id with a platform-specific start time to identify this exact process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dalvotec.Directory.Internal;

internal static partial class DirectoryNative
{
    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial int LockFileEx(Microsoft.Win32.SafeHandles.SafeFileHandle file, uint flags, uint reserved, uint lengthLow, uint lengthHigh, ref NativeOverlapped overlapped);

    [LibraryImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static partial int Flock(int file, int operation);

    [LibraryImport("/usr/lib/libproc.dylib", EntryPoint = "proc_pidinfo", SetLastError = true)]
    private static partial int ProcPidInfo(int pid, int flavor, ulong argument, out DarwinProcessInfo buffer, int size);

    /// <summary>
    /// Mirrors libproc's BSD process info; the fixed buffers pad the leading fields so both start
    /// fields land at their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DarwinProcessInfo
    {
        private fixed uint _header[12];
        private fixed byte _names[48];
        private fixed uint _details[6];
        internal ulong StartSeconds;
        internal ulong StartMicroseconds;
    }

    /// <summary>
    /// The caller owns the returned stream, and disposing it releases the lock; a held lock fails
    /// at once and never waits.
    /// </summary>
    internal static FileStream Lock(string path, bool exclusive, string busyMessage = "The installation or update state is in use by another process.", bool existingOnly = false)
    {
        DirectoryFiles.RejectLink(path);
        FileStream? stream = null;
        try
        {
            // Windows locks through LockFileEx, so sharing stays open there; elsewhere an
            // exclusive lock also requests FileShare.None.
            var share = exclusive && !OperatingSystem.IsWindows() ? FileShare.None : FileShare.ReadWrite | FileShare.Delete;
            stream = new FileStream(path, existingOnly ? FileMode.Open : FileMode.OpenOrCreate, FileAccess.ReadWrite, share);
            int result;
            if (OperatingSystem.IsWindows())
            {
                NativeOverlapped overlapped = default;
                // Flags 3 ask for an exclusive lock that fails immediately, 1 for a shared one;
                // maximal length halves cover the whole file from offset zero.
                result = LockFileEx(stream.SafeFileHandle, exclusive ? 3u : 1u, 0, uint.MaxValue, uint.MaxValue, ref overlapped) == 0 ? -1 : 0;
            }
            else
            {
                var descriptor = stream.SafeFileHandle.DangerousGetHandle();
                // flock operations: 1 shared, 2 exclusive, plus 4 for non-blocking.
                result = Flock((int)descriptor, (exclusive ? 2 : 1) | 4);
                // The raw descriptor isn't reference-counted, so the stream must stay reachable
                // past the flock call.
                GC.KeepAlive(stream);
            }
            if (result != 0)
            {
                throw new IOException("Cannot lock the installation or update state.", new Win32Exception(Marshal.GetLastPInvokeError()));
            }
            return stream;
        }
        catch (IOException error) when (IsLockConflict(error))
        {
            stream?.Dispose();
            throw new DirectoryLockBusyException(busyMessage, error);
        }
        catch
        {
            stream?.Dispose();
            throw;
        }
    }

    private static bool IsLockConflict(IOException error)
    {
        // Uses the native error from the lock call, else the HRESULT's low 16 bits; on Windows 32
        // is a sharing violation and 33 a lock violation.
        var code = error.InnerException is Win32Exception win32
            ? win32.NativeErrorCode
            : error.HResult & 0xffff;
        if (!OperatingSystem.IsWindows())
        {
            // EWOULDBLOCK is 35 on macOS and 11 on Linux; the full HRESULT check catches sharing
            // failures reported on open.
            return code == (OperatingSystem.IsMacOS() ? 35 : 11) || error.HResult == -2147024864;
        }
        return code is 32 or 33;
    }

    internal static unsafe DirectoryParent CurrentProcess()
    {
        ulong startToken;
        if (OperatingSystem.IsWindows())
        {
            using var process = Process.GetCurrentProcess();
            // A UTC FILETIME value, counted in 100-nanosecond ticks.
            startToken = checked((ulong)process.StartTime.ToUniversalTime().ToFileTimeUtc());
        }
        else if (OperatingSystem.IsLinux())
        {
            var stat = File.ReadAllText($"/proc/{Environment.ProcessId}/stat");
            // Splits after the last ')' because the command name may contain spaces; fields[19] is
            // then the starttime field, in clock ticks since boot.
            var fields = stat[(stat.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            startToken = ulong.Parse(fields[19], CultureInfo.InvariantCulture);
        }
        else if (OperatingSystem.IsMacOS())
        {
            const int Flavor = 3;
            var size = sizeof(DarwinProcessInfo);
            if (ProcPidInfo(Environment.ProcessId, Flavor, 0, out var info, size) != size)
            {
                throw new IOException("Cannot read the parent process creation identity.", new Win32Exception(Marshal.GetLastPInvokeError()));
            }
            // Microseconds since the Unix epoch: 12 s and 345 µs give 12,000,345; tokens from
            // different platforms use different units.
            startToken = checked((info.StartSeconds * 1_000_000) + info.StartMicroseconds);
        }
        else
        {
            throw new PlatformNotSupportedException("Directory updates support Windows, Linux and macOS.");
        }
        return new DirectoryParent(checked((uint)Environment.ProcessId), startToken);
    }
}
