using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ElveLio.Tests.PluginHost;

namespace ElveLio.Tests
{
    /// <summary>
    /// One test a job, through the plug-in as the host starts it.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public sealed class PluginJobTests
    {
        private const string Requests = "requests.tsv";
        private readonly PluginHost _host;

        public PluginJobTests(PluginHost host)
        {
            _host = host;
        }

        [Fact]
        public void Start_PatchesTheTextSetterAndGetter_AndRecordsTheEvent()
        {
            PropertyInfo text = typeof(Text).GetProperty("text");
            Assert.Contains(Harmony.GetPatchInfo(text.SetMethod).Prefixes, patch => patch.owner == ObmerexPlugin.PluginGuid);
            Assert.Contains(Harmony.GetPatchInfo(text.GetMethod).Postfixes, patch => patch.owner == ObmerexPlugin.PluginGuid);
            Assert.True(RunUntil(() => Lines("events.tsv").Contains("patch\t已挂接 UnityEngine.UI.Text.text")));
        }

        [Fact]
        public void KnownTranslation_IsShown_AndTheGameReadsBackItsOwnText()
        {
            Text text = NewText("Start Game");

            Assert.True(RunUntil(() => Shown(text) == "开始游戏"));
            Assert.Equal("Start Game", text.text);
            Assert.DoesNotContain(Lines(Requests), line => line.EndsWith("\tStart Game"));
        }

        [Fact]
        public void UnknownText_IsRequestedOnceAfterItSettles_AndATypewriterLineOnlyWhenItStops()
        {
            NewText("Open the map");
            Assert.True(RunUntil(() => Lines(Requests).Contains(Id("Open the map") + "\tOpen the map")));
            NewText("Open the map");
            RunFor(500);
            Assert.Single(Lines(Requests), line => line.EndsWith("\tOpen the map"));

            const string sentence = "Welcome to the village";
            Text typing = NewText();
            for (int length = 1; length <= sentence.Length; length++)
            {
                typing.text = sentence.Substring(0, length);
                RunFor(40);
            }
            Assert.DoesNotContain(Lines(Requests), request => request.Contains("\tWelc"));
            Assert.True(RunUntil(() => Lines(Requests).Contains(Id(sentence) + "\t" + sentence)));
            Assert.Single(Lines(Requests), request => request.Contains("\tWelc"));
        }

        [Fact]
        public void TranslationWrittenWhileTheGameRuns_IsShownWithinTheNextFrames()
        {
            Text text = NewText("Quit to title");
            Assert.True(RunUntil(() => Lines(Requests).Contains(Id("Quit to title") + "\tQuit to title")));

            Append("translations.tsv", Id("Quit to title") + "\t返回标题");

            Assert.True(RunUntil(() => Shown(text) == "返回标题"));
        }

        [Fact]
        public void TextWithNumbers_IsShownThroughItsTemplate_UnlessItsIdIsIgnored()
        {
            Text health = NewText("HP 12/40");
            Text mana = NewText("MP 3/9");

            Assert.True(RunUntil(() => Shown(health) == "生命 12/40"));
            Assert.Equal("HP 12/40", health.text);
            RunFor(600);
            Assert.Equal("MP 3/9", Shown(mana));
            Assert.DoesNotContain(Lines(Requests), line => line.EndsWith("\tMP 3/9"));
        }

        [Fact]
        public void TextUnderAnInputField_IsNeverChanged()
        {
            var field = new GameObject("InputField").AddComponent<InputField>();
            Text typed = NewText();
            typed.transform.parent = field.transform;
            // A game may load both kinds of input field.
            var tmpField = new GameObject("TMP_InputField").AddComponent<TMP_InputField>();
            Text typedInTmp = NewText();
            typedInTmp.transform.parent = tmpField.transform;

            typed.text = "Start Game";
            typedInTmp.text = "Start Game";
            RunFor(600);

            Assert.Equal("Start Game", Shown(typed));
            Assert.Equal("Start Game", Shown(typedInTmp));
        }

        [Fact]
        public void FontOverrideAndSpacing_FromSettings_ReachTheComponents()
        {
            Text text = NewText();
            text.font = new Font("Arial");
            var title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            title.font = new TMP_FontAsset { name = "LiberationSans SDF" };

            text.text = "Load game";
            title.text = "Load game";

            Assert.NotEqual("Arial", text.font.name);
            Assert.True(text.font.dynamic);
            Assert.Contains(title.font.fallbackFontAssetTable, asset => asset.name == "NotoSansSC-Regular SDF");
            Assert.Equal(2f, title.characterSpacing);
        }

#if MONO
        [Fact]
        public void TextSetBeforeThePluginLoaded_IsTranslatedByThePollDriver()
        {
            Assert.True(RunUntil(() => Shown(_host.Preloaded) == "继续"));
            Assert.Equal("Continue", _host.Preloaded.text);
        }
#else
        [Fact]
        public void AfterUnload_ANewTextPassesThroughUntouched()
        {
            Assert.True(_host.Plugin.Unload());
            try
            {
                Text text = NewText("Start Game");
                RunFor(600);
                Assert.Equal("Start Game", Shown(text));
            }
            finally
            {
                // The other tests of this process need the plug-in loaded again.
                _host.Plugin.Load();
            }
        }
#endif
    }
}
