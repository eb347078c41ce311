/*
 * Writes log text, numbers and timestamps to a Stream as bytes, staging each piece in a
 * caller-supplied byte buffer that every call overwrites from index 0. WriteUInt32 and WriteDate
 * produce ASCII digits by arithmetic with no string formatting, WriteText encodes UTF-8 in
 * buffer-sized chunks, and WriteNewLine appends a single \n. Several methods ask IL2CPP to skip
 * null and bounds checks, so the caller must pass a buffer big enough for each call.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.IL2CPP.CompilerServices;

namespace PrideRen.FileSystem
{
    public static class IOHelper
    {
        /// <summary>
        /// NewLine. Uses \n on every OS instead of Environment.NewLine (\r for Mac, \n for Unix, \r\n for Windows).
        /// </summary>
        public static readonly byte[] NewLine = Encoding.ASCII.GetBytes("\n");

        /// <summary>
        /// With these checks off under IL2CPP, writeBuffer must hold at least NewLine.Length bytes
        /// and neither argument may be null.
        /// </summary>
        [Il2CppSetOption(Option.NullChecks, false)]
        [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
        public static void WriteNewLine(Stream file, byte[] writeBuffer)
        {
            int bytesCount = NewLine.Length;
            int locStep;
            for (locStep = 0; locStep < bytesCount; locStep++)
                writeBuffer[locStep] = NewLine[locStep];

            if(locStep > 0)
                file.Write(writeBuffer, 0, locStep);
        }

        [Il2CppSetOption(Option.NullChecks, false)]
        [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
        public static void WriteUInt32(uint integer, Stream file, byte[] writeBuffer)
        {
            // Counts digits first by narrowing the range. For example, 12345 passes the 10000 step
            // (locStep 5, value 1) and no later step, giving 5 digits, while 0 stays at 1. The
            // largest uint needs 10 bytes of buffer.
            uint value = integer;
            int locStep = 1;
            if (value >= 100000000) { locStep += 8; value /= 100000000;}
            if (value >= 10000) { locStep += 4; value /= 10000;}
            if (value >= 100) { locStep += 2; value /= 100;}
            if (value >= 10) { locStep++;}

            value = integer;
            // Digits come out least significant first, so they are stored from the last counted
            // position backwards; adding 48 turns 0 to 9 into ASCII '0' to '9'.
            int i = locStep - 1;
            do
            {
                writeBuffer[i--] = (byte)(value % 10 + 48);
                value = value / 10;
            }
            while (value != 0);

            if (locStep > 0)
                file.Write(writeBuffer, 0, locStep);
        }

        /// <summary>
        /// Writes the text as UTF-8, encoded through writeBuffer piece by piece, then NewLine when
        /// newLine is true. A null text writes nothing but the new line.
        /// </summary>
        public static void WriteText(string text, Stream file, byte[] writeBuffer, bool newLine)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Each Convert call fills at most writeBuffer, advances charIndex by the chars it
                // used and sets completed once all input is encoded, so text longer than the
                // buffer goes out in several writes. writeBuffer must fit at least one encoded
                // character (up to four bytes), or Convert throws.
                Encoder encoder = Encoding.UTF8.GetEncoder();
                char[] chars = text.ToCharArray();
                int charIndex = 0;
                bool completed = false;
                while (!completed)
                {
                    int charsUsed, bytesUsed;
                    encoder.Convert(chars, charIndex, chars.Length - charIndex, writeBuffer, 0, writeBuffer.Length, true, out charsUsed, out bytesUsed, out completed);
                    charIndex += charsUsed;
                    if (bytesUsed > 0)
                        file.Write(writeBuffer, 0, bytesUsed);
                }
            }
            if (newLine)
                WriteNewLine(file, writeBuffer);
        }

        /// <summary>
        /// yearTab holds the month lengths: row 0 is for common years and row 1 for leap years,
        /// picked by the leap flag below.
        /// </summary>
        private static readonly long
        EPOCH_YR = 1970;    /* EPOCH = Jan 1 1970 00:00:00 */
        private static readonly long SECS_DAY = 24L * 60L * 60L;
        private static readonly long[][] yearTab = new long[][] {
        new long[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 },
        new long[] { 31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 } };

        [Il2CppSetOption(Option.NullChecks, false)]
        [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
        public static void WriteDate(long time, Stream file, byte[] writeBuffer)
        {
            // time is read as microseconds since the Unix epoch in UTC. It is split into whole
            // seconds and a microsecond remainder, then into whole days and seconds of the day.
            long secs = time / 1000000; /* seconds (UTC) since Epoch */
            long microsecs = time % 1000000;

            long year = EPOCH_YR;
            long seconds = secs % SECS_DAY;
            long days = secs / SECS_DAY;           // number or days since the start of year(1970) = datenum = days

            long hours = seconds / (60 * 60);  // number of hours (of the current day) since the start of the day = hours
            long minutes = (seconds % (60 * 60)) / 60;   // number of minutes (of the current hour) since the start of the hour = minutes
            long secs_of_min = seconds % 60; // number of seconds (of the current minute) since the start of the minutes = seconds

            long ylen;
            // Removes whole years while at least a year of days remains. A year is leap when
            // divisible by 4, except centuries not divisible by 400, so 2000 has 366 days and 1900
            // has 365.
            while (days >= (ylen = (year % 4 != 0 || (year % 100 == 0 && year % 400 != 0)) ? 365L : 366L))
            {
                days -= ylen;
                year++;
            }

            int leap = (year % 4 != 0 || (year % 100 == 0 && year % 400 != 0)) ? 0 : 1;

            long monthIndex = 0;
            // Removes whole months the same way. For example, time 2682061500000 gives 31 days and
            // 3661 seconds; January's 31 days leave day 0 of month index 1, so the output is
            // 01.02.1970 01:01:01.500000.
            while (days >= yearTab[leap][monthIndex])
                days -= yearTab[leap][monthIndex++];
            long day = days + 1;
            monthIndex++; //monthes are zero-based
            // The layout is fixed, dd.MM.yyyy HH:mm:ss.ffffff in 26 bytes, with each field
            // zero-padded by writing its digits separately, so writeBuffer must hold 26 bytes.
            int locStep = 0;
            writeBuffer[locStep++] = (byte)(day / 10 + 48);
            writeBuffer[locStep++] = (byte)(day % 10 + 48);
            writeBuffer[locStep++] = 46;//dot
            writeBuffer[locStep++] = (byte)(monthIndex / 10 + 48);
            writeBuffer[locStep++] = (byte)(monthIndex % 10 + 48);
            writeBuffer[locStep++] = 46;//dot
            writeBuffer[locStep++] = (byte)(year / 1000 + 48);
            writeBuffer[locStep++] = (byte)((year / 100) % 10 + 48);
            writeBuffer[locStep++] = (byte)((year / 10) % 10 + 48);
            writeBuffer[locStep++] = (byte)(year % 10 + 48);
            writeBuffer[locStep++] = 32;//space
            writeBuffer[locStep++] = (byte)(hours / 10 + 48);
            writeBuffer[locStep++] = (byte)(hours % 10 + 48);
            writeBuffer[locStep++] = 58;//colon
            writeBuffer[locStep++] = (byte)(minutes / 10 + 48);
            writeBuffer[locStep++] = (byte)(minutes % 10 + 48);
            writeBuffer[locStep++] = 58;//colon
            writeBuffer[locStep++] = (byte)(secs_of_min / 10 + 48);
            writeBuffer[locStep++] = (byte)(secs_of_min % 10 + 48);
            writeBuffer[locStep++] = 46;//dot
            writeBuffer[locStep++] = (byte)(microsecs / 100000 + 48);
            writeBuffer[locStep++] = (byte)((microsecs / 10000) % 10 + 48);
            writeBuffer[locStep++] = (byte)((microsecs / 1000) % 10 + 48);
            writeBuffer[locStep++] = (byte)((microsecs / 100) % 10 + 48);
            writeBuffer[locStep++] = (byte)((microsecs / 10) % 10 + 48);
            writeBuffer[locStep++] = (byte)((microsecs) % 10 + 48);

            if (locStep > 0)
                file.Write(writeBuffer, 0, locStep);
        }
    }
}
