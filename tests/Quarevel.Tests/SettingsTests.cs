/*
 * Tests tone-mapping and blending settings. The covered cases are round trips through XMP files,
 * the tone compressor's parameter array, built-in presets against defaults, undo and redo through
 * PresetControl, errors from loading the wrong file, and settings embedded in a saved TIFF. Files
 * are written into a per-test TestImages folder, which Dispose removes. DetailsEnhancer supplies a
 * known non-default value set. It is rebuilt on every call, so comparisons are always between
 * independent instances.
 */
using System;
using System.IO;
using AldeFen;
using AldeFen.Processing.Settings;
using GarroLio;
using GarroLio.Exceptions;
using ZaltaNix;
using Xunit;

namespace Quarevel.Tests
{
    /// <summary>Settings files, built-in presets, undo and redo, settings saved with the image.</summary>
    public class SettingsTests : IDisposable
    {
        private readonly TestImages data = new TestImages();

        public void Dispose()
        {
            data.Dispose();
        }

        /// <summary>
        /// Several fields are set away from their defaults, so a round trip or undo that fell back
        /// to defaults would fail Equals.
        /// </summary>
        private static ToneMappingSettings DetailsEnhancer()
        {
            ToneMappingSettings s = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, XmpSettings.ESettingsType.Default);
            s.Strength = 83;
            s.MicroContrast = -4.5f;
            s.HighlightsSmoothing = 35;
            s.IsSmoothingLight = false;
            s.Smoothing = 3.5f;
            return s;
        }

        [Fact]
        public void SettingsFilesLoadBackTheSavedValues()
        {
            ToneMappingSettings de = DetailsEnhancer();
            de.SaveXmpParams(data.PathOf("de.xmp"));
            // Loading through the constructor with a path reads the file back into a new instance
            // of the same method.
            ToneMappingSettings deLoaded = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, data.PathOf("de.xmp"));
            Assert.True(de.Equals(deLoaded));
            // Smoothing is checked on its own as well, beyond Equals.
            Assert.Equal(3.5f, deLoaded.Smoothing);

            // The same round trip for blending settings, including a negative midtone value.
            BlendingSettings adjust = new BlendingSettings(EBlendingType.FUSION_ADJUST, XmpSettings.ESettingsType.Default);
            adjust.AdjustAccentuation = 6.5f;
            adjust.AdjustWhiteClip = 2;
            adjust.AdjustMidtone = -3;
            adjust.SaveXmpParams(data.PathOf("adjust.xmp"));
            BlendingSettings adjustLoaded = new BlendingSettings(EBlendingType.FUSION_ADJUST, data.PathOf("adjust.xmp"));
            Assert.True(adjust.Equals(adjustLoaded));
            Assert.Equal(-3f, adjustLoaded.AdjustMidtone);
        }

        [Fact]
        public void ToneCompressorTakesItsFourteenParameters()
        {
            ToneMappingSettings tc = new ToneMappingSettings(EToneMappingMethod.ToneCompressor);
            // The array must have all 14 slots. Only indices 0, 1, 2 and 13 are set, which ties
            // them to Brightness, Compression, Contrast and ColorSaturation in that order.
            float[] p = new float[14];
            p[0] = 3; p[1] = 4; p[2] = 5; p[13] = 6;
            tc.SetParams(p);

            Assert.Equal(new[] { 3f, 4f, 5f, 6f }, new[] { tc.Brightness, tc.Compression, tc.Contrast, tc.ColorSaturation });
        }

        [Fact]
        public void BuiltinPresetsDifferFromTheDefault()
        {
            // Every value of the preset enum is tried, so a preset added later that matches the
            // default also fails here.
            foreach (ToneMappingSettings.EDetailsEnhancerBuiltinPreset p in Enum.GetValues(typeof(ToneMappingSettings.EDetailsEnhancerBuiltinPreset)))
                Assert.False(XmpSettings.DefaultDetailsEnhancerSettings.Equals(new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, p)));
            Assert.False(XmpSettings.DefaultToneCompressorSettings.Equals(
                new ToneMappingSettings(EToneMappingMethod.ToneCompressor, ToneMappingSettings.EToneCompressorBuiltinPreset.Deep)));
            Assert.False(new BlendingSettings(EBlendingType.FUSION_ADJUST, XmpSettings.ESettingsType.Default).Equals(
                new BlendingSettings(EBlendingType.FUSION_ADJUST, BlendingSettings.EFusionAdjustBuiltinPreset.FusionAdjusted)));

            // Monochrome must drop saturation to 0, and Painterly must be stronger than the
            // default.
            ToneMappingSettings mono = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Monochrome);
            Assert.Equal(0f, mono.ColorSaturation);
            ToneMappingSettings painterly = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Painterly);
            Assert.True(painterly.Strength > XmpSettings.DefaultDetailsEnhancerSettings.Strength);
        }

        [Fact]
        public void UndoAndRedoWalkTheHistory()
        {
            // The control starts with the default settings as its single history entry.
            using (PresetControl presets = new PresetControl((int)EToneMappingMethod.DetailsEnhancer, new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, XmpSettings.ESettingsType.Default)))
            {
                int changes = 0;
                // The handler is attached before the entry is added, so the final count of 2
                // covers adding, undoing and redoing together.
                presets.SettingsChanged += delegate { changes++; };
                presets.AddSettingsToList(DetailsEnhancer());

                // Undo goes back to the default entry, which has Strength 70. Since that entry is
                // the first, no further undo is possible.
                presets.Undo();
                Assert.Equal(70f, ((ToneMappingSettings)presets.CurrentSetting).Strength);
                Assert.False(presets.CanUndo);
                presets.Redo();
                // Redo restores a value equal to a freshly built DetailsEnhancer(), and then
                // nothing is left to redo.
                Assert.True(DetailsEnhancer().Equals(presets.CurrentSetting));
                Assert.False(presets.CanRedo);
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void WrongFilesEndInTheSettingsError()
        {
            ToneMappingSettings tc = new ToneMappingSettings(EToneMappingMethod.ToneCompressor, XmpSettings.ESettingsType.Default);
            tc.SaveXmpParams(data.PathOf("tc.xmp"));
            File.WriteAllText(data.PathOf("note.xmp"), "<note>not settings</note>");
            // The list is built for Details Enhancer settings, so a tone compressor file is of the
            // wrong method.
            XmpSettingsList list = new XmpSettingsList(DetailsEnhancer());

            XmpSettingsException wrong = Assert.Throws<XmpSettingsException>(() => list.LoadSettings(data.PathOf("tc.xmp")));
            Assert.Equal(XmpSettingsException.EXmpSettingsException.WrongMethod, wrong.ExceptionType);
            // The wrong-method message names both the file and the method the list expects.
            Assert.Contains("tc.xmp", wrong.Message);
            Assert.Contains("Details Enhancer", wrong.Message);
            XmpSettingsException invalid = Assert.Throws<XmpSettingsException>(() => list.LoadSettings(data.PathOf("note.xmp")));
            Assert.Equal(XmpSettingsException.EXmpSettingsException.InvalidFile, invalid.ExceptionType);
            Assert.Contains("not a valid settings file", invalid.Message);
            // Neither failed load added an entry; the list still holds only its initial settings.
            Assert.Single(list);
            // A blending constructor must also refuse a tone-mapping file.
            Assert.Throws<XmpSettingsException>(() => new BlendingSettings(EBlendingType.FUSION_ADJUST, data.PathOf("tc.xmp")));
        }

        [Fact]
        public void SettingsSavedWithATiffAreReadBack()
        {
            PhotoImage photo = new PhotoImage(data.Make("photo8.tif"), false);
            photo.LoadBuffer();
            ToneMappingSettings settings = DetailsEnhancer();
            // The settings parameters are embedded in the photo's metadata before Save writes the
            // file.
            QuarevelLib.InsertXmpData((int)settings.Method, settings.GetParams(), photo);
            // Changing FileName sends the save to result.tif and leaves photo8.tif untouched.
            photo.FileName = data.PathOf("result.tif");
            Assert.True(photo.Save(EImageFormatType.TIFF));

            PhotoImage reopened = new PhotoImage(data.PathOf("result.tif"), false);
            ToneMappingSettings embedded = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer);
            // The settings are read from the reopened file without LoadBuffer being called on it
            // first.
            Assert.True(embedded.LoadEmbeddedSettings(reopened));
            Assert.True(settings.Equals(embedded));
        }
    }
}
