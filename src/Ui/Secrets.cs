using System;
using System.Security.Cryptography;
using System.Text;

namespace Clip.Ui;

/// <summary>
/// Local-only secret storage for tokens/passwords typed into the Settings GUI.
///
/// Uses Windows DPAPI with CurrentUser scope, so a copied settings file doesn't carry the raw secret.
/// Values without the "dpapi:" prefix are returned as they are.
/// </summary>
public static class Secrets
{
    /// <summary>
    /// The same entropy bytes must be given to Protect and Unprotect, so changing this string makes
    /// secrets already stored unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Solvivan.Settings.v1");

    public static string? Protect(string? plain)
    {
        // Blank input is stored as null. Non-blank input is trimmed before it is encrypted.
        if (string.IsNullOrWhiteSpace(plain)) return null;
        return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain.Trim()), Entropy, DataProtectionScope.CurrentUser));
    }

    public static string? Read(this string? stored)
    {
        // A value without the prefix is passed through unchanged.
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith("dpapi:")) return stored;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored["dpapi:".Length..]), Entropy, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return null;
        }
    }
}
