/*
 * Reads exposure, aperture, ISO, focal length, embedded XMP position, camera model and capture
 * time from a flat int array whose reference the constructor keeps. Numeric properties divide or
 * return fixed slots, while Model and Timestamp turn runs of slots back into ASCII bytes.
 * ExposureValue and Log2ExposureValue build on Exposure, Aperture and ISO. BracketedSetFinder
 * compares Log2ExposureValue and checks Timestamp against MissingDateTime.
 */
using System;
using System.Text;
using System.Globalization;

namespace AldeFen
{
    /// <summary>
    /// Wrapper for C structure egUtilExifInfo
    /// </summary>
    public class ExifInfo
    {
        private const int IndexModel = 23;
        public const int IndexTime = 39; // string, ASCII: "yyyy:MM:dd HH:mm:ss"

        /// <summary>
        /// Zero-tick value returned whenever no usable capture time can be read; callers compare
        /// against it instead of handling errors.
        /// </summary>
        public static readonly DateTime MissingDateTime = new DateTime(0);

        private int[] buffer = null;

        public ExifInfo(int[] buffer)
        {
            this.buffer = buffer;
        }

        public double Exposure
        {
            // The two slots are divided as doubles, so a zero denominator yields infinity or NaN
            // rather than an exception.
            get { return (double)buffer[0] / (double)buffer[1]; }
        }

        /// <summary>
        /// Computes exposure * ISO / aperture squared and treats an ISO of 0 as 100. For 1/125 s at
        /// ISO 100 and aperture 8 this is 0.008 * 100 / 64 = 0.0125.
        /// </summary>
        public double ExposureValue
        {
            get
            {
                int iso = ISO;
                if (iso == 0)
                    iso = 100;
                return Exposure * (double)iso / (Aperture * Aperture);
            }
        }

        public double Log2ExposureValue
        {
            get
            {
                // Log base 2 of ExposureValue, so shots one stop apart differ by 1; 0.0125 gives
                // about -6.32.
                return Math.Log(ExposureValue, 2);
            }
        }

        public double Aperture
        {
            get { return (double)buffer[2] / (double)buffer[3]; }
        }

        public Int32 ISO
        {
            get { return buffer[5]; }
        }

        public double FocalLength
        {
            get { return (double)buffer[10] / (double)buffer[11]; }
        }

        public Int32 EmbeddedXmpOffset
        {
            get { return buffer[21]; }
        }

        public Int32 EmbeddedXmpLength
        {
            get { return buffer[22]; }
        }


        public DateTime Timestamp
        {
            get
            {
                //timestamp is stored as a string, "yyyy:MM:dd HH:mm:ss"
                // 19 ASCII chars, held in five four-byte array slots

                byte[] bytes = new byte[4 * (44 - IndexTime)];

                // BitConverter.GetBytes uses the machine's byte order, so the characters come out
                // in sequence on little-endian hardware.
                for (int i = IndexTime; i < 44; i++)
                {
                    Array.Copy(BitConverter.GetBytes(buffer[i]), 0, bytes, (i - IndexTime) * 4, 4);
                }

                //first character will be 0 when there's no valid timestamp recored in this image

                if (bytes[0] == 0)
                    return MissingDateTime;

                // Only the first 19 of the 20 collected bytes form the date string.
                string s = Encoding.ASCII.GetString(bytes, 0, 19);

                if (s.Trim() == "")
                    return MissingDateTime;

                // With the invariant culture, malformed text reaches the catch and becomes the
                // missing-date value instead of an exception.
                try
                {
                    return DateTime.ParseExact(s, "yyyy:MM:dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowWhiteSpaces);
                }
                catch (FormatException)
                {
                    return MissingDateTime;
                }
            }
        }

        public string Model
        {
            get
            {
                // The slots from IndexModel up to IndexTime give 64 bytes of name text. The text
                // is cut at the first zero byte, or used whole when there is none.
                byte[] bytes = new byte[4 * (IndexTime - IndexModel)];

                for (int i = IndexModel; i < IndexTime; i++)
                {
                    Array.Copy(BitConverter.GetBytes(buffer[i]), 0, bytes, (i - IndexModel) * 4, 4);
                }

                int nullTerm = Array.IndexOf(bytes, (byte)'\0');
                if (nullTerm == -1) nullTerm = bytes.Length;

                return Encoding.ASCII.GetString(bytes, 0, nullTerm);
            }
        }

        /// <summary>
        /// Placeholders are chosen by index, so Log2Exposure shows argument 5 even though it is
        /// written before Model and TimeStamp.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Exposure={0:F4} Aperture={1:F2} ISO={2:D} Log2Exposure={5:F4} Model={3} TimeStamp={4}", Exposure, Aperture, ISO, Model, Timestamp, Log2ExposureValue);
        }
    }
}
