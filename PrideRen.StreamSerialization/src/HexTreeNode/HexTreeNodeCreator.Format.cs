namespace PrideRen.StreamSerialization.HexTreeNode
{
    public sealed partial class HexTreeNodeCreator
    {
        /// <summary>
        /// True for an empty line, an odd number of characters, anything but uppercase hex digits,
        /// or a line that does not start with amf3Pattern ("0A0B", a dynamic object).
        /// </summary>
        private bool IsEmptyOrWrongFormat(string line)
        {
            if (string.IsNullOrEmpty(line) || line.Length % 2 != 0 || line.Length < amf3Pattern.Length)
            {
                return true;
            }

            for (int i = 0; i < amf3Pattern.Length; i++)
            {
                if (line[i] != amf3Pattern[i])
                {
                    return true;
                }
            }

            for (int i = 0; i < line.Length; i++)
            {
                // LiteralHexToInt returns any other character unchanged.
                if (LiteralHexToInt(line[i]) == line[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two characters per byte, high nibble first.
        /// </summary>
        private byte[] FromHexToBytes(string line)
        {
            var bytes = new byte[line.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)((LiteralHexToInt(line[2 * i]) << 4) | LiteralHexToInt(line[2 * i + 1]));
            }

            return bytes;
        }
    }
}
