/*
 * Provides conceptual search by embedding each library item's description through an OpenAI-style
 * embeddings endpoint and ranking items by cosine similarity to an embedded question. Vectors are
 * normalized, stored as raw float bytes in an embeddings table, and tagged with the model name.
 * SearchAsync first calls UpdateAsync to embed any items still missing a vector, and only then
 * embeds the question and scores it against the stored vectors.
 */
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Clip.Ai;

namespace Clip.Library;

/// <summary>
/// Conceptual search ("gdzie mam o tym artykuł", "spotkanie w którym wszyscy sobie przerywali")
/// przez wektory z /v1/embeddings kompatybilnego providera (OpenAI/Ollama/OpenRouter).
/// Dostępny tylko gdy skonfigurowany. Cosinus liczony w C#.
/// </summary>
public sealed class SemanticSearch
{
    private readonly ClipLibrary _lib;
    private readonly AiSettings _s;
    /// <summary>
    /// One static client serves every instance, and each embeddings request may take up to two
    /// minutes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public SemanticSearch(ClipLibrary lib, AiSettings? settings = null)
    {
        _lib = lib;
        _s = settings ?? AiSettings.Load();
        // The key is the id alone, so each item keeps a single vector, and re-embedding under
        // another model overwrites it.
        _lib.Execute("CREATE TABLE IF NOT EXISTS embeddings(id TEXT PRIMARY KEY, model TEXT NOT NULL, vec BLOB NOT NULL);");
    }

    /// <summary>
    /// The default depends on the base URL; for example, a URL containing "11434" selects
    /// nomic-embed-text.
    /// </summary>
    public string Model => string.IsNullOrWhiteSpace(_s.EmbeddingModel) ? DefaultModel(_s.CustomBaseUrl) : _s.EmbeddingModel!;
    /// <summary>
    /// EmbedAsync dereferences CustomBaseUrl directly, so callers should check this flag first.
    /// </summary>
    public bool Available => _s.SemanticSearch && !string.IsNullOrWhiteSpace(_s.CustomBaseUrl);

    private static string DefaultModel(string? baseUrl) => baseUrl switch
    {
        string u when u.Contains("11434") => "nomic-embed-text",      // Ollama
        string u when u.Contains("openrouter") => "openai/text-embedding-3-small",
        _ => "text-embedding-3-small",
    };

    public async Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, CancellationToken ct = default)
    {
        string body = JsonSerializer.Serialize(new { model = Model, input = texts });
        using var req = new HttpRequestMessage(HttpMethod.Post,
            _s.CustomBaseUrl!.TrimEnd('/') + "/embeddings") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (!string.IsNullOrWhiteSpace(_s.CustomApiKey))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _s.CustomApiKey);
        using HttpResponseMessage resp = await Http.SendAsync(req, ct);
        string raw = await resp.Content.ReadAsStringAsync(ct);
        // Only the first 200 characters of the response body are kept in the error message.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"Embeddings ({Model}): {(int)resp.StatusCode} {raw[..Math.Min(200, raw.Length)]}");
        using var doc = JsonDocument.Parse(raw);
        // The results are sorted by index so that vector k matches texts[k]; an entry without an
        // index sorts as 0.
        return doc.RootElement.GetProperty("data").EnumerateArray()
            .OrderBy(d => d.TryGetProperty("index", out var idx) ? idx.GetInt32() : 0)
            .Select(d => d.GetProperty("embedding").EnumerateArray().Select(x => x.GetSingle()).ToArray()).ToArray();
    }

    /// <summary>Co ma reprezentować wektor: tytuł + opis + tagi + OCR (obcięte).</summary>
    private static string Describe(LibraryItem i, string ocr) =>
        $"{i.Title}. {i.Caption} Tags: {i.Tags}. App: {i.App}. {(ocr.Length > 1500 ? ocr[..1500] : ocr)}";

    /// <summary>Douzupełnia brakujące embeddingi (przyrostowo, po model+id).</summary>
    public async Task<int> UpdateAsync(IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var have = new HashSet<string>();
        // This collects the ids that already have a vector for the current model.
        using (SqliteCommand c = _lib.Command("SELECT id FROM embeddings WHERE model=$m")) { c.Parameters.AddWithValue("$m", Model);
            using var r = c.ExecuteReader(); while (r.Read()) have.Add(r.GetString(0)); }
        // Items stored under a different model count as missing here and will be re-embedded.
        List<LibraryItem> todo = _lib.Search(limit: 100000).Where(i => !have.Contains(i.Id)).ToList();
        int done = 0;
        // Each chunk of up to 32 items is sent as one request, so 70 items make three requests.
        foreach (LibraryItem[] batch in todo.Chunk(32))
        {
            List<string> texts = batch.Select(i => Describe(i, _lib.TextOf(i.Id))).ToList();
            float[][] vecs = await EmbedAsync(texts, ct);
            // If fewer vectors come back than items were sent, the extra items get no row but are
            // still counted in done.
            for (int k = 0; k < batch.Length && k < vecs.Length; k++)
            {
                using SqliteCommand c = _lib.Command("INSERT OR REPLACE INTO embeddings(id,model,vec) VALUES($id,$m,$v)");
                c.Parameters.AddWithValue("$id", batch[k].Id);
                c.Parameters.AddWithValue("$m", Model);
                // The vector is stored unit-length, so a dot product at search time equals the
                // cosine.
                c.Parameters.AddWithValue("$v", ToBytes(Normalize(vecs[k])));
                c.ExecuteNonQuery();
            }
            done += batch.Length;
            progress?.Report(done);
        }
        return done;
    }

    /// <summary>Semantyczny search: top-K po cosinusie, odcięte względem najlepszego wyniku.</summary>
    public async Task<List<(LibraryItem Item, double Score)>> SearchAsync(string question, int limit = 60, CancellationToken ct = default)
    {
        // Every search first embeds any new items, so the first search on a large library can be
        // slow.
        await UpdateAsync(ct: ct);
        float[] q = Normalize((await EmbedAsync([question], ct))[0]);
        var scores = new Dictionary<string, double>();
        using (SqliteCommand c = _lib.Command("SELECT id, vec FROM embeddings WHERE model=$m"))
        {
            c.Parameters.AddWithValue("$m", Model);
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read())
            {
                float[] v = FromBytes((byte[])r.GetValue(1));
                // A vector whose length differs from the question's is skipped.
                if (v.Length != q.Length) continue;
                double sc = 0; for (int i = 0; i < v.Length; i++) sc += v[i] * q[i];
                scores[r.GetString(0)] = sc;
            }
        }
        if (scores.Count == 0) return [];
        double best = scores.Values.Max();
        var items = _lib.Search(limit: 100000).ToDictionary(i => i.Id);
        // The cutoff is max(0.15, 0.75 × best): a best score of 0.8 keeps scores of at least 0.6,
        // and a best of 0.18 keeps scores of at least 0.15. Ids that are no longer in the library
        // are dropped.
        return scores.Where(s => s.Value >= Math.Max(0.15, best * 0.75) && items.ContainsKey(s.Key))
            .OrderByDescending(s => s.Value).Take(limit).Select(s => (items[s.Key], s.Value)).ToList();
    }

    private static float[] Normalize(float[] v)
    {
        double n = Math.Sqrt(v.Sum(x => x * (double)x));
        // A zero vector is returned unchanged, so its dot product with anything scores 0.
        return n == 0 ? v : v.Select(x => (float)(x / n)).ToArray();
    }
    private static byte[] ToBytes(float[] v) { var b = new byte[v.Length * 4]; Buffer.BlockCopy(v, 0, b, 0, b.Length); return b; }
    /// <summary>
    /// Bytes are read back in platform byte order, and any trailing bytes beyond a multiple of four
    /// are ignored.
    /// </summary>
    private static float[] FromBytes(byte[] b) { var v = new float[b.Length / 4]; Buffer.BlockCopy(b, 0, v, 0, b.Length); return v; }
}
