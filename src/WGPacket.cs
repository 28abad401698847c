namespace VALMEDOR.Core
{
    public static class WGPacket
    {
        /// <summary>a short packet's size, the smallest a header is read from</summary>
        public const int MinSize = 64;

        /// <summary>&gt;= 0 for a device packet the server takes: a short packet, or a long one up to 64+988 bytes; &lt; 0 for anything else</summary>
        public static int Parsing4Watching(ref byte[] pkt, int port)
        {
            return pkt.Length >= MinSize && pkt.Length <= MinSize + 988 ? 0 : -1;
        }
    }
}
