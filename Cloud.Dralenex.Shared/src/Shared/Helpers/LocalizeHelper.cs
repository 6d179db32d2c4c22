/*
 * Localizes dotted resource keys from JSON language files and renders them as Handlebars templates
 * filled with caller data. The static constructor loads every file under Languages, keyed by its
 * lowercased file name without extension. Localize picks the file for the current UI culture's
 * two-letter language, falling back to "it", walks the key's segments through the JSON and
 * compiles the string it finds. Compiled templates are cached for each dictionary and language,
 * and any failure or missing text returns the key itself.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using HandlebarsDotNet;

namespace Cloud.Dralenex.Shared.Shared.Helpers;
public static class LocalizeHelper
{
    // One template cache for each dictionary of language files, so a dictionary never gets another's text.
    private static readonly ConditionalWeakTable<Dictionary<string, JsonNode>, ConcurrentDictionary<string, HandlebarsTemplate<object, object>>> _templateCaches = new();

    private static readonly Dictionary<string, JsonNode> _languageFiles = [];

    private const string _defaultLanguage = "it";

    static LocalizeHelper()
    {
        // This path is resolved against the current working directory. Without that directory no
        // files load, and every key comes back unchanged.
        if (Directory.Exists("Languages"))
        {
            var _files = Directory.GetFiles("Languages");
            foreach (var _file in _files)
            {
                var _node = JsonNode.Parse(File.ReadAllText(_file), default, new() { AllowTrailingCommas = true });
                _languageFiles.Add(Path.GetFileNameWithoutExtension(_file).ToLower(), _node!);
            }
        }
    }

    public static string? Localize(string resourceKey, object? data = null) =>
        Localize(_languageFiles, resourceKey, data);

    public static string? Localize(Dictionary<string, JsonNode> _languageFiles, string resourceKey, object? data = null)
    {
        if (_languageFiles.Count == 0) return resourceKey;
        if (resourceKey is null) return null;
        try
        {
            var _language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();

            // Within the dictionary's own cache, a template is keyed by language and key.
            var _templateCache = _templateCaches.GetValue(_languageFiles, _ => new());
            var _templateKey = $"{_language}.{resourceKey}";
            if (_templateCache.ContainsKey(_templateKey))
            {
                return _templateCache[_templateKey].Invoke(data!, null!);
            }

            // If the language is missing and there is no "it" file, a KeyNotFoundException is
            // thrown, which the catch turns into the key.
            JsonNode? _node = _languageFiles.ContainsKey(_language) ? _languageFiles[_language] : _languageFiles[_defaultLanguage];
            var _segments = resourceKey.Split('.');
            
            // For example, "mail.subject" reads node["mail"]["subject"]. A missing segment yields
            // null and stops the walk.
            foreach (var _segment in _segments) { if (_node is null) break; _node = _node[_segment]; }
            var _source = (string?)_node;

            if (string.IsNullOrEmpty(_source))
            {
               return resourceKey;
            }
            var _template = Handlebars.Compile(_source);
            if (!_templateCache.ContainsKey(_templateKey))
            {
                _templateCache.TryAdd(_templateKey, _template);
            }
            return _template(data!, null!);

        }
        catch
        {
            return resourceKey;
        }   
    }
}
