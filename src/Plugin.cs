/*
 * Replaces item names in container sign lists with names in a configured language. Awake binds the
 * language setting and passes the processor type to ChestFill. It then finds the single method on
 * the processor's nested types that takes an ItemData and returns a string, and patches it with
 * NameSelectorPostfix. Start, or else the first Translate call, fills two lookups once: overrides
 * from a names file in the BepInEx config folder and the chosen column of the game's localization
 * CSV assets. Each translated name is cached under the original text it replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LocalizedContainerSigns
{
    /// <summary>
    /// The soft dependency lets the plugin load without ContainerSigns, and orders it after that
    /// plugin when it is present, so the processor type can already be found in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ContainerSignsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.LocalizedContainerSigns";
        public const string Name = "Localized Container Signs";
        public const string Version = "1.1.1";

        private const string ContainerSignsGuid = "ArgusMagnus.ServersideQoL.ContainerSigns";
        internal const string ProcessorType = "ServersideQoL.ContainerSigns.ContainerAndSignProcessor";
        private const string NamesFileName = "elralix.LocalizedContainerSigns.names.txt";

        internal static ManualLogSource Log;
        // Исходный текст ServersideQoL → готовое имя предмета.
        private static readonly Dictionary<string, string> NameCache = new Dictionary<string, string>();
        private static ConfigEntry<string> _language;
        private static string _namesPath;
        private static Dictionary<string, string> _translations;
        private static Dictionary<string, string> _overrides;
        private static bool _patched;

        private void Awake()
        {
            Log = Logger;
            _language = Config.Bind("General", "Language", "Russian",
                "Язык названий предметов на табличках сундуков: имя столбца из файлов локализации игры (Russian, English, Ukrainian, German …). Применяется после перезапуска.");
            _namesPath = Path.Combine(Paths.ConfigPath, NamesFileName);

            var harmony = new Harmony(Guid);
            var processor = AccessTools.TypeByName(ProcessorType);
            // ChestFill is set up independently, so it still patches the fill line even when no
            // name selector is found below.
            ChestFill.Init(Config, harmony, processor);
            var method = FindNameSelector();
            if (method == null)
            {
                Log.LogWarning("ServersideQoL.ContainerSigns не найден или изменился (нет выбора имени предмета для списка содержимого); названия не переводятся.");
                return;
            }
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), nameof(NameSelectorPostfix)));
            Log.LogInfo("Названия на табличках сундуков: язык " + _language.Value + ", патч " + method.DeclaringType?.Name + "." + method.Name + ".");
            _patched = true;
        }

        // Локализация загружается в Start, а не в Awake.
        private void Start()
        {
            // Without the name patch nothing would use the lookups, so loading is skipped.
            if (!_patched) return;
            try
            {
                EnsureLoaded();
                Log.LogInfo("Пример: Wood → " + Translate("Wood", "$item_wood") + ", TrophyDeer → " + Translate("TrophyDeer", "$item_trophy_deer") + ".");
            }
            catch (Exception ex)
            {
                Log.LogError("Ошибка загрузки названий: " + ex);
            }
        }

        private static MethodInfo FindNameSelector()
        {
            var processor = AccessTools.TypeByName(ProcessorType);
            if (processor == null) return null;
            // Matches by signature only: instance or static methods declared on nested types that
            // return string and take one ItemData. The method name is not checked.
            var candidates = processor.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .Where(m => m.ReturnType == typeof(string))
                .Where(m => { var pp = m.GetParameters(); return pp.Length == 1 && pp[0].ParameterType == typeof(ItemDrop.ItemData); })
                .ToList();
            // Only a single candidate is patched. When there are several they are listed in the
            // log and none is chosen.
            if (candidates.Count != 1)
            {
                if (candidates.Count > 1) Log.LogWarning("Найдено несколько подходящих методов: " + string.Join(", ", candidates.Select(m => m.Name)) + ".");
                return null;
            }
            return candidates[0];
        }

        private static void NameSelectorPostfix(ItemDrop.ItemData __0, ref string __result)
        {
            if (__0 == null || string.IsNullOrEmpty(__result)) return;
            try
            {
                // The cache is keyed by the original text and never cleared, so items with the
                // same original text get the translation computed for the first of them.
                if (NameCache.TryGetValue(__result, out var cached)) { __result = cached; return; }
                // Without a drop prefab the original text is used as the prefab name, both for the
                // override lookup and as the final fallback.
                string prefab = __0.m_dropPrefab != null ? __0.m_dropPrefab.name : __result;
                string name = Translate(prefab, __0.m_shared?.m_name);
                NameCache[__result] = name;
                __result = name;
            }
            catch (Exception ex)
            {
                // On failure the original text is kept and nothing is cached for it.
                Log.LogError("Ошибка перевода названия '" + __result + "': " + ex);
            }
        }

        // Приоритет: собственный файл → токен без $ из файлов локализации игры → Localization игры → имя префаба.
        private static string Translate(string prefabName, string token)
        {
            EnsureLoaded();
            if (_overrides.TryGetValue(prefabName, out var custom)) return custom;
            if (string.IsNullOrEmpty(token)) return prefabName;
            // Game tokens start with "$" and the CSV keys don't, so "$item_wood" is looked up as
            // "item_wood". An empty stored value is passed over.
            if (token.StartsWith("$") && _translations.TryGetValue(token.Substring(1), out var reference) && reference.Length > 0) return reference;
            string localized = Localization.instance?.Localize(token);
            // Results beginning with "[" or "$" are not accepted, and the prefab name is returned
            // instead.
            if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("[") && !localized.StartsWith("$")) return localized;
            return prefabName;
        }

        private static void EnsureLoaded()
        {
            // Runs once: _translations becomes non-null on the first call even if reading fails
            // and it stays empty, so later calls never retry.
            if (_translations != null) return;
            _overrides = LoadOverrides();
            _translations = new Dictionary<string, string>();
            try
            {
                // Assets are read in order into one map, so a key present in several assets takes
                // its value from the last one.
                foreach (var asset in LocalizationAssets())
                    ReadColumn(asset, _language.Value, _translations);
            }
            catch (Exception ex)
            {
                Log.LogError("Не удалось прочитать локализацию игры: " + ex);
            }
            if (_translations.Count == 0)
                Log.LogWarning("Язык '" + _language.Value + "' не найден в файлах локализации игры; используются собственные названия из " +
                    NamesFileName + " и локализация сервера.");
            else
                Log.LogInfo("Загружено строк локализации '" + _language.Value + "': " + _translations.Count + ", собственных названий: " + _overrides.Count + ".");
        }

        // Текстовые ресурсы из настроек локализации игры (Localization.m_localizationSettings).
        private static IEnumerable<TextAsset> LocalizationAssets()
        {
            _ = Localization.instance;
            // The settings object comes from a private static field, and its Localizations list
            // from a field or, failing that, a property. Any missing step yields no assets.
            object settings = AccessTools.Field(typeof(Localization), "m_localizationSettings")?.GetValue(null);
            if (settings == null) yield break;
            var traverse = Traverse.Create(settings);
            var list = (traverse.Field("Localizations").GetValue() ?? traverse.Property("Localizations").GetValue()) as System.Collections.IEnumerable;
            if (list == null) yield break;
            foreach (var item in list)
                if (item is TextAsset asset && asset != null) yield return asset;
        }

        // Первый столбец — ключ, остальные — языки.
        internal static void ReadColumn(TextAsset asset, string language, Dictionary<string, string> into)
        {
            var rows = SplitCsv(asset.text);
            if (rows.Count == 0) return;
            // Header cells are trimmed and compared exactly, so the setting must match the column
            // name including case. If nothing matches, the map is left unchanged.
            int column = rows[0].FindIndex(header => StripQuotes(header).Trim() == language);
            if (column < 0) return;
            foreach (var row in rows.Skip(1))
            {
                if (row.Count == 0 || row[0].Length == 0 || row[0].StartsWith("//")) continue;
                // A row shorter than the column gives an empty value, which then falls back to the
                // second cell. For example, the row "key,Wood" under the header
                // "key,English,Russian" yields Wood.
                string v = row.Count > column ? row[column].Trim() : "";
                if (v.Length == 0 && row.Count > 1) v = row[1].Trim(); // пусто — берётся первый язык
                // Later rows and assets overwrite earlier values for the same key. A row with only
                // a key stores an empty value.
                into[row[0]] = v;
            }
        }

        // Снимает внешние кавычки.
        private static string StripQuotes(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        // Разбор CSV с кавычками и запятыми; ячейки в кавычках могут быть многострочными.
        internal static List<List<string>> SplitCsv(string text)
        {
            // A quote toggles quoted mode, and a doubled quote inside quotes adds one quote;
            // commas and newlines split only outside quotes. For a,"b,""c""" followed by a newline
            // and d, the rows are [a | b,"c"] and [d].
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (c == ',' && !quoted) { row.Add(cell.ToString()); cell.Length = 0; }
                else if (c == '\n' && !quoted) { row.Add(cell.ToString().TrimEnd('\r')); cell.Length = 0; rows.Add(row); row = new List<string>(); }
                else cell.Append(c);
            }
            // Text without a final newline still yields its last row, while a trailing newline
            // adds no empty row.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }

        private static Dictionary<string, string> LoadOverrides()
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(_namesPath))
                {
                    // A missing file is created as a commented template in UTF-8 without BOM, and
                    // no overrides apply on this run.
                    File.WriteAllText(_namesPath,
                        "# Собственные названия предметов для табличек сундуков ServersideQoL.\n" +
                        "# Формат: ИмяПрефаба = Название, по одному на строку. Пример:\n" +
                        "# BoneFragments = Кости\n" +
                        "# Применяется после перезапуска сервера.\n", new System.Text.UTF8Encoding(false));
                    return result;
                }
                foreach (var line in File.ReadAllLines(_namesPath, System.Text.Encoding.UTF8))
                {
                    string s = line.Trim();
                    if (s.Length == 0 || s[0] == '#') continue;
                    // Only the first "=" splits the line, so a value may itself contain "=". A
                    // line starting with "=" has no key and is logged like one without "=".
                    int eq = s.IndexOf('=');
                    if (eq <= 0) { Log.LogWarning(NamesFileName + ": строка без '=' пропущена: " + s); continue; }
                    string key = s.Substring(0, eq).Trim(), value = s.Substring(eq + 1).Trim();
                    // Empty keys or values are dropped without a message, and a repeated key keeps
                    // its last value.
                    if (key.Length > 0 && value.Length > 0) result[key] = value;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Не удалось прочитать " + NamesFileName + ": " + ex);
            }
            return result;
        }
    }
}
