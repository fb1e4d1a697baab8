// Replacement for the maker's framework ZalraRia.Cyribex.Crucible: per-product translations parsed from JSON with English fallback.
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        public static IReadOnlyList<string> Supported { get; } =
            new[] { "English", "Spanish", "Chinese", "Russian", "French", "German", "Korean" };
    }

    public sealed class ProductTranslations
    {
        public ProductTranslations(string productKey, IReadOnlyDictionary<string, string> languageToJson)
        {
            if (string.IsNullOrWhiteSpace(productKey)) throw new ArgumentException("Product key is blank.", nameof(productKey));
            ProductKey = productKey; LanguageToJson = languageToJson ?? throw new ArgumentNullException(nameof(languageToJson));
        }
        public string ProductKey { get; }
        public IReadOnlyDictionary<string, string> LanguageToJson { get; }
    }

    public sealed class TranslationTable
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages;
        internal TranslationTable(Dictionary<string, Dictionary<string, string>> languages) => this.languages = languages;

        public string Text(string key, string language)
        {
            if (key == null) return null;
            if (language != null && languages.TryGetValue(language, out var table) && table.TryGetValue(key, out var text)) return text;
            return languages.TryGetValue("English", out var english) && english.TryGetValue(key, out var fallback) ? fallback : null;
        }

        internal void Clear() => languages.Clear();
    }

    public sealed class CyribexTranslations : IDisposable
    {
        private static readonly Dictionary<string, CyribexTranslations> registered = new Dictionary<string, CyribexTranslations>();
        private readonly string owner;
        private CyribexTranslations(string owner, TranslationTable table) { this.owner = owner; Translations = table; }
        public TranslationTable Translations { get; }
        private bool disposed;

        // Each language's JSON is one flat object of key → text; a language that does not parse is logged and left out.
        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, ManualLogSource logger = null)
        {
            if (metadata == null || translations == null) throw new ArgumentNullException();
            var languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in translations.LanguageToJson)
            {
                try
                {
                    var table = JsonSerializer.Deserialize<Dictionary<string, string>>(pair.Value ?? "")
                        ?? throw new JsonException("The document is null.");
                    languages[pair.Key] = new Dictionary<string, string>(table, StringComparer.Ordinal);
                }
                catch (JsonException error)
                {
                    (logger ?? Shared.Log).LogError($"{translations.ProductKey}: {pair.Key} translations ignored: {error.Message}");
                }
            }
            var owner = metadata.GUID + "/" + translations.ProductKey;
            if (registered.TryGetValue(owner, out var old)) old.Dispose();
            var result = new CyribexTranslations(owner, new TranslationTable(languages));
            registered[owner] = result;
            return result;
        }

        // The tables are loaded whole at Register, so there is nothing to poll per frame.
        public void Update() { }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Translations.Clear();
            if (registered.TryGetValue(owner, out var live) && live == this) registered.Remove(owner);
        }
    }
}
