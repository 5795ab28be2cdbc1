/*
 * Converts a launcher message between an object and its wire bytes. The layout is a header of
 * eight fixed marker bytes, a four-byte protocol version, a one-byte command and a four-byte
 * peer-id length, then the UTF-8 peer id, a four-byte data length and the data. CreateFrom reads
 * one packet off a socket through Parse and throws if a read falls short. GetBytes writes the same
 * layout for sending, with multi-byte integers stored low byte first.
 */
using System;
using System.Linq;
using System.Text;

namespace Spot.Sockets
{
    public class LauncherPacket
    {
        readonly ISpotSocketsLogger log;

        /// <summary>
        /// Command codes for Cmd; a received Cmd is kept exactly as read, whether or not it matches
        /// one of these.
        /// </summary>
        public static byte HELLO = (byte)'H';
        public static byte PING = (byte)'P';
        public static byte PONG = (byte)'A';

        public byte Cmd { get; private set; } // 1 byte
        public int ProtocolVersion { get; private set; } // 4 bytes

        public string FromPeerId { get; private set; } // 4 size bytes + size string bytes
        public byte[] Data { get; private set; } // 4 size bytes + size data bytes

        /// <summary>
        /// Leaves every property unset; only CreateFrom uses it, and Parse then fills them.
        /// </summary>
        private LauncherPacket(ISpotSocketsLogger logger)
        {
            log = logger.ForContext<LauncherPacket>();
        }

        /// <summary>
        /// ProtocolVersion is not set here, so it stays 0 and GetBytes writes four zero version
        /// bytes.
        /// </summary>
        public LauncherPacket(ISpotSocketsLogger logger, byte cmd, string fromPeerId, byte[] data)
        {
            log = logger.ForContext<LauncherPacket>();
            this.Cmd = cmd;
            this.FromPeerId = fromPeerId;
            this.Data = data;
        }

        public static LauncherPacket CreateFrom(ISocket socket, ISpotSocketsLogger logger)
        {
            LauncherPacket packet = new LauncherPacket(logger);
            // A packet cut short is never handed on.
            if (!packet.Parse(socket))
            {
                throw new Exception("Disconnected");
            }
            return packet;
        }

        /// <summary>
        /// Read an inbound packet
        /// </summary>
        /// <param name="socket"></param>
        /// <returns>Returns true when the whole packet was read.</returns>
        private bool Parse(ISocket socket)
        {
            // head: [marker:8][ver:4][cmd:1][peerSize:4]
            // then: [peerID:peerSize][size:4][data:size]
            int headSize = 17;
            // The first eight bytes are skipped; only bytes 8 to 16 are decoded.
            byte[] head = new byte[headSize];

            // A short header throws directly, whereas later short reads return false, which
            // CreateFrom turns into the same exception.
            if (socket.Receive(head) < headSize)
            {
                log.Error("Fatal error reading header! Abort!");
                throw new Exception("Disconnected");
            }
            ProtocolVersion = ByteArrayToInt(new ArraySegment<byte>(head, 8, 4).ToArray());
            Cmd = head[12];
            int peerSize = ByteArrayToInt(new ArraySegment<byte>(head, 13, 4).ToArray());
            byte[] peerName = new byte[peerSize];
            // With a size of 0 no read happens and FromPeerId stays null.
            if (peerSize > 0)
            {
                if (socket.Receive(peerName) < peerSize)
                {
                    log.Error("Fatal error reading peerId! Abort!");
                    return false;
                }
                FromPeerId = Encoding.UTF8.GetString(peerName);
            }

            byte[] bDataSize = new byte[4];
            if (socket.Receive(bDataSize) < 4)
            {
                log.Error("Fatal error reading data size! Abort!");
                return false;
            }

            int dataSize = ByteArrayToInt(bDataSize);
            Data = new byte[dataSize];

            // A zero size leaves Data as an empty array rather than null.
            if (dataSize > 0 && socket.Receive(Data) < dataSize)
            {
                log.Error("Fatal error reading data! Abort!");
                return false;
            }
            return true;
        }

        private int ByteArrayToInt(byte[] value)
        {
            // BitConverter reads in the host's byte order; value must hold at least four bytes.
            return BitConverter.ToInt32(value, 0);
        }

        public byte[] GetBytes()
        {
            // LAUNCHER [ver:4] [cmd:1] [peerSize:4] [peerId] [size:4] [data]

            int headSize = 17;
            byte[] head = new byte[headSize];
            head[0] = 76;
            head[1] = 65;
            head[2] = 85;
            head[3] = 78;
            head[4] = 67;
            head[5] = 72;
            head[6] = 69;
            head[7] = 82;
            // Low byte first: version 258 is written as 2, 1, 0, 0.
            head[8] = (byte)(ProtocolVersion & 0xFF);
            head[9] = (byte)((ProtocolVersion >> 8) & 0xFF);
            head[10] = (byte)((ProtocolVersion >> 16) & 0xFF);
            head[11] = (byte)((ProtocolVersion >> 24) & 0xFF);
            head[12] = Cmd;

            // UTF-8 may use several bytes per character, so peerSize is the byte count, not the
            // string length; a null FromPeerId throws here.
            byte[] bpeerName = Encoding.UTF8.GetBytes(FromPeerId);
            int peerSize = bpeerName.Length;
            head[13] = (byte)(peerSize & 0xFF);
            head[14] = (byte)((peerSize >> 8) & 0xFF);
            head[15] = (byte)((peerSize >> 16) & 0xFF);
            head[16] = (byte)((peerSize >> 24) & 0xFF);

            // Each Concat returns a new array, so the final length is 17 + peer bytes + 4 + data
            // bytes; peer id "ab" with 3 data bytes gives 26.
            head = Concat(head, bpeerName);

            int dataSize = Data.Length;
            // 4 sizeof(int)
            byte[] bDataSize = new byte[4];
            bDataSize[0] = (byte)(dataSize & 0xFF);
            bDataSize[1] = (byte)((dataSize >> 8) & 0xFF);
            bDataSize[2] = (byte)((dataSize >> 16) & 0xFF);
            bDataSize[3] = (byte)((dataSize >> 24) & 0xFF);

            head = Concat(head, bDataSize);
            return Concat(head, Data);
        }

        private byte[] Concat(params byte[][] arrays)
        {
            // Allocates the summed length, then copies each array in order at a running offset.
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }

        public override string ToString()
        {
            // Data is shown as ASCII, so bytes above 127 appear as '?'.
            return $"LauncherPacket[peer:{FromPeerId} cmd:{Cmd} procotol:{ProtocolVersion} data:{Encoding.ASCII.GetString(Data)}]";
        }
    }
}
