using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;

namespace Clip.Shell;

/// <summary>
/// What Windows Search and Explorer's columns read from a .clip, out of its meta.json: the title, the tags, the text read
/// from the picture and the app. Read-only.
/// </summary>
[ComVisible(true), Guid("6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C12") /* ShellIntegration.PropClsid */, ClassInterface(ClassInterfaceType.None)]
public sealed class ClipPropertyHandler : IInitializeWithStream, IPropertyStore
{
    /// <summary>The properties given, numbered as in Windows' keys (System.Title, .Keywords, .Comment, .Company).</summary>
    public enum Key { Title = 2, Keywords = 5, Comment = 6, Company = 15 }

    static readonly Guid Summary = new("F29F85E0-4FF9-1068-AB91-08002B27B3D9");
    static readonly Guid DocSummary = new("D5CDD502-2E9C-101B-9397-08002B2CF9AE");

    readonly Dictionary<Key, string> _values = new();

    public void Initialize(IStream stream, uint mode)
    {
        using var zip = ClipStream.Read(stream);
        using var meta = JsonDocument.Parse(zip.GetEntry("meta.json")!.Open());
        var m = meta.RootElement;
        string? Text(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() != "" ? v.GetString() : null;
        // The title as the library shows it (ClipDocument.DisplayTitle): the AI's, else the window's, else the app.
        _values[Key.Title] = (m.TryGetProperty("ai", out var ai) ? Text(ai, "title") : null) ?? Text(m, "windowTitle") ?? Text(m, "app") ?? "";
        // Semicolons part the words of a Keywords value.
        _values[Key.Keywords] = string.Join("; ", m.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        _values[Key.Comment] = Text(m, "ocrText") ?? "";
        _values[Key.Company] = Text(m, "app") ?? "";
    }

    public ClipPropertyHandler GetStore(uint flags, uint reserved) => this;

    public KeyValuePair<Key, string> GetValue(Key key) => new(key, _values[key]);

    static PropertyKey Of(Key key) => new(key == Key.Company ? DocSummary : Summary, (uint)key);

    void IPropertyStore.GetCount(out uint count) => count = (uint)_values.Count;

    void IPropertyStore.GetAt(uint index, out PropertyKey key) => key = Of(_values.Keys.ElementAt((int)index));

    void IPropertyStore.GetValue(ref PropertyKey key, out PropVariant value)
    {
        // A key not given here reads as empty (VT_EMPTY).
        value = default;
        foreach (var (k, text) in _values)
            if (Of(k) == key && k == Key.Keywords)
                Marshal.ThrowExceptionForHR(InitPropVariantFromStringAsVector(text, out value));
            else if (Of(k) == key)
                value = new PropVariant { Type = 31 /* VT_LPWSTR */, Pointer = Marshal.StringToCoTaskMemUni(text) };
    }

    // STG_E_ACCESSDENIED: the store is read-only.
    int IPropertyStore.SetValue(ref PropertyKey key, ref PropVariant value) => unchecked((int)0x80030005);

    int IPropertyStore.Commit() => unchecked((int)0x80030005);

    [DllImport("propsys.dll", CharSet = CharSet.Unicode)]
    static extern int InitPropVariantFromStringAsVector(string value, out PropVariant variant);
}
