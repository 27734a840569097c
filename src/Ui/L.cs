using System.Globalization;
using System.Windows.Controls;

namespace Clip.Ui;

/// <summary>The interface language: English text in, the current language's text out.</summary>
public static class L
{
    /// <summary>Offered languages, in the order of the settings' language list.</summary>
    public static readonly (string Code, string Name)[] Languages =
    {
        ("en", "English"), ("de", "Deutsch"), ("fr", "Français"), ("es", "Español"), ("it", "Italiano"), ("zh", "中文（简体）"),
    };

    public static string Lang { get; set; } = "en";

    // English → one text per language, in the order de, fr, es, it, zh.
    static readonly Dictionary<string, string[]> Table = new()
    {
        ["Share"] = new[] { "Teilen", "Partager", "Compartir", "Condividi", "分享" },
        ["Share ▾"] = new[] { "Teilen ▾", "Partager ▾", "Compartir ▾", "Condividi ▾", "分享 ▾" },
        ["New capture"] = new[] { "Neue Aufnahme", "Nouvelle capture", "Nueva captura", "Nuova acquisizione", "新截图" },
        ["Screenshot"] = new[] { "Screenshot", "Capture d'écran", "Captura", "Screenshot", "截图" },
        ["Restart Solvivan now to use {0}?"] = new[]
        {
            "Solvivan jetzt neu starten, um {0} zu verwenden?", "Redémarrer Solvivan maintenant pour utiliser {0} ?",
            "¿Reiniciar Solvivan ahora para usar {0}?", "Riavviare Solvivan ora per usare {0}?", "现在重新启动 Solvivan 以使用{0}？",
        },
    };

    static readonly string[] Columns = { "de", "fr", "es", "it", "zh" };

    /// <summary>Text in the current language; text with no translation comes back as given.</summary>
    public static string T(string english)
    {
        var col = Array.IndexOf(Columns, Lang);
        return col >= 0 && english is not null && Table.TryGetValue(english, out var row) ? row[col] : english!;
    }

    /// <summary>"" / "System" → the Windows language when offered; an offered code stays; anything else → "en".</summary>
    public static string Resolve(string? setting)
    {
        var code = string.IsNullOrEmpty(setting) || setting == "System"
            ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            : setting;
        return Languages.Any(l => l.Code == code) ? code : "en";
    }

    /// <summary>Passes this text block's text, now and on every later change, through T.</summary>
    public static TextBlock Follow(this TextBlock t)
    {
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            .AddValueChanged(t, (_, _) =>
            {
                var tr = T(t.Text);
                if (tr != t.Text) t.Text = tr;
            });
        t.Text = T(t.Text);
        return t;
    }
}
