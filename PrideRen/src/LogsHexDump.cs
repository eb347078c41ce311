using System.Text;

public static partial class Logs
{
    /// <summary>
    /// Lines of bytesPerLine bytes: the offset from the dump's start as addressBytes bytes of hex,
    /// ": ", the bytes as uppercase hex separated by spaces with one more space after every
    /// groupSize bytes, then with withAscii the printable characters ('.' for the others).
    /// </summary>
    private static byte[] FormatedHexDump(byte[] bytes, int offset, int length, int bytesPerLine, int groupSize, int addressBytes, bool withAscii)
    {
        StringBuilder builder = new StringBuilder();
        for (int line = 0; line < length; line += bytesPerLine)
        {
            builder.Append(line.ToString("X" + addressBytes * 2)).Append(": ");
            for (int i = 0; i < bytesPerLine; i++)
            {
                if (i > 0 && i % groupSize == 0)
                    builder.Append(' ');
                builder.Append(line + i < length ? bytes[offset + line + i].ToString("X2") + " " : "   ");
            }
            if (withAscii)
                AppendAscii(builder.Append(' '), bytes, offset + line, System.Math.Min(bytesPerLine, length - line));
            builder.Append('\n');
        }
        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Only the printable characters, bytesPerLine to a line, with no address and no hex.
    /// </summary>
    private static byte[] AsciiDump(byte[] bytes, int offset, int length, int bytesPerLine)
    {
        StringBuilder builder = new StringBuilder();
        for (int line = 0; line < length; line += bytesPerLine)
            AppendAscii(builder, bytes, offset + line, System.Math.Min(bytesPerLine, length - line)).Append('\n');
        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    private static StringBuilder AppendAscii(StringBuilder builder, byte[] bytes, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            byte value = bytes[offset + i];
            builder.Append(value >= 32 && value < 127 ? (char)value : '.');
        }
        return builder;
    }
}
