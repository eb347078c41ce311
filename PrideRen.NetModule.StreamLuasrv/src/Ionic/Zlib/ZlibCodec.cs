/*
 * Hands buffers, cursors and calls straight to one DotNetZip codec per instance. Enum arguments
 * and Strategy cross between the two by their numeric value, so every cast depends on the local
 * values matching. The only state kept here is the header choice given to InitializeInflate, which
 * ResetInflate reuses.
 */
namespace PrideRen.NetModule.StreamLuasrv.Ionic.Zlib
{
    /// <summary>
    /// Hands the members CompressionProcessor calls on to DotNetZip's Ionic.Zlib.ZlibCodec; the
    /// embedded enums carry the same values as DotNetZip's.
    /// </summary>
    public class ZlibCodec
    {
        private readonly global::Ionic.Zlib.ZlibCodec codec = new global::Ionic.Zlib.ZlibCodec();

        /// <summary>
        /// This stays false until InitializeInflate sets it, so ResetInflate called before then
        /// inflates without a header.
        /// </summary>
        private bool expectRfc1950Header;

        /// <summary>
        /// The properties get and set the inner codec's own fields, so the buffers and positions
        /// live there.
        /// </summary>
        public byte[] InputBuffer { get { return codec.InputBuffer; } set { codec.InputBuffer = value; } }

        public byte[] OutputBuffer { get { return codec.OutputBuffer; } set { codec.OutputBuffer = value; } }

        public int NextIn { get { return codec.NextIn; } set { codec.NextIn = value; } }

        public int NextOut { get { return codec.NextOut; } set { codec.NextOut = value; } }

        public int AvailableBytesIn { get { return codec.AvailableBytesIn; } set { codec.AvailableBytesIn = value; } }

        public int AvailableBytesOut { get { return codec.AvailableBytesOut; } set { codec.AvailableBytesOut = value; } }

        public string Message { get { return codec.Message; } }

        public CompressionStrategy Strategy
        {
            // This is a numeric cast both ways, with no mapping table.
            get { return (CompressionStrategy)codec.Strategy; }
            set { codec.Strategy = (global::Ionic.Zlib.CompressionStrategy)value; }
        }

        public int InitializeDeflate(CompressionLevel level, bool wantRfc1950Header)
        {
            return codec.InitializeDeflate((global::Ionic.Zlib.CompressionLevel)level, wantRfc1950Header);
        }

        /// <summary>
        /// This must run before ResetInflate, which repeats the header choice recorded here.
        /// </summary>
        public int InitializeInflate(bool expectRfc1950Header)
        {
            this.expectRfc1950Header = expectRfc1950Header;
            return codec.InitializeInflate(expectRfc1950Header);
        }

        public int Deflate(FlushType flush)
        {
            return codec.Deflate((global::Ionic.Zlib.FlushType)flush);
        }

        public int Inflate(FlushType flush)
        {
            return codec.Inflate((global::Ionic.Zlib.FlushType)flush);
        }

        public void ResetDeflate()
        {
            codec.ResetDeflate();
        }

        /// <summary>
        /// DotNetZip's codec has no ResetInflate: a fresh inflate state does its job.
        /// </summary>
        public void ResetInflate()
        {
            // The status code from the new initialization is dropped, because ResetInflate returns
            // nothing.
            codec.InitializeInflate(expectRfc1950Header);
        }

        public int EndDeflate()
        {
            return codec.EndDeflate();
        }

        public int EndInflate()
        {
            return codec.EndInflate();
        }
    }
}
