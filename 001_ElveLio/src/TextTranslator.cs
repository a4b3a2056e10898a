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
        private static readonly string[] TargetTypeNames =
        {
            "UnityEngine.UI.Text, UnityEngine.UI",
            "TMPro.TMP_Text, Unity.TextMeshPro",
            "SuperTextMesh, Assembly-CSharp",
        };

        private static readonly List<Type> ResolvedTypes = new List<Type>();

        private static readonly ConditionalWeakTable<object, SlotState> Slots = new ConditionalWeakTable<object, SlotState>();

        internal static TextRequestStabilizer Requests = new TextRequestStabilizer(null);

        /// <summary>
        /// Per-thread nesting depth of the translator's own reads and writes of the text property;
        /// a counter rather than a flag so nested scopes unwind correctly.
        /// </summary>
        [ThreadStatic]
        private static int _displayAccessDepth;

        private static readonly string[] InputFieldTypeNames =
        {
            "UnityEngine.UI.InputField, UnityEngine.UI",
            "TMPro.TMP_InputField, Unity.TextMeshPro",
        };

        private static readonly ConditionalWeakTable<object, object> InputFieldTexts = new ConditionalWeakTable<object, object>();

        private static readonly Dictionary<Type, HierarchyAccessors> HierarchyAccessorsCache = new Dictionary<Type, HierarchyAccessors>();

        private static BridgeRuntime _runtime;
        private static ManualLogSource _log;
        private static bool _resolvedReported;
        private static int _revealReports;
        private static int _restoreReports;
        private static readonly Type[] _inputFieldTypes = new Type[InputFieldTypeNames.Length];

        internal static bool IsDisplayAccess
        {
            get
            {
                return global::ElveLio.TextTranslator._displayAccessDepth > 0;
            }
        }

        /// <summary>
        /// Null arguments keep the values from an earlier call, so Install can be called again to
        /// re-resolve types without losing the runtime or log.
        /// </summary>
        public static void Install(global::ElveLio.BridgeRuntime runtime, global::BepInEx.Logging.ManualLogSource log)
        {
            global::ElveLio.BridgeRuntime bridgeRuntime = runtime;
            if (bridgeRuntime == null)
            {
                bridgeRuntime = global::ElveLio.TextTranslator._runtime;
            }

            global::ElveLio.TextTranslator._runtime = bridgeRuntime;
            BepInEx.Logging.ManualLogSource manualLogSource = log;
            if (manualLogSource == null)
            {
                manualLogSource = global::ElveLio.TextTranslator._log;
            }

            global::ElveLio.TextTranslator._log = manualLogSource;
            global::ElveLio.TextTranslator.ResolveTypes();
            global::ElveLio.TextPatcher.Install(global::ElveLio.TextTranslator._runtime, global::ElveLio.TextTranslator._log);
        }

        /// <summary>
        /// Sends a request only for flushed texts that have no dynamic translation.
        /// </summary>
        internal static void FlushStableRequests(global::ElveLio.BridgeRuntime runtime)
        {
            foreach (string text in global::ElveLio.TextTranslator.Requests.Flush())
            {
                string translation;
                string key;
                if (!runtime.TryGetDynamicTranslation(text, out translation, out key))
                {
                    runtime.Request(runtime.HashId(text), text);
                }
            }
        }

        /// <summary>
        /// Returns 0 when no runtime is available from this class or the plugin.
        /// </summary>
        internal static int TranslationRevision
        {
            get
            {
                global::ElveLio.BridgeRuntime bridgeRuntime = global::ElveLio.TextTranslator._runtime;
                if (bridgeRuntime == null)
                {
                    bridgeRuntime = global::ElveLio.ObmerexPlugin.Runtime;
                }

                if (bridgeRuntime == null)
                {
                    return 0;
                }

                return bridgeRuntime.TranslationRevision;
            }
        }

        /// <summary>
        /// Re-translates each pending component. Input-field texts, components without a writable
        /// public text property, and any that throw are cancelled instead.
        /// </summary>
        internal static void RefreshPending()
        {
            global::ElveLio.BridgeRuntime bridgeRuntime = global::ElveLio.TextTranslator._runtime;
            if (bridgeRuntime == null)
            {
                bridgeRuntime = global::ElveLio.ObmerexPlugin.Runtime;
            }

            if (bridgeRuntime == null)
            {
                return;
            }

            foreach (object key in global::ElveLio.TextTranslator.Requests.PendingTargets())
            {
                try
                {
                    if (global::ElveLio.TextTranslator.IsInputFieldText(key))
                    {
                        global::ElveLio.TextTranslator.Requests.Cancel(key);
                        continue;
                    }

                    PropertyInfo property = key.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                    if (property == null || !property.CanWrite)
                    {
                        global::ElveLio.TextTranslator.Requests.Cancel(key);
                        continue;
                    }

                    global::ElveLio.TextTranslator.RefreshComponent(bridgeRuntime, key, property);
                }
                catch (Exception)
                {
                    global::ElveLio.TextTranslator.Requests.Cancel(key);
                }
            }
        }

        private static void RefreshComponent(global::ElveLio.BridgeRuntime runtime, object instance, PropertyInfo property)
        {
            string current;
            // The depth counter marks this read as the translator's own, so GetGameText returns
            // the displayed string instead of mapping it back to the game text.
            global::ElveLio.TextTranslator._displayAccessDepth++;
            try
            {
                current = property.GetValue(instance, null) as string;
            }
            finally
            {
                global::ElveLio.TextTranslator._displayAccessDepth--;
            }

            string value = global::ElveLio.TextTranslator.Translate(runtime, instance, global::ElveLio.TextTranslator.GetGameText(instance, current));
            if (!string.Equals(value, current, StringComparison.Ordinal))
            {
                // The reveal colour has to be read before the new text is set, because setting the
                // text rebuilds the mesh and loses the per-vertex colours.
                object revealColor = global::ElveLio.TextTranslator.CaptureRevealColor(instance, instance.GetType());
                // The write is also wrapped, so a patched setter can tell it comes from here and
                // does not translate the value a second time.
                global::ElveLio.TextTranslator._displayAccessDepth++;
                try
                {
                    property.SetValue(instance, value, null);
                }
                finally
                {
                    global::ElveLio.TextTranslator._displayAccessDepth--;
                }

                // Restored after the write so the rebuilt mesh takes the captured colour again.
                global::ElveLio.TextTranslator.RestoreRevealColor(instance, instance.GetType(), revealColor);
            }

            // Runs even when the text was unchanged, so a pending request that already shows its
            // translation is still marked applied.
            global::ElveLio.TextTranslator.TranslationWasDisplayed(instance);
        }

        internal static void TranslationWasDisplayed(object instance)
        {
            global::ElveLio.TextTranslator.SlotState state;
            if (instance != null && global::ElveLio.TextTranslator.Slots.TryGetValue(instance, out state) && state.Translation != null)
            {
                global::ElveLio.TextTranslator.Requests.Applied(instance, state.Original);
            }
        }

        internal static string Translate(global::ElveLio.BridgeRuntime runtime, object instance, string current)
        {
            global::ElveLio.TextTranslator.SlotState valueOrDefault = global::ElveLio.TextTranslator.Slots.GetValue(instance, (object _) => new global::ElveLio.TextTranslator.SlotState());
            // Null or empty text resets the slot so a stale translation is never shown for a
            // cleared component; Observe still sees it so pending requests are updated.
            if (string.IsNullOrEmpty(current))
            {
                valueOrDefault.GameText = current;
                global::ElveLio.TextTranslator.Requests.Observe(instance, current, false, true);
                valueOrDefault.Original = null;
                valueOrDefault.Id = null;
                valueOrDefault.Translation = null;
                return current;
            }

            valueOrDefault.GameText = current;
            string text = global::ElveLio.TextTranslator.NormalizeForLookup(current);
            // True when lookup stripping removed transparent tags; it is passed to Observe with
            // the lookup hit as the third argument.
            bool flag = !string.Equals(text, current, StringComparison.Ordinal);
            string text2;
            string key;
            bool flag2 = runtime.TryGetDynamicTranslation(text, out text2, out key);
            // An ignored hash turns a dynamic hit into a miss, so the text is neither shown
            // translated nor recorded as a hit.
            if (flag2 && runtime.IsIgnored(runtime.HashId(text)))
            {
                flag2 = false;
            }

            // A null result from Observe means the text is not yet stable enough to act on; slot
            // state is cleared and the game text is shown, but font settings still apply.
            if (global::ElveLio.TextTranslator.Requests.Observe(instance, text, flag | flag2, !flag2) == null)
            {
                valueOrDefault.Original = null;
                valueOrDefault.Id = null;
                valueOrDefault.Translation = null;
                global::ElveLio.TextTranslator.ApplyFontIfNeeded(runtime, valueOrDefault, instance);
                return current;
            }

            // Id and Translation are recomputed only when the lookup text changes; repeated calls
            // with the same text reuse the cached hash.
            if (!string.Equals(valueOrDefault.Original, text, StringComparison.Ordinal))
            {
                valueOrDefault.Original = text;
                valueOrDefault.Id = runtime.HashId(text);
                valueOrDefault.Translation = null;
            }

            string translation;
            bool flag3 = runtime.TryGetTranslation(valueOrDefault.Id, out translation);
            // An exact translation for the hash wins; the dynamic translation is used only when
            // there is none.
            if (!flag3 && flag2)
            {
                translation = text2;
            }

            // Only a miss on both lookups sends a request; a dynamic hit never asks for a
            // translation.
            if (!flag3 && !flag2)
            {
                valueOrDefault.Translation = null;
                runtime.Request(valueOrDefault.Id, text);
            }

            if (translation != null && !string.Equals(valueOrDefault.Translation, translation, StringComparison.Ordinal))
            {
                valueOrDefault.Translation = translation;
                string text3 = key ?? valueOrDefault.Id;
                // Hits whose translation equals the shown text are not counted. A keyed dynamic
                // hit is counted once per slot until the key changes, while hash-keyed hits count
                // on each new translation.
                if (!string.Equals(translation, current, StringComparison.Ordinal) && (key == null || valueOrDefault.HitKey != text3))
                {
                    runtime.RecordHit(text3, translation);
                    valueOrDefault.HitKey = text3;
                }
            }

            global::ElveLio.TextTranslator.ApplyFontIfNeeded(runtime, valueOrDefault, instance);
            // Falls back to the incoming text when nothing is known, so the caller can always
            // assign the result.
            return valueOrDefault.Translation ?? current;
        }

        internal static string GetGameText(object instance, string displayed)
        {
            global::ElveLio.TextTranslator.SlotState valueOrDefault;
            // A read made while a display-access scope is open, or a text that no longer equals
            // the stored translation, is returned as is; only a shown translation maps back to the
            // game's own text, so patched getters keep seeing the untranslated string.
            if (!global::ElveLio.TextTranslator.IsDisplayAccess && instance != null && global::ElveLio.TextTranslator.Slots.TryGetValue(instance, out valueOrDefault) && valueOrDefault.Translation != null && string.Equals(displayed, valueOrDefault.Translation, StringComparison.Ordinal))
            {
                return valueOrDefault.GameText ?? displayed;
            }

            return displayed;
        }

        /// <summary>
        /// Removes every tag, not only the colour tags, but only when at least one fully
        /// transparent colour tag is present; otherwise the text is returned untouched. Example:
        /// "&lt;color=#FFFFFF00&gt;x&lt;/color&gt;Hi" becomes "xHi".
        /// </summary>
        private static string NormalizeForLookup(string text)
        {
            if (string.IsNullOrEmpty(text) || !global::ElveLio.TextTranslator.HasTransparentColorTag(text))
            {
                return text;
            }

            StringBuilder builder = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                int num = text.IndexOf('<', i);
                if (num < 0)
                {
                    builder.Append(text, i, text.Length - i);
                    break;
                }

                builder.Append(text, i, num - i);
                int num2 = text.IndexOf('>', num + 1);
                // An unclosed '<' is kept literally with the rest of the text.
                if (num2 < 0)
                {
                    builder.Append(text, num, text.Length - num);
                    break;
                }

                i = num2 + 1;
            }

            string result = builder.ToString();
            // If stripping leaves nothing, the original text is kept so the key is never empty.
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            return text;
        }

        /// <summary>
        /// Matches only eight-digit hex colours whose alpha digits are "00", so
        /// "&lt;color=#FF000000&gt;" matches while "&lt;color=#FF0000&gt;" and
        /// "&lt;color=#FF0000FF&gt;" do not.
        /// </summary>
        private static bool HasTransparentColorTag(string text)
        {
            int num = 0;
            while (true)
            {
                num = text.IndexOf("<color=#", num, StringComparison.OrdinalIgnoreCase);
                if (num < 0)
                {
                    break;
                }

                int num2 = num + "<color=#".Length;
                int num3 = text.IndexOf('>', num2);
                if (num3 < 0)
                {
                    break;
                }

                string text2 = text.Substring(num2, num3 - num2);
                if (text2.Length == 8 && text2.EndsWith("00", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                num = num3 + 1;
            }

            return false;
        }

        private static void ApplyFontIfNeeded(global::ElveLio.BridgeRuntime runtime, global::ElveLio.TextTranslator.SlotState state, object instance)
        {
            // Spacing and the font are applied once per component; the flags stay set even if the
            // apply call fails.
            if (runtime.FontSpacing != 0 && !state.SpacingApplied)
            {
                state.SpacingApplied = true;
                global::ElveLio.FontOverride.ApplySpacing(instance, runtime.FontSpacing, global::ElveLio.TextTranslator._log);
            }

            if (runtime.OverrideFont)
            {
                if (!state.FontApplied)
                {
                    state.FontApplied = true;
                    global::ElveLio.FontOverride.Apply(instance, runtime.FontFamily, runtime.FontPath, runtime.FontCollectionIndex, global::ElveLio.TextTranslator._log);
                }

                // Glyphs are baked again only when the translation differs from the one already
                // baked, which keeps repeated refreshes cheap.
                if (state.Translation != null && !string.Equals(state.BakedTranslation, state.Translation, StringComparison.Ordinal))
                {
                    state.BakedTranslation = state.Translation;
                    global::ElveLio.FontOverride.BakeForText(state.Translation, global::ElveLio.TextTranslator._log);
                }
            }
        }

        /// <summary>
        /// Finds the most frequent visible vertex colour that differs from the component's base
        /// colour; used with TMPro types only. Returns null when no such colour exists or anything
        /// fails.
        /// </summary>
        internal static object CaptureRevealColor(object instance, Type type)
        {
            if (!global::ElveLio.TextTranslator.IsTmp(type))
            {
                return null;
            }

            try
            {
                string baseKey = global::ElveLio.TextTranslator.ColorKey(global::ElveLio.TextTranslator.ReadMember(instance, "color"));
                object obj = global::ElveLio.TextTranslator.ReadMember(instance, "textInfo");
                if (!(global::ElveLio.TextTranslator.ReadMember(obj, "meshInfo") is Array array) || !(global::ElveLio.TextTranslator.ReadMember(obj, "characterInfo") is Array array2) || baseKey == null)
                {
                    return null;
                }

                object obj2 = global::ElveLio.TextTranslator.ReadMember(obj, "characterCount");
                if (!(obj2 is int))
                {
                    return null;
                }

                int num = (int)obj2;
                Dictionary<string, int> dictionary = new Dictionary<string, int>();
                Dictionary<string, object> dictionary2 = new Dictionary<string, object>();
                // Bounded by both characterCount and the array length, because the characterInfo
                // array can be larger than the count of live characters.
                for (int i = 0; i < num && i < array2.Length; i++)
                {
                    object value = array2.GetValue(i);
                    object value2 = global::ElveLio.TextTranslator.ReadMember(value, "materialReferenceIndex");
                    if (!(value2 is int))
                    {
                        continue;
                    }

                    int num2 = (int)value2;
                    value2 = global::ElveLio.TextTranslator.ReadMember(value, "vertexIndex");
                    if (!(value2 is int))
                    {
                        continue;
                    }

                    int num3 = (int)value2;
                    if (num2 < 0 || num2 >= array.Length)
                    {
                        continue;
                    }

                    if (!(global::ElveLio.TextTranslator.ReadMember(array.GetValue(num2), "colors32") is Array array3) || num3 < 0 || num3 >= array3.Length)
                    {
                        continue;
                    }

                    object value3 = array3.GetValue(num3);
                    string text = global::ElveLio.TextTranslator.ColorKey(value3);
                    if (text == null || text == baseKey)
                    {
                        continue;
                    }

                    object obj3 = global::ElveLio.TextTranslator.ReadMember(value3, "a");
                    // Fully transparent vertices are skipped so characters not yet revealed do not
                    // outvote the reveal colour.
                    if (obj3 != null && global::ElveLio.TextTranslator.ToColorByte(obj3) == 0)
                    {
                        continue;
                    }

                    dictionary.TryGetValue(text, out var value4);
                    dictionary[text] = value4 + 1;
                    // Keeps the last seen colour object for each key so the winner can be returned
                    // as the original colour value.
                    dictionary2[text] = value3;
                }

                string key = null;
                int num4 = 0;
                foreach (KeyValuePair<string, int> item in dictionary)
                {
                    // Strict greater-than keeps the first key reached on ties, in dictionary
                    // enumeration order.
                    if (item.Value > num4)
                    {
                        num4 = item.Value;
                        key = item.Key;
                    }
                }

                if (dictionary.Count > 0)
                {
                    global::ElveLio.TextTranslator.ReportCapture(baseKey, dictionary.Count, key, instance);
                }

                if (key == null)
                {
                    return null;
                }

                return dictionary2[key];
            }
            catch (Exception ex)
            {
                // Errors are reported with distinct -1 and the exception type in the base field.
                global::ElveLio.TextTranslator.ReportCapture("error:" + ex.GetType().Name, -1, null, instance);
                return null;
            }
        }

        private static void ReportCapture(string baseKey, int distinct, string captured, object instance)
        {
            // Capped at 40 lines so a text that keeps changing cannot flood the log; restore
            // reports are capped separately at 20.
            if (global::ElveLio.TextTranslator._revealReports >= 40)
            {
                return;
            }

            global::ElveLio.TextTranslator._revealReports++;
            string text = global::ElveLio.TextTranslator.ReadMember(instance, "text") as string;
            if (text != null && text.Length > 20)
            {
                text = text.Substring(0, 20);
            }

            BepInEx.Logging.ManualLogSource log = global::ElveLio.TextTranslator._log;
            if (log != null)
            {
                log.LogInfo("ElveLio reveal #" + global::ElveLio.TextTranslator._revealReports + ": base=" + (baseKey ?? "null") + " distinct=" + distinct + " captured=" + (captured ?? "none") + " text=\"" + text + "\"");
            }
        }

        /// <summary>
        /// Key format is "r,g,b,a" in 0..255, so float and byte colours with the same value compare
        /// equal; e.g. (1, 0.5, 0, 1) gives "255,128,0,255".
        /// </summary>
        private static string ColorKey(object color)
        {
            if (color == null)
            {
                return null;
            }

            try
            {
                return global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color, "r")) + "," + global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color, "g")) + "," + global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color, "b")) + "," + global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color, "a"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Floats and doubles are treated as 0..1 and scaled, ints and bytes as 0..255; anything
        /// else, including null, counts as 0. Example: 0.5f becomes 128.
        /// </summary>
        private static int ToColorByte(object value)
        {
            object obj = value;
            if (!(obj is float))
            {
                if (!(obj is double))
                {
                    if (!(obj is byte))
                    {
                        if (!(obj is int num))
                        {
                            return 0;
                        }

                        if (num < 0)
                        {
                            return 0;
                        }

                        if (num > 255)
                        {
                            return 255;
                        }

                        return num;
                    }

                    byte b = (byte)obj;
                    return b;
                }

                double num2 = (double)obj;
                return (int)Math.Round(Math.Min(1.0, Math.Max(0.0, num2)) * 255.0);
            }

            float num3 = (float)obj;
            return (int)Math.Round((double)(Math.Min(1f, Math.Max(0f, num3)) * 255f));
        }

        /// <summary>
        /// Does nothing for a null colour or a non-TMPro type; success and failures are both logged
        /// within the restore cap.
        /// </summary>
        internal static void RestoreRevealColor(object instance, Type type, object revealColor)
        {
            if (revealColor == null || !global::ElveLio.TextTranslator.IsTmp(type))
            {
                return;
            }

            try
            {
                PropertyInfo property = type.GetProperty("color", BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.CanWrite)
                {
                    global::ElveLio.TextTranslator.ReportRestore(-1, "no color property");
                    return;
                }

                object obj = global::ElveLio.TextTranslator.ToColor(property.PropertyType, revealColor);
                if (obj == null)
                {
                    global::ElveLio.TextTranslator.ReportRestore(-1, "no color value");
                    return;
                }

                property.SetValue(instance, obj, null);
                // Forces a mesh rebuild so the new colour shows at once; skipped when the type has
                // no parameterless ForceMeshUpdate.
                type.GetMethod("ForceMeshUpdate", Type.EmptyTypes)?.Invoke(instance, null);
                global::ElveLio.TextTranslator.ReportRestore(1, null);
            }
            catch (Exception ex)
            {
                global::ElveLio.TextTranslator.ReportRestore(-1, ex.GetType().Name);
            }
        }

        /// <summary>
        /// Builds the property's colour type through its four-float constructor, converting each
        /// 0..255 channel back to 0..1.
        /// </summary>
        private static object ToColor(Type colorType, object color32)
        {
            if (colorType == null || color32 == null)
            {
                return null;
            }

            try
            {
                return Activator.CreateInstance(colorType, (float)global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color32, "r")) / 255f, (float)global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color32, "g")) / 255f, (float)global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color32, "b")) / 255f, (float)global::ElveLio.TextTranslator.ToColorByte(global::ElveLio.TextTranslator.ReadMember(color32, "a")) / 255f);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void ReportRestore(int touched, string error)
        {
            if (global::ElveLio.TextTranslator._restoreReports >= 20)
            {
                return;
            }

            global::ElveLio.TextTranslator._restoreReports++;
            BepInEx.Logging.ManualLogSource log = global::ElveLio.TextTranslator._log;
            if (log != null)
            {
                log.LogInfo("ElveLio reveal restore #" + global::ElveLio.TextTranslator._restoreReports + ": touched=" + touched + ((error != null) ? (" error=" + error) : ""));
            }
        }

        /// <summary>
        /// Matched by namespace substring, so any type whose full name contains "TMPro" counts,
        /// including subclasses in that namespace.
        /// </summary>
        private static bool IsTmp(Type type)
        {
            return type != null && type.FullName != null && type.FullName.IndexOf("TMPro", StringComparison.Ordinal) >= 0;
        }

        private static object ReadMember(object instance, string name)
        {
            if (!global::ElveLio.Reflect.TryRead(instance, name, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Clears first, so calling Install again rebuilds the list without duplicates. The found
        /// types are logged only on the first call that resolves any.
        /// </summary>
        private static void ResolveTypes()
        {
            global::ElveLio.TextTranslator.ResolvedTypes.Clear();
            string[] targetTypeNames = global::ElveLio.TextTranslator.TargetTypeNames;
            foreach (string assemblyQualifiedName in targetTypeNames)
            {
                // Type.GetType can fail for assemblies loaded at runtime, so the loaded assemblies
                // are searched by plain type name.
                Type type = Type.GetType(assemblyQualifiedName) ?? global::ElveLio.TextTranslator.FindLoadedType(assemblyQualifiedName);
                if (type != null && !global::ElveLio.TextTranslator.ResolvedTypes.Contains(type))
                {
                    global::ElveLio.TextTranslator.ResolvedTypes.Add(type);
                }
            }

            if (!global::ElveLio.TextTranslator._resolvedReported && global::ElveLio.TextTranslator.ResolvedTypes.Count > 0)
            {
                global::ElveLio.TextTranslator._resolvedReported = true;
                foreach (Type resolvedType in global::ElveLio.TextTranslator.ResolvedTypes)
                {
                    BepInEx.Logging.ManualLogSource log = global::ElveLio.TextTranslator._log;
                    if (log != null)
                    {
                        log.LogInfo("ElveLio found text component " + resolvedType.FullName);
                    }

                    global::ElveLio.TextTranslator._runtime?.RecordEvent("patch", "\u627E\u5230\u6587\u672C\u7EC4\u4EF6 " + resolvedType.FullName);
                }
            }
        }

        private static Type FindLoadedType(string assemblyQualifiedName)
        {
            // Only the part before the first comma is used, so the assembly name is ignored and
            // the first loaded assembly with that type wins.
            string typeName = assemblyQualifiedName.Split(new char[1] { ',' })[0].Trim();
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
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
        /// Positive results are cached per instance for its lifetime; negative ones are not, so a
        /// text later moved under an input field is still found.
        /// </summary>
        internal static bool IsInputFieldText(object instance)
        {
            if (instance == null)
            {
                return false;
            }

            if (global::ElveLio.TextTranslator.InputFieldTexts.TryGetValue(instance, out var _))
            {
                return true;
            }

            if (!global::ElveLio.TextTranslator.BelongsToInputField(instance))
            {
                return false;
            }

            // The instance is stored as its own value only to mark membership; the weak table does
            // not keep it alive.
            global::ElveLio.TextTranslator.InputFieldTexts.Add(instance, instance);
            return true;
        }

        /// <summary>
        /// Walks from the component's transform up through each parent, checking each level for an
        /// input field; false when no input field type is loaded.
        /// </summary>
        private static bool BelongsToInputField(object instance)
        {
            Type[] types = global::ElveLio.TextTranslator.ResolveInputFieldTypes();
            if (Array.TrueForAll(types, (Type type) => type == null))
            {
                return false;
            }

            global::ElveLio.TextTranslator.HierarchyAccessors hierarchyAccessors = global::ElveLio.TextTranslator.AccessorsFor(instance.GetType());
            object obj = hierarchyAccessors.Transform?.GetValue(instance, null);
            while (obj != null)
            {
                global::ElveLio.TextTranslator.HierarchyAccessors hierarchyAccessors2 = global::ElveLio.TextTranslator.AccessorsFor(obj.GetType());
                foreach (Type type in types)
                {
                    if (type != null && global::ElveLio.TextTranslator.FindComponentOn(obj, hierarchyAccessors2, type) != null)
                    {
                        return true;
                    }
                }

                obj = hierarchyAccessors2.Parent?.GetValue(obj, null);
            }

            return false;
        }

        private static object FindComponentOn(object target, global::ElveLio.TextTranslator.HierarchyAccessors accessors, Type componentType)
        {
            if (accessors.GetComponent == null)
            {
                return null;
            }

            // GetComponent may take a System.Type or another type named Type that offers a static
            // From(Type) conversion; the argument is built to match.
            Type parameterType = accessors.GetComponent.GetParameters()[0].ParameterType;
            object obj;
            if (parameterType == typeof(Type))
            {
                obj = componentType;
            }
            else
            {
                MethodInfo method = parameterType.GetMethod("From", BindingFlags.Static | BindingFlags.Public, null, new Type[1] { typeof(Type) }, null);
                if (method == null)
                {
                    return null;
                }

                obj = method.Invoke(null, new object[1] { componentType });
            }

            try
            {
                return accessors.GetComponent.Invoke(target, new object[1] { obj });
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static global::ElveLio.TextTranslator.HierarchyAccessors AccessorsFor(Type type)
        {
            if (global::ElveLio.TextTranslator.HierarchyAccessorsCache.TryGetValue(type, out var value))
            {
                return value;
            }

            value = new global::ElveLio.TextTranslator.HierarchyAccessors
            {
                Transform = type.GetProperty("transform", BindingFlags.Instance | BindingFlags.Public),
                Parent = type.GetProperty("parent", BindingFlags.Instance | BindingFlags.Public),
                GetComponent = global::ElveLio.TextTranslator.FindComponentMethod(type)
            };
            global::ElveLio.TextTranslator.HierarchyAccessorsCache[type] = value;
            return value;
        }

        /// <summary>
        /// A System.Type overload is preferred; otherwise the first one-parameter overload whose
        /// parameter type is named "Type" is used.
        /// </summary>
        private static MethodInfo FindComponentMethod(Type type)
        {
            MethodInfo methodInfo = null;
            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach (MethodInfo methodInfo2 in methods)
            {
                if (methodInfo2.Name != "GetComponent")
                {
                    continue;
                }

                ParameterInfo[] parameters = methodInfo2.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }

                if (parameters[0].ParameterType == typeof(Type))
                {
                    return methodInfo2;
                }

                if (methodInfo == null && parameters[0].ParameterType.Name == "Type")
                {
                    methodInfo = methodInfo2;
                }
            }

            return methodInfo;
        }

        /// <summary>
        /// Resolves every input field type, since a game may load both kinds; caches only a found
        /// type, and a type not yet loaded is searched again on each call.
        /// </summary>
        private static Type[] ResolveInputFieldTypes()
        {
            string[] inputFieldTypeNames = global::ElveLio.TextTranslator.InputFieldTypeNames;
            for (int i = 0; i < inputFieldTypeNames.Length; i++)
            {
                if (global::ElveLio.TextTranslator._inputFieldTypes[i] == null)
                {
                    global::ElveLio.TextTranslator._inputFieldTypes[i] = global::ElveLio.TextTranslator.FindLoadedType(inputFieldTypeNames[i]);
                }
            }

            return global::ElveLio.TextTranslator._inputFieldTypes;
        }

        private sealed class HierarchyAccessors
        {
            public PropertyInfo Transform;
            public PropertyInfo Parent;
            public MethodInfo GetComponent;
        }

        /// <summary>
        /// Per-component state held weakly, so it goes away with the component. GameText is the
        /// last text the game set; Original and Id are the lookup text and its hash.
        /// </summary>
        private sealed class SlotState
        {
            public string GameText;
            public string Original;
            public string Id;
            public string Translation;
            public string HitKey;
            public string BakedTranslation;
            public bool FontApplied;
            public bool SpacingApplied;
        }
    }
}
