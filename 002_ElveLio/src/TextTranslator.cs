/*
 * Swaps the text shown by game text components for translations by polling them. Each Poll finds
 * every live instance of the resolved text types, reads its public writable text property, gets a
 * translation from the runtime and writes it back when it differs. Per-component state sits in a
 * weak table keyed by the component itself. This lets GetGameText hand back the game's own text
 * when the displayed translation is read back, while _displayAccessDepth marks the reads and
 * writes this class makes itself. Text inside input fields is skipped, and fading text wrapped in
 * transparent color tags is reduced to one shared lookup key. For TMP components the main reveal
 * vertex color is captured before the write and restored after it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace ElveLio
{
    /// <summary>
    /// 把游戏文本替换成译文。翻译是通过轮询文本组件的 text 属性实现的：
    /// 扫描场景里所有文本组件，有译文就换上。
    /// </summary>
    internal static class TextTranslator
    {
        /// <summary>
        /// Assembly-qualified names tried by ResolveTypes; a name that resolves to no type is
        /// skipped, and only resolved types are scanned by Poll.
        /// </summary>
        private static readonly string[] TargetTypeNames = new string[]
        {
            "UnityEngine.UI.Text, UnityEngine.UI",
            "TMPro.TMP_Text, Unity.TextMeshPro",
            "SuperTextMesh, Assembly-CSharp"
        };
        /// <summary>
        /// Filled in TargetTypeNames order with no duplicates; cleared and rebuilt on each
        /// ResolveTypes call.
        /// </summary>
        private static readonly List<Type> ResolvedTypes = new List<Type>();
        /// <summary>
        /// Keyed by component identity; the weak table does not keep a component alive, so its
        /// SlotState goes away once the component is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<object, SlotState> Slots =
            new ConditionalWeakTable<object, SlotState>();

        /// <summary>
        /// Components whose own object or any ancestor carries one of these types are never
        /// translated.
        /// </summary>
        private static readonly string[] InputFieldTypeNames = new string[]
        {
            "UnityEngine.UI.InputField, UnityEngine.UI",
            "TMPro.TMP_InputField, Unity.TextMeshPro"
        };
        /// <summary>
        /// Only positive results are stored, so a component not yet found under an input field is
        /// walked again on every check.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> InputFieldTexts =
            new ConditionalWeakTable<object, object>();

        /// <summary>
        /// Install only overwrites this with a non-null value, so a later Install(null, ...) keeps
        /// the earlier runtime.
        /// </summary>
        private static BridgeRuntime _runtime;
        private static ManualLogSource _log;
        /// <summary>
        /// Keeps the found-type report to one batch even though ResolveTypes can run many times.
        /// </summary>
        private static bool _resolvedReported;
        /// <summary>
        /// Counts only polls that reached a runtime; it drives the sampled logging in Poll.
        /// </summary>
        private static int _pollCount;
        /// <summary>
        /// Distinct "type: exception" keys already reported; ReportError stops adding once it holds
        /// 16.
        /// </summary>
        private static readonly HashSet<string> ReportedErrors = new HashSet<string>();

        /// <summary>
        /// Per thread and counted rather than flagged, so nested get/set calls keep IsDisplayAccess
        /// true until the outermost one finishes.
        /// </summary>
        [ThreadStatic]
        private static int _displayAccessDepth;

        /// <summary>
        /// Shared request state: Translate feeds it through Observe, FlushStableRequests drains it,
        /// and RefreshPending revisits its pending targets.
        /// </summary>
        internal static TextRequestStabilizer Requests =
            new TextRequestStabilizer();

        /// <summary>
        /// True only while RefreshComponent is inside its own get or set of a text property on this
        /// thread; GetGameText then returns the displayed text unchanged.
        /// </summary>
        internal static bool IsDisplayAccess => _displayAccessDepth > 0;

        public static void Install(BridgeRuntime runtime, ManualLogSource log)
        {
            if (runtime != null)
            {
                _runtime = runtime;
            }

            if (log != null)
            {
                _log = log;
            }

            // Types are resolved here once; Poll resolves again for as long as none have been
            // found.
            ResolveTypes();
            TextPatcher.Install(_runtime, _log);
        }

        public static void Poll()
        {
            // Falls back to the plugin's runtime when Install never received one; with neither,
            // polling does nothing and the counter does not advance.
            var runtime = _runtime ?? ObmerexPlugin.Runtime;
            if (runtime == null)
            {
                return;
            }

            _pollCount++;
            // Logs only the 1st, 10th and 30th poll, so logging stops after the thirtieth cycle.
            bool logThis = _pollCount == 1 || _pollCount == 10 || _pollCount == 30;
            // Retries only while the list is empty. Once any type is found, Poll does not rebuild
            // the list, so a type that appears later is not added here.
            if (ResolvedTypes.Count == 0)
            {
                ResolveTypes();
            }
            if (logThis)
            {
                RecordPoll(
                    runtime,
                    "主线程 cycles=" + _pollCount + " types=" + ResolvedTypes.Count);
            }

            foreach (var type in ResolvedTypes)
            {
                int instances = 0, processed = 0;
                try
                {
                    // A type without a public writable instance text property is skipped with zero
                    // counts.
                    var textProperty = type.GetProperty(
                        "text",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (textProperty == null || !textProperty.CanWrite)
                    {
                        continue;
                    }

                    foreach (var instance in Enumerate(type))
                    {
                        if (instance == null)
                        {
                            continue;
                        }

                        instances++;
                        // The per-instance try lets one failing component be reported without
                        // ending the loop for the rest of its type. The outer try covers property
                        // lookup and enumeration.
                        try
                        {
                            // 输入框里被玩家编辑的文字，翻译它必然破坏输入内容。
                            if (IsInputFieldText(instance))
                            {
                                continue;
                            }
                            processed++;
                            RefreshComponent(runtime, instance, textProperty);
                        }
                        catch (Exception error)
                        {
                            ReportError(runtime, type, error);
                        }
                    }
                }
                catch (Exception error)
                {
                    ReportError(runtime, type, error);
                }

                // Logged even when errors ended the loop early, so the counts show how far it got.
                if (logThis)
                {
                    RecordPoll(
                        runtime,
                        "poll=" + _pollCount + " " + type.FullName +
                        " instances=" + instances + " texts=" + processed);
                }
            }
        }

        private static void RecordPoll(BridgeRuntime runtime, string message)
        {
            _log?.LogInfo("ElveLio " + message);
            runtime.RecordEvent("poll", message);
        }

        private static void ReportError(
            BridgeRuntime runtime,
            Type type,
            Exception error)
        {
            // A reflected getter or setter wraps its failure in TargetInvocationException;
            // unwrapping it makes the key name the real exception type.
            var target = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
            var key = type.FullName + ": " + target.GetType().FullName;
            // Each key is logged once, and at most 16 are ever logged. For example,
            // "UnityEngine.UI.Text: System.NullReferenceException" is logged on its first
            // occurrence only.
            if (ReportedErrors.Count < 16 && ReportedErrors.Add(key))
            {
                _log?.LogWarning("ElveLio text poll error: " + key);
                runtime.RecordEvent("error", "文本轮询失败 " + key);
            }
        }

        /// <summary>
        /// Requests a translation for each text Requests.Flush yields, unless the runtime already
        /// has a dynamic translation for it; the request id is the runtime's hash of the text.
        /// </summary>
        internal static void FlushStableRequests(BridgeRuntime runtime)
        {
            foreach (var request in Requests.Flush())
            {
                if (!runtime.TryGetDynamicTranslation(request, out _, out _))
                {
                    runtime.Request(runtime.HashId(request), request);
                }
            }
        }

        /// <summary>
        /// Reads as 0 when no runtime is available.
        /// </summary>
        internal static int TranslationRevision =>
            (_runtime ?? ObmerexPlugin.Runtime)?.TranslationRevision ?? 0;

        /// <summary>
        /// Re-runs the normal refresh for components Requests still lists as pending. A target is
        /// cancelled instead when it is input field text, has no writable text property, or throws.
        /// </summary>
        internal static void RefreshPending()
        {
            var runtime = _runtime ?? ObmerexPlugin.Runtime;
            if (runtime == null)
            {
                return;
            }

            foreach (var target in Requests.PendingTargets())
            {
                try
                {
                    if (IsInputFieldText(target))
                    {
                        Requests.Cancel(target);
                        continue;
                    }

                    // The property is looked up from each target's runtime type, since pending
                    // targets can be of any of the scanned types.
                    var type = target.GetType();
                    var property = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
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
        /// Refreshes one component in three steps: read the display, map it back to the game's
        /// text, and write the translation only when it differs. For example, the game sets "Start"
        /// and "开始" is written. On the next poll "开始" is read, GetGameText returns "Start", and
        /// Translate gives "开始" again, so no write happens.
        /// </summary>
        private static void RefreshComponent(BridgeRuntime runtime, object instance, PropertyInfo property)
        {
            // Raised around the read so anything running inside the getter sees IsDisplayAccess as
            // true.
            _displayAccessDepth++;
            string current;
            try
            {
                current = property.GetValue(instance, null) as string;
            }
            finally
            {
                _displayAccessDepth--;
            }
            // By now the depth is back down, so GetGameText can map a displayed translation back
            // to the game's text.
            var translated = Translate(runtime, instance, GetGameText(instance, current));
            if (!string.Equals(translated, current, StringComparison.Ordinal))
            {
                // Captured before the write, while the vertex colors still belong to the text
                // being replaced.
                var reveal = CaptureRevealColor(instance, instance.GetType());
                _displayAccessDepth++;
                try
                {
                    property.SetValue(instance, translated, null);
                }
                finally
                {
                    _displayAccessDepth--;
                }

                // Done after the write, because the new text has just replaced what was shown.
                RestoreRevealColor(instance, instance.GetType(), reveal);
            }

            // Runs even when nothing was written, so Requests learns that a translation already on
            // screen is applied.
            TranslationWasDisplayed(instance);
        }

        /// <summary>
        /// Reports an applied translation using the slot's normalized key; it does nothing for
        /// components without a slot or without a translation.
        /// </summary>
        internal static void TranslationWasDisplayed(object instance)
        {
            if (instance != null && Slots.TryGetValue(instance, out var state) &&
                state.Translation != null)
            {
                Requests.Applied(instance, state.Original);
            }
        }

        // 查表键取剥离标签后的文本：渐显特效会给文本临时套上透明颜色标签，
        // 还原成标签外的原文后，这些变体都命中同一个键。
        internal static string Translate(BridgeRuntime runtime, object instance, string current)
        {
            // Creates the slot the first time a component is seen.
            var state = Slots.GetValue(instance, _ => new SlotState());
            // Null or empty text clears the slot's translation state and is still passed to
            // Observe with the flags false and true. It comes back unchanged.
            if (string.IsNullOrEmpty(current))
            {
                state.GameText = current;
                Requests.Observe(instance, current, false, true);
                state.Original = null;
                state.Id = null;
                state.Translation = null;
                return current;
            }

            state.GameText = current;
            var normalized = NormalizeForLookup(current);
            // True only when NormalizeForLookup changed the text, that is, when a transparent
            // color tag was present and stripping removed something.
            var fadingText = !string.Equals(normalized, current, StringComparison.Ordinal);
            bool isKnown;
            string knownTranslation, knownKey;
            isKnown = runtime.TryGetDynamicTranslation(normalized, out knownTranslation, out knownKey);
            // A dynamic translation whose hash id the runtime ignores is treated as unknown, so
            // the text is handled like unseen text.
            if (isKnown && runtime.IsIgnored(runtime.HashId(normalized)))
            {
                isKnown = false;
            }

            // Observe gets the normalized key. The third flag is true for fading or known text,
            // and the fourth is true for unknown text.
            var observation = Requests.Observe(
                instance,
                normalized,
                fadingText || isKnown,
                !isKnown);
            // A null observation leaves the game text as it is and clears the slot, but font and
            // spacing settings are still applied.
            if (observation == null)
            {
                state.Original = null;
                state.Id = null;
                state.Translation = null;
                ApplyFontIfNeeded(runtime, state, instance);
                return current;
            }

            // The hash id is recomputed and the old translation dropped only when the lookup key
            // changes, so repeated polls of the same text reuse them.
            if (!string.Equals(state.Original, normalized, StringComparison.Ordinal))
            {
                state.Original = normalized;
                state.Id = runtime.HashId(normalized);
                state.Translation = null;
            }

            // A translation found by id wins; a known dynamic translation is used only when there
            // is none.
            var hasTranslation = runtime.TryGetTranslation(state.Id, out var translated);
            if (!hasTranslation && isKnown)
            {
                translated = knownTranslation;
            }

            // With neither, the text is requested and shown unchanged until a translation becomes
            // available.
            if (!hasTranslation && !isKnown)
            {
                state.Translation = null;
                runtime.Request(state.Id, normalized);
            }

            // Only a change of translation is recorded. A hit is skipped when the translation
            // equals the current text. A dynamic key is also skipped when it matches the slot's
            // last recorded key, so the same dynamic hit is not recorded twice in a row.
            if (translated != null && !string.Equals(state.Translation, translated, StringComparison.Ordinal))
            {
                state.Translation = translated;
                var recordedKey = knownKey ?? state.Id;
                if (!string.Equals(translated, current, StringComparison.Ordinal) &&
                    (knownKey == null || state.HitKey != recordedKey))
                {
                    runtime.RecordHit(recordedKey, translated);
                    state.HitKey = recordedKey;
                }
            }

            ApplyFontIfNeeded(runtime, state, instance);
            // Returns the slot's translation, or the current text when it has none.
            return state.Translation ?? current;
        }

        // 读回的正是本槽位写入的译文时，返回游戏原本设置的文本。
        internal static string GetGameText(object instance, string displayed)
        {
            // Maps back only outside display access, and only when the displayed string equals
            // this slot's translation exactly; anything else returns displayed as it is.
            if (!IsDisplayAccess && instance != null && Slots.TryGetValue(instance, out var state) &&
                state.Translation != null &&
                string.Equals(displayed, state.Translation, StringComparison.Ordinal))
            {
                return state.GameText ?? displayed;
            }

            return displayed;
        }

        // 去掉 <...> 样式标签后的匹配键；不成闭合的 '<' 不算标签，原样保留。
        private static string NormalizeForLookup(string text)
        {
            // 只有含透明颜色标签（渐显特效）时才剥离标签。
            if (string.IsNullOrEmpty(text) || !HasTransparentColorTag(text))
            {
                return text;
            }

            // Copies the text between tags. For example, "He<color=#FFFFFF00>llo</color>" becomes
            // "Hello", the same key as the plain "Hello".
            var sb = new StringBuilder(text.Length);
            var i = 0;
            while (i < text.Length)
            {
                var open = text.IndexOf('<', i);
                if (open < 0)
                {
                    sb.Append(text, i, text.Length - i);
                    break;
                }

                sb.Append(text, i, open - i);
                var close = text.IndexOf('>', open + 1);
                if (close < 0)
                {
                    sb.Append(text, open, text.Length - open);
                    break;
                }

                i = close + 1;
            }

            var stripped = sb.ToString();
            // Text made only of tags would strip to empty, so the untouched text is used as the
            // key instead.
            return string.IsNullOrEmpty(stripped) ? text : stripped;
        }

        /// <summary>
        /// Looks for a "&lt;color=#" tag, matched case-insensitively, whose value is exactly 8
        /// characters ending in "00". So "&lt;color=#FFFFFF00&gt;" matches, but
        /// "&lt;color=#FF000080&gt;" and "&lt;color=#F00&gt;" do not. A tag with no closing '&gt;'
        /// ends the search with false.
        /// </summary>
        private static bool HasTransparentColorTag(string text)
        {
            var index = 0;
            while (true)
            {
                index = text.IndexOf("<color=#", index, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    return false;
                }

                var colorStart = index + "<color=#".Length;
                var close = text.IndexOf('>', colorStart);
                if (close < 0)
                {
                    return false;
                }

                var rgba = text.Substring(colorStart, close - colorStart);
                if (rgba.Length == 8 && rgba.EndsWith("00", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                index = close + 1;
            }
        }

        /// <summary>
        /// Spacing and the font are each applied once per slot, and spacing does not depend on
        /// OverrideFont. Baking runs again whenever the slot's translation differs from the last
        /// one baked.
        /// </summary>
        private static void ApplyFontIfNeeded(BridgeRuntime runtime, SlotState state, object instance)
        {
            if (runtime.FontSpacing != 0 && !state.SpacingApplied)
            {
                state.SpacingApplied = true;
                FontOverride.ApplySpacing(instance, runtime.FontSpacing, _log);
            }

            if (!runtime.OverrideFont)
            {
                return;
            }

            if (!state.FontApplied)
            {
                state.FontApplied = true;
                FontOverride.Apply(
                    instance,
                    runtime.FontFamily,
                    runtime.FontPath,
                    runtime.FontCollectionIndex,
                    _log);
            }

            if (state.Translation != null &&
                !string.Equals(state.BakedTranslation, state.Translation, StringComparison.Ordinal))
            {
                state.BakedTranslation = state.Translation;
                FontOverride.BakeForText(state.Translation, _log);
            }
        }

        // 在 TMP 各字符的顶点色里找出与组件主色不同、且不透明的最常见颜色，
        // 写入译文后用它恢复显示颜色。
        internal static object CaptureRevealColor(object instance, Type type)
        {
            // Only TMP types are handled; others get null and RestoreRevealColor then does
            // nothing.
            if (!IsTmp(type))
            {
                return null;
            }

            try
            {
                var current = ColorKey(ReadMember(instance, "color"));
                var textInfo = ReadMember(instance, "textInfo");
                var meshInfos = ReadMember(textInfo, "meshInfo") as Array;
                var characters = ReadMember(textInfo, "characterInfo") as Array;
                // Any missing piece of the text info, or a character count that is not an int,
                // gives null.
                if (current == null || meshInfos == null || characters == null ||
                    !(ReadMember(textInfo, "characterCount") is int count))
                {
                    return null;
                }

                var counts = new Dictionary<string, int>();
                var colors = new Dictionary<string, object>();
                // Bounded by both the reported count and the array length, in case the two differ.
                for (var i = 0; i < count && i < characters.Length; i++)
                {
                    var character = characters.GetValue(i);
                    if (!(ReadMember(character, "materialReferenceIndex") is int materialIndex) ||
                        !(ReadMember(character, "vertexIndex") is int vertexIndex) ||
                        materialIndex < 0 ||
                        materialIndex >= meshInfos.Length)
                    {
                        continue;
                    }

                    var colorsArray = ReadMember(meshInfos.GetValue(materialIndex), "colors32") as Array;
                    if (colorsArray == null || vertexIndex < 0 || vertexIndex >= colorsArray.Length)
                    {
                        continue;
                    }

                    var color = colorsArray.GetValue(vertexIndex);
                    var key = ColorKey(color);
                    // Colors equal to the component's main color, and fully transparent colors,
                    // are not counted as reveal colors.
                    if (key == null || key == current)
                    {
                        continue;
                    }

                    var alpha = ReadMember(color, "a");
                    if (alpha != null && ToColorByte(alpha) == 0)
                    {
                        continue;
                    }

                    counts.TryGetValue(key, out var seen);
                    counts[key] = seen + 1;
                    colors[key] = color;
                }

                // The strict comparison keeps the first of any equally common keys met while
                // enumerating counts.
                string bestKey = null;
                var bestCount = 0;
                foreach (var entry in counts)
                {
                    if (entry.Value > bestCount)
                    {
                        bestCount = entry.Value;
                        bestKey = entry.Key;
                    }
                }

                if (counts.Count > 0)
                {
                    ReportCapture(current, counts.Count, bestKey, instance);
                }

                // Returns the color object read from the mesh, not its key, so ToColor can rebuild
                // it later.
                return bestKey == null ? null : colors[bestKey];
            }
            catch (Exception error)
            {
                // A capture failure is logged with distinct -1 and the exception type name as its
                // base.
                ReportCapture("error:" + error.GetType().Name, -1, null, instance);
                return null;
            }
        }

        /// <summary>
        /// Capture reports stop after 40, and each logs at most the first 20 characters of the
        /// text.
        /// </summary>
        private static int _revealReports;

        private static void ReportCapture(string baseKey, int distinct, string captured, object instance)
        {
            if (_revealReports >= 40)
            {
                return;
            }

            _revealReports++;
            var text = ReadMember(instance, "text") as string;
            if (text != null && text.Length > 20)
            {
                text = text.Substring(0, 20);
            }

            _log?.LogInfo("ElveLio reveal #" + _revealReports +
                ": base=" + (baseKey ?? "null") + " distinct=" + distinct +
                " captured=" + (captured ?? "none") + " text=\"" + text + "\"");
        }

        /// <summary>
        /// Builds an "r,g,b,a" key on a 0–255 scale, so float and byte colors compare equal. For
        /// example, (1, 0.5, 0, 1) gives "255,128,0,255", since 127.5 rounds to the even 128, and a
        /// byte color (255,128,0,255) gives the same key.
        /// </summary>
        private static string ColorKey(object color)
        {
            if (color == null)
            {
                return null;
            }

            try
            {
                return ToColorByte(ReadMember(color, "r")) + "," +
                    ToColorByte(ReadMember(color, "g")) + "," +
                    ToColorByte(ReadMember(color, "b")) + "," +
                    ToColorByte(ReadMember(color, "a"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Color32 的通道是 byte；Color 的通道是 0..1 的 float。
        private static int ToColorByte(object value)
        {
            // Float and double channels are clamped to 0..1 before scaling. Any other type,
            // including null, reads as 0.
            if (value is float f)
            {
                return (int)Math.Round(Math.Min(1f, Math.Max(0f, f)) * 255f);
            }

            if (value is double d)
            {
                return (int)Math.Round(Math.Min(1d, Math.Max(0d, d)) * 255d);
            }

            if (value is byte b)
            {
                return b;
            }

            if (value is int n)
            {
                return n < 0 ? 0 : (n > 255 ? 255 : n);
            }

            return 0;
        }

        /// <summary>
        /// Writes the captured color to the component's public color property, then calls
        /// ForceMeshUpdate if the type has it. Each outcome is reported through ReportRestore.
        /// </summary>
        internal static void RestoreRevealColor(object instance, Type type, object revealColor)
        {
            if (revealColor == null || !IsTmp(type))
            {
                return;
            }

            try
            {
                var property = type.GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
                if (property == null || !property.CanWrite)
                {
                    ReportRestore(-1, "no color property");
                    return;   // 没有颜色属性就不动它
                }

                // The captured value is converted to the property's own color type, because it may
                // be a different color struct.
                var color = ToColor(property.PropertyType, revealColor);
                if (color == null)
                {
                    ReportRestore(-1, "no color value");
                    return;
                }

                property.SetValue(instance, color, null);
                type.GetMethod("ForceMeshUpdate", Type.EmptyTypes)?.Invoke(instance, null);
                ReportRestore(1, null);
            }
            catch (Exception error)
            {
                ReportRestore(-1, error.GetType().Name);
            }
        }

        private static object ToColor(Type colorType, object color32)
        {
            if (colorType == null || color32 == null)
            {
                return null;
            }

            try
            {
                var r = ToColorByte(ReadMember(color32, "r")) / 255f;
                var g = ToColorByte(ReadMember(color32, "g")) / 255f;
                var b = ToColorByte(ReadMember(color32, "b")) / 255f;
                var a = ToColorByte(ReadMember(color32, "a")) / 255f;
                // Needs a constructor on colorType taking four floats; without one the call throws
                // and null is returned.
                return Activator.CreateInstance(colorType, r, g, b, a);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Restore reports stop after 20.
        /// </summary>
        private static int _restoreReports;

        private static void ReportRestore(int touched, string error)
        {
            if (_restoreReports >= 20)
            {
                return;
            }

            _restoreReports++;
            _log?.LogInfo("ElveLio reveal restore #" + _restoreReports +
                ": touched=" + touched + (error == null ? "" : " error=" + error));
        }

        /// <summary>
        /// Identifies TMP types by "TMPro" appearing in the full type name.
        /// </summary>
        private static bool IsTmp(Type type)
        {
            return type != null && type.FullName != null &&
                   type.FullName.IndexOf("TMPro", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns null both when the member cannot be read and when its value is null.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            return Reflect.TryRead(instance, name, out var value) ? value : null;
        }

        private static void ResolveTypes()
        {
            // Clearing first lets a rerun start fresh; the Contains check keeps two names
            // resolving to one type from being scanned twice.
            ResolvedTypes.Clear();
            foreach (var typeName in TargetTypeNames)
            {
                var type = Type.GetType(typeName) ?? FindLoadedType(typeName);
                if (type != null && !ResolvedTypes.Contains(type))
                {
                    ResolvedTypes.Add(type);
                }
            }

            if (!_resolvedReported && ResolvedTypes.Count > 0)
            {
                _resolvedReported = true;
                foreach (var type in ResolvedTypes)
                {
                    _log?.LogInfo("ElveLio found text component " + type.FullName);
                    _runtime?.RecordEvent("patch", "找到文本组件 " + type.FullName);
                }
            }
        }

        // Type.GetType 不一定能解析；在所有已加载程序集里按全名兜底查找。
        private static Type FindLoadedType(string assemblyQualifiedName)
        {
            // Drops the assembly part, so "TMPro.TMP_Text, Unity.TextMeshPro" is searched as
            // "TMPro.TMP_Text". The first loaded assembly defining that name wins.
            var fullName = assemblyQualifiedName.Split(',')[0].Trim();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Holds one slot per entry of InputFieldTypeNames, in the same order; a null slot means
        /// not yet found.
        /// </summary>
        private static readonly Type[] InputFieldTypes = new Type[InputFieldTypeNames.Length];

        // 从文本组件向上爬祖先，看任一层是否挂着 InputField（UGUI 与 TMP 两种）。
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

            // Only positive results are cached, so this component skips the hierarchy walk from
            // now on.
            InputFieldTexts.Add(instance, instance);
            return true;
        }

        /// <summary>
        /// Starts from the component's own transform and follows parent to the root. At each level
        /// it asks GetComponent for every loaded input field type.
        /// </summary>
        private static bool BelongsToInputField(object instance)
        {
            var inputTypes = ResolveInputFieldTypes();
            // With no input field type loaded, nothing can match, so the walk is skipped.
            if (Array.TrueForAll(inputTypes, inputType => inputType == null))
            {
                return false;
            }

            var accessors = AccessorsFor(instance.GetType());
            var transform = accessors.Transform?.GetValue(instance, null);
            while (transform != null)
            {
                var transformAccessors = AccessorsFor(transform.GetType());
                foreach (var inputType in inputTypes)
                {
                    if (inputType != null && FindComponentOn(transform, transformAccessors, inputType) != null)
                    {
                        return true;
                    }
                }

                // The walk ends when a transform has no readable parent or its parent is null.
                transform = transformAccessors.Parent?.GetValue(transform, null);
            }

            return false;
        }

        /// <summary>
        /// Calls the cached GetComponent on target, returning null when there is no such method, no
        /// usable conversion, or the call throws.
        /// </summary>
        private static object FindComponentOn(
            object target,
            HierarchyAccessors accessors,
            Type componentType)
        {
            if (accessors.GetComponent == null)
            {
                return null;
            }

            // GetComponent 的参数不是 System.Type 时，用参数类型上的静态
            // From(Type) 把组件类型转换过去。
            var parameterType = accessors.GetComponent.GetParameters()[0].ParameterType;
            object searchType;
            if (parameterType == typeof(Type))
            {
                searchType = componentType;
            }
            else
            {
                var from = parameterType.GetMethod(
                    "From",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Type) },
                    null);
                if (from == null)
                {
                    return null;
                }

                searchType = from.Invoke(null, new object[] { componentType });
            }

            try
            {
                // Exceptions from the call are treated as "no component" rather than passed up to
                // the hierarchy walk.
                return accessors.GetComponent.Invoke(target, new[] { searchType });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reflection handles looked up once per type; any of them is null when the type lacks that
        /// member.
        /// </summary>
        private sealed class HierarchyAccessors
        {
            public PropertyInfo Transform;
            public PropertyInfo Parent;
            public MethodInfo GetComponent;
        }

        /// <summary>
        /// Per-component state. GameText is the last text the game set, Original the normalized
        /// lookup key and Id its hash. HitKey and BakedTranslation stop repeated recording and
        /// baking, and the two flags make font and spacing setup run once.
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

        /// <summary>
        /// Keyed by runtime type and never cleared, so each type is reflected at most once.
        /// </summary>
        private static readonly Dictionary<Type, HierarchyAccessors> HierarchyAccessorsCache =
            new Dictionary<Type, HierarchyAccessors>();

        private static HierarchyAccessors AccessorsFor(Type type)
        {
            if (HierarchyAccessorsCache.TryGetValue(type, out var accessors))
            {
                return accessors;
            }

            accessors = new HierarchyAccessors
            {
                Transform = type.GetProperty("transform", BindingFlags.Public | BindingFlags.Instance),
                Parent = type.GetProperty("parent", BindingFlags.Public | BindingFlags.Instance),
                GetComponent = FindComponentMethod(type)
            };
            HierarchyAccessorsCache[type] = accessors;
            return accessors;
        }

        // 优先选参数为 System.Type 的 GetComponent 重载，否则退回参数类型名为 Type 的重载。
        private static MethodInfo FindComponentMethod(Type type)
        {
            MethodInfo fallback = null;
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.Name != "GetComponent")
                {
                    continue;
                }

                var parameters = method.GetParameters();
                if (parameters.Length != 1)
                {
                    continue;
                }

                if (parameters[0].ParameterType == typeof(Type))
                {
                    return method;
                }

                // When no GetComponent overload takes System.Type, the first single-parameter
                // overload whose parameter type is named Type is used.
                if (fallback == null && parameters[0].ParameterType.Name == "Type")
                {
                    fallback = method;
                }
            }

            return fallback;
        }

        // A game may load both kinds, so each is resolved and checked.
        private static Type[] ResolveInputFieldTypes()
        {
            for (var i = 0; i < InputFieldTypeNames.Length; i++)
            {
                // FindLoadedType is used here, so a field type stays unresolved until an
                // assembly defining it is loaded; each call retries those still missing.
                if (InputFieldTypes[i] == null)
                {
                    InputFieldTypes[i] = FindLoadedType(InputFieldTypeNames[i]);
                }
            }

            return InputFieldTypes;
        }

        // FindObjectsOfType 失败时退回 Resources.FindObjectsOfTypeAll。
        private static System.Collections.IEnumerable Enumerate(Type type)
        {
            try
            {
                // The fallback can also return inactive objects and assets, not only active scene
                // objects.
                return UnityEngine.Object.FindObjectsOfType(type);
            }
            catch (Exception)
            {
                return Resources.FindObjectsOfTypeAll(type);
            }
        }
    }
}
