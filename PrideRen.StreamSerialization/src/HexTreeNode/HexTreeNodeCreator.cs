/*
 * Turns one line of hex text into a readable dump of the data it encodes. The hex is decoded to
 * bytes, a parser of type T reads them from a MemoryStream into a TreeNode through the
 * Serialization registry, and the node's ToDebug entries are written out and decoded as UTF-8. If
 * any step fails, the input line itself is the result.
 */
namespace PrideRen.StreamSerialization.HexTreeNode
{
    using System;
    using System.IO;
    using System.Text;
    using LoggingModule;
    using TreeNodeContainer;

    public sealed partial class HexTreeNodeCreator
    {
        /// <summary>
        /// "0A0B" in ASCII: the start of an AMF3 dynamic object, which a line must begin with.
        /// </summary>
        private static readonly byte[] amf3Pattern = new byte[] { 48, 65, 48, 66 };

        public HexTreeNodeCreator()
        {
        }

        /// <summary>
        /// Returns the original line when its format is rejected, when decoding yields no bytes or
        /// when the dump is empty. Exceptions are caught and reported through error, which is
        /// otherwise null.
        /// </summary>
        public string TransformLine<T>(string line, out string error) where T : IStreamParser, new()
        {
            error = null;
            if (IsEmptyOrWrongFormat(line))
            {
                return line;
            }

            try
            {
                var bytes = FromHexToBytes(line);
                if (bytes != null && bytes.Length > 0)
                {
                    var treeNode = FromBytesToTreeNode<T>(bytes);
                    var lineWithTreeNode = FromTreeNodeToString(treeNode);
                    if (!string.IsNullOrEmpty(lineWithTreeNode))
                    {
                        return lineWithTreeNode;
                    }
                }
            }
            catch (Exception ex)
            {
                error = string.Format("HexTreeNodeCreator failed for: {0}\n{1}\n{2}", line, ex.Message, ex.StackTrace);
            }

            return line;
        }
        
        /// <summary>
        /// Maps ASCII hex digits to their values: '0'-'9' (48-57) give 0-9 and 'A'-'F' (65-70) give
        /// 10-15, so 'B' (66) gives 11. Any other code, lowercase letters included, comes back
        /// unchanged.
        /// </summary>
        private int LiteralHexToInt(int strChar)
        {
            if (strChar > 47 && strChar < 58)
            {
                strChar -= 48;
            }
            else if (strChar > 64 && strChar < 71)
            {
                strChar -= 55;
            }

            return strChar;
        }

        public TreeNode FromBytesToTreeNode<T>(byte[] bytes) where T : IStreamParser, new()
        {
            TreeNode resultTreeNode = null;
            using (var ms = new MemoryStream(bytes, false))
            {

                T streamParser = new T();
                streamParser.SetStream(ms);

                resultTreeNode = Serialization.Deserialize<TreeNode>(streamParser);
            }
            return resultTreeNode;
        }

        public string FromTreeNodeToString(TreeNode treeNode)
        {
            var sb = new StringBuilder();

            // One scratch array shared by every Write call in the loop.
            byte[] encodeBuffer = new byte[4096];
            var list = treeNode.ToDebug(0);
            if (list != null)
            {
                using (var ms = new MemoryStream())
                {
                    for (int i = 0, len = list.Count; i < len; i++)
                    {
                        list[i].Write(ms, encodeBuffer);
                    }

                    // GetBuffer returns the stream's internal array, which can be longer than the
                    // data written, so the decode is bounded by Length.
                    sb.Append(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
                }
                return sb.ToString();
            }

            return null;
        }
    }
}
