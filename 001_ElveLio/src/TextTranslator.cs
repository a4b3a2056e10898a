/*
 * Swaps translations into game text components found by reflection and keeps per-component state
 * so the game can still read back its own text. Install resolves the component types, then passes
 * the runtime and log to TextPatcher. Translate takes a component's current text and strips
 * transparent color tags before looking it up. It then finds a translation or requests one from
 * the runtime, and records hits and font changes in a weak per-component table. RefreshPending
 * walks targets the request stabilizer still holds, reads and rewrites their text with the
 * display-access counter raised, and keeps a TMP reveal color across the rewrite. Texts inside
 * input fields are found by walking the transform hierarchy and are dropped from refresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace ElveLio
{
    internal static class TextTranslator
    {
        /// <summary>
        /// Assembly-qualified names; ResolveTypes tries Type.GetType first, then searches loaded
        /// assemblies for the part before the first comma.
        /// </summary>
        private static readonly string[] TargetTypeNames =
        {
            "UnityEngine.UI.Text, UnityEngine.UI",
            "TMPro.TMP_Text, Unity.TextMeshPro",
            "SuperTextMesh, Assembly-CSharp",
        };

        /// <summary>
        /// Types found from TargetTypeNames, without duplicates, cleared and rebuilt on each
        /// Install.
        /// </summary>
        private static readonly List<Type> ResolvedTypes = new List<Type>();

        /// <summary>
        /// Keyed by the component object itself; the weak table lets an entry go when its component
        /// is collected, so nothing here removes entries.
        /// </summary>
        private static readonly ConditionalWeakTable<object, SlotState> Slots = new ConditionalWeakTable<object, SlotState>();

        /// <summary>
        /// Translate reports each observed text here, RefreshPending walks its pending targets, and
        /// FlushStableRequests drains the texts it returns from Flush.
        /// </summary>
        internal static TextRequestStabilizer Requests = new TextRequestStabilizer();

        /// <summary>
        /// Per-thread nesting count of this class's own reads and writes of a component's text;
        /// while above zero, GetGameText returns the displayed text unchanged.
        /// </summary>
        [ThreadStatic]
        private static int _displayAccessDepth;

        private static readonly string[] InputFieldTypeNames =
        {
            "UnityEngine.UI.InputField, UnityEngine.UI",
            "TMPro.TMP_InputField, Unity.TextMeshPro",
        };

        /// <summary>
        /// Used as a weak set, with each component stored as its own value; only positive answers
        /// are kept, so a component that is not in an input field is checked again on every call.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> InputFieldTexts = new ConditionalWeakTable<object, object>();

        /// <summary>
        /// Reflection lookups per runtime type, including null results, so each type is inspected
        /// only once.
        /// </summary>
        private static readonly Dictionary<Type, HierarchyAccessors> HierarchyAccessorsCache = new Dictionary<Type, HierarchyAccessors>();

        private static BridgeRuntime _runtime;
        private static ManualLogSource _log;
        private static bool _resolvedReported;
        private static int _revealReports;
        private static int _restoreReports;
        /// <summary>
        /// Parallel to InputFieldTypeNames; a null slot means that type was not found yet and is
        /// searched again by ResolveInputFieldTypes.
        /// </summary>
        private static readonly Type[] InputFieldTypes = new Type[InputFieldTypeNames.Length];

        internal static bool IsDisplayAccess
        {
            get
            {
                return _displayAccessDepth > 0;
            }
        }

        /// <summary>
        /// A null argument keeps the earlier value, so calling again with nulls still re-resolves
        /// types and reinstalls the patcher with the stored runtime and log.
        /// </summary>
        public static void Install(BridgeRuntime runtime, ManualLogSource log)
        {
            _runtime = runtime ?? _runtime;
            _log = log ?? _log;
            ResolveTypes();
            TextPatcher.Install(_runtime, _log);
        }

        /// <summary>
        /// A flushed text that already has a dynamic translation is skipped; any other is requested
        /// under the runtime's hash of the text.
        /// </summary>
        internal static void FlushStableRequests(BridgeRuntime runtime)
        {
            foreach (string text in Requests.Flush())
            {
                if (!runtime.TryGetDynamicTranslation(text, out _, out _))
                {
                    runtime.Request(runtime.HashId(text), text);
                }
            }
        }

        /// <summary>
        /// Falls back to the plugin's runtime when Install has not stored one, and is 0 when
        /// neither exists.
        /// </summary>
        internal static int TranslationRevision
        {
            get
            {
                BridgeRuntime runtime = _runtime ?? ObmerexPlugin.Runtime;
                if (runtime == null)
                {
                    return 0;
                }

                return runtime.TranslationRevision;
            }
        }

        /// <summary>
        /// A target is cancelled in the stabilizer when it is an input field text, lacks a public
        /// writable text property, or throws during refresh, so one failing component does not stop
        /// the loop.
        /// </summary>
        internal static void RefreshPending()
        {
            BridgeRuntime runtime = _runtime ?? ObmerexPlugin.Runtime;
            if (runtime == null)
            {
                return;
            }

            foreach (object target in Requests.PendingTargets())
            {
                try
                {
                    if (IsInputFieldText(target))
                    {
                        Requests.Cancel(target);
                        continue;
                    }

                    PropertyInfo property = target.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                    if (property == null || !property.CanWrite)
                    {
                        Requests.Cancel(target);
                        continue;
                    }

                    RefreshComponent(runtime, target, property);
                }
                catch (Exception)
                {
                    Requests.Cancel(target);
                }
            }
        }

        /// <summary>
        /// Reads the shown text, maps a shown translation back to the game's text through
        /// GetGameText, and translates that. It writes only when the result differs ordinally, and
        /// marks the slot as displayed whether or not it wrote.
        /// </summary>
        private static void RefreshComponent(BridgeRuntime runtime, object instance, PropertyInfo property)
        {
            string current;
            // IsDisplayAccess is true during this read; GetGameText on the next step runs after
            // the decrement, so it can map the shown translation back to the game text.
            _displayAccessDepth++;
            try
            {
                current = property.GetValue(instance, null) as string;
            }
            finally
            {
                _displayAccessDepth--;
            }

            string translated = Translate(runtime, instance, GetGameText(instance, current));
            if (!string.Equals(translated, current, StringComparison.Ordinal))
            {
                // Captured before the write and handed to RestoreRevealColor afterwards, so a TMP
                // reveal color in the old vertex colors is set again as the component color;
                // non-TMP types get null and nothing is restored.
                object revealColor = CaptureRevealColor(instance, instance.GetType());
                // IsDisplayAccess also reads true during this write; the finally keeps the count
                // balanced if the setter throws.
                _displayAccessDepth++;
                try
                {
                    property.SetValue(instance, translated, null);
                }
                finally
                {
                    _displayAccessDepth--;
                }

                RestoreRevealColor(instance, instance.GetType(), revealColor);
            }

            TranslationWasDisplayed(instance);
        }

        /// <summary>
        /// Calls Applied only for a component whose slot holds a translation; components Translate
        /// never saw are ignored.
        /// </summary>
        internal static void TranslationWasDisplayed(object instance)
        {
            if (instance != null && Slots.TryGetValue(instance, out SlotState state) && state.Translation != null)
            {
                Requests.Applied(instance, state.Original);
            }
        }

        /// <summary>
        /// Returns the text to show: the slot's translation when one is known, else the input
        /// unchanged. Lookup uses the normalized text, so "&lt;color=#FFFFFF00&gt;Hi&lt;/color&gt;"
        /// and "Hi" share one id. With the tagged form, fadingText is true and is passed to
        /// Observe.
        /// </summary>
        internal static string Translate(BridgeRuntime runtime, object instance, string current)
        {
            // Creates the slot on first sight of a component.
            SlotState state = Slots.GetValue(instance, _ => new SlotState());
            if (string.IsNullOrEmpty(current))
            {
                // Empty or null input clears the slot but still reports to the stabilizer;
                // GameText keeps the raw value so GetGameText can return it.
                state.GameText = current;
                Requests.Observe(instance, current);
                state.Original = null;
                state.Id = null;
                state.Translation = null;
                return current;
            }

            state.GameText = current;
            string normalized = NormalizeForLookup(current);
            // True only when normalization removed something, which happens only when a
            // transparent color tag is present and stripping left non-empty text.
            bool fadingText = !string.Equals(normalized, current, StringComparison.Ordinal);
            bool isKnown = runtime.TryGetDynamicTranslation(normalized, out string knownTranslation, out string knownKey);
            // A dynamic match whose hash is on the ignore list is treated as unknown, so it
            // reaches Observe as unknown and can be requested below.
            if (isKnown && runtime.IsIgnored(runtime.HashId(normalized)))
            {
                isKnown = false;
            }

            // A null result clears the slot and shows the game text as is, though font spacing and
            // override are still applied.
            if (Requests.Observe(instance, normalized, fadingText || isKnown, !isKnown) == null)
            {
                state.Original = null;
                state.Id = null;
                state.Translation = null;
                ApplyFontIfNeeded(runtime, state, instance);
                return current;
            }

            // Id and cached translation reset only when the normalized text changes, so repeated
            // calls with the same text skip rehashing and keep the stored translation.
            if (!string.Equals(state.Original, normalized, StringComparison.Ordinal))
            {
                state.Original = normalized;
                state.Id = runtime.HashId(normalized);
                state.Translation = null;
            }

            // The runtime's table by id wins; the dynamic match is used only when the id has no
            // entry.
            bool hasTranslation = runtime.TryGetTranslation(state.Id, out string translation);
            if (!hasTranslation && isKnown)
            {
                translation = knownTranslation;
            }

            // With neither source, a request is sent on every call that reaches here.
            if (!hasTranslation && !isKnown)
            {
                state.Translation = null;
                runtime.Request(state.Id, normalized);
            }

            // Only a changed translation updates the slot and may record a hit. No hit is recorded
            // when the translation equals the raw input. Under a dynamic key, one is also skipped
            // when that key was the last recorded for this slot; without a key, state.Id is
            // recorded on each change.
            if (translation != null && !string.Equals(state.Translation, translation, StringComparison.Ordinal))
            {
                state.Translation = translation;
                string recordedKey = knownKey ?? state.Id;
                if (!string.Equals(translation, current, StringComparison.Ordinal) && (knownKey == null || state.HitKey != recordedKey))
                {
                    runtime.RecordHit(recordedKey, translation);
                    state.HitKey = recordedKey;
                }
            }

            ApplyFontIfNeeded(runtime, state, instance);
            // Falls back to the raw input, not the normalized text, so tags stay when nothing is
            // found.
            return state.Translation ?? current;
        }

        /// <summary>
        /// Maps a displayed translation back to the game's text for game-side reads. This happens
        /// only outside display access, when the slot has a translation and the displayed string
        /// equals it exactly. Example: with translation "Bonjour" and GameText "Hello", "Bonjour"
        /// gives "Hello" and "Hi" gives "Hi".
        /// </summary>
        internal static string GetGameText(object instance, string displayed)
        {
            if (!IsDisplayAccess && instance != null && Slots.TryGetValue(instance, out SlotState state) && state.Translation != null && string.Equals(displayed, state.Translation, StringComparison.Ordinal))
            {
                return state.GameText ?? displayed;
            }

            return displayed;
        }

        /// <summary>
        /// Once a transparent color tag is found, every &lt;...&gt; tag is removed and the text
        /// between tags kept; an unclosed '&lt;' and the rest after it stay as is. Example:
        /// "&lt;b&gt;&lt;color=#FF000000&gt;Go&lt;/color&gt;&lt;/b&gt;" becomes "Go". If nothing
        /// remains, the original text is returned.
        /// </summary>
        private static string NormalizeForLookup(string text)
        {
            if (string.IsNullOrEmpty(text) || !HasTransparentColorTag(text))
            {
                return text;
            }

            StringBuilder builder = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                int open = text.IndexOf('<', i);
                if (open < 0)
                {
                    builder.Append(text, i, text.Length - i);
                    break;
                }

                builder.Append(text, i, open - i);
                int close = text.IndexOf('>', open + 1);
                if (close < 0)
                {
                    builder.Append(text, open, text.Length - open);
                    break;
                }

                i = close + 1;
            }

            string result = builder.ToString();
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            return text;
        }

        /// <summary>
        /// Case-insensitive search for a color tag with eight characters ending in "00":
        /// "#FF000000" matches, six-digit "#FF0000" does not. Only length and the last two
        /// characters are checked, and the search stops at the first tag with no closing '&gt;'.
        /// </summary>
        private static bool HasTransparentColorTag(string text)
        {
            int index = 0;
            while (true)
            {
                index = text.IndexOf("<color=#", index, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }

                int colorStart = index + "<color=#".Length;
                int close = text.IndexOf('>', colorStart);
                if (close < 0)
                {
                    break;
                }

                string rgba = text.Substring(colorStart, close - colorStart);
                if (rgba.Length == 8 && rgba.EndsWith("00", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                index = close + 1;
            }

            return false;
        }

        /// <summary>
        /// Spacing is applied only when non-zero, and spacing and font each at most once per slot;
        /// these flags are not cleared when Translate clears the slot. BakeForText runs again each
        /// time the slot's translation differs from the last one baked.
        /// </summary>
        private static void ApplyFontIfNeeded(BridgeRuntime runtime, SlotState state, object instance)
        {
            if (runtime.FontSpacing != 0 && !state.SpacingApplied)
            {
                state.SpacingApplied = true;
                FontOverride.ApplySpacing(instance, runtime.FontSpacing, _log);
            }

            if (runtime.OverrideFont)
            {
                if (!state.FontApplied)
                {
                    state.FontApplied = true;
                    FontOverride.Apply(instance, runtime.FontFamily, runtime.FontPath, runtime.FontCollectionIndex, _log);
                }

                if (state.Translation != null && !string.Equals(state.BakedTranslation, state.Translation, StringComparison.Ordinal))
                {
                    state.BakedTranslation = state.Translation;
                    FontOverride.BakeForText(state.Translation, _log);
                }
            }
        }

        /// <summary>
        /// For TMP types only, reads the vertex color at each character's vertexIndex in its
        /// material's colors32. It skips the component's base color and fully transparent colors,
        /// and returns the most frequent remaining color object. On a tie, the entry enumerated
        /// first wins. Null when a member is missing or anything throws.
        /// </summary>
        internal static object CaptureRevealColor(object instance, Type type)
        {
            if (!IsTmp(type))
            {
                return null;
            }

            try
            {
                string baseKey = ColorKey(ReadMember(instance, "color"));
                object textInfo = ReadMember(instance, "textInfo");
                if (!(ReadMember(textInfo, "meshInfo") is Array meshInfos) || !(ReadMember(textInfo, "characterInfo") is Array characters) || baseKey == null)
                {
                    return null;
                }

                if (!(ReadMember(textInfo, "characterCount") is int count))
                {
                    return null;
                }

                Dictionary<string, int> counts = new Dictionary<string, int>();
                Dictionary<string, object> colors = new Dictionary<string, object>();
                // Bounded by both characterCount and the array length, so a count larger than the
                // array cannot index past it.
                for (int i = 0; i < count && i < characters.Length; i++)
                {
                    object character = characters.GetValue(i);
                    if (!(ReadMember(character, "materialReferenceIndex") is int materialIndex))
                    {
                        continue;
                    }

                    if (!(ReadMember(character, "vertexIndex") is int vertexIndex))
                    {
                        continue;
                    }

                    if (materialIndex < 0 || materialIndex >= meshInfos.Length)
                    {
                        continue;
                    }

                    if (!(ReadMember(meshInfos.GetValue(materialIndex), "colors32") is Array colors32) || vertexIndex < 0 || vertexIndex >= colors32.Length)
                    {
                        continue;
                    }

                    object color = colors32.GetValue(vertexIndex);
                    string colorKey = ColorKey(color);
                    if (colorKey == null || colorKey == baseKey)
                    {
                        continue;
                    }

                    object alpha = ReadMember(color, "a");
                    // Colors with alpha byte 0 are skipped, so hidden characters do not count; a
                    // color without a readable alpha is kept.
                    if (alpha != null && ToColorByte(alpha) == 0)
                    {
                        continue;
                    }

                    // seen is 0 for a new key; colors keeps the last object seen for each key.
                    counts.TryGetValue(colorKey, out int seen);
                    counts[colorKey] = seen + 1;
                    colors[colorKey] = color;
                }

                string bestKey = null;
                int bestCount = 0;
                foreach (KeyValuePair<string, int> entry in counts)
                {
                    if (entry.Value > bestCount)
                    {
                        bestCount = entry.Value;
                        bestKey = entry.Key;
                    }
                }

                // Logs only when at least one candidate color was counted.
                if (counts.Count > 0)
                {
                    ReportCapture(baseKey, counts.Count, bestKey, instance);
                }

                if (bestKey == null)
                {
                    return null;
                }

                return colors[bestKey];
            }
            catch (Exception ex)
            {
                ReportCapture("error:" + ex.GetType().Name, -1, null, instance);
                return null;
            }
        }

        /// <summary>
        /// At most 40 reports, never reset here, with the text cut to its first 20 characters.
        /// </summary>
        private static void ReportCapture(string baseKey, int distinct, string captured, object instance)
        {
            if (_revealReports >= 40)
            {
                return;
            }

            _revealReports++;
            string text = ReadMember(instance, "text") as string;
            if (text != null && text.Length > 20)
            {
                text = text.Substring(0, 20);
            }

            _log?.LogInfo("ElveLio reveal #" + _revealReports + ": base=" + (baseKey ?? "null") + " distinct=" + distinct + " captured=" + (captured ?? "none") + " text=\"" + text + "\"");
        }

        /// <summary>
        /// Builds an "r,g,b,a" byte key so float-channel and byte-channel colors compare equal:
        /// channels 1,0,0,1 and 255,0,0,255 both give "255,0,0,255".
        /// </summary>
        private static string ColorKey(object color)
        {
            if (color == null)
            {
                return null;
            }

            try
            {
                return ToColorByte(ReadMember(color, "r")) + "," + ToColorByte(ReadMember(color, "g")) + "," + ToColorByte(ReadMember(color, "b")) + "," + ToColorByte(ReadMember(color, "a"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Floats and doubles are clamped to 0..1, then scaled and rounded: 0.5f gives 127.5, which
        /// rounds to 128. Ints are clamped to 0..255, and any other type gives 0.
        /// </summary>
        private static int ToColorByte(object value)
        {
            if (value is float single)
            {
                return (int)Math.Round(Math.Min(1f, Math.Max(0f, single)) * 255f);
            }

            if (value is double number)
            {
                return (int)Math.Round(Math.Min(1.0, Math.Max(0.0, number)) * 255.0);
            }

            if (value is byte b)
            {
                return b;
            }

            if (!(value is int integer))
            {
                return 0;
            }

            if (integer < 0)
            {
                return 0;
            }

            if (integer > 255)
            {
                return 255;
            }

            return integer;
        }

        /// <summary>
        /// Converts the captured color to the color property's type, sets it, then calls a
        /// parameterless ForceMeshUpdate when the type has one. Failures are logged, not thrown.
        /// </summary>
        internal static void RestoreRevealColor(object instance, Type type, object revealColor)
        {
            if (revealColor == null || !IsTmp(type))
            {
                return;
            }

            try
            {
                PropertyInfo property = type.GetProperty("color", BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.CanWrite)
                {
                    ReportRestore(-1, "no color property");
                    return;
                }

                object color = ToColor(property.PropertyType, revealColor);
                if (color == null)
                {
                    ReportRestore(-1, "no color value");
                    return;
                }

                property.SetValue(instance, color, null);
                type.GetMethod("ForceMeshUpdate", Type.EmptyTypes)?.Invoke(instance, null);
                ReportRestore(1, null);
            }
            catch (Exception ex)
            {
                ReportRestore(-1, ex.GetType().Name);
            }
        }

        /// <summary>
        /// Calls the color type's four-float constructor with byte channels divided by 255:
        /// 255,128,0,255 gives 1, about 0.502, 0, 1. Null when construction fails.
        /// </summary>
        private static object ToColor(Type colorType, object color32)
        {
            if (colorType == null || color32 == null)
            {
                return null;
            }

            try
            {
                return Activator.CreateInstance(colorType, ToColorByte(ReadMember(color32, "r")) / 255f, ToColorByte(ReadMember(color32, "g")) / 255f, ToColorByte(ReadMember(color32, "b")) / 255f, ToColorByte(ReadMember(color32, "a")) / 255f);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// At most 20 reports; touched is 1 on success and -1 on failure.
        /// </summary>
        private static void ReportRestore(int touched, string error)
        {
            if (_restoreReports >= 20)
            {
                return;
            }

            _restoreReports++;
            _log?.LogInfo("ElveLio reveal restore #" + _restoreReports + ": touched=" + touched + (error != null ? " error=" + error : ""));
        }

        /// <summary>
        /// Any type whose full name contains "TMPro", case-sensitive, counts as TMP.
        /// </summary>
        private static bool IsTmp(Type type)
        {
            return type != null && type.FullName != null && type.FullName.IndexOf("TMPro", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// A missing member reads as null, so callers test the result with type patterns instead of
        /// catching.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (!Reflect.TryRead(instance, name, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Runs on every Install; the found-component log and event are sent only the first time
        /// any type resolves.
        /// </summary>
        private static void ResolveTypes()
        {
            ResolvedTypes.Clear();
            foreach (string assemblyQualifiedName in TargetTypeNames)
            {
                Type type = Type.GetType(assemblyQualifiedName) ?? FindLoadedType(assemblyQualifiedName);
                if (type != null && !ResolvedTypes.Contains(type))
                {
                    ResolvedTypes.Add(type);
                }
            }

            if (!_resolvedReported && ResolvedTypes.Count > 0)
            {
                _resolvedReported = true;
                foreach (Type resolvedType in ResolvedTypes)
                {
                    _log?.LogInfo("ElveLio found text component " + resolvedType.FullName);
                    _runtime?.RecordEvent("patch", "\u627E\u5230\u6587\u672C\u7EC4\u4EF6 " + resolvedType.FullName);
                }
            }
        }

        /// <summary>
        /// Ignores the assembly part and returns the first loaded assembly's type with that full
        /// name.
        /// </summary>
        private static Type FindLoadedType(string assemblyQualifiedName)
        {
            string typeName = assemblyQualifiedName.Split(',')[0].Trim();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// The first positive result is stored, so later calls for that component skip the
        /// hierarchy walk.
        /// </summary>
        internal static bool IsInputFieldText(object instance)
        {
            if (instance == null)
            {
                return false;
            }

            if (InputFieldTexts.TryGetValue(instance, out _))
            {
                return true;
            }

            if (!BelongsToInputField(instance))
            {
                return false;
            }

            InputFieldTexts.Add(instance, instance);
            return true;
        }

        /// <summary>
        /// Starts at the component's transform and climbs through parent, checking each level for
        /// any input field type. It returns true at the first match. The walk ends when parent is
        /// null or the type lacks a parent property. It is false when neither input field type is
        /// loaded.
        /// </summary>
        private static bool BelongsToInputField(object instance)
        {
            Type[] types = ResolveInputFieldTypes();
            if (Array.TrueForAll(types, type => type == null))
            {
                return false;
            }

            HierarchyAccessors accessors = AccessorsFor(instance.GetType());
            object transform = accessors.Transform?.GetValue(instance, null);
            while (transform != null)
            {
                HierarchyAccessors transformAccessors = AccessorsFor(transform.GetType());
                foreach (Type type in types)
                {
                    if (type != null && FindComponentOn(transform, transformAccessors, type) != null)
                    {
                        return true;
                    }
                }

                transform = transformAccessors.Parent?.GetValue(transform, null);
            }

            return false;
        }

        /// <summary>
        /// Adapts to GetComponent's parameter: a System.Type is passed as is; otherwise the
        /// parameter type's static From(Type) converts it. Null when there is no GetComponent or
        /// From, or when the call throws.
        /// </summary>
        private static object FindComponentOn(object target, HierarchyAccessors accessors, Type componentType)
        {
            if (accessors.GetComponent == null)
            {
                return null;
            }

            Type parameterType = accessors.GetComponent.GetParameters()[0].ParameterType;
            object searchType;
            if (parameterType == typeof(Type))
            {
                searchType = componentType;
            }
            else
            {
                MethodInfo from = parameterType.GetMethod("From", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Type) }, null);
                if (from == null)
                {
                    return null;
                }

                searchType = from.Invoke(null, new object[] { componentType });
            }

            try
            {
                return accessors.GetComponent.Invoke(target, new[] { searchType });
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static HierarchyAccessors AccessorsFor(Type type)
        {
            if (HierarchyAccessorsCache.TryGetValue(type, out HierarchyAccessors accessors))
            {
                return accessors;
            }

            accessors = new HierarchyAccessors
            {
                Transform = type.GetProperty("transform", BindingFlags.Instance | BindingFlags.Public),
                Parent = type.GetProperty("parent", BindingFlags.Instance | BindingFlags.Public),
                GetComponent = FindComponentMethod(type)
            };
            HierarchyAccessorsCache[type] = accessors;
            return accessors;
        }

        /// <summary>
        /// Prefers GetComponent(System.Type); otherwise keeps the first single-parameter overload
        /// whose parameter type is named "Type", which FindComponentOn converts through From.
        /// </summary>
        private static MethodInfo FindComponentMethod(Type type)
        {
            MethodInfo fallback = null;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.Name != "GetComponent")
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }

                if (parameters[0].ParameterType == typeof(Type))
                {
                    return method;
                }

                if (fallback == null && parameters[0].ParameterType.Name == "Type")
                {
                    fallback = method;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Resolves every input field type, since a game may load both kinds; caches only a found
        /// type, and a type not yet loaded is searched again on each call.
        /// </summary>
        private static Type[] ResolveInputFieldTypes()
        {
            for (int i = 0; i < InputFieldTypeNames.Length; i++)
            {
                if (InputFieldTypes[i] == null)
                {
                    InputFieldTypes[i] = FindLoadedType(InputFieldTypeNames[i]);
                }
            }

            return InputFieldTypes;
        }

        /// <summary>
        /// Reflection handles for climbing a hierarchy; any member is null when the type lacks it.
        /// </summary>
        private sealed class HierarchyAccessors
        {
            public PropertyInfo Transform;
            public PropertyInfo Parent;
            public MethodInfo GetComponent;
        }

        /// <summary>
        /// Per-component record shared by Translate, GetGameText, TranslationWasDisplayed and
        /// ApplyFontIfNeeded.
        /// </summary>
        private sealed class SlotState
        {
            /// <summary>
            /// Last raw text passed to Translate, returned by GetGameText in place of a shown
            /// translation.
            /// </summary>
            public string GameText;
            /// <summary>
            /// Normalized text that Id and Translation belong to; null when the slot is cleared.
            /// </summary>
            public string Original;
            public string Id;
            public string Translation;
            /// <summary>
            /// Key last passed to RecordHit for this slot.
            /// </summary>
            public string HitKey;
            /// <summary>
            /// Last translation passed to BakeForText, so the same text is not baked twice in a
            /// row.
            /// </summary>
            public string BakedTranslation;
            public bool FontApplied;
            public bool SpacingApplied;
        }
    }
}
