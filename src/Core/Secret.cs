/*
 * Keeps sensitive strings encrypted with Windows DPAPI through crypt32, stored as the prefix plus
 * base64. Protect encrypts the UTF-8 bytes via Transform and tags the result. Unprotect returns
 * untagged text unchanged and otherwise decodes and decrypts it. A failure in either direction
 * yields an empty string rather than an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>Storage helper for sensitive values that would otherwise be persisted as ordinary launcher settings.</summary>
public static class Secret
{
    /// <summary>
    /// Tag for encrypted values; Unprotect treats any text without it as plain.
    /// </summary>
    const string Prefix = "dpapi:";
    // Never show an interactive Windows prompt.
    const int UiForbidden = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr memory);

    public static bool IsProtected(string stored) => stored.StartsWith(Prefix, StringComparison.Ordinal);
    public static string Protect(string plain)
    {
        // An empty input stays empty and never reaches DPAPI.
        if (plain.Length == 0) return "";
        var encrypted = Transform(Encoding.UTF8.GetBytes(plain), true);
        return encrypted is null ? "" : Prefix + Convert.ToBase64String(encrypted);
    }

    public static string Unprotect(string stored)
    {
        // Text without the prefix is returned as it is, so plain stored values still read.
        if (!IsProtected(stored)) return stored;
        try
        {
            var plain = Transform(Convert.FromBase64String(stored[Prefix.Length..]), false);
            return plain is null ? "" : Encoding.UTF8.GetString(plain);
        }
        catch (FormatException) { return ""; }
    }

    static byte[]? Transform(byte[] bytes, bool encrypt)
    {
        // At least one byte is allocated, so an empty input still has a valid pointer to pass.
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1)) };
        var output = default(Blob);
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, "Bloodborne launcher", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            // A failed call, or an output size below zero or over 64 KiB, is treated as failure.
            if (!ok || output.Size is < 0 or > 65536) return null;
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // The input copy in unmanaged memory is zeroed before it is freed.
            Marshal.Copy(new byte[bytes.Length], 0, input.Data, bytes.Length);
            Marshal.FreeHGlobal(input.Data);
            // DPAPI allocates the output buffer, so it is released with LocalFree rather than
            // FreeHGlobal.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }
}
