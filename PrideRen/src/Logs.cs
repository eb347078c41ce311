/*
 * Static front for logging. Every Add and AddFormat overload funnels into AddWithCheck, which
 * drops the message when no logger is set or its level value reaches LevelFilter. Otherwise it
 * hands the title, debug payload, level and an optional stack trace to the ILogger given to
 * InternalInit. HexDump turns a byte range into hex or ASCII text and logs it as the debug
 * payload. Until InternalInit succeeds, and after Dispose, logging calls return without output.
 */
using PrideRen.FileSystem;
using PrideRen.LoggingModule;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Unity.IL2CPP.CompilerServices;
using PrideRen.DebugTools;
using PrideRen;

public static partial class Logs
{

    [StructLayout(LayoutKind.Explicit)]
    private unsafe struct ConvertIntToBytes
    {
        [FieldOffset(0)]
        public int value;

        [FieldOffset(0)]
        public fixed byte bytes[4];
    }

    /// <summary>
    /// Chooses the dump layout in HexDump. None gives bare uppercase hex pairs and
    /// LowecaseNoSpacingBetweenBytes gives the same in lowercase. ASCII_ONLY_WITHOUT_ADDRESS goes
    /// to AsciiDump, while Simple and Full go to FormatedHexDump, with Full passing true as its
    /// last argument.
    /// </summary>
    public enum FormatHexDump
    {
        None,
        Simple,
        Full,
        LowecaseNoSpacingBetweenBytes,
        ASCII_ONLY_WITHOUT_ADDRESS
    }

    private static readonly byte[] WhiteSpace = new byte[] { 32 /*Space*/ };
    /// <summary>
    /// Messages whose level Value is at or above this filter are dropped, so the default of
    /// uint.MaxValue passes any level below it.
    /// </summary>
    private static ulong levelFilter = uint.MaxValue;

    // this is a 16 bit encoded array of hexadecimal digits in machine order
    //Read byte as index in this array and take value.
    private static short[] byteToHexBuffer;


    //Loggers
    private static ILogger iLogger;

    public static ulong LevelFilter { get { return levelFilter; } set { levelFilter = value; } }

    public static ILogger GetLogger { get { return iLogger; } }

    /// <summary>
    /// Check is Logger initiated
    /// </summary>
    public static bool IsInitiated
    {
        get { return iLogger != null; }
    }

    /// <summary>
    /// Init the Logger
    /// </summary>
    /// <param name="logger">Logger</param>
    public static bool InternalInit(ILogger logger)
    {
        if (logger.IsNull("logger", typeof(Logs), null))
            return false;
        if (IsInitiated)
        {
            Logs.AddFormat("Unable to initialize {0} cause Logs is already initiated by type {1}!", LoggerLevel.ERROR, logger.GetType(), iLogger.GetType());
            return false;
        }

        // Builds the lookup that HexDump writes with one 16-bit store per byte. The two chars of
        // the X2 form are packed so the first lands at the lower address on either byte order. For
        // example, 0xAB is stored as 'A' | 'B' << 8 on little-endian machines, which puts 'A'
        // first in memory.
        byteToHexBuffer = new short[256];
        int lowIndex;
        if (BitConverter.IsLittleEndian)
            lowIndex = 0;
        else
            lowIndex = 1;
        int highIndex = !BitConverter.IsLittleEndian ? 0 : 1;
        for (int i = 0; i < 256; i++)
        {
            string hexDigits = i.ToString("X2");
            byteToHexBuffer[i] = (short)(hexDigits[lowIndex] | hexDigits[highIndex] << 8);
        }
        
        // The table is filled before the logger is assigned, so HexDump, which returns while
        // iLogger is null, never reads it unset.
        iLogger = logger;

        

        return true;
    }

    public static void Dispose()
    {
        iLogger = null;
    }

    /// <summary>
    /// Adds the text with given logger level.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="level">The level.</param>
    public static void Add(string text, object debug, LoggerLevel.Level level)
    {
        Logs.AddWithCheck(text, debug, level);
    }

    public static void AddFormat(String text, LoggerLevel.Level level, params object[] args)
    {
        Logs.AddWithCheck(string.Format(text, args), null, level);
    }

    public static void Add(string text)
    {
        Logs.AddWithCheck(text, null, LoggerLevel.VERBOSE);
    }

    public static void Add(string text, LoggerLevel.Level level)
    {
        Logs.AddWithCheck(text, null, level);
    }

    public static void Add(string text, object debug)
    {
        Logs.AddWithCheck(text, debug, LoggerLevel.VERBOSE);
    }

    /// <summary>
    /// Dumps hex string per byte from given byte array.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="bytes">Byte array to be dump.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="length">Number of bytes to be dump.</param>
    [Il2CppSetOption(Option.NullChecks, false)]
    [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
    public static void HexDump(string text, LoggerLevel.Level level, byte[] bytes, int offset = 0, int length = -1, FormatHexDump format = FormatHexDump.Full)
    {
        if (iLogger == null)
            return;
        byte[] bytesLog = null;
        // A negative length means the rest of the array after offset. A zero length logs the text
        // alone, with no dump.
        if (length < 0)
            length = bytes.Length - offset;
        if(length == 0)
        {
            AddWithCheck(text, null, level);
            return;
        }

        // Raw form gives two hex chars per byte followed by NewLine; for example, {0x0F, 0xA0}
        // gives "0FA0\n". The lowercase pass stops before the new line.
        if (format == FormatHexDump.None || format == FormatHexDump.LowecaseNoSpacingBetweenBytes)
        {
            int newLineLength = IOHelper.NewLine.Length;
            var dataBytesLength = (length * 2);
            bytesLog = new byte[dataBytesLength + newLineLength];
            Logs.HexDump(bytes, bytesLog, offset, length);
            if (format == FormatHexDump.LowecaseNoSpacingBetweenBytes)
                for (int i = 0; i < dataBytesLength; i++)
                    bytesLog[i] = (byte)char.ToLowerInvariant((char)bytesLog[i]);
        }
        else if (format == FormatHexDump.ASCII_ONLY_WITHOUT_ADDRESS)
            bytesLog = Logs.AsciiDump(bytes, offset, length, (length >= 65536) ? 32 : 16);
        else
            bytesLog = Logs.FormatedHexDump(bytes, offset, length, (length >= 65536) ? 32 : 16, 4, (length >= 65536) ? 4 : 2, format==FormatHexDump.Full);

        AddWithCheck(text, bytesLog, level);
    }

    /// <summary>
    /// Returns without writing when the range runs past the source or hexString is shorter than two
    /// bytes per input byte plus NewLine. Otherwise each input byte becomes its packed short from
    /// byteToHexBuffer, filling hexString two bytes at a time, and NewLine is copied after the hex
    /// text.
    /// </summary>
    [Il2CppSetOption(Option.NullChecks, false)]
    [Il2CppSetOption(Option.ArrayBoundsChecks, false)]
    private static unsafe void HexDump(byte[] bytes, byte[] hexString, int offset, int length)
    {
        var sourceLenth = bytes.Length;
        if (sourceLenth < (offset + length))
            return;
        int newLineLength = IOHelper.NewLine.Length;
        var dataBytesLength = (length * 2);
        if (hexString.Length < (dataBytesLength + newLineLength))
            return;
        fixed (short* byteToHex = byteToHexBuffer)
            fixed (byte* data = bytes)
                fixed (byte* newLineData = IOHelper.NewLine)
                    fixed (byte* buffer = hexString)
                    {
                        short* dataBuffer = (short*)buffer;
                        byte* val = data + offset;
                        for (int i = 0; i < length; i++)
                        {
                            *(dataBuffer) = byteToHex[*val];
                            val++;
                            dataBuffer++;
                        }
                        byte* newLine = buffer + dataBytesLength;
                        for (int i = 0; i < newLineLength; i++)
                        {
                            *(newLine) = *(newLineData + i);
                            newLine++;
                        }
                    }
    }

    public static void AddFormat(String text, params object[] args)
    {
        Logs.AddWithCheck(string.Format(text, args), null, LoggerLevel.VERBOSE);
    }

    public static void Add(Exception exception)
    {
        if (exception == null)
            return;
        // The message becomes the title and the stack trace string becomes the debug object,
        // always at ERROR level.
        AddWithCheck(exception.Message, exception.StackTrace, LoggerLevel.ERROR);
    }

    [Il2CppSetOption(Option.NullChecks, false)]
    private static void AddWithCheck(string title, object debug, LoggerLevel.Level level)
    {
        if (iLogger != null && level != null)
        {
            if (level.Value >= levelFilter)
                return;
            // Skipping two frames drops AddWithCheck and the public Logs method that called it, so
            // the trace starts at the caller of Logs, with file and line info requested.
            StackTrace trace = level.NeedStackTrace ? new StackTrace(2, true) : null;
            iLogger.Add(title, debug, level, trace);
        }
    }
}
