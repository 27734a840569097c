/*
 * Declares an immutable record grouping a provider preset's name, base URL, model hint and key
 * requirement; records compare by value.
 */
using Clip.Library;

namespace Clip.Ai;

public sealed record ProviderPreset(string Name, string BaseUrl, string ModelHint, bool NeedsKey);
