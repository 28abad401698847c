using System;
using System.Collections;
using System.Diagnostics;
using VALMEDOR.Properties;
namespace VALMEDOR.Core
{
    public static class wgTools
    {
        public static string UDPCloudIP = Settings.Default.UDPCloudIP;
        public static int UDPCloudShortPort = Settings.Default.UDPCloudShortPort;
        /// <summary>above 0 when the devices are reached through the cloud</summary>
        public static int bUDPCloud = 0;

        /// <summary>the recorded devices: SN (uint), IP (string) and port (int) at the same index</summary>
        public static ArrayList arrSNReceived = new ArrayList();
        public static ArrayList arrSNIP = new ArrayList();
        public static ArrayList arrSNPort = new ArrayList();

        /// <summary>the SN a packet is for: offset 4 in a short packet, offset 8 in a longer one</summary>
        internal static uint snOfPacket(byte[] pkt)
        {
            return BitConverter.ToUInt32(pkt, pkt.Length == WGPacket.MinSize ? 4 : 8);
        }

        public static void UDPCloudUpdate(uint sn, string ip, int port)
        {
            lock (arrSNReceived.SyncRoot)
            {
                int i = arrSNReceived.IndexOf(sn);
                if (i >= 0)
                {
                    arrSNIP[i] = ip;
                    arrSNPort[i] = port;
                }
                else
                {
                    arrSNIP.Add(ip);
                    arrSNPort.Add(port);
                    arrSNReceived.Add(sn); //last: whoever finds the SN finds its address
                }
            }
        }

        public static void UDPCloudGet(byte[] cmd, ref string ip, ref int port)
        {
            lock (arrSNReceived.SyncRoot)
            {
                int i = arrSNReceived.IndexOf(snOfPacket(cmd));
                if (i >= 0)
                {
                    ip = (string)arrSNIP[i];
                    port = (int)arrSNPort[i];
                }
            }
        }

        public static void WgDebugWrite(string info)
        {
            Debug.WriteLine(info);
        }

        public static void WriteLine(string info)
        {
            Debug.WriteLine(info);
        }
    }
}
