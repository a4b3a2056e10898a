/*
 * Exercises the rules under the plug-in one at a time: numeric template keys and the checks on
 * template placeholders, the request stabilizer driven by a hand-set clock, reveal-colour capture
 * and restore, the TextMeshPro font override, and the bridge files' escaping and reload. Most
 * tests call the rule types directly, and the fake classes at the end copy the member names these
 * rules read, so no real TextMeshPro text is needed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using Xunit;
using static ElveLio.Tests.PluginHost;

namespace ElveLio.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, one test for each branch that can fail.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public sealed class RuleTests
    {
        /// <summary>
        /// Every lookup against this empty table misses, so a test can still read the key that was
        /// built for the text.
        /// </summary>
        private static readonly Dictionary<string, string> NoTemplates = new Dictionary<string, string>();

        [Fact]
        public void Templates_MaskMarkup_AndKeepDigitsGluedToAWordLiteral()
        {
            // The key masks each markup tag as a RENPY placeholder and the number as a DYNAMIC
            // one, and adds the "unity:" prefix. On a hit, 25 and both tags go back into the
            // template's slots.
            var templates = new Dictionary<string, string>
            {
                { "unity:__OBMEREX_RENPY_0__Gold __OBMEREX_DYNAMIC_0____OBMEREX_RENPY_1__", "__OBMEREX_RENPY_0__金币 __OBMEREX_DYNAMIC_0____OBMEREX_RENPY_1__" },
            };
            Assert.True(DynamicNumericTemplates.TryTranslate("{size=30}Gold 25{/size}", templates, out string translation, out _));
            Assert.Equal("{size=30}金币 25{/size}", translation);

            // "5km" still masks its 5 while "Item2" keeps its 2. "3rd place" yields no template
            // and a null key.
            DynamicNumericTemplates.TryTranslate("Run 5km", NoTemplates, out _, out string key);
            Assert.Equal("unity:Run __OBMEREX_DYNAMIC_0__km", key);
            DynamicNumericTemplates.TryTranslate("Item2 x 3", NoTemplates, out _, out key);
            Assert.Equal("unity:Item2 x __OBMEREX_DYNAMIC_0__", key);
            Assert.False(DynamicNumericTemplates.TryTranslate("3rd place", NoTemplates, out _, out key));
            Assert.Null(key);
        }

        [Fact]
        public void Templates_WithAMissingRepeatedOrNonCanonicalIndex_AreRefused()
        {
            // Each template is refused for one reason: the first lacks index 1, the second repeats
            // index 0, and the third writes index 1 as "01".
            const string key = "unity:HP __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_1__";
            foreach (string template in new[]
            {
                "生命 __OBMEREX_DYNAMIC_0__",
                "生命 __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_0__",
                "生命 __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_01__",
            })
            {
                var templates = new Dictionary<string, string> { { key, template } };
                Assert.False(DynamicNumericTemplates.TryTranslate("HP 12/40", templates, out string translation, out _));
                Assert.Null(translation);
            }
        }

        [Fact]
        public void Stabilizer_WaitsLongerForVeryShortTexts_AndPublishesConfirmedTextsAtOnce()
        {
            // The clock is a captured local, so the test sets time by assigning now. Two-character
            // "Hi" settles at 750, and five-character "Hello" settles at 250.
            long now = 0;
            var stabilizer = new TextRequestStabilizer(() => now);
            object shortText = new object(), longText = new object(), other = new object();

            Assert.Null(stabilizer.Observe(shortText, "Hi"));
            Assert.Null(stabilizer.Observe(longText, "Hello"));
            now = 249;
            Assert.Empty(stabilizer.Flush());
            now = 250;
            Assert.Equal(new[] { "Hello" }, stabilizer.Flush());
            now = 750;
            Assert.Equal(new[] { "Hi" }, stabilizer.Flush());

            // Once "Hello" has been published, the same text on another component comes back at
            // once. A call with complete: true also returns its text without waiting.
            Assert.Equal("Hello", stabilizer.Observe(other, "Hello"));
            Assert.Equal("Done", stabilizer.Observe(other, "Done", complete: true));
        }

        [Fact]
        public void Stabilizer_WaitsThreeTimesTheTypingCadence_AndReportsARevealAbandonedBeforeItSettled()
        {
            // Steps come 100 apart, and the last one, "Wait", is seen at 300. The text settles at
            // 300 + 3 × 100 = 600, which is why 599 still flushes nothing.
            long now = 0;
            var stabilizer = new TextRequestStabilizer(() => now);
            object label = new object();
            foreach (string text in new[] { "W", "Wa", "Wai", "Wait" })
            {
                Assert.Null(stabilizer.Observe(label, text));
                now += 100;
            }
            now = 599;
            Assert.Empty(stabilizer.Flush());
            now = 600;
            Assert.Equal(new[] { "Wait" }, stabilizer.Flush());

            // "Other" replaces "Gone" before it can settle, so the next Flush reports the
            // abandoned "Gone" with no change of clock.
            foreach (string text in new[] { "Go", "Gon", "Gone" })
                stabilizer.Observe(label, text);
            stabilizer.Observe(label, "Other");
            Assert.Equal(new[] { "Gone" }, stabilizer.Flush());
        }

        [Fact]
        public void Stabilizer_AppliedKeepsANewerText_AndCancelForgetsTheComponent()
        {
            // Flushing at 250 publishes "Ready", and the label then waits for Applied to confirm
            // it.
            long now = 0;
            var stabilizer = new TextRequestStabilizer(() => now);
            object label = new object();
            stabilizer.Observe(label, "Ready");
            now = 250;
            stabilizer.Flush();

            // An Applied call with text other than the published one leaves the label pending.
            // Only the matching "Ready" clears it.
            stabilizer.Applied(label, "Older");
            Assert.Contains(label, stabilizer.PendingTargets());
            stabilizer.Applied(label, "Ready");
            Assert.DoesNotContain(label, stabilizer.PendingTargets());

            stabilizer.Observe(label, "Next");
            // Cancel drops the still-unsettled "Next" as well, so nothing flushes even long after
            // its wait would have ended.
            stabilizer.Cancel(label);
            now = 1000;
            Assert.Empty(stabilizer.Flush());
            Assert.DoesNotContain(label, stabilizer.PendingTargets());
        }

        [Fact]
        public void TransparentColourTag_IsLookedUpWithoutItsTags()
        {
            // These checks run without RunUntil, so the lookup happens as the text is set. Alpha
            // 00 strips the colour tags before lookup, while the opaque tag leaves the text
            // unchanged.
            Text fading = NewText("<color=#FFFFFF00>Save</color> Game");
            Text opaque = NewText("<color=#FFFFFFFF>Save</color> Game");

            Assert.Equal("保存游戏", Shown(fading));
            Assert.Equal("<color=#FFFFFFFF>Save</color> Game", Shown(opaque));
        }

        [Fact]
        public void RevealColour_IsTheMostCommonVisibleColourOtherThanTheBase_AndIsRestored()
        {
            // The base colour is white. characterCount 6 limits the scan to vertices 0 to 5. Of
            // those, blue has alpha 0 and so does not count, which leaves red with two. Green has
            // three, but they lie past the count.
            FakeColor32 white = new FakeColor32(255, 255, 255, 255), red = new FakeColor32(255, 0, 0, 255);
            FakeColor32 hiddenBlue = new FakeColor32(0, 0, 255, 0), green = new FakeColor32(0, 255, 0, 255);
            var text = new FakeTMProText
            {
                color = new FakeColor(1, 1, 1, 1),
                textInfo = new FakeTextInfo
                {
                    meshInfo = new[] { new FakeMeshInfo { colors32 = new[] { white, red, red, hiddenBlue, hiddenBlue, hiddenBlue, green, green, green } } },
                    characterInfo = System.Array.ConvertAll(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, index => new FakeCharacter { vertexIndex = index }),
                    characterCount = 6,
                },
            };

            object captured = TextTranslator.CaptureRevealColor(text, text.GetType());
            Assert.Equal(red, captured);
            // A target without textInfo gives no colour.
            Assert.Null(TextTranslator.CaptureRevealColor(new object(), typeof(object)));

            // The red bytes come back as the float colour (1, 0, 0, 1), followed by exactly one
            // forced mesh update.
            TextTranslator.RestoreRevealColor(text, text.GetType(), captured);
            Assert.Equal(new FakeColor(1, 0, 0, 1), text.color);
            Assert.Equal(1, text.MeshUpdates);
        }

        [Fact]
        public void TmpFontOverride_AddsTheCjkAssetAsAFallback_KeepsACjkFont_AndFillsAnEmptySlot()
        {
            // Apply is called with empty strings, 0 and null for every label. A plain font gains
            // the CJK fallback, a font whose name shows it is CJK keeps a null table, and an empty
            // slot receives the CJK asset itself.
            var plain = new FakeTMProLabel { font = new FakeTMP_FontAsset { name = "Plain Sans" } };
            var cjk = new FakeTMProLabel { font = new FakeTMP_FontAsset { name = "Noto Sans CJK SC" } };
            var empty = new FakeTMProSlot();

            foreach (object label in new object[] { plain, cjk, empty })
                FontOverride.Apply(label, "", "", 0, null);

            Assert.Contains(plain.font.fallbackFontAssetTable, asset => ((TMP_FontAsset)asset).name == "NotoSansSC-Regular SDF");
            Assert.Null(cjk.font.fallbackFontAssetTable);
            Assert.Equal("NotoSansSC-Regular SDF", empty.font.name);
        }

        [Fact]
        public void BridgeFiles_UnescapeFields_SkipShortRows_AndRaiseTheRevisionOnReload()
        {
            // The revision only counts upward on reload, so the test waits for it to pass its
            // starting value.
            BridgeRuntime runtime = ObmerexPlugin.Runtime;
            int before = runtime.TranslationRevision;

            // The field escapes \n, \t and \\ should be decoded. The second row has only an id and
            // should be skipped.
            Append("translations.tsv", Id("Line one\nLine two") + "\t第一行\\n第二\\t行\\\\", Id("Short row"));
            Assert.True(RunUntil(() => runtime.TranslationRevision > before));

            Assert.True(runtime.TryGetTranslation(Id("Line one\nLine two"), out string translation));
            Assert.Equal("第一行\n第二\t行\\", translation);
            Assert.False(runtime.TryGetTranslation(Id("Short row"), out _));
            // A template miss gives no key, which the translator would take for a hit.
            Assert.False(runtime.TryGetDynamicTranslation("Level 7", out _, out string key));
            Assert.Null(key);

            // Tabs and newlines in the source text are escaped when written to requests.tsv.
            NewText("Tab\there\nnext");
            Assert.True(RunUntil(() => System.Array.IndexOf(Lines("requests.tsv"), Id("Tab\there\nnext") + "\tTab\\there\\nnext") >= 0));
        }
    }

    /// <summary>
    /// Byte channels, like the Color32 values that the capture reads from vertex colours.
    /// </summary>
    public readonly record struct FakeColor32(byte r, byte g, byte b, byte a);

    /// <summary>
    /// Float channels, the form the restored colour takes on the text.
    /// </summary>
    public readonly record struct FakeColor(float r, float g, float b, float a);

    public sealed class FakeCharacter
    {
        /// <summary>
        /// Present only so the character record carries the same fields as a real one.
        /// </summary>
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public sealed class FakeMeshInfo
    {
        public FakeColor32[] colors32;
    }

    public sealed class FakeTextInfo
    {
        public FakeMeshInfo[] meshInfo;
        public FakeCharacter[] characterInfo;
        public int characterCount;
    }

    /// <summary>
    /// Counts as a TextMeshPro type by its name, as the translator tells them apart.
    /// </summary>
    public sealed class FakeTMProText
    {
        public FakeColor color { get; set; }
        public FakeTextInfo textInfo;
        /// <summary>
        /// Counts ForceMeshUpdate calls so the restore test can check that exactly one was made.
        /// </summary>
        public int MeshUpdates;

        public void ForceMeshUpdate()
        {
            MeshUpdates++;
        }
    }

    public sealed class FakeTMP_FontAsset
    {
        public string name;
        /// <summary>
        /// Stays null until the override adds a fallback, which is how the CJK-font case is
        /// detected.
        /// </summary>
        public List<object> fallbackFontAssetTable { get; set; }
    }

    public sealed class FakeTMProLabel
    {
        public FakeTMP_FontAsset font { get; set; }
    }

    public sealed class FakeTMProSlot
    {
        /// <summary>
        /// The real TMP_FontAsset type, so the override can put an asset of that type into the
        /// empty slot.
        /// </summary>
        public TMP_FontAsset font { get; set; }
    }
}
