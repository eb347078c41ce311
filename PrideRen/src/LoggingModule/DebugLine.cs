/*
 * Represents one line of a nested text dump (its depth, view mode, optional key and value) and
 * writes it as bytes to a stream through IOHelper. Prepare overwrites every property and returns
 * the same object, so one instance can be reused line after line. Write then indents by depth and
 * lays the line out according to ViewMode.
 */
using System;
using System.IO;
using PrideRen.FileSystem;

namespace PrideRen.LoggingModule
{
    public class DebugLine
    {
        /// <summary>
        /// Each depth level adds four indentChar bytes before the line. The byte fields are ASCII
        /// codes written directly with WriteByte.
        /// </summary>
        private static int indentCharsCount = 4;
        private static byte indentChar = 32; //32 is " " Space
        private static byte spaceChar = 32; //32 is " " Space
        private static byte openTagChar = 91; //91 is "[" LeftBracket
        private static byte closeTagChar = 93; //93 is "]" RightBracket
        private static byte closeSymbolChar = 47; //47 is "/" Slash
        private static byte assignmentChar = 61; // 61 is "="

        public DebugLine()
        {
        }

        public DebugLine(string value, int depth, ViewMode viewMode = ViewMode.Standard)
        {
            this.Prepare(value, depth, viewMode);
        }

        public DebugLine(string key, string value, int depth)
        {
            this.Prepare(key, value, depth);
        }

        public int Depth { get; private set; }

        public ViewMode ViewMode { get; private set; }

        public string Key { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Makes the specified viewMode.
        /// </summary>
        /// <param name="value" type="String">
        /// Text of the line
        /// </param>
        /// <param name="depth" type="int">
        ///  Position in output hierarchy
        /// </param>
        /// <param name="viewMode" type="ViewMode">
        /// Standard, Opening, Closing, Exclamation
        /// </param>
        /// <returns>
        /// This DebugLine object
        /// </returns>
        public DebugLine Prepare(string value, int depth, ViewMode viewMode = ViewMode.Standard)
        {
            this.Depth = depth;
            // Explain needs a key, which this overload clears, so a request for Explain falls back
            // to Standard.
            this.ViewMode = viewMode == ViewMode.Explain ? ViewMode.Standard : viewMode;
            this.Key = null;
            this.Value = value;
            return this;
        }

        public DebugLine Prepare(string key, string value, int depth)
        {
            this.Depth = depth;
            // A non-null key switches the line to the key = value layout; a null key gives a plain
            // Standard line.
            this.ViewMode = key != null ? ViewMode.Explain : ViewMode.Standard;
            this.Key = key;
            this.Value = value;
            return this;
        }

        /// <summary>
        /// Every layout ends with NewLine. For example, depth 2 with Opening and value "Node"
        /// writes eight spaces, then [Node] and \n, while Closing writes [/Node] instead.
        /// </summary>
        public void Write(Stream stream, byte[] writeBuffer)
        {
            // prepare
            for (int i = 0, indentCount = this.Depth * indentCharsCount; i < indentCount; i++)
                stream.WriteByte(indentChar);

            switch (ViewMode)
            {
                case ViewMode.Opening:

                    stream.WriteByte(openTagChar);
                    IOHelper.WriteText(Value, stream, writeBuffer, false);
                    stream.WriteByte(closeTagChar);
                    IOHelper.WriteNewLine(stream, writeBuffer);

                    break;

                case ViewMode.Closing:

                    stream.WriteByte(openTagChar);
                    stream.WriteByte(closeSymbolChar);
                    IOHelper.WriteText(Value, stream, writeBuffer, false);
                    stream.WriteByte(closeTagChar);
                    IOHelper.WriteNewLine(stream, writeBuffer);

                    break;

                // Left = Right
                case ViewMode.Explain:

                    // output
                    IOHelper.WriteText(Key, stream, writeBuffer, false);
                    // The key and value are separated by " = ". A null or empty key or value
                    // writes nothing for that side, but the separator still appears.
                    stream.WriteByte(spaceChar);
                    stream.WriteByte(assignmentChar);
                    stream.WriteByte(spaceChar);
                    IOHelper.WriteText(Value, stream, writeBuffer, true);

                    break;

                // Standard and any other mode write the bare value. A null or empty value leaves
                // only the indent and the new line.
                default:

                    IOHelper.WriteText(Value, stream, writeBuffer, true);

                    break;
            }
        }
    }
}
