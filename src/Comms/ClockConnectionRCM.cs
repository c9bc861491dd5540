/*
 * Implements the ClockConnection operations for clocks reached through legacy UDP requests, and
 * for clocks in loader or TFTP recovery mode, where Get is unimplemented and a metadata refresh
 * does nothing. In the normal modes, Login, RefreshMetadata and Get send numbered requests (1 for
 * configuration, 3 for status). Replies are descrambled when needed and translated into SnmpSet
 * values cached in Config and Status. PutFile sends a file as numbered 512-byte blocks, each
 * waiting for an acknowledgement, to the transfer port. The asynchronous operations run on tasks
 * whose token defaults to an internal source that Close cancels and replaces.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Snmp;

namespace Comms
{
    // Connection to a legacy clock (protocol 4, or 8 scrambled) or to one in its loader (32) or TFTP recovery (64).
    // The README's "Protocols" section describes the legacy requests and the TFTP-style file transfer.
    class ClockConnectionRCM : ClockConnection
    {
        public const int RequestPort = 9997;
        public const int TransferPort = 9992;
        const int BlockSize = 512;
        const int Tries = 5;

        public SnmpSet Status;
        public SnmpSet Config;

        private RCMTranslator translator;
        private CancellationTokenSource tasks = new CancellationTokenSource();
        private Scrambler scrambler = new Scrambler();

        public ClockConnectionRCM(ClockConnectionInfo info)
        {
            connectionInfo = info;
            // The translator is told whether the clock uses the plain legacy protocol; every other
            // protocol, scrambled or recovery, passes false.
            translator = new RCMTranslator(info.Protocol == ClockConnectionInfo.DeviceProtocol.Legacy);
        }

        /// <summary>
        /// Any protocol other than plain and scrambled legacy counts as recovery, so the loader and
        /// TFTP recovery modes share the transfer-only path.
        /// </summary>
        private bool Recovery
        {
            get
            {
                return connectionInfo.Protocol != ClockConnectionInfo.DeviceProtocol.Legacy &&
                    connectionInfo.Protocol != ClockConnectionInfo.DeviceProtocol.Encrypted;
            }
        }

        private IPAddress Address
        {
            get { return Helpers.StringToIP(connectionInfo.RemoteAddress, false); }
        }

        // Sends a legacy request and returns the clock's (descrambled) answer to it, or null.
        private byte[] Request(byte cmd, CancellationToken ct)
        {
            // The request is built like a legacy discovery packet addressed to this clock id, and
            // is scrambled when the protocol is the encrypted one.
            byte[] request = ClockDiscovery.BuildLegacyDiscovery(connectionInfo.ClockId, cmd,
                connectionInfo.Protocol == ClockConnectionInfo.DeviceProtocol.Encrypted);
            IPEndPoint clock = new IPEndPoint(Address, RequestPort);
            using (UdpClient sock = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // Up to three sends; after each, datagrams from the clock are read with a
                // one-second wait per datagram. Non-matching replies are dropped and listening
                // continues until a wait times out.
                for (int attempt = 0; attempt < 3 && !ct.IsCancellationRequested; ++attempt)
                {
                    sock.Send(request, request.Length, clock);
                    byte[] reply;
                    while ((reply = Receive(sock, clock.Address, 1000, ct)) != null)
                    {
                        // A reply whose first byte is not 0x01 is taken as scrambled and
                        // descrambled with the byte at offset 7 as its argument; a reply starting
                        // with 0x01 is used as it is.
                        if (reply.Length >= 8 && reply[0] != 0x01)
                        {
                            reply = scrambler.DeScramble(reply, reply[7]);
                        }
                        // A reply is accepted only if its first byte is 0x01 and its second byte
                        // echoes the request command.
                        if (reply.Length >= 8 && reply[0] == 0x01 && reply[1] == cmd)
                        {
                            return reply;
                        }
                    }
                }
            }
            return null;
        }

        private static byte[] Receive(UdpClient sock, IPAddress from, int timeout, CancellationToken ct)
        {
            int port;
            return ReceiveFrom(sock, from, timeout, ct, out port);
        }

        // Waits for a datagram from the given address; null on timeout or cancellation.
        private static byte[] ReceiveFrom(UdpClient sock, IPAddress from, int timeout, CancellationToken ct, out int port)
        {
            port = 0;
            // The deadline is fixed once, so datagrams from other addresses do not extend the
            // wait.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            while (!ct.IsCancellationRequested)
            {
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                {
                    return null;
                }
                // Polls in slices of at most 100 ms so that cancellation is noticed within about
                // that time; Poll takes microseconds, hence the factor 1000.
                if (!sock.Client.Poll(Math.Min(left, 100) * 1000, SelectMode.SelectRead))
                {
                    continue;
                }
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = sock.Receive(ref ep);
                }
                catch (SocketException)
                {
                    // A socket error on receive is ignored, and waiting continues until the
                    // deadline.
                    continue;
                }
                // Only the address is compared, not the port, and the sender's port is handed back
                // so PutFile can switch to the port the clock answers from.
                if (ep.Address.Equals(from))
                {
                    port = ep.Port;
                    return data;
                }
            }
            return null;
        }

        private Task<Result> Run(Func<CancellationToken, Result> work, CancellationToken ct)
        {
            // A caller token that can never be cancelled is replaced with the internal one, so
            // Close can still stop the work.
            if (!ct.CanBeCanceled)
            {
                ct = tasks.Token;
            }
            return Task<Result>.Factory.StartNew(() =>
            {
                Result r = work(ct);
                // Once cancellation has been requested, the work's own result is discarded and
                // CANCELLED is returned, even if the work finished.
                return ct.IsCancellationRequested ? Result.CANCELLED : r;
            });
        }

        private Result ReadConfig(CancellationToken ct)
        {
            // No reply after all attempts is TIMEOUT, and a reply the translator cannot turn into
            // values is PROTOCOL_ERROR; Config keeps its previous value in both cases.
            byte[] config = Request(1, ct);
            if (config == null)
            {
                return Result.TIMEOUT;
            }
            SnmpSet values = translator.binary_to_config(config);
            if (values == null)
            {
                return Result.PROTOCOL_ERROR;
            }
            Config = values;
            return Result.SUCCESS;
        }

        private Result ReadStatus(CancellationToken ct)
        {
            // Works like ReadConfig but sends request 3 and updates Status.
            byte[] status = Request(3, ct);
            if (status == null)
            {
                return Result.TIMEOUT;
            }
            SnmpSet values = translator.binary_to_status(status);
            if (values == null)
            {
                return Result.PROTOCOL_ERROR;
            }
            Status = values;
            return Result.SUCCESS;
        }

        /// <summary>
        /// Joins a TCG loader and a TCG clock image into the one image sent as "tcg": each present part as a
        /// 4-byte big-endian length followed by its bytes, the loader first; a missing part has length 0.
        /// </summary>
        public static byte[] combine_tcg_firmware(byte[] loader, byte[] clock)
        {
            if (loader == null)
            {
                loader = new byte[0];
            }
            if (clock == null)
            {
                clock = new byte[0];
            }
            // Two 4-byte length headers plus both payloads; for example, a 3-byte loader and a
            // 2-byte clock give 13 bytes: 00 00 00 03, the loader, 00 00 00 02, the clock.
            byte[] image = new byte[8 + loader.Length + clock.Length];
            int pos = 0;
            foreach (byte[] part in new byte[][] { loader, clock })
            {
                // Most significant byte first, from shifts of 24, 16, 8 and 0.
                image[pos++] = (byte)(part.Length >> 24);
                image[pos++] = (byte)(part.Length >> 16);
                image[pos++] = (byte)(part.Length >> 8);
                image[pos++] = (byte)part.Length;
                Array.Copy(part, 0, image, pos, part.Length);
                pos += part.Length;
            }
            return image;
        }

        public override Task<Result> RefreshMetadata(CancellationToken ct = default(CancellationToken))
        {
            return Run((c) =>
            {
                if (Recovery)
                {
                    // In recovery mode there is no configuration to read, so the refresh succeeds
                    // without sending anything.
                    return Result.SUCCESS;
                }
                Result r = ReadConfig(c);
                if (r == Result.SUCCESS)
                {
                    // Status is read only after the configuration read succeeded, and its result
                    // does not change the returned value, so a failed status read leaves the older
                    // Status in place.
                    ReadStatus(c);
                }
                return r;
            }, ct);
        }

        public override Task<Result> Login(string userName, string passwordAuth, string passwordPriv, CancellationToken ct = default(CancellationToken))
        {
            return Run((c) =>
            {
                if (!Recovery)
                {
                    // User name and passwords are not used here; in the normal modes a successful
                    // configuration read serves as the login and fills Config.
                    return ReadConfig(c);
                }
                byte[] probe = ClockDiscovery.BuildTFTPDiscovery();
                using (UdpClient sock = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    for (int attempt = 0; attempt < 3 && !c.IsCancellationRequested; ++attempt)
                    {
                        sock.Send(probe, probe.Length, new IPEndPoint(Address, TransferPort));
                        // Any datagram from the clock's address within a second counts as an
                        // answer; its contents are not examined.
                        if (Receive(sock, Address, 1000, c) != null)
                        {
                            return Result.SUCCESS;
                        }
                    }
                }
                return Result.TIMEOUT;
            }, ct);
        }

        public override Result Open(ClockConnectionInfo info)
        {
            // No socket is kept between calls, since each request and transfer creates its own UDP
            // client, so opening only stores the connection information.
            connectionInfo = info;
            return Result.SUCCESS;
        }

        public override Task<Result> Get(SnmpSet values, CancellationToken ct = default(CancellationToken))
        {
            return Run((c) =>
            {
                if (Recovery)
                {
                    return Result.UNIMPLEMENTED;
                }
                Result r = ReadConfig(c);
                if (r != Result.SUCCESS)
                {
                    return r;
                }
                SnmpSet results = new SnmpSet();
                // Configuration values go in first and status values after them; a failed status
                // read does not fail Get, and only the configuration is then returned.
                results.Set(Config, false);
                if (ReadStatus(c) == Result.SUCCESS)
                {
                    results.Set(Status, false);
                }
                values.assume(results);
                return Result.SUCCESS;
            }, ct);
        }

        public override Task<Result> Close(CancellationToken ct = default(CancellationToken))
        {
            // Cancels every task started with the internal token and installs a fresh source so
            // later operations can run; tasks given a caller's own cancellable token are not
            // affected. The returned task is already complete.
            tasks.Cancel();
            tasks = new CancellationTokenSource();
            TaskCompletionSource<Result> result = new TaskCompletionSource<Result>();
            result.SetResult(Result.SUCCESS);
            return result.Task;
        }

        public override Task<Result> PutFile(string filename, byte[] data, Func<string, int, int, bool> progress, CancellationToken ct = default(CancellationToken))
        {
            if (!ct.CanBeCanceled)
            {
                ct = tasks.Token;
            }
            return Task<Result>.Factory.StartNew(() =>
            {
                IPAddress clock = Address;
                // The first packet is a write request, as in TFTP: opcode 2 in two big-endian
                // bytes, then the file name and the mode "octet", each ending in a zero byte.
                byte[] name = Encoding.ASCII.GetBytes(filename + "\0octet\0");
                byte[] packet = new byte[2 + name.Length];
                packet[1] = 2;
                Array.Copy(name, 0, packet, 2, name.Length);

                using (UdpClient sock = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    IPEndPoint dest = new IPEndPoint(clock, TransferPort);
                    // Block 0 is the write request, and blocks 1 to blocks carry data. The count
                    // is one more than the number of full blocks, so a length that is a multiple
                    // of 512 ends with an empty block. For example, 1024 bytes give blocks = 3:
                    // two full blocks and a final 0-byte block that marks the end.
                    int blocks = data.Length / BlockSize + 1;
                    for (int block = 0; block <= blocks; ++block)
                    {
                        if (block > 0)
                        {
                            int offset = (block - 1) * BlockSize;
                            int size = Math.Min(BlockSize, data.Length - offset);
                            packet = new byte[4 + size];
                            packet[1] = 3;
                            // Block numbers go out as 16 bits, and the acknowledgement check masks
                            // with 0xffff to match.
                            packet[2] = (byte)(block >> 8);
                            packet[3] = (byte)block;
                            Array.Copy(data, offset, packet, 4, size);
                        }

                        bool acked = false;
                        // Each packet is sent up to five times, waiting one second after each send
                        // for its acknowledgement before resending.
                        for (int attempt = 0; attempt < Tries && !acked; ++attempt)
                        {
                            sock.Send(packet, packet.Length, dest);
                            DateTime end = DateTime.UtcNow.AddMilliseconds(1000);
                            while (!acked)
                            {
                                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                                int port = 0;
                                byte[] reply = left > 0 ? ReceiveFrom(sock, clock, left, ct, out port) : null;
                                if (ct.IsCancellationRequested)
                                {
                                    // On cancellation an error packet goes to the current
                                    // destination and CANCELLED is returned.
                                    SendError(sock, dest);
                                    return Result.CANCELLED;
                                }
                                if (reply == null)
                                {
                                    break;
                                }
                                // An error packet (opcode 5) from the clock ends the transfer at
                                // once.
                                if (reply.Length >= 4 && reply[0] == 0 && reply[1] == 5)
                                {
                                    return Result.PROTOCOL_ERROR;
                                }
                                // Only an acknowledgement (opcode 4) carrying this block number
                                // counts; acknowledgements for other blocks are passed over.
                                if (reply.Length >= 4 && reply[0] == 0 && reply[1] == 4 && ((reply[2] << 8) | reply[3]) == (block & 0xffff))
                                {
                                    acked = true;
                                    if (block == 0)
                                    {
                                        // The port the clock acknowledged block 0 from becomes the
                                        // destination for all data blocks.
                                        dest = new IPEndPoint(clock, port);
                                    }
                                }
                            }
                        }
                        if (!acked)
                        {
                            return Result.TIMEOUT;
                        }
                        // Progress gets the bytes sent so far, capped at the total; with 1000
                        // bytes, block 2 reports 1000 of 1000 rather than 1024. Returning false
                        // stops the transfer with an error packet.
                        if (block > 0 && progress != null && !progress(null, Math.Min(block * BlockSize, data.Length), data.Length))
                        {
                            SendError(sock, dest);
                            return Result.CANCELLED;
                        }
                    }
                }
                return Result.SUCCESS;
            });
        }

        private static void SendError(UdpClient sock, IPEndPoint dest)
        {
            // The error packet holds opcode 5, a zero error code, then the text ending in a zero
            // byte.
            byte[] text = Encoding.ASCII.GetBytes("cancelled\0");
            byte[] packet = new byte[4 + text.Length];
            packet[1] = 5;
            Array.Copy(text, 0, packet, 4, text.Length);
            sock.Send(packet, packet.Length, dest);
        }
    }
}
