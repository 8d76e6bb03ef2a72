/*
 * Exercises the ActionItem and ActionPreset row view models, whose ErrorSummary shows the
 * highest-ranked of their current errors, and the flags derived from their fields, plus the
 * UIStrings resource lookup and the IconCatalog grouping. Each test walks one object through a
 * sequence of edits, so every assert depends on the steps before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartSearch.Plugin.Client.CustomConfig;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Controls.IconPicker;
using SmartSearch.Plugin.Common.Resources;
using Xunit;

namespace SmartSearch.Tests
{
    /// <summary>
    /// The workspace module's row view models and icon catalog: the rules that need no WPF type.
    /// </summary>
    public class ClientViewModelTests
    {
        [Fact]
        public void UIStringsReadTheEmbeddedResource()
        {
            // A key missing from the resource set comes back as the key itself.
            Assert.NotEqual("ActionMgr_Error_UrlRequired", UIStrings.ActionMgr.Error.UrlRequired);
            // Besides not being the key, the text must not be blank.
            Assert.False(string.IsNullOrWhiteSpace(UIStrings.ActionMgr.Error.UrlRequired));
            // The compared key, ActionPreset_Error_NeedTest, differs from the property name
            // NeedTestAll.
            Assert.NotEqual("ActionPreset_Error_NeedTest", UIStrings.ActionPreset.Error.NeedTestAll);
            // The format string must place its argument, here 128, in the text.
            Assert.Contains("128", string.Format(UIStrings.ActionMgr.Error.DescriptionTooLongFormat, 128));
        }

        [Fact]
        public void ActionItemSummarizesTheFirstErrorInFormOrder()
        {
            // An HTTP item with one test camera and no URL: the URL error ranks first, and while
            // it stands the item cannot be tested.
            var item = new ActionItem { ActionKind = ActionKind.HttpPost, TestCamerasCnt = 1 };
            Assert.Equal(UIStrings.ActionMgr.Error.UrlRequired, item.ErrorSummary);
            Assert.False(item.CanTest);

            item.UrlSuffix = "/cgi-bin/x";
            // With the URL set, the missing body is the next error.
            Assert.Equal(UIStrings.ActionMgr.Error.BodyRequired, item.ErrorSummary);

            item.RequestBody = "{}";
            // Editing the tested content asks for a new test; with cameras the test can run.
            Assert.True(item.NeedTest);
            Assert.True(item.CanTest);
            // With one test camera the pending test shows as NeedTestAny.
            Assert.Equal(UIStrings.ActionMgr.Error.NeedTestAny, item.ErrorSummary);

            item.NeedTest = false;
            Assert.False(item.HasError);
            // With no error left the summary is null, not an empty string.
            Assert.Null(item.ErrorSummary);

            item.NameError = UIStrings.ActionMgr.Error.NameEmpty;
            item.Description = new string('d', 129);
            // A name error outranks a description of 129 characters, one over the 128 limit; the
            // length error shows only once the name error is cleared.
            Assert.Equal(UIStrings.ActionMgr.Error.NameEmpty, item.ErrorSummary);
            item.NameError = null;
            Assert.Equal(string.Format(UIStrings.ActionMgr.Error.DescriptionTooLongFormat, 128), item.ErrorSummary);
        }

        [Fact]
        public void ActionItemAudioRulesAndDerivedFlags()
        {
            // NeedTest starts false here, yet NotTested still appears below once the audio fields
            // are valid.
            var item = new ActionItem { ActionKind = ActionKind.AudioBroadcast, AudioKind = AudioKind.AudioFile, NeedTest = false };
            Assert.True(item.IsAudioBroadcast && item.IsAudioFile);
            // HasAudioFile stays false until an audio file GUID is set.
            Assert.False(item.IsHttp || item.IsTts || item.HasAudioFile);
            Assert.Equal(UIStrings.ActionMgr.Error.AudioFileRequired, item.ErrorSummary);

            item.AudioFileGuid = Guid.NewGuid();
            item.AudioFileMissing = true;
            Assert.True(item.HasAudioFile);
            // A chosen file flagged missing gives AudioFileNotFound even though HasAudioFile is
            // true.
            Assert.Equal(UIStrings.ActionMgr.Error.AudioFileNotFound, item.ErrorSummary);

            item.AudioKind = AudioKind.TextToSpeech;
            item.TtsText = new string('t', 257);
            Assert.True(item.IsTts && !item.IsAudioFile);
            // 257 characters is one over the 256 limit for text to speech.
            Assert.Equal(string.Format(UIStrings.ActionMgr.Error.TtsTooLongFormat, 256), item.ErrorSummary);

            item.TtsText = "hello";
            // With no test cameras, unlike the HTTP item above, the pending test shows as
            // NotTested.
            Assert.Equal(UIStrings.ActionMgr.Error.NotTested, item.ErrorSummary);

            Assert.False(item.ShowLockButton);
            item.Buildin = BuiltinKind.Builtin;
            // The lock button shows only for a built-in action.
            Assert.True(item.ShowLockButton);

            Assert.Equal(UIStrings.Common.Button.Select, item.SelectCamerasText);
            item.TestCamerasCnt = 2;
            // With no test cameras the button reads plain Select; with 2 it uses SelectFormat with
            // the count.
            Assert.Equal(string.Format(UIStrings.Common.Button.SelectFormat, 2), item.SelectCamerasText);
        }

        [Fact]
        public void ActionPresetNeedsActionCamerasAndTest()
        {
            var preset = new ActionPreset();
            // A new preset starts out needing a test and without an action.
            Assert.True(preset.NeedTest);
            Assert.False(preset.HasAction);
            Assert.Equal(UIStrings.ActionPreset.Error.ActionRequired, preset.ErrorSummary);

            preset.ActionMissing = true;
            // A missing action outranks the plain ActionRequired error.
            Assert.Equal(UIStrings.ActionPreset.Error.ActionNotFound, preset.ErrorSummary);

            preset.ActionMissing = false;
            preset.ActionId = Guid.NewGuid();
            Assert.True(preset.HasAction);
            // Once an action is chosen, linked cameras are the next requirement.
            Assert.Equal(UIStrings.ActionPreset.Error.LinkCamerasRequired, preset.ErrorSummary);

            preset.LinkCamerasCnt = 1;
            // With one linked camera only the test remains, shown as NeedTestAll.
            Assert.Equal(UIStrings.ActionPreset.Error.NeedTestAll, preset.ErrorSummary);
            Assert.Equal(string.Format(UIStrings.Common.Button.SelectFormat, 1), preset.SelectCamerasText);

            preset.NeedTest = false;
            Assert.False(preset.HasError);

            preset.NameError = UIStrings.ActionPreset.Error.NameDuplicate;
            // A name error still shows after every other rule is met.
            Assert.Equal(UIStrings.ActionPreset.Error.NameDuplicate, preset.ErrorSummary);
        }

        [Fact]
        public void IconCatalogGroupsTheAssemblyIcons()
        {
            Assert.NotEmpty(IconCatalog.Categories);
            foreach (var category in IconCatalog.Categories)
            {
                // A category's key is itself an icon path, the first icon of its group, and
                // FindCategory maps every icon of the group back to it.
                Assert.Equal(category, IconCatalog.Groups[category].First());
                Assert.All(IconCatalog.Groups[category], icon => Assert.Equal(category, IconCatalog.FindCategory(icon)));
            }
            // The default action icon and a built-in action's icon are offered.
            var like = IconCatalog.FindCategory("Icons/1_like.png");
            Assert.NotNull(like);
            // The category found for 1_like shares its Icons/1_ prefix.
            Assert.StartsWith("Icons/1_", like);
            Assert.NotNull(IconCatalog.FindCategory("Icons/6_face.png"));
            // An icon not in the catalog, and null, give no category.
            Assert.Null(IconCatalog.FindCategory("Icons/9_none.png"));
            Assert.Null(IconCatalog.FindCategory(null));
        }
    }
}
