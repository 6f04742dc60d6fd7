using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace OBSTrackDesktop;

/// <summary>
/// Identifies the process behind a WASAPI session. Classic processes are matched by executable
/// name; packaged (Windows Store) processes by package family name.
/// </summary>
internal static class ProcessMatcher
{
    /// <summary>
    /// Sufficient for package queries on processes that cannot be opened with fuller rights.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000;
    private const int ErrorInsufficientBuffer = 122;

    // Known session id components that map to a different process name.
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["308046B0AF4A39CB"] = "firefox",
    };

    /// <summary>A predicate over process ids for a WASAPI session id, or null when unsupported.</summary>
    public static Func<int, bool>? For(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId))
        {
            return null;
        }

        // A '!' after at least one character marks a packaged id "Family!App", and only the family
        // part is compared. A leading '!' falls through to name matching.
        var shellIndex = appId.IndexOf('!');
        if (shellIndex > 0)
        {
            var family = appId[..shellIndex];
            return pid => string.Equals(PackageFamily(pid), family, StringComparison.OrdinalIgnoreCase);
        }

        var name = ExeName(appId);
        if (name.Length == 0)
        {
            return null;
        }

        return pid => string.Equals(ProcessName(pid), name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Last path component of a session identifier, without ".exe" and anything after its first dot.</summary>
    private static string ExeName(string appId)
    {
        // For example, "C:/Apps/Foo.Bar.exe" becomes "Foo.Bar", then "Foo".
        var path = appId.Replace('/', '\\');
        var slash = path.LastIndexOf('\\');
        if (slash >= 0)
        {
            path = path[(slash + 1)..];
        }

        if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            path = path[..^4];
        }

        // Resolve known ids to the real process name…
        if (Aliases.TryGetValue(path, out var alias))
        {
            return alias;
        }

        // …and drop anything after the first dot.
        var dot = path.IndexOf('.');
        // Requires dot > 0, so a name starting with a dot is kept whole.
        if (dot > 0)
        {
            path = path[..dot];
        }

        return path;
    }

    /// <summary>Process name without the ".exe" suffix; null when the process is gone or protected.</summary>
    private static string? ProcessName(int processId)
    {
        try
        {
            using var p = Process.GetProcessById(processId);
            // This name has no ".exe", which matches what ExeName strips.
            return p.ProcessName;
        }
        catch (Exception)
        {
            // Access denied for some protected processes.
            return null;
        }
    }

    /// <summary>Package family name of a packaged process; null for classic or gone/protected processes.</summary>
    private static string? PackageFamily(int processId)
    {
        var handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            uint length = 0;
            // The first call with a null buffer only asks for the length. Any other result, such
            // as for a process without a package, means no family name.
            if (GetPackageFamilyName(handle, ref length, null) != ErrorInsufficientBuffer || length == 0)
            {
                return null;
            }

            var name = new StringBuilder((int)length);
            return GetPackageFamilyName(handle, ref length, name) == 0 ? name.ToString() : null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Runs on every path once OpenProcess succeeded, including exceptions.
            CloseHandle(handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder? name);
}
