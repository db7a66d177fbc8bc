using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace wLibrary {
	/// <summary>
	/// UDP socket bound to one local end point, keeping receiveFromCount receives in flight. Results
	/// arrive through the protected virtual callbacks; onClosed runs once, after close and after every
	/// pending receive and send has completed, and socket is null from then on.
	/// </summary>
	public class wSocket {
		public class UdpContext {
			public byte[] buffer;
			public int bufferOffset;
			public int bufferLength;
			public EndPoint remoteEndPoint;
			public Exception exception;
			public object state;

			public IPEndPoint remoteIpEndPoint => this.remoteEndPoint as IPEndPoint;
		}

		// WSAECONNRESET from an earlier ICMP "port unreachable" would otherwise end receiving on Windows.
		private const int SIO_UDP_CONNRESET = -1744830452;

		public Socket socket;
		public IPEndPoint localIpEndPoint;

		private readonly object syncObject = new object();
		private readonly ManualResetEvent closedEvent = new ManualResetEvent(false);
		private int pendingCount;
		private bool isClosing;
		private bool isClosed;

		/// <summary>
		/// Binds and starts receiving; on failure socket stays null so an owner can try again later.
		/// </summary>
		public void beginReceiveFrom(IPEndPoint localIpEndPoint, int receiveFromCount, int bufferSize) {
			Socket socket = null;

			try {
				socket = new Socket(localIpEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				socket.EnableBroadcast = true;

				try {
					socket.IOControl(SIO_UDP_CONNRESET, new byte[] { 0, 0, 0, 0 }, null);
				} catch {
				}

				socket.Bind(localIpEndPoint);
			} catch {
				socket?.Close();
				return;
			}

			lock (this.syncObject) {
				this.socket = socket;
				this.localIpEndPoint = (IPEndPoint)socket.LocalEndPoint;
			}

			for (int i = 0; i < receiveFromCount; i++) {
				var udpContext = new UdpContext {
					buffer = new byte[bufferSize],
				};

				if (!this.receiveNext(udpContext)) {
					break;
				}
			}
		}

		private bool receiveNext(UdpContext udpContext) {
			lock (this.syncObject) {
				if (this.isClosing || this.socket == null) {
					return false;
				}

				udpContext.bufferOffset = 0;
				udpContext.bufferLength = 0;
				udpContext.exception = null;
				udpContext.remoteEndPoint = new IPEndPoint(this.localIpEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

				this.pendingCount++;
				try {
					this.socket.BeginReceiveFrom(udpContext.buffer, 0, udpContext.buffer.Length, SocketFlags.None, ref udpContext.remoteEndPoint, this.onReceiveFromCompleted, udpContext);
					return true;
				} catch {
					this.pendingCount--;
					return false;
				}
			}
		}

		private void onReceiveFromCompleted(IAsyncResult asyncResult) {
			var udpContext = (UdpContext)asyncResult.AsyncState;
			var again = true;

			try {
				udpContext.bufferLength = this.socket.EndReceiveFrom(asyncResult, ref udpContext.remoteEndPoint);
			} catch (Exception e) {
				udpContext.exception = e;

				// A reset or an oversized datagram spoils one receive only; anything else ends receiving.
				var socketError = (e as SocketException)?.SocketErrorCode;
				again = socketError == SocketError.ConnectionReset || socketError == SocketError.MessageSize;
			}

			if (!this.isClosing) {
				try {
					this.onReceivedFrom(udpContext);
				} catch {
				}
			}

			if (again) {
				this.receiveNext(udpContext);
			} else {
				this.close(false);
			}

			this.completeOne();
		}

		/// <summary>
		/// A length of -1 sends the rest of the buffer from offset. Nothing is sent once closing.
		/// </summary>
		public void beginSendTo(IPEndPoint remoteIpEndPoint, byte[] buffer, int offset, int length, object state) {
			if (length < 0) {
				length = buffer.Length - offset;
			}

			var udpContext = new UdpContext {
				buffer = buffer,
				bufferOffset = offset,
				bufferLength = length,
				remoteEndPoint = remoteIpEndPoint,
				state = state,
			};

			lock (this.syncObject) {
				if (this.isClosing || this.socket == null) {
					return;
				}

				this.pendingCount++;
				try {
					this.socket.BeginSendTo(buffer, offset, length, SocketFlags.None, remoteIpEndPoint, this.onSendToCompleted, udpContext);
					return;
				} catch (Exception e) {
					this.pendingCount--;
					udpContext.exception = e;
				}
			}

			try {
				this.onSentTo(udpContext);
			} catch {
			}
		}

		private void onSendToCompleted(IAsyncResult asyncResult) {
			var udpContext = (UdpContext)asyncResult.AsyncState;

			try {
				udpContext.bufferLength = this.socket.EndSendTo(asyncResult);
			} catch (Exception e) {
				udpContext.exception = e;
			}

			try {
				this.onSentTo(udpContext);
			} catch {
			}

			this.completeOne();
		}

		private void completeOne() {
			lock (this.syncObject) {
				this.pendingCount--;
			}

			this.finishIfDone();
		}

		/// <summary>
		/// Closing the socket ends the pending operations; with wait, returns only after onClosed.
		/// </summary>
		public void close(bool wait) {
			Socket socket;

			lock (this.syncObject) {
				socket = this.isClosing ? null : this.socket;
				if (this.socket == null && !this.isClosing) {
					return;
				}
				this.isClosing = true;
			}

			try {
				socket?.Close();
			} catch {
			}

			this.finishIfDone();

			if (wait) {
				this.closedEvent.WaitOne();
			}
		}

		private void finishIfDone() {
			lock (this.syncObject) {
				if (!this.isClosing || this.isClosed || this.pendingCount > 0) {
					return;
				}

				this.isClosed = true;
			}

			try {
				this.onClosed();
			} catch {
			}

			this.socket = null;
			this.closedEvent.Set();
		}

		protected virtual void onClosed() {
		}

		protected virtual void onReceivedFrom(UdpContext udpContext) {
		}

		protected virtual void onSentTo(UdpContext udpContext) {
		}
	}
}
