using System;
using System.Net.Sockets;
namespace VALMEDOR.Core
{
    public static class wgUdpComm
    {
        /// <summary>extra wait (ms) for a device reached over the internet</summary>
        public static int timeoutMsInternet = 2000;

        /// <summary>turns off Windows' UDP connection reset (SIO_UDP_CONNRESET); elsewhere nothing is needed</summary>
        public static void SockSpecialSet(ref Socket sock)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                const int SIO_UDP_CONNRESET = -1744830452;
                sock.IOControl(SIO_UDP_CONNRESET, new byte[4], null);
            }
        }

        /// <summary>whether recv answers cmd: same type and function code, and the same device where cmd names one</summary>
        public static bool isValidRecvCommand(byte[] cmd, byte[] recv)
        {
            if (cmd[0] != recv[0] || cmd[1] != recv[1])
            {
                return false;
            }
            uint sn = wgTools.snOfPacket(cmd);
            return sn == 0 || sn == wgTools.snOfPacket(recv);
        }
    }
}
