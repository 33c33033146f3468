/*
 * Builds a machine id by joining available host and user values with "|", hashing the UTF-8 text
 * with SHA-256 and returning lowercase hex after "mpid_".
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace BelbeRex.Services;

public static class MachineIdService
{
    public static string CurrentMachineId()
    {
        var source = BuildSource();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return "mpid_" + Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string BuildSource()
    {
        var parts = new List<string>();
        Add(parts, WindowsMachineGuid());
        Add(parts, WindowsIdentity.GetCurrent()?.User?.Value);
        Add(parts, Environment.MachineName);
        Add(parts, Environment.UserName);
        // Order and presence both feed the hash, so reordering these calls or a value appearing or
        // vanishing changes the id.
        return string.Join("|", parts);
    }

    private static string? WindowsMachineGuid()
    {
        // Any registry failure just drops this value.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static void Add(List<string> parts, string? value)
    {
        // Blank values are skipped entirely and the rest are trimmed.
        if (!string.IsNullOrWhiteSpace(value))
            parts.Add(value.Trim());
    }
}
