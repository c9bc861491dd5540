/*
 * Discovers clocks over UDP on every up IPv4 interface and over serial ports, and turns their
 * replies into ClockConnectionInfo records. The static Build methods make the binary requests for
 * each protocol. ProcessDiscoveryResult routes each reply by its leading bytes to the IRIG-B, BER,
 * legacy, TFTP or loader parser. FindClocks runs the broadcast scan, while Ping and QueryClock
 * probe one known address. A BER or IRIG-B reply can set RequireDetail; the caller then sends a
 * follow-up request, and a second reply completes the same record, which is found again by
 * CompareTo in a list. The instance's CancellationTokenSource stands in for any token that cannot
 * be cancelled, so Close stops those tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Comms
{
	/// <summary>
	/// Holds one CancellationTokenSource for its whole lifetime: Close cancels it, and Dispose
	/// releases it.
	/// </summary>
	class ClockDiscovery : IDisposable
	{
		/// <summary>
		/// Ping, FindClocks and QueryClock use this token whenever the caller's token cannot be
		/// cancelled, so Close reaches every such task.
		/// </summary>
		private CancellationTokenSource cancel = new CancellationTokenSource();
		/// <summary>
		/// Set true as soon as FindClocks is called, before its task starts, and cleared at the end
		/// of that task's scan.
		/// </summary>
		public bool Busy = false;

		private bool disposed = false;

		/// <summary>
		/// The finalizer only cancels pending work through Close; it does not release the token
		/// source.
		/// </summary>
		~ClockDiscovery()
		{
			Close();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Releases the token source only on the explicit Dispose path. A second call returns at
		/// once through the disposed flag.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;
			if (disposing)
			{
				cancel.Dispose();
			}

			disposed = true;
		}

		/// <summary>
		/// Returns the IPv4 mask of the first up interface that holds exactly localAddress. Returns
		/// null when no address matches or the match has no mask. is_on_remote_network treats a
		/// null mask as remote.
		/// </summary>
		public static IPAddress get_netmask(IPAddress localAddress)
		{
			foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (i.OperationalStatus == OperationalStatus.Up)
				{
					foreach (UnicastIPAddressInformation m in i.GetIPProperties().UnicastAddresses)
					{
						if (m.Address.Equals(localAddress) && m.IPv4Mask != null)
						{
							return m.IPv4Mask;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Reports whether ep is outside local's subnet. Any, Broadcast or an unknown mask all
		/// count as remote, and addresses in the listed link-local range count as local.
		/// </summary>
		public static bool is_on_remote_network(IPEndPoint ep, IPAddress local, IPAddress netMask)
		{
			if (ep.Address.Equals(IPAddress.Any) || ep.Address.Equals(IPAddress.Broadcast) || netMask == null)
			{
				return true;
			}

			// Converts the four address bytes to host order so that the range test and the mask
			// test compare plain numbers; only the first four bytes are read.
			uint destAddress = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ep.Address.GetAddressBytes(), 0));
			uint localAddress = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(local.GetAddressBytes(), 0));
			uint localMask = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(netMask.GetAddressBytes(), 0));

			// ignore link-local 169.254.1.0 - 169.254.254.255
			if ((destAddress >= ((169u << 24) | (254u << 16) | 0x0100u)) && (destAddress <= ((169u << 24) | (254u << 16) | 0xfeffu)))
			{
				return false;
			}

			if (((destAddress ^ localAddress) & localMask) != 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// True when destination shares a subnet with some address on an up interface. localA
		/// narrows the check to that one address; null or Any allows all of them. Addresses whose
		/// mask is null or zero are skipped. QueryClock uses the result to set LocalNetwork.
		/// </summary>
		public static bool is_on_local_network(IPAddress destination, IPAddress localA=null)
		{
			uint addr = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(destination.GetAddressBytes(), 0));
			foreach(NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
			{
				if(i.OperationalStatus == OperationalStatus.Up)
				{
					foreach(UnicastIPAddressInformation j in i.GetIPProperties().UnicastAddresses)
					{
						if (localA == null || localA.Equals(IPAddress.Any) || localA.Equals(j.Address))
						{
							uint localAddress = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(j.Address.GetAddressBytes(), 0));
							uint mask = (j.IPv4Mask != null) ? (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(j.IPv4Mask.GetAddressBytes(), 0)) : 0;
							if (mask != 0 && (((localAddress ^ addr) & mask) == 0))
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Collects (address, mask) pairs for IPv4 unicast addresses on up interfaces, skipping
		/// loopback and addresses without a mask. Any exception is swallowed and the pairs gathered
		/// so far are returned. FindClocks opens one socket per pair.
		/// </summary>
		public static List<Tuple<IPAddress, IPAddress>> enum_ipv4_addresses()
		{
			List<Tuple<IPAddress, IPAddress>> ret = new List<Tuple<IPAddress, IPAddress>>();
			try
			{
				foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (netInterface.OperationalStatus == OperationalStatus.Up)
					{
						foreach (UnicastIPAddressInformation addrInfo in netInterface.GetIPProperties().UnicastAddresses)
						{
							if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								if(addrInfo.IPv4Mask == null || object.Equals(addrInfo.Address, IPAddress.Loopback))
								{
									continue;
								}
								ret.Add(new Tuple<IPAddress, IPAddress>(addrInfo.Address, addrInfo.IPv4Mask));
							}
						}
					}
				}
			}
			catch
			{
			}
			return ret;
		}

		/// <summary>
		/// Build subdevice discovery request
		/// </summary>
		/// <param name="clockId">id of the clock to query</param>
		public static byte[] BuildV3SubdeviceDiscovery(string clockId)
		{
			// Each character is cut to its low byte, so only single-byte characters survive
			// unchanged.
			byte[] clockIdBytes = new byte[clockId.Length];
			for (int i = 0; i < clockId.Length; i++)
			{
				clockIdBytes[i] = (byte)clockId[i];
			}

			Asn1Ber.BerElement seq;
			Asn1Ber.BerElement constructed;

			seq = new Asn1Ber.BerElement(0xF0);

			// The header fields match BuildV3Discovery, except that the second field carries
			// clockId where the broadcast request sends an empty string.
			seq.AddChild().Set(17, 2);
			seq.AddChild().Set(clockIdBytes, 0, (uint)clockIdBytes.Length, 4);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set("", 4);
			seq.AddChild().Set("", 4);
			seq.AddChild().Set("", 4);
			// This requests fields 10 and 12 but not 11. ProcessTNCDiscoMessage treats a reply
			// without field 11 as a subdevice reply and merges it into the record already in the
			// list.
			constructed = seq.AddChild(0xA0);
			constructed.AddPair(10);
			constructed.AddPair(12);
			for (uint sd = 1; sd < 6; sd++)
			{
				// The upper bits carry the subdevice index 1..5. For sd = 2, 319 | (2 << 13) =
				// 16703; the parser gets index 2 back with >> 13 and 319 with & 0x1fff.
				constructed.AddPair(319 | (sd << 13));	// subdevice version
				constructed.AddPair(823 | (sd << 13));	// subdevice state
			}

			MemoryStream stream = new MemoryStream();
			Asn1Ber.BerEncoder encoder = new Asn1Ber.BerEncoder();

			// Each element produced by enumerating seq is encoded in turn into the same stream,
			// and the bytes are returned.
			foreach (Asn1Ber.BerElement p in seq)
			{
				encoder.Encode(stream, p);
			}

			return stream.ToArray();
		}

		/// <summary>
		/// Build V3 discovery request
		/// </summary>
		/// <param name="advanced">also request the extended fields</param>
		public static byte[] BuildV3Discovery(bool advanced)
		{
			Asn1Ber.BerElement seq;
			Asn1Ber.BerElement constructed;

			seq = new Asn1Ber.BerElement(0xF0);

			seq.AddChild().Set(17, 2);
			seq.AddChild().Set("", 4);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set(0, 2);
			seq.AddChild().Set("", 4);
			seq.AddChild().Set("", 4);
			seq.AddChild().Set("", 4);
			// ProcessTNCDiscoMessage reads fields 10 to 14 as module serial, name, model, status
			// and pass count. Because field 11 (name) is requested, the parser treats this reply
			// as a top-level record rather than a subdevice one.
			constructed = seq.AddChild(0xA0);
			constructed.AddPair(10);
			constructed.AddPair(11);
			constructed.AddPair(12);
			constructed.AddPair(13);
			constructed.AddPair(14);
			// advanced adds product code (18), the insecure flag (22), clock serial (24) and
			// supervisor mode (715).
			if (advanced)
			{
				constructed.AddPair(18);
				constructed.AddPair(22);
				constructed.AddPair(24);
				constructed.AddPair(715);
			}

			MemoryStream stream = new MemoryStream();
			Asn1Ber.BerEncoder encoder = new Asn1Ber.BerEncoder();

			foreach (Asn1Ber.BerElement p in seq)
			{
				encoder.Encode(stream, p);
			}

			return stream.ToArray();
		}

		/// <summary>
		/// Build RCM/LegacyTNC broadcast discovery
		/// </summary>
		/// <param name="cmd">command 1 = discover, command 2 = poll, command 3 = config request</param>
		public static byte[] BuildLegacyDiscovery(string uniqueId, byte cmd, bool encrypted)
		{
			// Builds an 8-byte frame: byte 1 holds the command, and bytes 3 to 6 take characters
			// 1..4 of uniqueId, skipping character 0. For example, "A1234" gives '1','2','3','4'.
			// With a shorter id the remaining bytes stay zero. The reply parser reads id
			// characters 1..4 from the same byte positions.
			Scrambler scrambler = new Scrambler();
			byte[] buff = new byte[8];
			byte[] tx = new byte[8];

			for (int n = 0; n < 8; ++n)
			{
				buff[n] = 0;
			}

			buff[1] = cmd;

			// optional for clocks > 1m
			if (uniqueId != null)
			{
				byte[] m_id = new byte[4];
				for (int i = 1; i < 5 && i < uniqueId.Length; i++)
				{
					m_id[i - 1] = (byte)uniqueId[i];
				}

				buff[3] = m_id[0];
				buff[4] = m_id[1];
				buff[5] = m_id[2];
				buff[6] = m_id[3];
			}

			if (encrypted)
			{
				// The frame is scrambled with key 1, and byte 7 is then set to that key.
				// ProcessLegacyDiscoMessage descrambles replies using byte 7 as the key.
				tx = scrambler.Scramble(buff, 1);
				tx[7] = 1;
			}
			else
			{
				// Without encryption, buff itself is returned.
				tx = buff;
			}

			return tx;
		}

		public static byte[] BuildTFTPDiscovery()
		{
			// A 32-byte zero frame with only byte 1 set. FindClocks and QueryClock send it to UDP
			// port 9992, while the other requests go to 9997.
			byte[] tftp_req = new byte[32];

			for (int i = 0; i < tftp_req.Length; i++)
			{
				tftp_req[i] = 0;
			}

			tftp_req[1] = 9;		// 9 = TFTP_READ

			return tftp_req;
		}

		/// <summary>
		/// Passed as AsyncState to each FromAsync receive. DiscoveryEndReceive overwrites endPoint
		/// with each datagram's sender. dest records where the socket last sent, so FindClocks can
		/// tell directed replies from broadcast ones. mask is the interface mask, null in Ping and
		/// QueryClock.
		/// </summary>
		private class DiscoveryState
		{
			public UdpClient client;
			public IPEndPoint endPoint;
			public IPAddress mask;
			public IPAddress dest;
		}

		/// <summary>
		/// A pending follow-up request in FindClocks. client is either a UdpClient or a
		/// SerialProbe, told apart by a type test when resending. lastRequest holds the stopwatch
		/// time of the last send; -1 means never sent, so the next loop pass sends at once.
		/// </summary>
		private class DetailInfo
		{
			public long lastRequest;
			public byte[] request;
			public object client;
			public ClockConnectionInfo info;

			public DetailInfo(byte[] request, UdpClient client, ClockConnectionInfo info)
			{
				this.lastRequest = -1;
				this.request = request;
				this.client = client;
				this.info = info;
			}

			public DetailInfo(byte[] request, SerialProbe client, ClockConnectionInfo info)
			{
				this.lastRequest = -1;
				this.request = request;
				this.client = client;
				this.info = info;
			}
		}

		public Task<ClockConnectionInfoList> FindClocks(uint protocolMask, uint timeout, int repeats, Func<ClockConnectionInfo, bool> found, CancellationToken ct = default(CancellationToken))
		{
			return FindClocks(protocolMask, null, timeout, repeats, found, ct);
		}

		/// <summary>
		/// Picks the follow-up request. Legacy and Encrypted get command 3, Serial or Network flags
		/// get the subdevice request, and anything else gets null, which FindClocks treats as
		/// needing no detail.
		/// </summary>
		public byte[] GetDetailRequest(ClockConnectionInfo info)
		{
			byte[] data = null;
			switch (info.Protocol)
			{
			case ClockConnectionInfo.DeviceProtocol.Legacy:
				data = BuildLegacyDiscovery(info.ClockId, 3, false);
				break;
			case ClockConnectionInfo.DeviceProtocol.Encrypted:
				data = BuildLegacyDiscovery(info.ClockId, 3, true);
				break;
			default:
				if ((info.Protocol & (ClockConnectionInfo.DeviceProtocol.Serial | ClockConnectionInfo.DeviceProtocol.Network)) != 0)
				{
					data = BuildV3SubdeviceDiscovery(info.ClockId);
				}
				break;
			}
			return data;
		}

		/// <summary>
		/// Makes the same choice as GetDetailRequest and sends the request twice, 100 ms apart. If
		/// no request exists it clears RequireDetail and returns false, which QueryClock uses to
		/// skip its detail phase.
		/// </summary>
		public bool SendDetailRequest(ClockConnectionInfo info, UdpClient u, IPEndPoint contact)
		{
			byte[] data = null;
			switch (info.Protocol)
			{
				case ClockConnectionInfo.DeviceProtocol.Legacy:
					data = BuildLegacyDiscovery(info.ClockId, 3, false);
					break;
				case ClockConnectionInfo.DeviceProtocol.Encrypted:
					data = BuildLegacyDiscovery(info.ClockId, 3, true);
					break;
				default:
					if ((info.Protocol & (ClockConnectionInfo.DeviceProtocol.Serial | ClockConnectionInfo.DeviceProtocol.Network)) != 0)
					{
						data = BuildV3SubdeviceDiscovery(info.ClockId);
					}
					else
					{
						info.RequireDetail = false;
						return false;
					}
					break;
			}

			u.Send(data, data.Length, contact);
			Thread.Sleep(100);
			u.Send(data, data.Length, contact);
			return true;
		}

		/// <summary>
		/// Pairs a socket with its interface mask and its DiscoveryState. The send loop skips
		/// sockets whose listen is true, but their receives stay armed.
		/// </summary>
		private class SockInfo
		{
			public UdpClient client;
			public IPAddress mask;
			public DiscoveryState state;
			public bool listen;

			public SockInfo(UdpClient c, IPAddress m, bool l)
			{
				client = c;
				mask = m;
				listen = !l;	// hacky, this is 9999 port, which we listen to, never send on
				state = null;
			}
		}
		/// <summary>
		/// Static count of sockets FindClocks has bound: incremented on each bind and decremented
		/// on each close, across all instances.
		/// </summary>
		private static uint openPorts = 0;
		/// <summary>
		/// Completes a FromAsync receive and writes the sender into the shared state's endPoint by
		/// ref. Any exception gives null, which ProcessDiscoveryResult turns into a null result.
		/// </summary>
		private byte[] DiscoveryEndReceive(IAsyncResult a)
		{
			UdpClient c = ((DiscoveryState)a.AsyncState).client;
			try
			{
				return c.EndReceive(a, ref ((DiscoveryState)a.AsyncState).endPoint); ;
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Re-probes one known clock. It returns a fresh record only when a reply's ClockId equals
		/// info.ClockId, and null on no match, cancellation, or a serial port that fails to open.
		/// Protocols other than Serial, Legacy, Encrypted and Network return info unchanged without
		/// any I/O.
		/// </summary>
		public Task<ClockConnectionInfo> Ping(ClockConnectionInfo info, uint timeout, CancellationToken ct = default(CancellationToken))
		{
			if (!ct.CanBeCanceled)
			{
				ct = cancel.Token;
			}
			return Task.Factory.StartNew<ClockConnectionInfo>(delegate()
			{
				ClockConnectionInfo ret = null;

				UdpClient sock = null;
				IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);

				byte[] buff = null;

				// Opens the port named by RemoteAddress, sends the advanced V3 request, and blocks
				// on the result. The probe is disposed before the reply is parsed.
				if (info.Protocol == ClockConnectionInfo.DeviceProtocol.Serial)
				{
					byte[] v3 = BuildV3Discovery(true);
					using (SerialProbe s = new SerialProbe(info.RemoteAddress, ClockConnectionInfo.DeviceProtocol.Serial))
					{
						if (s.open_or_dispose())
						{
							buff = s.SendAndWaitForResponse(v3, 5, 1000, ct).Result;
						}
					}

					if (ct.IsCancellationRequested)
					{
						return null;
					}

					if (buff != null && buff.Length > 0)
					{
						// sock is null here, so a reply starting with 0xa5 may reach the IRIG-B
						// parser.
						return ProcessDiscoveryResult(true, null, sock, buff, info.Protocol, ep, info.RemoteAddress);
					}
				}
				else
				{
					byte[] request = null;
					int sends = 1;
					int sent = 0;
					bool matched = false;

					switch (info.Protocol)
					{
						case ClockConnectionInfo.DeviceProtocol.Legacy:
							request = BuildLegacyDiscovery(info.ClockId, 1, false);
							// Legacy requests are sent twice, and sends also decides below whether
							// to keep listening after a match.
							sends = 2;
							break;
						case ClockConnectionInfo.DeviceProtocol.Encrypted:
							request = BuildLegacyDiscovery(info.ClockId, 1, true);
							sends = 2;
							break;
						case ClockConnectionInfo.DeviceProtocol.Network:
							request = BuildV3Discovery(true);
							break;
						default:
							return info;
					}

					try
					{
						if (request != null)
						{
							IPEndPoint local;
							if (info.LocalAddress != null)
							{
								// Only the text before the first ':' of LocalAddress is passed to
								// StringToEP for binding.
								local = Helpers.StringToEP(info.LocalAddress.Split(':')[0]);
							}
							else
							{
								local = new IPEndPoint(IPAddress.Any, 0);
							}

							// 9997 is the default port when RemoteAddress gives none.
							IPEndPoint remoteClock = Helpers.StringToEP(info.RemoteAddress, 9997);

							// FindClocks sets BroadcastOnly on records found by broadcast across
							// subnets, so the re-probe reaches them the same way.
							if (info.BroadcastOnly)
							{
								remoteClock.Address = IPAddress.Broadcast;
							}

							sock = new UdpClient(local);

							// With sends = 2 the sequence is send, sleep 100 ms, send; no sleep
							// follows the last send.
							while (sent < sends)
							{
								sock.Send(request, request.Length, remoteClock);
								if(++sent < sends)
								{
									Thread.Sleep(100);
								}
							}

							DiscoveryState state = new DiscoveryState();
							state.client = sock;
							state.endPoint = local;
							state.mask = null;
							Stopwatch sw = new Stopwatch();
							sw.Reset();
							sw.Start();

							// Each wait is bounded by the time left. A reply that does not match
							// is dropped and a new receive is armed.
							while (sw.ElapsedMilliseconds < (long)timeout)
							{
								Task<byte[]> t = Task<byte[]>.Factory.FromAsync(sock.BeginReceive, DiscoveryEndReceive, state);
								if (t.Wait((int)((long)timeout - sw.ElapsedMilliseconds)))
								{
									if (!matched)
									{
										ret = ProcessDiscoveryResult(true, null, sock, t.Result, info.Protocol, ep, info.RemoteAddress);
										if (ret != null && ret.ClockId == info.ClockId)
										{
											matched = true;
											// After a single send no duplicate reply is expected,
											// so the loop stops. After two sends the window
											// becomes 100 ms from now, so the second reply is
											// received and ignored before the socket closes.
											if (sent <= 1)
											{
												break;
											}
											sw.Restart();
											timeout = 100;
										}
										else
										{
											ret = null;
										}
									}
								}
							}
							sw.Restart();
						}
					}
					finally
					{
						// The socket is closed on every exit, including an exception from Send.
						if (sock != null)
						{
							sock.Close();
						}
					}
					return ret;
				}

				return null;
			}, ct);
		}

		/// <summary>
		/// Scans for up to repeats rounds and returns every record found. target is either an IP
		/// address, which gets directed sends on even rounds, or a serial port name that limits
		/// which ports are probed. found is called for each completed record; returning true ends
		/// the whole scan.
		/// </summary>
		public Task<ClockConnectionInfoList> FindClocks(uint protocolMask, string target, uint timeout, int repeats, Func<ClockConnectionInfo, bool> found, CancellationToken ct = default(CancellationToken))
		{
			IPAddress targetIP = null;
			string targetPort = null;

			if (target != null)
			{
				targetIP = Helpers.StringToIP(target, false);
				// Text that does not parse as an IP address is taken as a serial port name.
				if (targetIP == null)
				{
					targetPort = target;
				}
				if (targetIP != null)
				{
					// A Broadcast or Any target is the same as no target, so every round
					// broadcasts.
					if (targetIP.Equals(IPAddress.Broadcast) || targetIP.Equals(IPAddress.Any))
					{
						targetIP = null;
					}
				}
			}
			Busy = true;
			if (!ct.CanBeCanceled)
			{
				ct = cancel.Token;
			}
			return Task.Factory.StartNew<ClockConnectionInfoList>(delegate()
			{
				ClockConnectionInfoList rv = new ClockConnectionInfoList();

				byte[] advdisc = BuildV3Discovery(true);
				byte[] enclegdisc = BuildLegacyDiscovery(null, 1, true);
				byte[] legdisc = BuildLegacyDiscovery(null, 1, false);
				byte[] tftpdisc = BuildTFTPDiscovery();
				byte[] irigb = new ClockConnectionIRIGB.Packet(ClockConnectionIRIGB.Packet.Type.DISCOVERY, 0x08000000, null).Encoded;

				// The IRIG-B discovery packet is sent after ten zero bytes.
				byte[] irigb_extra = new byte[irigb.Length + 10];
				for (int i = 0; i < 10; i++)
				{
					irigb_extra[i] = 0;
				}
				Array.Copy(irigb, 0, irigb_extra, 10, irigb.Length);

				List<Tuple<IPAddress, IPAddress>> ipAddresses = enum_ipv4_addresses();
				List<SerialProbe> usbSerials = new List<SerialProbe>();
				List<SockInfo> sockets = new List<SockInfo>();
				List<Task<byte[]>> receivers = new List<Task<byte[]>>(); ;
				byte counter = 0;

				if ((protocolMask & (ClockConnectionInfo.DeviceProtocol.Network | ClockConnectionInfo.DeviceProtocol.Legacy | ClockConnectionInfo.DeviceProtocol.Encrypted | ClockConnectionInfo.DeviceProtocol.TFTP | ClockConnectionInfo.ProtocolBootLoader | ClockConnectionInfo.ProtocolTCPV3)) != 0)
				{
					foreach (Tuple<IPAddress, IPAddress> m in ipAddresses)
					{
						IPEndPoint listen = new IPEndPoint(m.Item1, 0);
						UdpClient clientSock = null;
						UdpClient listenSock = null;

						try
						{
							// One socket per local IPv4 address, on an ephemeral port. If binding
							// fails, that address gets no send socket.
							clientSock = new UdpClient(listen);
							++openPorts;
						}
						catch (SocketException)
						{
							clientSock = null;
						}

						if ((protocolMask & ClockConnectionInfo.ProtocolBootLoader) != 0)
						{
							// For the bootloader, a second socket is bound to port 9999 on the
							// same address, for receiving only. If that bind fails, it is skipped.
							IPEndPoint tftpl = new IPEndPoint(m.Item1, 9999);
							try
							{
								listenSock = new UdpClient(tftpl);
								++openPorts;
							}
							catch (Exception)
							{
								listenSock = null;
							}
						}

						if (clientSock != null)
						{
							sockets.Add(new SockInfo(clientSock, m.Item2, true));
						}
						if (listenSock != null)
						{
							sockets.Add(new SockInfo(listenSock, m.Item2, false));
						}

					}

					// Every socket gets a DiscoveryState holding a copy of its local endpoint and
					// its mask, plus a first pending receive. The same state object is reused for
					// all later receives on that socket.
					foreach (SockInfo si in sockets)
					{
						DiscoveryState temp = new DiscoveryState();
						temp.client = si.client;
						temp.endPoint = new IPEndPoint(((IPEndPoint)si.client.Client.LocalEndPoint).Address,
							((IPEndPoint)si.client.Client.LocalEndPoint).Port);
						temp.mask = si.mask;
						si.state = temp;
						receivers.Add(Task<byte[]>.Factory.FromAsync(si.client.BeginReceive, DiscoveryEndReceive, temp));
					}
				}

				if ((protocolMask & (ClockConnectionInfo.DeviceProtocol.Serial | ClockConnectionInfo.DeviceProtocol.IRIGB)) != 0)
				{
					// Names prefixed '*' are probed as Serial with the advanced V3 request, and
					// names prefixed '%' as IRIG-B with the padded packet. The prefix is stripped
					// before comparing with targetPort and before opening, and ports that fail to
					// open are skipped.
					foreach (string port in SerialProbe.EnumSerialPorts())
					{
						SerialProbe usb = null;
						if (port[0] == '*')
						{
							if (targetPort == null || port.Substring(1) == targetPort)
							{
								if ((protocolMask & ClockConnectionInfo.DeviceProtocol.Serial) == 0)
								{
									continue;
								}
								usb = new SerialProbe(port.Substring(1), ClockConnectionInfo.DeviceProtocol.Serial);
								if (!usb.open_or_dispose())
								{
									continue;
								}
								usbSerials.Add(usb);
								receivers.Add(usb.SendAndWaitForResponse(advdisc, 5, 1000, ct));
							}
						}
						else if (port[0] == '%')
						{
							if (targetPort == null || port.Substring(1) == targetPort)
							{
								if ((protocolMask & ClockConnectionInfo.DeviceProtocol.IRIGB) != 0)
								{
									usb = new SerialProbe(port.Substring(1), ClockConnectionInfo.DeviceProtocol.IRIGB);
									if (usb.open_or_dispose())
									{
										usbSerials.Add(usb);
										receivers.Add(usb.SendAndWaitForResponse(irigb_extra, 5, 1000, ct));
									}
								}
							}
						}
					}
				}
				do
				{
					foreach (SockInfo si in sockets)
					{
						if (!si.listen)
						{
							IPAddress send;
							// Parity of counter picks the destination. With a target and repeats =
							// 3, rounds 0 and 2 are directed and round 1 broadcasts; without a
							// target every round broadcasts.
							if (targetIP != null && (counter & 1) == 0)
							{
								send = new IPAddress(targetIP.GetAddressBytes());
							}
							else
							{
								send = IPAddress.Broadcast;
							}
							// Stored so that replies on this socket can later be judged directed
							// or broadcast.
							si.state.dest = send;

							// A send failure on one socket is ignored so the other sockets and
							// frames still go out.
							try
							{
								if ((protocolMask & ClockConnectionInfo.DeviceProtocol.Network) != 0)
								{
									// A 10 ms pause separates consecutive frames on the same
									// socket.
									si.client.Send(advdisc, advdisc.Length, send.ToString(), 9997);
									Thread.Sleep(10);
								}
								if ((protocolMask & ClockConnectionInfo.DeviceProtocol.Encrypted) != 0)
								{
									si.client.Send(enclegdisc, enclegdisc.Length, send.ToString(), 9997);
									Thread.Sleep(10);
								}
								if ((protocolMask & ClockConnectionInfo.DeviceProtocol.Legacy) != 0)
								{
									si.client.Send(legdisc, legdisc.Length, send.ToString(), 9997);
									Thread.Sleep(10);
								}
								if ((protocolMask & ClockConnectionInfo.DeviceProtocol.TFTP) != 0)
								{
									si.client.Send(tftpdisc, tftpdisc.Length, send.ToString(), 9992);
								}
							}
							catch (SocketException)
							{
							}
						}
					}
					Stopwatch sw = new Stopwatch();
					List<DetailInfo> detailTasks = new List<DetailInfo>();
					sw.Reset();
					sw.Start();
					// timeAdd extends the deadline: it becomes timeout once a detail request is
					// queued, and twice timeout after a detail request has to be resent.
					uint timeAdd = 0;
					// A timeout of 0 means no deadline; the round then ends only when no receivers
					// remain or the token is cancelled. Example: timeout 1000 with a queued detail
					// request gives a deadline of 2000 ms.
					while (receivers.Count > 0 && (timeout == 0 || sw.ElapsedMilliseconds < timeout + timeAdd))
					{
						foreach (DetailInfo di in detailTasks)
						{
							// Sends when the request has never been sent or the last send is older
							// than timeout ms. A resend switches the record to broadcast and
							// extends the deadline.
							if (di.lastRequest < 0 || (sw.ElapsedMilliseconds - di.lastRequest) > timeout)
							{
								UdpClient c = di.client as UdpClient;
								if (c != null)
								{
									if (di.lastRequest != -1)
									{
										di.info.BroadcastOnly = true;
										timeAdd = timeout * 2;
									}
									IPEndPoint remote = Helpers.StringToEP(di.info.RemoteAddress, 9997);
									if (di.info.BroadcastOnly)
									{
										remote.Address = IPAddress.Broadcast;
									}
									try
									{
										c.Send(di.request, di.request.Length, remote);
									}
									catch (SocketException)
									{
									}
								}
								else
								{
									SerialProbe s = di.client as SerialProbe;
									if (s != null)
									{
										s.Send(di.request);
									}
								}
								di.lastRequest = sw.ElapsedMilliseconds;
							}
						}
						int widx;
						try
						{
							if (timeout == 0)
							{
								Task[] list = receivers.ToArray();
								// Waits in 250 ms slices so that the detail resend checks above
								// keep running.
								widx = Task.WaitAny(list, 250, ct);
							}
							else
							{
								// The time left is capped at 250 ms, and a negative value also
								// becomes 250. Example: deadline 2000 ms with 1900 ms elapsed
								// gives a 100 ms wait.
								int next = (int)(timeout + timeAdd - (int)sw.ElapsedMilliseconds);
								if (next > 250 || next < 0)
								{
									next = 250;
								}
								Task[] list = receivers.ToArray();
								widx = Task.WaitAny(list, next, ct);
							}
						}
						catch (OperationCanceledException)
						{
							break;
						}

						if (ct.IsCancellationRequested)
						{
							break;
						}

						if (widx != -1)
						{
							uint proto = ClockConnectionInfo.ProtocolAny;

							DiscoveryState state = null;
							SerialProbe sub = null;


							// UDP receive tasks carry a DiscoveryState; serial tasks are
							// recognised by a SerialProbe state.
							if (receivers[widx].AsyncState is DiscoveryState)
							{
								proto = ClockConnectionInfo.DeviceProtocol.Network;
								state = (DiscoveryState)receivers[widx].AsyncState;
							}
							else if (receivers[widx].AsyncState is SerialProbe)
							{
								proto = ClockConnectionInfo.DeviceProtocol.Serial;
								sub = (SerialProbe)receivers[widx].AsyncState;
							}

							ClockConnectionInfo info = null;

							// Failed tasks and null results skip parsing, but they are still
							// removed and re-armed below.
							if (receivers[widx].Status == TaskStatus.RanToCompletion && receivers[widx].Result != null)
							{
								IPEndPoint ep = state == null ? null : state.endPoint;
								UdpClient client = state == null ? null : state.client;

								// A copy is needed because ProcessLegacyDiscoMessage rewrites the
								// endpoint's Address, and the next receive on the same state
								// replaces endPoint.
								var ip = ep != null ? new IPEndPoint(ep.Address, ep.Port) : null;

								bool directed = false;
								if (state != null)
								{
									directed = state.dest != null && !state.dest.Equals(IPAddress.Broadcast);
								}

								info = ProcessDiscoveryResult(false, rv, client, receivers[widx].Result, proto, ip, sub == null ? null : sub.PortName);

								if (info != null)
								{
									if (state != null)
									{
										// A sender in the same subnet is marked local. A sender in
										// another subnet stays reachable by address if it answered
										// a directed send; if it answered a broadcast, it is
										// marked BroadcastOnly.
										bool remoteNetwork = is_on_remote_network(ip, ((IPEndPoint)client.Client.LocalEndPoint).Address, state.mask);
										info.LocalNetwork = true;
										if (remoteNetwork)
										{
											if (directed)
											{
												info.LocalNetwork = false;
											}
											else
											{
												info.BroadcastOnly = true;
											}
										}
										info.RemoteAddress = ip.ToString();
										info.LocalAddress = client.Client.LocalEndPoint.ToString();
									}
									else if (sub != null)
									{
										info.RemoteAddress = sub.PortName;
										info.LocalAddress = null;
										info.BroadcastOnly = false;
									}

									// From here on the instance returned by AddUnique is the one
									// updated and compared.
									info = rv.AddUnique(info);

									if (info.RequireDetail)
									{
										byte[] device_req = null;
										// Network, Legacy, Encrypted, TFTP, bootloader, TCP-V3 and
										// Serial records get their request from GetDetailRequest,
										// and a null request means no detail is needed. IRIG-B
										// records get READID, whose DESCRIPTOR reply
										// ProcessBTDiscoMessage uses to finish the record.
										if ((info.Protocol & (ClockConnectionInfo.DeviceProtocol.Network | ClockConnectionInfo.DeviceProtocol.Legacy | ClockConnectionInfo.DeviceProtocol.Encrypted | ClockConnectionInfo.DeviceProtocol.TFTP | ClockConnectionInfo.ProtocolBootLoader | ClockConnectionInfo.ProtocolTCPV3)) != 0 || info.Protocol == ClockConnectionInfo.DeviceProtocol.Serial)
										{
											device_req = GetDetailRequest(info);
											if (device_req == null)
											{
												info.RequireDetail = false;
											}
											else
											{
												if (info.Protocol == ClockConnectionInfo.DeviceProtocol.Serial)
												{
													detailTasks.Add(new DetailInfo(device_req, sub, info));
												}
												else
												{
													detailTasks.Add(new DetailInfo(device_req, client, info));
												}
												timeAdd = timeout;
											}
										}
										else if (info.Protocol == ClockConnectionInfo.DeviceProtocol.IRIGB)
										{
											device_req = new ClockConnectionIRIGB.Packet(ClockConnectionIRIGB.Packet.Type.READID, 0x08000000, null).Encoded;
											detailTasks.Add(new DetailInfo(device_req, sub, info));
											timeAdd = timeout;
										}
									}


									if (!info.RequireDetail)
									{
										// Once a record is complete, any pending detail request
										// for it is dropped before found sees it.
										detailTasks.RemoveAll((x) => { return x.info.Equals(info); });
										if (found != null)
										{
											if (found(info))
											{
												// The break below skips the removal further down, so
												// the receiver is removed here. Setting repeats to 0
												// also ends the outer do-while.
												receivers.RemoveAt(widx);
												repeats = 0;
												// Leaves the receive loop, not just the detail
												// branch.
												break;
											}
										}
									}
								}
							}

							// The finished receiver is replaced by a new one on the same socket or
							// port, so each source keeps one pending receive.
							receivers.RemoveAt(widx);

							if (state != null)
							{
								receivers.Add(Task<byte[]>.Factory.FromAsync(state.client.BeginReceive, DiscoveryEndReceive, state));
							}
							else if (sub != null)
							{
								// Serial ports are re-armed with a null request, a count of 1 and
								// a 5000 ms wait.
								receivers.Add(sub.SendAndWaitForResponse(null, 1, 5000, ct));
							}
						}

					}
					++counter;
				} while ((--repeats > 0) && !ct.IsCancellationRequested);


				// Serial probes and sockets are released only after all rounds end; openPorts is
				// decremented for each closed socket.
				foreach (SerialProbe s in usbSerials)
				{
					s.Dispose();
				}

				foreach (SockInfo si in sockets)
				{
					si.client.Close();
					openPorts--;
				}

				Busy = false;
				return rv;
			}, ct);
		}

		/// <summary>
		/// Maps a record's protocol to the connection class that handles it; any other protocol
		/// value yields null.
		/// </summary>
		public static ClockConnection GetClockConnection(ClockConnectionInfo info)
		{
			switch (info.Protocol)
			{
				case ClockConnectionInfo.DeviceProtocol.Serial:
				case ClockConnectionInfo.DeviceProtocol.Network:
				case ClockConnectionInfo.ProtocolTCPV3:
					return new ClockConnectionTNC(info);
				case ClockConnectionInfo.DeviceProtocol.Encrypted:
				case ClockConnectionInfo.DeviceProtocol.Legacy:
				case ClockConnectionInfo.ProtocolBootLoader:
				case ClockConnectionInfo.DeviceProtocol.TFTP:
					return new ClockConnectionRCM(info);
				case ClockConnectionInfo.DeviceProtocol.IRIGB:
					return new ClockConnectionIRIGB(info);
			}
			return null;
		}

		public Task<ClockConnectionInfo> QueryClock(uint protocolMask, string address, CancellationToken ct = default(CancellationToken))
		{
			// The default timeout is 30000 ms.
			return QueryClock(protocolMask, address, 30000, ct);
		}

		/// <summary>
		/// Probes one address directly. A Serial flag tries address as a port name first; the
		/// network flags then send every request type to it. The result is the first parsed reply,
		/// and a record that still lacks its detail is discarded.
		/// </summary>
		public Task<ClockConnectionInfo> QueryClock(uint protocolMask, string address, int timeout, CancellationToken ct = default(CancellationToken))
		{
			if (!ct.CanBeCanceled)
			{
				ct = cancel.Token;
			}
			return Task.Factory.StartNew(() =>
			{
				byte[] advdisc = BuildV3Discovery(true);
				byte[] enclegdisc = BuildLegacyDiscovery(null, 1, true);
				byte[] legdisc = BuildLegacyDiscovery(null, 1, false);
				byte[] tftpdisc = BuildTFTPDiscovery();
				ClockConnectionInfo ret = null;
				UdpClient sock = null;
				IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);

				byte[] buff = null;

				// A serial success returns immediately. A failure falls through to the network
				// probe when network flags are set.
				if ((protocolMask & ClockConnectionInfo.DeviceProtocol.Serial) != 0)
				{
					byte[] v3 = BuildV3Discovery(true);
					using (SerialProbe s = new SerialProbe(address, ClockConnectionInfo.DeviceProtocol.Serial))
					{
						if (s.open_or_dispose())
						{
							buff = s.SendAndWaitForResponse(v3, 5, 1000, ct).Result;
						}
					}

					if (ct.IsCancellationRequested)
					{
						return null;
					}

					if (buff != null && buff.Length > 0)
					{
						ret = ProcessDiscoveryResult(true, null, sock, buff, ClockConnectionInfo.DeviceProtocol.Serial, ep, address);
						return ret;
					}
				}

				if ((protocolMask & (ClockConnectionInfo.DeviceProtocol.Network | ClockConnectionInfo.DeviceProtocol.Legacy | ClockConnectionInfo.DeviceProtocol.Encrypted | ClockConnectionInfo.DeviceProtocol.TFTP | ClockConnectionInfo.ProtocolBootLoader | ClockConnectionInfo.ProtocolTCPV3)) != 0)
				{
					// Binds any local address on an ephemeral port. Only the address of
					// remoteClock is used for the first requests, which go to port 9997 or 9992.
					IPEndPoint listen = new IPEndPoint(IPAddress.Any, 0);
					IPEndPoint remoteClock = Helpers.StringToEP(address, 9997);
					sock = new UdpClient(listen);
					try
					{
						sock.Send(advdisc, advdisc.Length, remoteClock.Address.ToString(), 9997);
						Thread.Sleep(10);

						int i = 1;
						// send legacy twice to elicit name & v2 discoveries
						for (i = 0; i < 2; ++i)
						{
							sock.Send(enclegdisc, enclegdisc.Length, remoteClock.Address.ToString(), 9997);
							Thread.Sleep(10);
							sock.Send(legdisc, legdisc.Length, remoteClock.Address.ToString(), 9997);
							Thread.Sleep(10);
						}

						sock.Send(tftpdisc, tftpdisc.Length, remoteClock.Address.ToString(), 9992);
						Thread.Sleep(10);

						DiscoveryState state = new DiscoveryState();
						state.client = sock;
						state.endPoint = listen;
						state.mask = null;
						Stopwatch sw = new Stopwatch();
						sw.Reset();
						sw.Start();
						ClockConnectionInfoList detail = null;
						// Both phases share one stopwatch, so the detail phase's deadline is still
						// counted from the start of the query.
						int origTimeout = timeout;
						Task<byte[]> t = null;

						while (sw.ElapsedMilliseconds < timeout && !ct.IsCancellationRequested)
						{
							t = Task<byte[]>.Factory.FromAsync(sock.BeginReceive, DiscoveryEndReceive, state);
							try
							{
								// Cancellation makes Wait throw OperationCanceledException, which
								// ends the loop.
								if (t.Wait((int)(timeout - sw.ElapsedMilliseconds), ct))
								{
									if (ret == null)
									{
										// The first reply that parses is kept; later ones are
										// received and ignored.
										ret = ProcessDiscoveryResult(true, null, sock, t.Result, ClockConnectionInfo.DeviceProtocol.Network, state.endPoint, address);
										if (ret != null)
										{
											ret.RemoteAddress = state.endPoint.ToString();
											ret.LocalNetwork = is_on_local_network(state.endPoint.Address);
											// After the first hit, the query waits only 100 ms
											// more.
											timeout = (int)sw.ElapsedMilliseconds + 100;
										}
									}
								}
							}
							catch (OperationCanceledException)
							{
								break;
							}
						}

						if (ct.IsCancellationRequested)
						{
							ret = null;
						}

						if (ret != null)
						{
							if (ret.RequireDetail && SendDetailRequest(ret, sock, remoteClock))
							{
								// Putting ret in a list lets the parsers find it through CompareTo
								// and update it in place.
								detail = new ClockConnectionInfoList();
								detail.Add(ret);
								timeout = origTimeout;
								while (sw.ElapsedMilliseconds < timeout && !ct.IsCancellationRequested)
								{
									// A receive still pending from a timed-out wait is reused, so
									// at most one BeginReceive is outstanding on the socket.
									if (t.IsCompleted)
									{
										t = Task<byte[]>.Factory.FromAsync(sock.BeginReceive, DiscoveryEndReceive, state);
									}
									try
									{
										if (t.Wait((int)(timeout - sw.ElapsedMilliseconds), ct))
										{
											ProcessDiscoveryResult(true, detail, sock, t.Result, ret.Protocol, state.endPoint, null);
											// The detail request is resent after each reply until
											// detail arrives; then only 100 ms more is allowed.
											if (!ret.RequireDetail || !SendDetailRequest(ret, sock, remoteClock))
											{
												timeout = (int)sw.ElapsedMilliseconds + 100;
											}
										}
									}
									catch (OperationCanceledException)
									{
										break;
									}
								}
							}
						}
					}
					finally
					{
						if (sock != null)
						{
							sock.Close();
						}
					}

					if (ct.IsCancellationRequested)
					{
						return null;
					}
				}

				// A record whose detail never arrived becomes null, so callers get a complete
				// record or nothing.
				if (ret != null && ret.RequireDetail)
				{
					ret = null;
				}
				return ret;
			}, ct);
		}

		/// <summary>
		/// Tries each parser in order and returns the first record. manual lets the legacy parser
		/// use portName as the remote address, and res lets parsers update records already found.
		/// </summary>
		public static ClockConnectionInfo ProcessDiscoveryResult(bool manual, ClockConnectionInfoList res, UdpClient client, byte[] data, uint protocol, IPEndPoint ip, string portName)
		{
			ClockConnectionInfo rv = null;

			if (data == null || data.Length == 0)
			{
				return null;
			}

			// 0xa5 frames are tried only when there is no UDP client, meaning serial input. A null
			// result falls through to the other parsers.
			if (client == null && (data[0] == 0xa5))
			{
				rv = ProcessBTDiscoMessage(res, portName, data);
				if (rv != null)
				{
					return rv;
				}
			}

			if ((data[0] == 0xf0))
			{
				// Once the BER parser accepts the frame its result is returned, even when that
				// result is null.
				if (ProcessTNCDiscoMessage(res, client, ip, data, protocol, out rv))
				{
					return rv;
				}
			}


			if ((rv = ProcessLegacyDiscoMessage(manual, portName, res, data, ip)) != null)
			{
				return rv;
			}

			if ((rv = ProcessTFTPDiscoMessage(data)) != null)
			{
				return rv;
			}

			// The loader parser comes last. It needs exactly 7 bytes, while the TFTP parser needs
			// at least 8, so the two never both match.
			rv = ProcessLoaderDiscoMessage(data);

			return rv;
		}

		public static ClockConnectionInfo ProcessLoaderDiscoMessage(byte[] data)
		{
			// Bytes 0 to 5 supply the id characters and the colon-separated hex Name. Bytes 4 and
			// 5 form the serial, so 0x01, 0x2C gives 300.
			if (data.Length == 7 && data[0] == 0x00 && data[1] == 0x1D && data[2] == 0x7F)
			{
				byte[] mac = new byte[6];
				char[] macName = new char[6];
				Array.Copy(data, mac, 6);
				Array.Copy(data, macName, 6);

				uint serial = ((uint)(data[4]) << 8) | ((uint)(data[5]));

				ClockConnectionInfo cmp = new ClockConnectionInfo(ClockConnectionInfo.ProtocolBootLoader, new string(macName));
				cmp.Name = BitConverter.ToString(mac).Replace('-', ':');
				cmp.ModuleSerial = string.Format("{0}", serial);

				if (data[3] == 0)
				{
					cmp.Model = string.Format("TCG-Recovery [{0}]", 0);
				}
				else
				{
					cmp.Model = string.Format("TTM-Recovery [{0}]", 0);
					// A nonzero byte 3 adds 30300, so 300 becomes 30600, and ClockSerial copies
					// it.
					serial += 30300;
					cmp.ModuleSerial = string.Format("{0}", serial);
					cmp.ClockSerial = cmp.ModuleSerial;
				}

				cmp.Insecure = true;
				return cmp;
			}
			return null;
		}

		public static ClockConnectionInfo ProcessTFTPDiscoMessage(byte[] data)
		{
			ClockConnectionInfo cmp = null;

			// Uses the same prefix as the loader frame but needs at least 8 bytes, and yields
			// ProtocolBootLoader2 records.
			if (data.Length >= 8 && data[0] == 0x00 && data[1] == 0x1D && data[2] == 0x7F)
			{
				string progr = null;

				byte[] mac = new byte[6];
				char[] macName = new char[6];
				Array.Copy(data, mac, 6);
				Array.Copy(data, macName, 6);

				uint serial = ((uint)(data[4]) << 8) | ((uint)(data[5]));

				cmp = new ClockConnectionInfo(ClockConnectionInfo.ProtocolBootLoader2, new string(macName));
				cmp.Name = BitConverter.ToString(mac).Replace('-', ':');

				uint bslver = 1;
				// Bytes 8 and 9 are read only when at least 10 bytes are present; otherwise the
				// value stays 1.
				if (data.Length > 9)
				{
					bslver = ((uint)(data[8]) << 8) | ((uint)(data[9]));
				}

				if (data.Length > 12)
				{
					byte type = data[10];
					byte major = data[11];
					uint minor = (uint)(data[12]);
					// A major byte with its upper nibble all ones, other than 0xff, formats as
					// hex.minor: 0xF3 with minor 7 gives "F3.07". Otherwise the type letter 'E' or
					// 'D' gives a placeholder.
					if (major != 0xff && ((major & 0xf0) == 0xf0))
					{
						progr = String.Format("{0:X2}.{1:D2}", major, minor);
					}
					else if (type == 'E')
					{
						progr = "E.unknown";
					}
					else if (type == 'D')
					{
						progr = "D.unknown";
					}
				}

				string title = (data[3] == 0) ? "TCG" : "TTM";
				byte model = 0xF0;
				// The model comes from byte 7 only when byte 6 is 6; otherwise it stays 0xF0
				// (240).
				if (data[6] == 0x06)
				{
					model = data[7];
				}

				StringBuilder model_string = new StringBuilder();

				model_string.AppendFormat("{0}-Recovery [", title);
				// Models 224 and up are left out. For example, model 5, bslver 2 and no program
				// version give "...-Recovery [5,2]".
				if (model < 224)
				{
					model_string.AppendFormat("{0},{1}", model, bslver);
				}
				else
				{
					model_string.AppendFormat("{0}", bslver);
				}

				if (progr != null)
				{
					model_string.AppendFormat(",{0}", progr);
				}
				model_string.AppendFormat("]");

				cmp.Model = model_string.ToString();
				
				if (data[3] != 0)
				{
					serial += 30300;
					cmp.ClockSerial = string.Format("{0}", serial);
				}
				cmp.ModuleSerial = string.Format("{0}", serial);
				cmp.Insecure = true;
			}
			return cmp;
		}

		/// <summary>
		/// Parses a legacy reply, plain or scrambled. A status frame (byte 1 = 3) only updates a
		/// record already in res. A config frame (byte 1 = 1) fills in a new or existing record.
		/// </summary>
		public static ClockConnectionInfo ProcessLegacyDiscoMessage(bool manual, string portName, ClockConnectionInfoList res, byte[] data, IPEndPoint ep)
		{
			uint proto = ClockConnectionInfo.ProtocolAny;
			uint min = 0;

			if (data.Length < 8)
			{
				return null;
			}

			// Pass 0 checks the plain header. If it fails, the frame is descrambled with byte 7 as
			// the key and pass 1 checks again. If both fail, min stays 0 and null is returned.
			for (int test = 0; test < 2; ++test)
			{
				if ((data[0] == 0x01) && ((data[1] == 0x01) || (data[1] == 0x03)))
				{
					switch (test)
					{
						case 0:
							proto = ClockConnectionInfo.DeviceProtocol.Legacy;
							// min becomes 20 for Legacy or 21 for Encrypted after the += 13 below.
							// The RCMTranslator flag is true only for 20.
							min = 11 - 4;
							break;
						case 1:
							proto = ClockConnectionInfo.DeviceProtocol.Encrypted;
							min = 11 - 3;
							break;
						default:
							break;
					}
					break;
				}
				else
				{
					Scrambler s = new Scrambler();
					data = s.DeScramble(data, data[7]);
				}
			}

			if (min == 0)
			{
				return null;
			}

			uint server = 0;
			// Legacy frames need more than 24 bytes, Encrypted frames more than 25, so the four
			// address bytes at min are present.
			if (data.Length <= min + 17)
			{
				return null;
			}

			min += 13;
			// Each byte enters at the top while the earlier ones shift down, so data[min] ends in
			// the low byte, which IPAddress(long) treats as the first octet.
			for (int i = 0; i < 4; i++)
			{
				server >>= 8;
				server |= ((uint)data[i + min]) << 24;
			}

			// serial number etc
			char[] idChars = new char[5];
			// The id is byte 2 followed by bytes 3 to 6, five characters in all.
			Array.Copy(data, 3, idChars, 1, 4);
			idChars[0] = (char)data[2];
			string clockId = new string(idChars);

			ClockConnectionInfo cmp = new ClockConnectionInfo(proto, clockId);

			// The remote address comes from the port name for manual serial queries, then from the
			// sender unless it is Any or Broadcast, and otherwise from the address inside the
			// frame.
			if (manual && portName != null)
			{
				cmp.RemoteAddress = portName;
			}
			else if (!ep.Address.Equals(IPAddress.Broadcast) && !ep.Address.Equals(IPAddress.Any))
			{
				cmp.RemoteAddress = ep.Address.ToString();
			}
			else
			{
				cmp.RemoteAddress = new IPAddress(server).ToString();
			}

			ClockConnectionInfo m = null;
			if (res != null)
			{
				m = res.Find((x) => { return x.CompareTo(cmp) == 0; });
			}
			IPAddress temp;
			// This rewrites the caller's endpoint, which is why FindClocks passes a copy.
			if (IPAddress.TryParse(cmp.RemoteAddress, out temp))
			{
				ep.Address = temp;
			}

			RCMTranslator t = new RCMTranslator((min == 20) ? true : false);

			if (data[1] == 0x03)
			{
				Snmp.SnmpSet s = t.binary_to_status(data);
				// status message discovery
				if (res != null && s != null && m != null)
				{
					m.Status = s["system.status"].String;
					m.RequireDetail = false;
					return m;
				}
			}
			else
			{
				List<char> data_array;
				Snmp.SnmpSet kv = t.binary_to_config(data);
				if (kv == null)
				{
					return null;
				}
				data_array = new List<char>();
				byte[] uqId = kv["rcm.system.unique_id"].ByteArray;
				for (int i = 0; i < uqId.Length; ++i)
				{
					data_array.Add((char)uqId[i]);
				}
				// An existing record is updated; otherwise a new one is keyed by the unique id
				// from the config, not by clockId.
				if (m == null)
				{
					m = new ClockConnectionInfo(proto, new string(data_array.ToArray()));
				}
				m.Model = kv["snmp.sysDescr"].String;
				m.Name = kv["system.unitname"].String;
				m.ModuleSerial = kv["system.serial_number"].String;
				// ClockSerial takes the module's own serial when is_ttm is set, and the host
				// serial otherwise.
				if (kv["system.is_ttm"].Bool)
				{
					m.ClockSerial = kv["system.serial_number"].String;
				}
				else
				{
					m.ClockSerial = kv["host.serial_number"].String;
				}
				m.Insecure = true;
				return m;
			}
			return null;
		}

		/// <summary>
		/// Parses IRIG-B frames from serial ports. DISCOVERY creates or updates the record and sets
		/// RequireDetail so FindClocks sends READID. DESCRIPTOR fills in the serial of a record
		/// already in res and clears RequireDetail.
		/// </summary>
		public static ClockConnectionInfo ProcessBTDiscoMessage(ClockConnectionInfoList res, string portName, byte[] data)
		{
			ClockConnectionIRIGB.Packet p = new ClockConnectionIRIGB.Packet(data);

			ClockConnectionInfo cmp = new ClockConnectionInfo(ClockConnectionInfo.DeviceProtocol.IRIGB, portName);
			ClockConnectionInfo m = null;
			if (res != null)
			{
				m = res.Find((x) => { return x.CompareTo(cmp) == 0; });
			}

			switch (p.type)
			{
				case ClockConnectionIRIGB.Packet.Type.DISCOVERY:
					if (p.payload == null)
					{
						return null;
					}
					int idx = 0;
					// Scans to the NUL that ends the leading string.
					for (idx = 0; idx < p.payload.Length && p.payload[idx] != 0; ++idx) ;
					// Four bytes must follow the NUL. With the NUL at index 1, bytes 2 to 5 are
					// read, so the payload needs at least 6 bytes.
					if (idx + 4 >= p.payload.Length)
					{
						return null;
					}
					string serial = new string(System.Text.Encoding.UTF8.GetChars(p.payload, 0, idx));

					ushort bdate = p.payload[++idx];
					bdate = (ushort)((bdate << 8) | p.payload[++idx]);

					ushort bver = p.payload[++idx];
					bver = (ushort)((bver << 8) | p.payload[++idx]);

					if (m == null)
					{
						m = new ClockConnectionInfo(ClockConnectionInfo.DeviceProtocol.IRIGB, portName);
					}

					// Values are split by 100: bver 312 gives "3.12".
					m.Model = String.Format("IRIG-B Tester [{0}.{1:D2}, {2}.{3:D2}]", bver / 100, bver % 100, bdate / 100, bdate % 100);
					m.Name = null;
					m.RequireDetail = true;
					m.Insecure = true;
					break;

				case ClockConnectionIRIGB.Packet.Type.DESCRIPTOR:
					// A descriptor is used only when the discovery record already exists and the
					// payload has at least 16 bytes.
					if (m != null && p.payload != null && p.payload.Length >= 16)
					{
						uint serialNumber = 0;
						byte[] cser = new byte[12];
						byte[] uni = new byte[16];
						Array.Copy(p.payload, 4, cser, 0, 12);

						for (int i = 0; i < 4; i++)
						{
							// The first four payload bytes form a big-endian serial number.
							serialNumber = (serialNumber << 8) | p.payload[i];
						}

						// An all-ones serial with at least 32 bytes means the serial is the text
						// in bytes 16 to 31, cut at its first NUL.
						if (serialNumber == 0xffffffff && p.payload.Length >= 32)
						{
							Array.Copy(p.payload, 16, uni, 0, 16);
							int si;
							for (si = 0; si < 16 && uni[si] != 0; ++si) ;
							Array.Resize(ref uni, si);
							m.ClockSerial = new string(System.Text.Encoding.UTF8.GetChars(uni));
						}
						else
						{
							m.ClockSerial = String.Format("{0}", serialNumber);
						}
						m.ModuleSerial = m.ClockSerial;
						m.RequireDetail = false;
					}
					break;

				default:
					return null;
			}

			return m;
		}

		/// <summary>
		/// Decodes a BER discovery reply. It returns false when the header is malformed, so other
		/// parsers can try the frame. It returns true with info set to a new record, to an existing
		/// record completed by a subdevice reply, or to null when the reply cannot be used yet.
		/// </summary>
		public static bool ProcessTNCDiscoMessage(ClockConnectionInfoList existing, UdpClient client, IPEndPoint ep, byte[] data, uint protocol, out ClockConnectionInfo info)
		{
			Asn1Ber.BerElement t;
			var dec = new Asn1Ber.BerDecoder();
			info = null;

			MemoryStream s = new MemoryStream(data);
			int ver = 0;
			string user = "", auth = "";
			string model = null;
			string name = null;
			string moduleSerial = null;
			string clockSerial = null;

			int boots = -1;
			int engineTime = -1;
			uint pass_count = 2;
			uint insecure = 0;
			uint supervisor = 0;
			string[] sub = new string[5];
			uint[] substate = new uint[5];

			string prodCode = null;
			string status = null;


			for (int i = 0; i < 5; ++i)
			{
				sub[i] = null;
				substate[i] = 0;
			}

			bool top = true;

			if ((t = dec.Decode(s, Asn1Ber.BerTag.SolrenorSequence)) == null)
			{
				return false;
			}

			// The header is read in fixed order: version, auth string, an optional user string
			// followed by an integer, boots, engine time, two integers, three strings, then one
			// more element.
			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalInteger)) == null || !(t.Get(out ver)))
			{
				return false;
			}

			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalOctetString)) == null || !(t.Get(out auth)))
			{
				return false;
			}

			if ((t = dec.Decode(s, 0)) == null)
			{
				return false;
			}

			// The optional user string is present only when an octet string appears here;
			// otherwise this element must be the integer.
			if (t.Tag == Asn1Ber.BerTag.UniversalOctetString)
			{
				if (!t.Get(out user))
				{
					return false;
				}

				if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalInteger)) == null)
				{
					return false;
				}
			}
			else if (t.Tag != Asn1Ber.BerTag.UniversalInteger)
			{
				return false;
			}

			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalInteger)) == null || !(t.Get(out boots)))
			{
				return false;
			}

			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalInteger)) == null || !(t.Get(out engineTime)))
			{
				return false;
			}

			// These five elements must be present, but their values are not used.
			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalInteger)) == null)
			{
				return false;
			}

			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalInteger)) == null)
			{
				return false;
			}

			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalOctetString)) == null)
			{
				return false;
			}

			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalOctetString)) == null)
			{
				return false;
			}

			if ((t = dec.Decode(s, Asn1Ber.BerTag.UniversalOctetString)) == null)
			{
				return false;
			}

			if ((t = dec.Decode(s, 0)) == null)
			{
				return false;
			}

			// After the result tag, elements alternate: an even position holds a field id, and the
			// next odd position holds that field's value.
			if (t.Tag == Asn1Ber.BerTag.SolrenorResult)
			{
				uint cur = 0;
				int odd_even = 0;
				while ((t = dec.Decode(s, 0)) != null)
				{
					if ((odd_even & 1) == 0)
					{
						t.Get(out cur);
					}
					else
					{
						// The upper bits of the id give the subdevice index, and the low 13 bits
						// give the field, matching BuildV3SubdeviceDiscovery.
						byte idx = (byte)(cur >> 13);
						cur &= 0x1fff;
						switch (cur)
						{
							case 10:
								if (t.Tag != Asn1Ber.BerTag.UniversalOctetString)
								{
									break;
								}
								t.Get(out moduleSerial);
								break;
							case 11:
								// Any reply containing field 11 is top-level, even if its value
								// has the wrong tag.
								top = false;
								if (t.Tag != Asn1Ber.BerTag.UniversalOctetString)
								{
									break;
								}
								t.Get(out name);
								break;
							case 12:
								if (t.Tag != Asn1Ber.BerTag.UniversalOctetString)
								{
									break;
								}
								t.Get(out model);
								break;
							case 13:
								if (t.Tag != Asn1Ber.BerTag.UniversalOctetString)
								{
									break;
								}
								t.Get(out status);
								break;
							case 14:
								if (t.Tag != Asn1Ber.BerTag.UniversalInteger)
								{
									break;
								}
								t.Get(out pass_count);
								break;
							case 18:
								if (t.Tag != Asn1Ber.BerTag.UniversalOctetString)
								{
									break;
								}
								t.Get(out prodCode);
								break;
							case 22:
								if (t.Tag != Asn1Ber.BerTag.UniversalInteger)
								{
									break;
								}
								t.Get(out insecure);
								break;
							case 24:
								if (t.Tag != Asn1Ber.BerTag.UniversalOctetString)
								{
									break;
								}
								t.Get(out clockSerial);
								break;
							case 319:
								if (t.Tag != Asn1Ber.BerTag.UniversalOctetString)
								{
									break;
								}
								// Only indices 1 to 5 are stored, into slots 0 to 4.
								if (idx <= 0 || idx >= 6)
								{
									break;
								}
								t.Get(out sub[idx - 1]);
								break;
							case 823:
								if (t.Tag != Asn1Ber.BerTag.UniversalInteger)
								{
									break;
								}
								if (idx <= 0 || idx >= 6)
								{
									break;
								}
								t.Get(out substate[idx - 1]);
								break;
							case 715:
								if (t.Tag != Asn1Ber.BerTag.UniversalInteger)
								{
									break;
								}
								t.Get(out supervisor);
								break;

							default:
								break;
						}
					}
					odd_even++;
				}
			}

			// Both counters must have decoded. Without a model, the reply is not turned into a
			// record.
			if (boots != -1 && engineTime != -1)
			{
				if (model != null)
				{
					// The auth string is the record's id. AuthID prefers the user string when one
					// is present.
					ClockConnectionInfo rv = new ClockConnectionInfo(protocol, auth);
					if (user.Length > 0)
					{
						rv.AuthID = user;
					}
					else
					{
						rv.AuthID = auth;
					}
					rv.EngineBoots = (uint)boots;
					rv.EngineTime = engineTime;
					rv.ModuleSerial = moduleSerial;
					rv.ClockSerial = clockSerial;
					rv.Name = name;
					rv.Model = model;
					rv.PassCount = pass_count;
					rv.Status = status;
					rv.Insecure = insecure == 1 ? true : false;
					rv.SupervisorMode = supervisor == 1 ? true : false;
					rv.ProductCode = prodCode;

					// A top value still true means no field 11, so this is a subdevice reply
					// merged into the record already found in existing.
					if (top)
					{

						ClockConnectionInfo m = existing == null ? null : existing.Find((x) => { return x.CompareTo(rv) == 0; });
						if (m == null)
						{
							// With no earlier record, the reply is accepted but info stays null.
							return true;
						}

						// subdevice discovery
						for (int i = 0; i < 5; ++i)
						{
							// Versions are read in index order and stop at the first missing one.
							if (sub[i] == null)
							{
								break;
							}
							uint version = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(sub[i]);
							m.subDeviceVersions.Add(new Tuple<uint, uint>(substate[i], version));
						}
						m.RequireDetail = false;
						info = m;
					}
					else
					{
						ClockConnectionInfo.NewVersionBreakdown subdev = new ClockConnectionInfo.NewVersionBreakdown(rv.Model);
						// For these four model types, detail is required only when netVersion
						// reaches the fixed threshold; all other models need none.
						if (subdev.device == ClockConnectionInfo.ModelType.NTS01B1
							|| subdev.device == ClockConnectionInfo.ModelType.NTS02G
							|| subdev.device == ClockConnectionInfo.ModelType.NTS03G
							|| subdev.device == ClockConnectionInfo.ModelType.NTS03E)
						{
							if (subdev.netVersion >= 0x03126202)
							{
								rv.RequireDetail = true;
							}
							else
							{
								rv.RequireDetail = false;
							}
						}
						else
						{
							rv.RequireDetail = false;
						}

						info = rv;
					}
				}
				else
				{
					// A reply without a model triggers a basic V3 request back to its sender, and
					// the method returns true with info null.
					if (client != null)
					{
						byte[] v3 = BuildV3Discovery(false);
						client.Send(v3, v3.Length, ep);
					}
				}
				return true;
			}
			// False makes ProcessDiscoveryResult go on to the legacy and TFTP parsers.
			return false;
		}

		public void Close()
		{
			// Cancels every task running on the shared token; the token source stays usable until
			// Dispose.
			cancel.Cancel();
		}
	}
}
