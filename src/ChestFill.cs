/*
 * Adds a fill line such as "9/16" to the content list that the ContainerSigns processor writes on
 * container signs. Init binds three config entries and looks up, by reflection, a single
 * string-returning EvaluateMatch method that takes a Regex Match on one of the processor's nested
 * types. It then resolves the chain containerState → GetInventory() → Inventory and patches the
 * method only if every step succeeds. At runtime the postfix reads the inventory through those
 * cached handles and inserts the line that FormatLine builds before the list's closing marker.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace LocalizedContainerSigns
{
    // Заполненность сундука на автотабличке — последняя строка списка содержимого, например
    // "<color=yellow>9/16</color>". Строка добавляется в результат метода EvaluateMatch, который собирает
    // фрагмент списка содержимого, перед его закрывающей меткой.
    internal static class ChestFill
    {
        /// <summary>
        /// The postfix changes only results that begin with ListStart and end with ListEnd, and it
        /// inserts the fill line just before ListEnd.
        /// </summary>
        private const string ListStart = "<i ls></i>";
        private const string ListEnd = "<i le></i>";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _format;
        private static ConfigEntry<string> _separator;

        /// <summary>
        /// Init sets these handles once. When Init returns early they stay null, but the patch is
        /// then never applied, so the postfix never runs without them.
        /// </summary>
        private static FieldInfo _stateField;
        private static MethodInfo _getInventory;
        private static PropertyInfo _inventoryProperty;
        /// <summary>
        /// The postfix and FormatLine share this flag, so at most one error of either kind is
        /// logged for the whole process.
        /// </summary>
        private static bool _errorLogged;

        // Вызывается из Plugin.Awake уже подключённым Harmony с найденным типом процессора.
        internal static void Init(ConfigFile config, Harmony harmony, Type processor)
        {
            _enabled = config.Bind("Fill", "Enabled", true,
                "Показывать заполненность сундука последней строкой списка на автотабличке.");
            _format = config.Bind("Fill", "Format", "<color=yellow>{0}/{1}</color>",
                "Формат строки: {0} — занято ячеек, {1} — всего ячеек, {2} — процент заполнения. " +
                "Допускаются теги TextMeshPro.");
            _separator = config.Bind("Fill", "Separator", "<br>",
                "Разделитель перед строкой заполненности (обычно как ChestSignsContentListSeparator в ServersideQoL).");

            if (!_enabled.Value)
            {
                Plugin.Log.LogInfo("Заполненность сундуков на табличках выключена.");
                return;
            }

            // Exactly one match is required. Zero matches, several matches or a null processor all
            // leave the feature off.
            var candidates = processor == null ? null : processor.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .Where(m => m.Name.Contains("EvaluateMatch") && m.ReturnType == typeof(string))
                .Where(m => { var pp = m.GetParameters(); return pp.Length == 1 && pp[0].ParameterType == typeof(System.Text.RegularExpressions.Match); })
                .ToList();

            if (candidates == null || candidates.Count != 1)
            {
                Plugin.Log.LogWarning("ServersideQoL.ContainerSigns изменился (нет EvaluateMatch); заполненность сундуков не показывается.");
                return;
            }

            // Each lookup depends on the one before it, so a missing field, method or property
            // leaves the rest null. The check below catches all of these, and also an Inventory
            // property of some other type.
            _stateField = AccessTools.Field(candidates[0].DeclaringType, "containerState");
            _getInventory = _stateField == null ? null : AccessTools.Method(_stateField.FieldType, "GetInventory");
            _inventoryProperty = _getInventory == null ? null : AccessTools.Property(_getInventory.ReturnType, "Inventory");
            if (_inventoryProperty == null || _inventoryProperty.PropertyType != typeof(Inventory))
            {
                Plugin.Log.LogWarning("ServersideQoL изменился (нет containerState.GetInventory().Inventory); заполненность сундуков не показывается.");
                return;
            }

            harmony.Patch(candidates[0], postfix: new HarmonyMethod(typeof(ChestFill), nameof(EvaluateMatchPostfix)));
            Plugin.Log.LogInfo("Заполненность сундуков на табличках: формат «" + _format.Value +
                "», патч " + candidates[0].DeclaringType?.Name + "." + candidates[0].Name + ".");
        }

        private static void EvaluateMatchPostfix(object __instance, ref string __result)
        {
            if (__instance == null || __result == null || !__result.StartsWith(ListStart) || !__result.EndsWith(ListEnd))
                return;
            try
            {
                var state = _stateField.GetValue(__instance);
                var inventoryHolder = state == null ? null : _getInventory.Invoke(state, null);
                if (inventoryHolder == null || !(_inventoryProperty.GetValue(inventoryHolder, null) is Inventory inv)) return;
                // Total cells are width × height, for example 4 × 4 = 16. With 9 items the default
                // format gives "<color=yellow>9/16</color>".
                string line = FormatLine(inv.NrOfItems(), inv.GetWidth() * inv.GetHeight(), _format.Value);
                if (line == null) return;
                // Cuts off the trailing ListEnd, appends the separator and the line, then puts
                // ListEnd back so the result still ends with the marker.
                __result = __result.Substring(0, __result.Length - ListEnd.Length) + _separator.Value + line + ListEnd;
            }
            catch (Exception ex)
            {
                if (!_errorLogged) { _errorLogged = true; Plugin.Log.LogError($"Ошибка строки заполненности (дальше не повторяется): {ex}"); }
            }
        }

        internal static string FormatLine(int used, int total, string format)
        {
            // A zero or negative size yields null, and the postfix then leaves the list unchanged.
            if (total <= 0) return null;
            // Math.Round rounds halves to even, so 1 of 8 is 12.5 and becomes 12, while 9 of 16 is
            // 56.25 and becomes 56.
            int percent = (int)Math.Round(100.0 * used / total);
            try
            {
                return string.Format(format, used, total, percent);
            }
            catch (FormatException)
            {
                // A format such as "{3}" throws FormatException, and the line then falls back to
                // plain used/total without tags.
                if (!_errorLogged) { _errorLogged = true; Plugin.Log.LogError("Неверный формат [Fill] Format: «" + format + "»; используется {0}/{1}."); }
                return string.Format("{0}/{1}", used, total);
            }
        }
    }
}
