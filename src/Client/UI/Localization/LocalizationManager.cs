/*
 * Loads flat string tables from StreamingAssets at startup and serves them by key. A persistent
 * instance is created after the first scene loads, and its Start runs LoadAll. LoadAll fills
 * _fallback from en.json, fills _strings for the active language, then sets IsReady and raises
 * LanguageLoaded. Get reads _strings, then _fallback, then returns the key itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using VelteDor.Client.UI;

namespace VelteDor.Client.UI.Localization
{
    /// <summary>
    /// Loads the active language JSON from StreamingAssets/lang/&lt;code&gt;.json. Values are
    /// sanitized (rich-text tags stripped) and resolved through a per-process dictionary.
    /// Reload() re-fetches after a language change so existing texts pick up the new strings.
    /// </summary>
    public class LocalizationManager : MonoBehaviour
    {
        /// <summary>
        /// Checked against the downloaded text's character count. A larger file is ignored and
        /// leaves its dictionary as it was.
        /// </summary>
        const int MaxFileBytes = 1024 * 1024;
        /// <summary>
        /// Strips anything shaped like a tag with up to 64 characters between the brackets, so
        /// "&lt;b&gt;Dock&lt;/b&gt;" becomes "Dock".
        /// </summary>
        static readonly Regex _tagStrip = new Regex("<[^>]{0,64}>", RegexOptions.Compiled);
        static readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> _fallback = new Dictionary<string, string>(StringComparer.Ordinal);

        static LocalizationManager _instance;
        static bool _ready;

        public static LocalizationManager Instance => _instance;
        public static bool IsReady => _ready;
        public static event Action LanguageLoaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (_instance != null)
            {
                return;
            }

            var go = new GameObject("LocalizationManager");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LocalizationManager>();
        }

        private void Start()
        {
            StartCoroutine(LoadAll());
        }

        private IEnumerator LoadAll()
        {
            var lang = GameSettings.Language;
            // English is loaded into _fallback first, so Get has a second source for keys the
            // active language lacks.
            yield return LoadFile("en", _fallback);
            if (lang != "en")
            {
                yield return LoadFile(lang, _strings);
            }
            else
            {
                // For English the same entries are copied into _strings, so both dictionaries hold
                // the English table.
                foreach (var kv in _fallback)
                {
                    _strings[kv.Key] = kv.Value;
                }
            }

            _ready = true;
            LanguageLoaded?.Invoke();
        }

        private IEnumerator LoadFile(string code, Dictionary<string, string> target)
        {
            // UnityWebRequest can read StreamingAssets even on platforms such as Android, where
            // they are packed inside an archive.
            var path = System.IO.Path.Combine(Application.streamingAssetsPath, "lang", code + ".json");
            using (var req = UnityWebRequest.Get(path))
            {
                yield return req.SendWebRequest();
                // A failed request leaves the target dictionary untouched, so Get falls back to
                // English or returns the key.
                if (req.result == UnityWebRequest.Result.Success)
                {
                    var json = req.downloadHandler.text;
                    if (json.Length <= MaxFileBytes)
                    {
                        ParseInto(json, target);
                    }
                }
            }
        }

        private static void ParseInto(string json, Dictionary<string, string> target)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            // Hand-rolled parser: extract top-level "key": "value" pairs. The format is flat by design.
            var matches = Regex.Matches(json, "\"((?:[^\\\\\"]|\\\\.)*?)\"\\s*:\\s*\"((?:[^\\\\\"]|\\\\.)*?)\"",
                RegexOptions.Singleline | RegexOptions.Compiled);
            // Every quoted key followed by a colon and a quoted string value is taken, wherever it
            // appears. Pairs with non-string values do not match, and a repeated key keeps its
            // last value.
            foreach (Match m in matches)
            {
                var key = Unescape(m.Groups[1].Value);
                var value = Sanitize(Unescape(m.Groups[2].Value));
                target[key] = value;
            }
        }

        private static string Unescape(string s)
        {
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\/", "/");
        }

        private static string Sanitize(string s)
        {
            return _tagStrip.Replace(s, string.Empty);
        }

        /// <summary>Returns the localized string for <paramref name="key"/>, falling back to English then to the key itself.</summary>
        public static string Get(string key)
        {
            // Lookup is ordinal and case-sensitive. A key found in neither table comes back
            // unchanged and shows on screen as the key text.
            if (_strings.TryGetValue(key, out var v))
            {
                return v;
            }

            if (_fallback.TryGetValue(key, out v))
            {
                return v;
            }

            return key;
        }

        public static void Reload()
        {
            if (_instance == null)
            {
                return;
            }

            // Only _strings is cleared. _fallback keeps its entries until LoadAll overwrites them
            // from en.json, and IsReady stays false until LanguageLoaded fires again.
            _ready = false;
            _strings.Clear();
            _instance.StartCoroutine(_instance.LoadAll());
        }
    }
}
