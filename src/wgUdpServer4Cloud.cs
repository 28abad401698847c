/*
 * Runs a UDP endpoint for a cloud device server: one socket, bound to the configured cloud IP and
 * short port, receives every datagram on a background thread, while callers send commands through
 * the same socket and poll queues for replies. The listener drops packets that
 * WGPacket.Parsing4Watching rejects and records device serial numbers with their sender address
 * through wgTools.UDPCloudUpdate. It then sorts packets into two queues: short search packets go
 * to UDPQueue4Mobile and all others go to UDPQueue. The udp_get family clears UDPQueue, sends a
 * command, and waits for the first packet whose id and content match, resending up to three times.
 * A second thread drains UDPQueue4Mobile and forwards search packets to known devices, pausing
 * while udp_get4shortpacket holds that queue through bWaiting4Mobile.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VALMEDOR.ResStrings;
using VALMEDOR.Properties;
namespace VALMEDOR.Core
{
    //for device server 
    public class wgUdpServer4Cloud : IDisposable
    {
        /// <summary>
        /// Only Close sets this; both worker loops test it at the end of each pass.
        /// </summary>
        private bool bUDPListenStop = false;
        /// <summary>
        /// This single socket receives on the listener thread and sends from every udp_get variant.
        /// The listener may replace it after a SocketException, so other methods read the field
        /// afresh each time.
        /// </summary>
        private System.Net.Sockets.Socket UdpSocket;
        
        
        private System.Threading.Thread UDPListenThread;
        /// <summary>
        /// Holds replies to commands. The listener enqueues under SyncRoot and empties the queue
        /// once it holds more than 5000 entries. The udp_get variants clear it before sending and
        /// dequeue from it while they wait.
        /// </summary>
        private Queue UDPQueue = new Queue();
        /// <summary>
        /// Holds search packets only (length MinSize, byte 1 = 0x28, byte 9 = 0xF0).
        /// DealRuninfoPacketProc and udp_get4shortpacket share it, and bWaiting4Mobile decides
        /// which of the two reads it.
        /// </summary>
        private Queue UDPQueue4Mobile = new Queue();
        private System.Threading.Thread DealRuninfoPacketThread;
        #region  IDisposable Members

        /// <summary>
        /// A false argument does nothing; only the disposing path calls Close.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) Close();// also dispose managed resources
        }



        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        /// <summary>
        /// listenStartRun sets this true after each send, and the listener resets it to false when
        /// it rebuilds the socket.
        /// </summary>
        private bool listenStarted = false;
        private System.Net.IPEndPoint endp4broadcast;


        public delegate void newRecordHandler(string info);
 

        /// <summary>
        /// Add and remove pass straight through to the private evNewRecords, so RaiseEvNewRecord
        /// can test and invoke the backing field.
        /// </summary>
        public event newRecordHandler evNewRecord
        {
            add
            {
                evNewRecords += value;
            }
            remove
            {
                evNewRecords -= value;
            }
        }

        private event newRecordHandler evNewRecords;


        /// <summary>
        /// Subscribers run synchronously on the calling thread; with none attached the field is
        /// null and nothing happens.
        /// </summary>
        private void RaiseEvNewRecord(string info)
        {
            if (evNewRecords != null)
                evNewRecords.Invoke(info);
        }

        /// <summary>
        /// 通信结束
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            try
            {
                // The stop flag is set first, and both loops get 20 ms to see it before their
                // threads are aborted.
                bUDPListenStop = true;
                Thread.Sleep(20);


                if (UDPListenThread != null)
                {
                    UDPListenThread.Abort();

                }

                // The reply queue stays null after this; only the start of UDPListenProc recreates
                // it.
                if (UDPQueue != null)
                {
                    UDPQueue.Clear(); UDPQueue = null;
                }

                if (DealRuninfoPacketThread != null)
                {
                    DealRuninfoPacketThread.Abort();

                }

                //停止控制器监听
                if (UdpSocket != null)
                {
                    UdpSocket.Close();
                }

            }
            catch (Exception)
            {
                // Errors from aborting or closing reach the caller unchanged; true is returned
                // only when every step completes.
                throw;
            }
            return true;
        }


        /// <summary>
        /// This counter is shared by all instances. It grows by one for each try that ends without
        /// an accepted reply in udp_get and udp_get4shortpacket.
        /// </summary>
        public static long triesTotal = 0;

        /// <summary>
        /// Default reply window per try, in milliseconds. A caller's parWaitMs replaces it only
        /// when it is larger than this value and strictly between 300 and 10000.
        /// </summary>
        public static long CommTimeoutMsMin = 300;

        /// <summary>
        /// 初始化UDP客户端，表示与指定的远程主机建立连接
        /// </summary>
        public wgUdpServer4Cloud()
        {
            try
            {
                UdpSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                wgUdpComm.SockSpecialSet(ref UdpSocket);
                UdpSocket.EnableBroadcast = true;
                // The 16 MiB (16,777,216 byte) OS buffer holds bursts of datagrams until the
                // listener copies them out one at a time.
                UdpSocket.ReceiveBufferSize = 1024 * 1024 * 16;

                // The socket is not bound here; UDPListenProc binds it on its own thread before
                // its first receive.
                UDPListenThread = new System.Threading.Thread(this.UDPListenProc);
                UDPListenThread.Name = "wgUdpServer";
                UDPListenThread.IsBackground = true;
                UDPListenThread.Start();

                DealRuninfoPacketThread = new System.Threading.Thread(this.DealRuninfoPacketProc);
                DealRuninfoPacketThread.Name = "Deal Run InfoPacket";
                DealRuninfoPacketThread.IsBackground = true;
                DealRuninfoPacketThread.Start();

                // This gives both threads a brief start. Any exception during setup is swallowed,
                // leaving the object partly built.
                Thread.Sleep(10);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Called after every SendTo to mark that sending has begun.
        /// </summary>
        private void listenStartRun()
        {
            if (!listenStarted)
            {
                listenStarted = true;
            }
        }

     

        /// <summary>
        /// 监听发送到本机的通知
        /// </summary>
        /// <remarks></remarks>
        private void UDPListenProc()
        {
            try
            {

                // Each ReceiveFrom overwrites this with the sender's address and port, which are
                // later used for the cloud address update.
                System.Net.EndPoint endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);

                try
                {
                    // Binds to wgTools.UDPCloudIP when set, otherwise to all interfaces, on
                    // wgTools.UDPCloudShortPort. A bind failure is only logged, and the receive
                    // loop still starts.
                    System.Net.EndPoint epLocal = new System.Net.IPEndPoint(string.IsNullOrEmpty(wgTools.UDPCloudIP) ? System.Net.IPAddress.Any : System.Net.IPAddress.Parse(wgTools.UDPCloudIP), wgTools.UDPCloudShortPort);//This socket is still not bound to a port. To bind, you need to call Socket.Bind method.
                    UdpSocket.Bind(epLocal);
                    wgRunInfoLog.addEvent(new InfoRow() { desc = CommonStr.strCloudServer + "-2", information = $"IP ={epLocal}" });

                }
                catch (System.Exception e)
                {
                    wgAppConfig.wgLog(e.ToString());
                }
                // Recreates the queues if they are null (Close nulls UDPQueue) before any packet
                // is enqueued.
                if (UDPQueue == null) { UDPQueue = new Queue(); }
                if (UDPQueue4Mobile == null) { UDPQueue4Mobile = new Queue(); }
                int iReceivedLen = 0;
                do
                {
                    Byte[] bytReceiveBuffer =new byte[1500];
                    try
                    {
                        iReceivedLen = UdpSocket.ReceiveFrom(bytReceiveBuffer, ref endpoint);
                    }
                    catch (System.Net.Sockets.SocketException ex1)
                    {
                        // Any socket error, including one caused by closing the socket, rebuilds
                        // it with the same options and binding. The loop then returns to
                        // receiving, and listenStarted is reset so the next send marks it again.
                        wgAppConfig.wgLog(ex1.ToString());
                        UdpSocket.Close();
                        UdpSocket = null;
                        UdpSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        wgUdpComm.SockSpecialSet(ref UdpSocket);
                        UdpSocket.EnableBroadcast = true;
                        UdpSocket.ReceiveBufferSize= 1024 * 1024 * 16;
                        listenStarted = false;
                        try
                        {
                            System.Net.EndPoint epLocal = new System.Net.IPEndPoint(string.IsNullOrEmpty(wgTools.UDPCloudIP) ? System.Net.IPAddress.Any : System.Net.IPAddress.Parse(wgTools.UDPCloudIP), wgTools.UDPCloudShortPort);//This socket is still not bound to a port. To bind, you need to call Socket.Bind method.
                            UdpSocket.Bind(epLocal);
                            wgRunInfoLog.addEvent(new InfoRow() { desc = CommonStr.strCloudServer + "-2!", information = $"IP ={epLocal}" });
                        }
                        catch (Exception e)
                        {
                            wgAppConfig.wgLog(e.ToString());
                        }
                     
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception leaves the loop through the outer catch, which only
                        // logs it, so the listener thread ends.
                        throw ex;
                    }
                    // Trims the packet to the received length, because the MinSize length checks
                    // below depend on the array's Length.
                    byte[] rcvbyt2 = new byte[iReceivedLen];
                    Array.Copy(bytReceiveBuffer,0, rcvbyt2, 0, iReceivedLen);
                    wgTools.WgDebugWrite("Array.Copy(bytReceiveBuffer,0, rcvbyt2, 0, bytLen)" + BitConverter.ToString(rcvbyt2));
                    // Parsing4Watching takes the packet by ref along with the sender port; a
                    // negative result drops the packet without queuing it.
                    if (WGPacket.Parsing4Watching(ref rcvbyt2, ((System.Net.IPEndPoint)endpoint).Port) >= 0)
                    {
                        //更新客户端对云服务器地址
                        uint sn = 0;
                        // Where the serial number sits depends on size. A MinSize packet carries
                        // it at offset 4, but only when byte 1 is 0x20 and byte 51 is at least 19;
                        // any other MinSize packet leaves sn at 0. A packet of any other length is
                        // read at offset 8.
                        if (rcvbyt2.Length == WGPacket.MinSize)
                        {
                            if (rcvbyt2[1] == 0x20 && rcvbyt2[51] >= 19)
                            {
                                sn = System.BitConverter.ToUInt32(rcvbyt2, 4);
                            }
                        }
                        else
                        {
                            sn = System.BitConverter.ToUInt32(rcvbyt2, 8);
                        }
                        // Only serial numbers strictly between 100,000,000 and 500,000,000 update
                        // the cloud address table, so sn 0 never passes.
                        if (sn > 100000000 && sn < 500000000)
                        {
                            wgTools.UDPCloudUpdate(sn, ((System.Net.IPEndPoint)endpoint).Address.ToString(), ((System.Net.IPEndPoint)endpoint).Port);
                        }


                        // Search packets go only to the mobile queue and skip UDPQueue, so they
                        // never satisfy a udp_get reply wait.
                        if (rcvbyt2.Length == WGPacket.MinSize && rcvbyt2[1] == 0x28 && rcvbyt2[9] == 0xF0)
                        {
                            lock (UDPQueue4Mobile.SyncRoot)
                            {
                                // A queue above 5000 entries is emptied in one step rather than
                                // trimmed, dropping every pending packet before the new one is
                                // added.
                                if (UDPQueue4Mobile.Count > 5000)
                                {
                                    UDPQueue4Mobile.Clear();
                                }
                                UDPQueue4Mobile.Enqueue(rcvbyt2);
                            }
                            continue;
                        }
                        lock (UDPQueue.SyncRoot)
                        {
                            if (UDPQueue.Count > 5000)
                            {
                                UDPQueue.Clear();
                            }
                            UDPQueue.Enqueue(rcvbyt2);
                        }
                    }
                }  while (!bUDPListenStop);
            }
            catch (Exception ex)
            {
                // Logs the error; the listener thread then ends, and nothing here restarts it.
                wgTools.WgDebugWrite(ex.ToString());
            }
        }



        /// <summary>
        /// Reads bytes 4..7 as a little-endian 32-bit id; for example, bytes 01 02 03 04 give
        /// 0x04030201 = 67,305,985. Byte 7 is shifted by 24 inside an Int64, so the result is never
        /// negative. A packet shorter than WGPacket.MinSize, or a null array whose exception is
        /// swallowed, gives -1.
        /// </summary>
        public Int64 getXidOfCommand(Byte[] cmd)
        {
            Int64 eid = -1;
            try
            {
                if (cmd.Length >= WGPacket.MinSize)
                {
                    eid = cmd[7];
                    eid <<= 24;
                    eid += (cmd[4] | (cmd[5] << 8) | (cmd[6] << 16));
                }
            }
            catch (Exception)
            {
                //没有分支条件时，不需要处理异常，因为理论上不会出现异常，如果有异常，则有可能是程序需要修正的。
            }
            return eid;
        }

        /// <summary>
        /// Fills endp and reports how it was resolved: 0 for broadcast, 1 for a literal IP, 2 for a
        /// DNS name, or -1 for failure with endp unchanged. A null or empty address gives broadcast
        /// on port 60000 and ignores ipPort.
        /// </summary>
        public static int GetIPEndByIPAddr(string ipAddr, int ipPort, ref System.Net.IPEndPoint endp)
        {
            int iretHost = -1;
            if (ipAddr == null)
            {
                endp = new System.Net.IPEndPoint(IPAddress.Broadcast, 60000);
                iretHost = 0;
            }
            else if (ipAddr.Length == 0)
            {
                endp = new System.Net.IPEndPoint(IPAddress.Broadcast, 60000);
                iretHost = 0;
            }
            else
            {
                //模块处于网络上，但与本机的IP不一致是有可能的，可以解析为域名。
                try
                {
                    int iTipAddr;
                    // Only strings that start with a digit are tried as literal IPs. Parse throws
                    // on anything it cannot read, and the empty catch sends such a string on to
                    // the DNS lookup below.
                    if (int.TryParse(ipAddr.Substring(0, 1), out iTipAddr))//a host name cannot be parsed
                    {
                        System.Net.IPAddress.Parse(ipAddr);
                        if (ipAddr == "192.0.0.0" || ipAddr == "192.168.0.0" || ipAddr == "192.168.168.0")//  May cause some problems.
                        {
                            endp = new System.Net.IPEndPoint(IPAddress.Broadcast, ipPort);
                            iretHost = 0;
                        }
                        else
                        {
                            endp = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ipAddr), ipPort);
                            iretHost = 1;
                        }
                    }
                }
                catch
                {
                }

                if (iretHost < 0)
                {
                    try
                    {
                        System.Net.IPHostEntry ipEntry;
                        // Uses the first address in the DNS result, whatever its family; an empty
                        // list or a lookup error leaves -1.
                        ipEntry = System.Net.Dns.GetHostEntry(ipAddr);
                        if (ipEntry.AddressList.Length > 0)
                        {
                            endp = new System.Net.IPEndPoint(ipEntry.AddressList[0], ipPort);
                            iretHost = 2;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return iretHost;
        }
      
        /// <summary>
        /// //Overloading version with blocking receive.
        /// </summary>
        /// <param name="cmd">指令</param>
        /// <param name="xid">为0时只取第一个应答，为-1时不等待应答，为流水号时等待应答</param>
        /// <param name="ipAddr">ipaddress</param>
        /// <param name="ipPort">ipport</param>
        /// <param name="recv">回读的命令</param>
        /// <returns></returns>
        /// <remarks></remarks>
        public Int32 udp_get(Byte[] cmd, int parWaitMs, uint xid, string ipAddr, int ipPort,ref Byte[] recv)
        {
            // -13 is the result of every failure path: an unresolvable address, a swallowed
            // exception, or three tries without an accepted reply.
            Int32 iret = -13;
            recv = null;
            try
            {
                System.Net.IPEndPoint endp = null;
             
                int iretHost = GetIPEndByIPAddr(ipAddr, ipPort, ref endp);
                if (iretHost < 0)
                {
                    return iret;
                }

                // wgUdpComm.timeoutMsInternet is added for DNS-resolved hosts, and for all hosts
                // when wgTools.bUDPCloud is positive. If that raises parWaitMs to 10000 or more,
                // the window check below falls back to CommTimeoutMsMin.
                if (iretHost == 2)
                {
                    parWaitMs += wgUdpComm.timeoutMsInternet;
                }
                else if (wgTools.bUDPCloud>0)
                {
                    parWaitMs += wgUdpComm.timeoutMsInternet;
                }
                   


                // Clearing before the first send discards leftovers from earlier commands, so only
                // packets arriving after this point can be accepted.
                lock (UDPQueue.SyncRoot)
                {
                    UDPQueue.Clear();
                }
                if (endp != null)

                {
                    int tries = 3;
                    while (tries-- > 0)
                    {
                        UdpSocket.SendTo(cmd, endp);
                        listenStartRun();

                        Int64 dtEnd = System.DateTime.Now.Ticks;
                        Int64 startDT = dtEnd;

                        // Ticks are 100 ns, so milliseconds times 10,000 gives ticks. For example,
                        // parWaitMs 500 with the default CommTimeoutMsMin of 300 gives a 500 ms
                        // window, while 250 or 12000 both fall back to 300 ms.
                        dtEnd += CommTimeoutMsMin * 1000 * 10;
                        if (CommTimeoutMsMin < parWaitMs && parWaitMs > 300 && parWaitMs < 10000)
                        {
                            dtEnd = startDT + parWaitMs * 1000 * 10;
                        }
                        // Only a negative CommTimeoutMsMin can put the end before the start, and
                        // that returns -13 at once.
                        if (startDT > dtEnd)
                        {
                            return iret;
                        }

                        Int64 ms100HasPast = 0;
                        // Adds a 30 ms grace (300,000 ticks) to every window, so a default try
                        // lasts 330 ms.
                        dtEnd += 1000 * 10 * 30;// to ms
                        while (dtEnd > System.DateTime.Now.Ticks)
                        {
                            // Count is read without the lock; only the dequeue happens under
                            // SyncRoot.
                            if (UDPQueue.Count > 0)
                            {


                                Byte[] chk;
                                lock (UDPQueue.SyncRoot)
                                {
                                    chk = (Byte[])UDPQueue.Dequeue();
                                }

                                Int64 recvXid = getXidOfCommand(chk);
                                // xid 0 and uint.MaxValue accept any id; otherwise bytes 4..7 of
                                // the packet must equal xid. Packets that fail the check are
                                // discarded, not put back.
                                if (xid != 0 && xid != recvXid && xid != uint.MaxValue)
                                {
                                    continue;
                                }


                                // wgUdpComm.isValidRecvCommand must also accept the packet as a
                                // reply to cmd; the first packet that passes is returned with 1.
                                if (!wgUdpComm.isValidRecvCommand(cmd, chk))
                                {
                                    continue;
                                }

                                recv = chk;
                                iret = 1;

                                return iret;
                            }



                            // For the first millisecond (10,000 ticks) the loop spins without
                            // sleeping. It then sleeps 1 ms for eleven passes and 30 ms per pass
                            // after that.
                            if (startDT + 10000 <= System.DateTime.Now.Ticks)
                            {
                                if (ms100HasPast > 10)
                                {
                                    System.Threading.Thread.Sleep(30);
                                }
                                else
                                {
                                    ms100HasPast += 1;
                                    System.Threading.Thread.Sleep(1);
                                }
                            }
                        }

                        wgTools.WriteLine(String.Format("tries = {0:d} cmd={1}", (3 - tries), BitConverter.ToString(cmd)));

                        // With xid uint.MaxValue, the call reports success after one silent window
                        // and sends nothing more.
                        if (xid == uint.MaxValue)
                        {
                            iret = 1;
                            return iret;
                        }

                        // Otherwise the failed try is counted and cmd is sent again, up to three
                        // sends in total.
                        triesTotal += 1;
                    }

                }
            }
            catch (Exception)
            {
            }
            return iret;
        }

        /// <summary>
        /// Waits like udp_get but sends only once. wgTools.UDPCloudGet may first replace the
        /// address and port for cmd, no bUDPCloud allowance is added, triesTotal is not counted,
        /// and the loop ends after the first window.
        /// </summary>
        public Int32 udp_get_notries(Byte[] cmd, int parWaitMs, uint xid, string ipAddr, int ipPort, ref Byte[] recv)
        {
            Int32 iret = -13;
            recv = null;
            try
            {
                System.Net.IPEndPoint endp = null;
                string iPaddr =ipAddr;
                int iPPort = ipPort;
                // The locals are passed by ref so that UDPCloudGet can rewrite the destination
                // used below.
                wgTools.UDPCloudGet(cmd,ref iPaddr, ref iPPort);

                int iretHost = GetIPEndByIPAddr(iPaddr, iPPort, ref endp);
                if (iretHost < 0)
                {
                    return iret;
                }

                if (iretHost == 2)
                {
                    parWaitMs += wgUdpComm.timeoutMsInternet;
                }



                lock (UDPQueue.SyncRoot)
                {
                    UDPQueue.Clear();
                }
                if (endp != null)

                {
                    int tries = 3;
                    while (tries-- > 0)
                    {
                        UdpSocket.SendTo(cmd, endp);
                        listenStartRun();

                        Int64 dtEnd = System.DateTime.Now.Ticks;
                        Int64 startDT = dtEnd;

                        dtEnd += CommTimeoutMsMin * 1000 * 10;
                        if (CommTimeoutMsMin < parWaitMs && parWaitMs > 300 && parWaitMs < 10000)
                        {
                            dtEnd = startDT + parWaitMs * 1000 * 10;
                        }
                        if (startDT > dtEnd)
                        {
                            return iret;
                        }

                        Int64 ms100HasPast = 0;
                        dtEnd += 1000 * 10 * 30;// to ms
                        while (dtEnd > System.DateTime.Now.Ticks)
                        {
                            if (UDPQueue.Count > 0)
                            {


                                Byte[] chk;
                                lock (UDPQueue.SyncRoot)
                                {
                                    chk = (Byte[])UDPQueue.Dequeue();
                                }

                                Int64 recvXid = getXidOfCommand(chk);
                                if (xid != 0 && xid != recvXid && xid != uint.MaxValue)
                                {
                                    continue;
                                }


                                if (!wgUdpComm.isValidRecvCommand(cmd, chk))
                                {
                                    continue;
                                }

                                recv = chk;
                                iret = 1;

                                return iret;
                            }



                            if (startDT + 10000 <= System.DateTime.Now.Ticks)
                            {
                                if (ms100HasPast > 10)
                                {
                                    System.Threading.Thread.Sleep(30);
                                }
                                else
                                {
                                    ms100HasPast += 1;
                                    System.Threading.Thread.Sleep(1);
                                }
                            }
                        }

                        wgTools.WriteLine(String.Format("tries = {0:d} cmd={1}", (3 - tries), BitConverter.ToString(cmd)));

                        if (xid == uint.MaxValue)
                        {
                            iret = 1;
                            return iret;
                        }

                       // Leaves after one window; when no reply was accepted, iret is still -13.
                       break;
                    }

                }
            }
            catch (Exception)
            {
            }
            return iret;
        }
        /// <summary>
        /// Resolves the destination as udp_get_notries does, sends cmd once, and returns 1 without
        /// reading any reply. recv is always left null.
        /// </summary>
        public Int32 udp_get_onlySend(Byte[] cmd, int parWaitMs, uint xid, string ipAddr, int ipPort, ref Byte[] recv)
        {
            Int32 iret = -13;
            recv = null;
            try
            {
                System.Net.IPEndPoint endp = null;
                string iPaddr = ipAddr;
                int iPPort = ipPort;
                wgTools.UDPCloudGet(cmd, ref iPaddr, ref iPPort);

                int iretHost = GetIPEndByIPAddr(iPaddr, iPPort, ref endp);
                if (iretHost < 0)
                {
                    return iret;
                }

                if (iretHost == 2)
                {
                    parWaitMs += wgUdpComm.timeoutMsInternet;
                }



                if (endp != null)

                {
                   
                   
                        UdpSocket.SendTo(cmd, endp);
                        listenStartRun();
                        iret = 1;

                }
            }
            catch (Exception)
            {
            }
            return iret;
        }

        /// <summary>
        /// These three lists are parallel: the same index holds the "ip:port" key, its IPEndPoint
        /// and its GetIPEndByIPAddr result. This way UDP_OnlySend resolves each key, including DNS
        /// names, only once.
        /// </summary>
        private System.Collections.ArrayList arrIPPORT = new System.Collections.ArrayList();
        private System.Collections.ArrayList arrEndPoint = new System.Collections.ArrayList();



        private System.Collections.ArrayList arrIGet = new System.Collections.ArrayList();

        private System.Collections.ArrayList arrSNReceived = new System.Collections.ArrayList();

        /// <summary>
        /// Holds a copy of the command most recently sent by UDP_OnlySend; each send replaces it
        /// with a new array of the command's length.
        /// </summary>
        private byte[] cmdtemp = new byte[WGPacket.MinSize + 988];
        /// <summary>
        /// It is volatile because a caller's thread writes it while DealRuninfoPacketProc's loop
        /// reads it.
        /// </summary>
        private volatile bool bWaiting4Mobile = false;//udp_get4shortpacket takes the replies from UDPQueue4Mobile while it waits
        /// <summary>
        /// Sends without waiting for any reply and returns 1 once the send step is reached. It
        /// returns -13 on a failed lookup or when the retry send throws.
        /// </summary>
        public Int32 UDP_OnlySend(Byte[] cmd, int parWaitMs, string ipAddr, int ipPort)
        {
            Int32 iret = -13;
            try
            {
                int parWaitMsLast = parWaitMs;
                System.Net.IPEndPoint endp = null;
                // An empty address always goes to broadcast on port 60000, ignoring ipPort.
                if (endp4broadcast == null)
                {
                    endp4broadcast= new IPEndPoint(System.Net.IPAddress.Broadcast, 60000);
                }
                
                if (String.IsNullOrEmpty(ipAddr))
                {
                    endp = endp4broadcast;
                }
                else
                {
                    int iretHost = -1;
                 
                    // A cache hit reuses the stored endpoint. On a miss, a successful lookup is
                    // stored; failures are not cached and return -13.
                    int ipindex = arrIPPORT.IndexOf($"{ipAddr}:{ipPort}");
                    if (ipindex >= 0)
                    {
                        endp = (System.Net.IPEndPoint)arrEndPoint[ipindex];
                        iretHost = (int)arrIGet[ipindex];
                    }
                    else
                    {
                        iretHost = GetIPEndByIPAddr(ipAddr, ipPort, ref endp);
                        if (iretHost < 0)
                        {
                            return iret;
                        }
                        arrIPPORT.Add($"{ipAddr}:{ipPort}");
                        arrEndPoint.Add(endp); 
                        arrIGet.Add(iretHost);
                    }

                    if (iretHost == 2)
                    {
                        parWaitMsLast += wgUdpComm.timeoutMsInternet;
                    }
                }



                if (endp != null)
                {
                    cmdtemp = new byte[cmd.Length];
                    Array.Copy(cmd, cmdtemp, cmd.Length);



                    try
                    {
                        // UdpSocket can be null for a moment while the listener rebuilds it after
                        // a socket error, so the method waits 20 ms before checking again.
                        if (UdpSocket == null)
                        {//for read thread 
                            Thread.Sleep(20);                        
                        }

                        if (UdpSocket != null)
                        {
                            UdpSocket.SendTo(cmd, endp);
                            listenStartRun();
                        }
                    }
                    catch (Exception ex2)
                    {
                        // A failed send is logged with its destination and retried once after 20
                        // ms. An error from that retry reaches the outer catch, and the method
                        // returns -13.
                        wgTools.WgDebugWrite("ex2.ToString()=" + ex2.ToString() + "\r\n lastSendIP = " + $"{ipAddr}:{ipPort}");
                        Thread.Sleep(20);
                        if (UdpSocket != null)
                        {
                            UdpSocket.SendTo(cmd, endp);
                            listenStartRun();
                        }
                    }
                    iret = 1;
                    return iret;

                }
            }
            catch (Exception ex)
            {
                wgTools.WgDebugWrite(ex.ToString());
            }
            return iret;
        }




        /// <summary>
        /// //Overloading version with blocking receive.
        /// </summary>
        /// <param name="cmd">指令</param>
        /// <param name="xid">为0时只取第一个应答，为-1时不等待应答，为流水号时等待应答</param>
        /// <param name="ipAddr">ipaddress</param>
        /// <param name="ipPort">ipport</param>
        /// <param name="recv">回读的命令</param>
        /// <returns></returns>
        /// <remarks></remarks>
        public Int32 udp_get4shortpacket(Byte[] cmd, int parWaitMs, uint xid, string ipAddr, int ipPort, ref Byte[] recv)
        {
            // Uses the same send-and-wait loop as udp_get, but takes replies from UDPQueue4Mobile.
            // Every packet it does not accept is kept and returned to that queue.
            Int32 iret = -13;
            recv = null;
            Queue others = new Queue();//packets that are not this reply, such as mobile searches, go back to UDPQueue4Mobile
            try
            {
                // Setting the flag first stops DealRuninfoPacketProc from dequeuing while this
                // call owns the mobile queue; finally clears it on every exit, early returns
                // included.
                bWaiting4Mobile = true;
                System.Net.IPEndPoint endp = null;
               
                int iretHost = GetIPEndByIPAddr(ipAddr, ipPort, ref endp);
                if (iretHost < 0)
                {
                    return iret;
                }

                if (iretHost == 2)
                {
                    parWaitMs += wgUdpComm.timeoutMsInternet;
                }
                else if (wgTools.bUDPCloud > 0)
                {
                    parWaitMs += wgUdpComm.timeoutMsInternet;
                }



                lock (UDPQueue4Mobile.SyncRoot)
                {
                    // Pending packets are moved into others so that only packets arriving after
                    // this point are checked as replies.
                    others = (Queue)UDPQueue4Mobile.Clone();
                    UDPQueue4Mobile.Clear();
                }
                if (endp != null)

                {
                    int tries = 3;
                    while (tries-- > 0)
                    {
                        UdpSocket.SendTo(cmd, endp);
                        listenStartRun();

                        Int64 dtEnd = System.DateTime.Now.Ticks;
                        Int64 startDT = dtEnd;

                        dtEnd += CommTimeoutMsMin * 1000 * 10;
                        if (CommTimeoutMsMin < parWaitMs && parWaitMs > 300 && parWaitMs < 10000)
                        {
                            dtEnd = startDT + parWaitMs * 1000 * 10;
                        }
                        if (startDT > dtEnd)
                        {
                            return iret;
                        }

                        Int64 ms100HasPast = 0;
                        dtEnd += 1000 * 10 * 30;// to ms
                        while (dtEnd > System.DateTime.Now.Ticks)
                        {
                            if (UDPQueue4Mobile.Count > 0)
                            {


                                Byte[] chk;
                                lock (UDPQueue4Mobile.SyncRoot)
                                {
                                    chk = (Byte[])UDPQueue4Mobile.Dequeue();
                                }

                                Int64 recvXid = getXidOfCommand(chk);
                                if (xid != 0 && xid != recvXid && xid != uint.MaxValue)
                                {
                                    // Rejected packets are kept rather than dropped, so search
                                    // packets that arrive during the wait are not lost.
                                    others.Enqueue(chk);
                                    continue;
                                }


                                if (!wgUdpComm.isValidRecvCommand(cmd, chk))
                                {
                                    others.Enqueue(chk);
                                    continue;
                                }

                                recv = chk;
                                iret = 1;

                                return iret;
                            }

                          

                            if (startDT + 10000 <= System.DateTime.Now.Ticks)
                            {
                                if (ms100HasPast > 10)
                                {
                                    System.Threading.Thread.Sleep(30);
                                }
                                else
                                {
                                    ms100HasPast += 1;
                                    System.Threading.Thread.Sleep(1);
                                }
                            }
                        }

                        wgTools.WriteLine(String.Format("tries = {0:d} cmd={1}", (3 - tries), BitConverter.ToString(cmd)));

                        if (xid == uint.MaxValue)
                        {
                            iret = 1;
                            return iret;
                        }

                        triesTotal += 1;
                    }

                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (UDPQueue4Mobile.SyncRoot)
                {
                    // On every exit, the kept packets are appended after anything still in the
                    // queue, so later arrivals end up ahead of them.
                    foreach (object packet in others) UDPQueue4Mobile.Enqueue(packet);
                }
                bWaiting4Mobile = false;
            }
            return iret;
        }



        /// <summary>
        /// 监听控制器的运行信息
        /// </summary>
        /// <remarks></remarks>
        private void DealRuninfoPacketProc()
        {
            // While no udp_get4shortpacket call holds the mobile queue, search packets are
            // dequeued one at a time. Serials found in wgTools.arrSNReceived are forwarded to the
            // IP and port stored at the same index of wgTools.arrSNIP and wgTools.arrSNPort.
            try
            {
                do
                {
                    // When the queue is empty or held by a waiting call, the loop sleeps 1 ms
                    // before checking again.
                    if (UDPQueue4Mobile.Count > 0 && !bWaiting4Mobile)
                    {
                        Byte[] chk;

                        lock (UDPQueue4Mobile.SyncRoot)
                        {
                            // Count is rechecked under the lock because udp_get4shortpacket may
                            // have emptied the queue since the unlocked test.
                            chk = UDPQueue4Mobile.Count > 0 ? (Byte[])UDPQueue4Mobile.Dequeue() : null;//udp_get4shortpacket may have cleared it
                        }

                        // Rechecks the search-packet shape that the listener already used to route
                        // the packet here.
                        if (chk != null && chk.Length == WGPacket.MinSize && chk[1] == 0x28 && chk[9] == 0xF0)
                        {//搜索
                         //回应
                            uint sn = BitConverter.ToUInt32(chk, 4);
                            int i = -1;
                            // Serials missing from arrSNReceived are dropped without a reply.
                            if ((i = wgTools.arrSNReceived.IndexOf(sn)) >= 0)
                            {
                                Byte[] recv = new byte[WGPacket.MinSize];
                                // Byte 1 is changed from 0x28 to 0x40 in place, and that same
                                // array is forwarded.
                                chk[1] = 0x40;
                                // xid 0 accepts the first valid reply. Because 300 is not above
                                // 300, each try uses the CommTimeoutMsMin window plus 30 ms,
                                // unless the internet allowance raises parWaitMs. The call runs on
                                // this thread and sets bWaiting4Mobile, so this loop pauses until
                                // it returns; its reply is ignored.
                                if (udp_get4shortpacket(chk, 300, 0, (String)wgTools.arrSNIP[i], (int)wgTools.arrSNPort[i], ref recv) > 0)
                                {

                                }
                            }
                            continue;
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                } while (!bUDPListenStop);
            }
            catch (Exception)
            {
            }

        }

 
    }
}
