using Microsoft.Win32;

namespace Clip.Setup;

/// <summary>Registry writes under HKCU that happen only when the stored value differs, so a start
/// that registers everything again writes nothing.</summary>
public static class RegWrite
{
    /// <summary>Count of real writes in this process.</summary>
    public static int Writes { get; private set; }

    /// <summary>Sets <paramref name="name"/> (null: the default value) under HKCU\<paramref name="keyPath"/>;
    /// an int is a DWORD, anything else a string. True when it wrote.</summary>
    public static bool Set(string keyPath, string? name, object value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(keyPath, true);
        var kind = value is int ? RegistryValueKind.DWord : RegistryValueKind.String;
        var current = k.GetValue(name);
        if (current is not null && k.GetValueKind(name) == kind && Equals(current, kind == RegistryValueKind.String ? value.ToString() : value))
            return false;
        k.SetValue(name, kind == RegistryValueKind.String ? value.ToString()! : value, kind);
        Writes++;
        return true;
    }
}
