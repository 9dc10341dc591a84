using System.Runtime.InteropServices;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>
/// Protects a small secret for the account it belongs to (Windows DPAPI) so it cannot be read
/// from another account's files.
/// </summary>
public static class Secret
{
    const string Prefix = "dpapi:";
    const int MaxProtectedSize = 65536;

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string? description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    const int UiForbidden = 0x1;

    public static bool IsProtected(string stored) => stored.StartsWith(Prefix, StringComparison.Ordinal);

    public static string Protect(string plain)
    {
        // An empty secret is stored as empty, not encrypted.
        if (plain.Length == 0)
        {
            return "";
        }
        byte[]? bytes = Transform(Encoding.UTF8.GetBytes(plain), encrypt: true);
        // A DPAPI failure yields an empty string, which reads back as signed out.
        return bytes == null ? "" : Prefix + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Plain text stored by an older launcher is returned as it is, so existing sign-ins keep
    /// working and are protected on the next change.
    /// </summary>
    public static string Unprotect(string stored)
    {
        if (!IsProtected(stored))
        {
            return stored;
        }
        try
        {
            string body = stored[Prefix.Length..];
            // Data protected under another account fails here and yields an empty string.
            byte[]? bytes = Transform(Convert.FromBase64String(body), encrypt: false);
            return bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException)
        {
            // Corrupt: treat as signed out.
            return "";
        }
    }

    /// <summary>Runs DPAPI over the bytes, erasing the unmanaged copy of the input afterwards.</summary>
    private static byte[]? Transform(byte[] bytes, bool encrypt)
    {
        // At least one byte is allocated so an empty input still has a valid pointer.
        Blob input = new() { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1)) };
        Blob blob = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, "Bloodborne launcher", nint.Zero, nint.Zero, nint.Zero, UiForbidden, out blob)
                : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, UiForbidden, out blob);
            // Output outside 0..65536 bytes is treated as a failure and the result is null.
            if (!ok || blob.Size < 0 || blob.Size > MaxProtectedSize)
            {
                return null;
            }
            byte[] result = new byte[blob.Size];
            Marshal.Copy(blob.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // Erase the plaintext from the unmanaged buffer before releasing it.
            Marshal.Copy(new byte[bytes.Length], 0, input.Data, bytes.Length);
            Marshal.FreeHGlobal(input.Data);
            if (blob.Data != nint.Zero)
            {
                // DPAPI allocates the output with LocalAlloc, so it is released with LocalFree,
                // not FreeHGlobal.
                LocalFree(blob.Data);
            }
        }
    }
}
