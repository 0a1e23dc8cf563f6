/*
 * Groups the photos in one directory into bracketed exposure sets. Files are read in full-path
 * order. Each readable image with a usable exposure, aperture and timestamp extends the running
 * set until a time gap, the size cap, a format change or a repeated exposure value closes it. A
 * closed set is kept only if IsBracketedSet accepts its size, and the last open set gets the same
 * check after the loop. The constructor's limits are the only state; IsBracketedSet and GetSets
 * read them, and ContainsLog2Exposure supplies the repeated-exposure test.
 */
using System;
using System.Collections;
using System.IO;
using GarroLio;
using Quarevel.Utils;

namespace AldeFen
{
    public class BracketedSetFinder
    {
        #region Private members

        /// <summary>
        /// Smallest and largest image counts a kept set may have; maxImages also closes the running
        /// set as soon as it is full.
        /// </summary>
        private int minImages;
        private int maxImages;
        /// <summary>
        /// When false, sets with an even image count are discarded.
        /// </summary>
        private bool allowEvenSets;
        /// <summary>
        /// Largest allowed gap in seconds between neighbouring shots; GetSets picks the RAW value
        /// when the incoming image is RAW.
        /// </summary>
        private double maxTimeDifference;
        private double maxTimeDifferenceRAW;

        #endregion

        /// <summary>
        /// Uses one time limit for both RAW and other images by passing maxTimeDifference twice to
        /// the full constructor.
        /// </summary>
        public BracketedSetFinder(double maxTimeDifference, int minImages, int maxImages, bool allowEvenSets)
            : this(maxTimeDifference, maxTimeDifference, minImages, maxImages, allowEvenSets)
        {}

        public BracketedSetFinder(double maxTimeDifference, double maxTimeDifferenceRAW, int minImages, int maxImages, bool allowEvenSets)
        {
            this.maxTimeDifference = maxTimeDifference;
            this.maxTimeDifferenceRAW = maxTimeDifferenceRAW;
            this.minImages = minImages;
            this.maxImages = maxImages;
            this.allowEvenSets = allowEvenSets;
        }

        /// <summary>
        /// Formats an int array as a bracketed comma list: {1,2,3} gives "[1,2,3]" and an empty
        /// array gives "[]".
        /// </summary>
        private static string ToString(int[] arr)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("[");

            Boolean first = true;
            foreach (int i in arr)
            {
                if (!first)
                    sb.Append(",");
                else
                    first = false;

                sb.Append(i);
            }

            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Orders FileInfo entries by full path with string.CompareTo, a culture-sensitive
        /// comparison, so GetSets visits files in name order; its grouping compares each image only
        /// with the one before it.
        /// </summary>
        private class FileComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                FileInfo fi1 = (FileInfo)x;
                FileInfo fi2 = (FileInfo)y;

                return fi1.FullName.CompareTo(fi2.FullName);
            }
        }

        /// <summary>
        /// Accepts a set only when its count lies within minImages..maxImages and is odd unless
        /// allowEvenSets is set. With minImages 3, maxImages 7 and even sets disallowed, 2 and 4
        /// images are rejected and 3 or 5 are accepted.
        /// </summary>
        private bool IsBracketedSet(ArrayList set)
        {
            if (set.Count < minImages || set.Count > maxImages)
                return false;

            if (set.Count % 2 == 0 && !allowEvenSets)
                return false;

            return true;
        }

        /// <summary>
        /// Returns one PhotoImage array per accepted set, in file order, or an empty array when no
        /// set qualifies.
        /// </summary>
        public PhotoImage[][] GetSets(string path)
        {
            ArrayList curSet = new ArrayList();
            ArrayList allBrackets = new ArrayList();

            DirectoryInfo dirInfo = new DirectoryInfo(path);
            // Only files directly in this directory are scanned; subdirectories are not searched.
            FileInfo[] files = dirInfo.GetFiles();

            Array.Sort(files, new FileComparer());

            // These totals only feed the trace output and do not affect grouping.
            TimeSpan elapsedReadingImage = TimeSpan.Zero;
            TimeSpan elapsedSort = TimeSpan.Zero;

            foreach (FileInfo fi in files)
            {

                DateTime startTimeReadingExif = DateTime.Now;            

                PhotoImage current = null;

                try
                {
                    current = new PhotoImage(fi.FullName, false);
                }
                catch (Exception)
                {
                    // Files that PhotoImage cannot open are skipped without ending the running
                    // set.
                    continue;
                }

                MiscUtils.TraceMsg("Finding set on {0}", fi.FullName);
                MiscUtils.TraceMsg("***Elapsed for read image: {0}", (DateTime.Now - startTimeReadingExif).TotalMilliseconds / 1000.0f);
                elapsedReadingImage += DateTime.Now - startTimeReadingExif;


            // Times the grouping work for this file; the measurement ends after the set logic
            // below.
            DateTime startTimeSorting = DateTime.Now;

                // skip bare images and images whose embedded exif data is invalid

                if (current.ImageFormat != EImageFormatType.IMAGE_TYPE_UNKNOWN && current.ExifBuffer != null)
                {
                    // Images that fail the checks around this line are neither added nor allowed
                    // to close the current set.
                    ExifInfo exif = current.Info.ExifInfo;

                    MiscUtils.TraceMsg("-- {0}: {1}", fi.Name, exif);

                    // skip when exif data does not contain aperture and/or exposure and/or timestamp
                    if (exif.Exposure > 0 &&
                        exif.Aperture > 0 &&
                        exif.Timestamp != ExifInfo.MissingDateTime)
                    {
                        if (curSet.Count > 0)
                        {
                            PhotoImage last = (PhotoImage)curSet[curSet.Count - 1];
                            DateTime lastTimeStamp = last.Info.ExifInfo.Timestamp;
                            // Moves the current timestamp back by its exposure, so the gap runs
                            // from the start of this shot to the previous timestamp. A previous
                            // shot at 12:00:00 followed by a 2 s exposure stamped 12:00:03 gives a
                            // 1 s gap.
                            DateTime currTimeStamp = exif.Timestamp.AddSeconds(-exif.Exposure);

                            TimeSpan diff = currTimeStamp.Subtract(lastTimeStamp);
                                MiscUtils.TraceMsg("-- Time from last one: {0}", diff.TotalSeconds);

                            // The limit follows the incoming image's RAW flag, not the previous
                            // image's.
                            double maxTimeDifference = current.IsRaw ? this.maxTimeDifferenceRAW : this.maxTimeDifference;

                            // Math.Abs makes a timestamp earlier than the previous one count as a
                            // gap too. The full-set test keeps sets from growing past maxImages. A
                            // format change, or an exposure within tolerance of one already in the
                            // set, also starts a new set.
                            if (Math.Abs(diff.TotalSeconds) > maxTimeDifference ||
                                curSet.Count >= maxImages ||
                                last.ImageFormat != current.ImageFormat ||
                                    ContainsLog2Exposure(curSet, exif.Log2ExposureValue)
                                )
                            {
                                // The reason chain below only writes trace output; the decision to
                                // close the set was made above.
                                MiscUtils.TraceMsg("-- End of set.  Reason:");

                                if (diff.TotalSeconds > this.maxTimeDifference)
                                    MiscUtils.TraceMsg("-- Time between photos too long: {0}",
                                            diff.TotalSeconds);
                                else if (curSet.Count >= this.maxImages)
                                    MiscUtils.TraceMsg("-- Too many photos in set: already have {0}",
                                            curSet.Count);
                                else if (last.ImageFormat != current.ImageFormat)
                                    MiscUtils.TraceMsg("-- Format switch: old format: {0}, new format: {1}",
                                            last.ImageFormat, current.ImageFormat);
                                else
                                    MiscUtils.TraceMsg("-- Set already contains log2 exposure similar to {0}",
                                            exif.Log2ExposureValue);

                                if (IsBracketedSet(curSet))
                                {
                                    // ToArray puts the members into a typed array before Clear, so
                                    // emptying curSet does not touch the stored set.
                                    allBrackets.Add(curSet.ToArray(typeof(PhotoImage)));
                                    MiscUtils.TraceMsg("-- Adding set of length " + curSet.Count);
                                }
                                else
                                {
                                    MiscUtils.TraceMsg("-- Set length {0}: Not a set.", curSet.Count);
                                }
                                // The list is reused for the next set whether or not this one was
                                // kept.
                                curSet.Clear();
                            }
                        }
                        // Runs both after a set closes and while a set is still growing, so the
                        // image that ended one set becomes the first of the next. The first usable
                        // file starts the first set.
                        curSet.Add(current);
                    }
                }

                MiscUtils.TraceMsg("***Elapsed for sorting: {0}", (DateTime.Now - startTimeSorting).TotalMilliseconds / 1000.0f);
                elapsedSort += DateTime.Now - startTimeSorting;
            }

            MiscUtils.TraceMsg("***Total Elapsed reading image : {0}\n***Total Elapsed sorting : {1}\n",
                    elapsedReadingImage.TotalMilliseconds / 1000.0f, elapsedSort.TotalMilliseconds / 1000.0f);

            // The last running set never meets a closing condition inside the loop, so it gets the
            // same size check here.
            if (IsBracketedSet(curSet))
            {
                allBrackets.Add(curSet.ToArray(typeof(PhotoImage)));
                MiscUtils.TraceMsg("-- Adding set of length " + curSet.Count);
            }

            return (PhotoImage[][])allBrackets.ToArray(typeof(PhotoImage[]));
        }

        // 0.2 EV tolerance
        private double minLog2Diff = 0.2;

        /// <summary>
        /// Scans the set linearly for an image whose log2 exposure value lies within minLog2Diff of
        /// the new one. With 3.0 in the set, 3.15 counts as present (0.15 &lt; 0.2) while 3.25 does
        /// not.
        /// </summary>
        private bool ContainsLog2Exposure(ArrayList set, double log2Exposure)
        {
            foreach (PhotoImage img in set)
            {
                if (Math.Abs(img.Info.ExifInfo.Log2ExposureValue - log2Exposure) < this.minLog2Diff)
                    return true;
            }
            return false;
        }
    }
}
