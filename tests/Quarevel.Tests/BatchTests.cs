/*
 * Tests of the batch path. BracketedSetFinder groups a folder's photos into sets. BatchForm is
 * driven through its named controls and run until its start button comes back. BatchProcessor gets
 * a set with one photo of another width. Converter gets a result that cannot be saved. Set makes
 * each set's photos through TestImages, Retime gives them distinct EXIF times, and Find reaches
 * controls by name. Each test's files live in its own TestImages, scoped to a using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Batch;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Utils;
using Xunit;

namespace Quarevel.Tests
{
    public class BatchTests
    {
        /// <summary>Three photos of the test scene two stops apart (name0..name2), the last one width pixels wide.</summary>
        private static List<string> Set(TestImages images, string name, int width = 48)
        {
            List<string> files = new List<string>();
            // Exposures are 2*i-2 stops, so -2, 0 and 2. Only the third photo takes the given
            // width, so a width other than 48 makes the set's sizes differ.
            for (int i = 0; i < 3; i++)
                files.Add(images.Exposure(name + i + ".jpg", i == 2 ? width : 48, 32, 2 * i - 2));
            return files;
        }

        /// <summary>Gives the photo another EXIF time (the maker writes the same one to all).</summary>
        private static void Retime(string file, DateTime taken)
        {
            byte[] data = File.ReadAllBytes(file);
            // Code page 28591 maps each byte to one character, so the string index found is also
            // the byte offset of the EXIF time in the file. If the time is absent, IndexOf returns
            // -1 and the CopyTo below throws.
            int at = Encoding.GetEncoding(28591).GetString(data).IndexOf("2024:05:01 12:30:00");
            // The new time keeps the same 19-character layout, so it overwrites the old one in
            // place and the file length does not change.
            Encoding.ASCII.GetBytes(taken.ToString("yyyy:MM:dd HH:mm:ss")).CopyTo(data, at);
            File.WriteAllBytes(file, data);
        }

        [Fact]
        public void SetFinderSplitsPhotosByTimeAndExposure()
        {
            using (TestImages images = new TestImages())
            {
                DateTime start = new DateTime(2024, 5, 1, 10, 0, 0);
                List<string> files = Set(images, "a");
                files.AddRange(Set(images, "b"));   // right after the first set: split by its repeated exposures
                files.Add(images.Exposure("c0.jpg", 48, 32, -4));   // ten minutes later: a set of two, too small
                files.Add(images.Exposure("c1.jpg", 48, 32, 4));
                for (int i = 0; i < files.Count; i++)
                    Retime(files[i], start.AddSeconds(i < 6 ? i : 600 + i));
                // A non-image file in the folder must not add a set or break the search.
                File.WriteAllText(images.PathOf("notes.txt"), "not a photo");

                PhotoImage[][] sets = new BracketedSetFinder(5, 3, 7, false).GetSets(images.Folder);

                Assert.Equal(2, sets.Length);
                Assert.Equal(new[] { "a0", "a1", "a2" }, Array.ConvertAll(sets[0], p => p.ShortFileNameNoExt));
                Assert.Equal(new[] { "b0", "b1", "b2" }, Array.ConvertAll(sets[1], p => p.ShortFileNameNoExt));
            }
        }

        [Fact]
        public void BatchWindowWritesHdrAndDetailsEnhancerOfTwoSets()
        {
            using (TestImages images = new TestImages())
            using (BatchForm form = new BatchForm(null, null))
            {
                List<string> files = Set(images, "a");
                files.AddRange(Set(images, "b"));
                string output = images.PathOf("out");
                form.Show();
                Find<ListBox>(form, "lstInputs").Items.AddRange(files.ToArray());
                Find<CheckBox>(form, "chkGenerateHdr").Checked = true;
                Find<CheckBox>(form, "chkDetailsEnhance").Checked = true;
                Find<TextBox>(form, "txtOutput").Text = output;
                Find<Button>(form, "btnStart").PerformClick();
                // DoEvents lets the form handle its pending events on the test thread while
                // polling. The loop ends when btnStart is enabled again, or after three minutes.
                for (DateTime limit = DateTime.Now.AddMinutes(3); !Find<Button>(form, "btnStart").Enabled && DateTime.Now < limit; Thread.Sleep(20))
                    Application.DoEvents();

                ListBox messages = Find<ListBox>(form, "lstMessages");
                // The last message must be the batch-end text, naming the output folder with a
                // trailing backslash.
                Assert.Equal(String.Format(LocalText.TextMsgBatchEnd, MiscUtils.UrlToFormattedUrl(MiscUtils.PathToUrl(output + "\\"))),
                    messages.Items[messages.Items.Count - 1].ToString());
                // Directory order is not fixed, so names are sorted ordinally before comparing.
                string[] written = Array.ConvertAll(Directory.GetFiles(output), Path.GetFileName);
                Array.Sort(written, StringComparer.Ordinal);
                // Each set's results are named after its first photo (a0, b0), next to one
                // DetailsEnhancer.xmp.
                Assert.Equal(new[] { "DetailsEnhancer.xmp", "a0.hdr", "a0_tonemapped_DetailsEnhancer.jpg", "b0.hdr", "b0_tonemapped_DetailsEnhancer.jpg" }, written);
                PhotoImage result = new PhotoImage(Path.Combine(output, "b0_tonemapped_DetailsEnhancer.jpg"));
                Assert.Equal(48, result.Width);
            }
        }

        [Fact]
        public void SetOfDifferentSizesIsReportedAndTheNextSetCompletes()
        {
            using (TestImages images = new TestImages())
            {
                List<string> files = Set(images, "a", 56);
                files.AddRange(Set(images, "b"));
                string output = images.PathOf("out");
                Directory.CreateDirectory(output);
                List<string> messages = new List<string>();
                ManualResetEvent done = new ManualResetEvent(false);

                BatchProcessor batch = new BatchProcessor();
                batch.InputImages = files.ToArray();
                batch.NumberOfImagesInSet = new[] { 3, 3 };
                batch.GenerateHdr = true;
                batch.OutputPath = output;
                // Only Normal messages are kept. The list is locked because it is filled from the
                // event handler and read after the wait.
                batch.BatchProgressing += delegate (string text, ELoggingType type) { if (type == ELoggingType.Normal) lock (messages) messages.Add(text); };
                batch.StartProcess(delegate (IProcess process, EProcessDoneState state) { done.Set(); });
                Assert.True(done.WaitOne(TimeSpan.FromMinutes(3)));

                // Set a, whose third photo is 56 wide, must be reported with code -201 and the
                // size message.
                Assert.Contains(LocalText.TextMsgBatchErrCode + " -201\n" + LocalText.TextMsgBatchErrsize, messages);
                Assert.False(File.Exists(Path.Combine(output, "a0.hdr")));
                Assert.True(File.Exists(Path.Combine(output, "b0.hdr")));
                // Only the text before the end message's placeholder is compared, as the folder
                // part is left out.
                Assert.StartsWith(LocalText.TextMsgBatchEnd.Replace("{0}", ""), messages[messages.Count - 1]);
            }
        }

        [Fact]
        public void ConverterWhoseToneMappingFailsDoesNotEndAsCompleted()
        {
            using (TestImages images = new TestImages())
            {
                Converter converter = new Converter();
                converter.InputImages = new[] { images.HdrScene("scene.hdr", 48, 32) };
                converter.OutputPath = Path.Combine(images.PathOf("missing"), "out");   // no such folder: the result cannot be saved
                converter.OutputImageFormat = EImageFormatType.EIFT_JPEG;
                converter.DetailsEnhance = true;
                converter.DetailsEnhancerSettings = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, XmpSettings.ESettingsType.Default);
                bool? cancelled = null;
                ManualResetEvent done = new ManualResetEvent(false);
                converter.BatchFinished += delegate (bool c) { cancelled = c; done.Set(); };
                converter.StartBatch();

                Assert.True(done.WaitOne(TimeSpan.FromMinutes(1)));
                // A run whose saving failed must report true to BatchFinished rather than finish
                // as completed.
                Assert.True(cancelled);
            }
        }

        private static T Find<T>(Control form, string name) where T : Control
        {
            // Searches all descendants for the name and takes the first match. A name with no
            // match throws.
            return (T)form.Controls.Find(name, true)[0];
        }
    }
}
