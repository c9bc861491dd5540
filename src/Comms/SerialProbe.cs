/*
 * Opens a serial port at 115200 8N1 and exchanges request/response frames with a device, and lists
 * the machine's serial ports with a marker prefix for each. The constructor attaches one of two
 * receive handlers according to the protocol. Each handler reads the bytes that arrive, gathers
 * them into the buffer under the shared lock and, once a frame is complete, stores it and sets the
 * event. SendAndWaitForResponse resets that framing state, writes the request, waits for the event
 * and retries. Dispose sets a second event so that a pending wait stops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Management;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace Comms
{
	class SerialProbe: IDisposable
	{
		SerialPort port;
		private bool disposed;

		/// <summary>
		/// Framing state for the v3 handler: 0 waits for the start byte, 1 reads the length byte, 2
		/// reads extended length bytes, 3 counts payload bytes and 4 means a frame is complete.
		/// </summary>
		private byte state;
		private int length;
		private int lengthLength;
		private MemoryStream received = new MemoryStream();
		private byte[] response;
		/// <summary>
		/// Guards the framing state, the buffer and the parser. Both the receive callbacks and the
		/// senders change them.
		/// </summary>
		private readonly object sync = new object();
		private ClockConnectionIRIGB.Packet parser = new ClockConnectionIRIGB.Packet();
		private ManualResetEvent evt = new ManualResetEvent(false);
		private ManualResetEvent giveup = new ManualResetEvent(false);

		public SerialProbe(string portName, uint protocol)
		{
			this.port = new SerialPort ();
			this.port.BaudRate = 115200;
			this.port.DataBits = 8;
			this.port.StopBits = StopBits.One;
			this.port.Parity = Parity.None;
			this.port.PortName = portName;
			this.port.DataReceived -= new SerialDataReceivedEventHandler(data_serial_bt);
			this.port.DataReceived -= new SerialDataReceivedEventHandler(data_serial_v3);
			// Exactly one handler stays attached, so only one framing scheme ever feeds the
			// buffer.
			if (protocol == ClockConnectionInfo.DeviceProtocol.IRIGB)
				this.port.DataReceived += new SerialDataReceivedEventHandler(data_serial_bt);
			else
				this.port.DataReceived += new SerialDataReceivedEventHandler(data_serial_v3);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					// Set before closing so that a SendAndWaitForResponse blocked in WaitAny wakes
					// on the third handle and returns null.
					giveup.Set();
					try
					{
						this.port.Close();
					}
					catch (Exception) {
						this.port.Dispose ();
					}
					evt.Dispose();
					giveup.Dispose();
					received.Dispose();
				}
			}
			this.disposed = true;
		}

		public bool open_or_dispose()
		{
			try
			{
				this.port.Open();
			}
			catch (Exception) {
				// A port that fails to open leaves the probe disposed, so the caller must not use
				// it again.
				Dispose ();
				return false;
			}
			return true;
		}

		private void data_serial_v3(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort sp = (SerialPort)sender;
			var bytes = sp.BytesToRead;
			if (bytes > 0) {
				byte [] buffer = new byte[bytes];
				sp.Read (buffer, 0, bytes);
				lock (sync) {
					foreach (var c in buffer) {
						switch (state) {
						case 0:
							// Bytes before 0xf0 are dropped. The start byte itself is kept because
							// state becomes 1 before the write check below.
							if (c == 0xf0) {
								state = 1;
							}
							break;
						case 1:
							// Length byte: if the low 7 bits are zero, the frame is empty. If the
							// high bit is set, the low bits count the big-endian length bytes that
							// follow. Otherwise the byte is the length. Example: f0 82 01 00 gives
							// lengthLength 2 and length 0x0100 = 256.
							if ((c & 0x7f) == 0) {
								length = 0;
								state = 4;
							} else if ((c & 0x80) != 0) {
								lengthLength = c & 0x7f;
								length = 0;
								state = 2;
							} else {
								length = c & 0x7f;
								state = 3;
							}
							break;
						case 2:
							length <<= 8;
							length |= c;
							if (--lengthLength == 0) {
								state = length == 0 ? (byte)4 : (byte)3;
							}
							break;
						case 3:
							// Example: f0 02 aa bb gives length 2, and bb brings it to 0, so the
							// response is all four bytes.
							if (--length == 0) {
								state = 4;
							}
							break;
						}
						if (state > 0) {
							received.WriteByte (c);
						}
						// The response holds the whole frame, from the start byte through the
						// payload.
						if (state == 4) {
							response = received.ToArray ();
							evt.Set ();
							state = 0;
						}
					}
				}
			}
		}

		private void data_serial_bt(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort sp = (SerialPort)sender;
			var bytes = sp.BytesToRead;
			if (bytes > 0) {
				byte [] buffer = new byte[bytes];
				sp.Read (buffer, 0, bytes);
				lock (sync) {
					foreach (var c in buffer) {
						// The parser's return value drives the buffer: -1 discards what was
						// gathered, 0 appends the byte, 1 appends it and completes the frame. Any
						// other value ignores the byte.
						switch (parser.ParseChar (c)) {
						case -1:
							received.SetLength (0);
							break;
						case 0:
							received.WriteByte (c);
							break;
						case 1:
							received.WriteByte (c);
							response = received.ToArray ();
							evt.Set ();
							break;
						default:
							break;
						}
					}
				}
			} 
		}

		public bool Send(byte[] request)
		{
			lock (sync) {
				// Resets every framing state so a leftover partial frame can't merge with the
				// reply to this request.
				state = 0;
				length = 0;
				lengthLength = 0;
				received = new MemoryStream ();
				parser.reset ();
			}
			try
			{
				this.port.Write(request, 0, request.Length);
			}
			catch (Exception) {
				return false;
			}
			return true;
		}

		public string PortName {
			get { return this.port.PortName; }
		}

		public Task<byte[]> SendAndWaitForResponse(byte[] request, int retries, int timeout, CancellationToken ct)
		{
			// Reset before the task starts, so a response that arrived earlier does not count as
			// this one.
			evt.Reset ();
			var task = new Task<byte[]>(x =>
				{
					WaitHandle[] waitHandles = new WaitHandle[] { evt, ct.WaitHandle, giveup };
					for (int i = 0; i < retries; i++) {
						// A null request only waits. Each retry otherwise resets the framing and
						// writes again. Write errors are ignored and the wait still runs.
						if (request != null) {
							lock (sync) {
								state = 0;
								length = 0;
								lengthLength = 0;
								received = new MemoryStream ();
								parser.reset ();
							}
							try {
								this.port.Write (request, 0, request.Length);
							} catch (Exception) {
							}
						}
						bool signalled;
						try {
							// Index 0 is evt, so only a complete frame counts as a reply. A
							// timeout or the giveup handle lets the loop go on, while cancellation
							// breaks it. WaitAny throwing, for instance on handles closed by
							// Dispose, ends the loop with null.
							signalled = WaitHandle.WaitAny(waitHandles, timeout) == 0;
						} catch (Exception) {
							break;
						}
						if (ct.IsCancellationRequested) {
							break;
						}
						if (signalled) {
							return response;
						}
					}
					return null;
				},
					this,
					ct);
			task.Start();
			return task;
		}

		public static Task<bool> AwaitSerialPort(string port, int timeout, CancellationToken ct)
		{
			return Task<bool>.Factory.StartNew(x =>
				{
					Stopwatch sw = new Stopwatch();
					sw.Reset();
					sw.Start ();
					// A timeout of 0 means polling goes on until cancellation. The list is checked
					// about every 500 ms.
					while ((!ct.IsCancellationRequested) && ((timeout == 0) || (sw.ElapsedMilliseconds < timeout))) {
						var p = SerialProbe.EnumSerialPorts();
						// Only entries marked as recognised devices ('*' or '%') count as the port
						// having appeared.
						if (p.Contains("*" + port) || p.Contains("%" + port)) {
							return true;
						}
						Thread.Sleep(500);
					}
					return false;
				},
				ct);
		}

		public static List<string> EnumSerialPorts()
		{
			List<string> ports = new List<string> ();
			List<string> irigAddresses = new List<string> ();
			if (Type.GetType ("Mono.Runtime") != null) return ports; // no WMI under Mono: no ports, network discovery goes on
			// The first query collects the last '_'-separated part of each DeviceID whose Name
			// starts with either of two fixed prefixes. The second query matches Bluetooth entries
			// against these values.
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnpEntity WHERE ClassGuid=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"")) {
				var opt = new EnumerationOptions ();
				opt.ReturnImmediately = false;
				opt.EnumerateDeep = false;
				searcher.Options = opt;
				foreach (ManagementObject queryObj in searcher.Get()) {
					if ((queryObj.GetPropertyValue ("Name").ToString ().ToUpperInvariant ().StartsWith ("SOLRENOR IRIG TESTER")) ||
					    (queryObj.GetPropertyValue ("Name").ToString ().ToUpperInvariant ().StartsWith ("SOLRENOR IRIG ANALYZER"))) {
						irigAddresses.Add (queryObj.GetPropertyValue ("DeviceID").ToString ().Split ('_').Last ());
					}
				}
			}
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"")) {
				var opt = new EnumerationOptions ();
				opt.ReturnImmediately = false;
				opt.EnumerateDeep = false;
				searcher.Options = opt;
				foreach (ManagementObject queryObj in searcher.Get()) {
					bool valid = false;
					bool usb = false;
					bool irig = false;
					string comport = null;
					foreach (PropertyData property in queryObj.Properties) {
						if (property.Value != null) {
							if (property.Name == "PNPDeviceID") {
								try {
								// Bluetooth entries are recognised by a fixed ID fragment or by an
								// ID whose last '&' part starts with a collected address. USB
								// entries are recognised by two fixed 22-character prefixes.
								if (property.Value.ToString ().StartsWith ("BTHENUM\\")) {
										if (property.Value.ToString ().Contains ("VID&00010047_PID&F000")) {
											valid = true;
											irig = true;
										}
										foreach (var address in irigAddresses) {
											if (property.Value.ToString().Split('&').Last().StartsWith(address))
											{
												valid = true;
												irig = true;
											}
										}
									} else {
										if (property.Value.ToString().Substring(0, 22) == "USB\\VID_0483&PID_5740\\") {
											valid = true;
										} else if (property.Value.ToString().Substring(0, 22) == "USB\\VID_28D7&PID_0001\\") {
											valid = true;
										}
									}
									if (property.Value.ToString().Substring(0, 4) == "USB\\") {
										usb = true;
									}
								}
								catch (Exception)
								{
									// Ignore; it's not a valid node and there's nothing to do for it ...
								}
							}
							if ((property.Name == "Name") && property.Value.ToString ().Contains ('(')) {
								// A Name such as "Port (COM3)" yields "COM3".
								comport = property.Value.ToString ().Split ('(').Last ().Trim (new char[] { '(', ')' });
							}
						}
					}
					// Prefixes: '%' for a recognised Bluetooth device, '*' for another recognised
					// device, '!' for other USB ports and '#' for everything else.
					if ((valid) && (comport !=null)) {
						if (irig) {
							ports.Add ("%" + comport);
						} else {
							ports.Add ("*" + comport);
						}
					} else if (usb) {
						ports.Add ("!" + comport);
					} else {
						ports.Add ("#" + comport);
					}
				}
			}
			return ports;
		}
	}
}
