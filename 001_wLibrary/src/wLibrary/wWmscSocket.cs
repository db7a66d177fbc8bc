using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObvaZa;

namespace wLibrary
{
	/// <summary>
	/// One TCP connection of the link. A background thread reads whole packets and hands each message
	/// on; the first failed read or write closes the connection and reports it once.
	/// </summary>
	public class wWmscSocket
	{
		/// <summary>
		/// The peer's id, known once its hello has arrived; null before.
		/// </summary>
		public wWmscId id;
		public IPEndPoint remoteIpEndPoint;
		public long lastReceivedTimeMs;
		public bool helloSent;
		// A client's link speed in bit/s, as its hello gave it (in Mbit/s); 0 when unknown.
		public long linkSpeed;
		TcpClient tcpClient;
		NetworkStream stream;
		Action<wWmscSocket, wWmscMessage> onReceived;
		Action<wWmscSocket> onClosed;
		int isClosed;

		public wWmscSocket(TcpClient tcpClient, Action<wWmscSocket, wWmscMessage> onReceived, Action<wWmscSocket> onClosed)
		{
			this.tcpClient = tcpClient;
			this.onReceived = onReceived;
			this.onClosed = onClosed;
			tcpClient.NoDelay = true;
			tcpClient.SendTimeout = 5000;
			stream = tcpClient.GetStream();
			remoteIpEndPoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
			lastReceivedTimeMs = wCommon.getTimerMsLong();
		}

		public void start()
		{
			new Thread(receiveThread) { IsBackground = true, Name = $"wWmscSocket {remoteIpEndPoint}" }.Start();
		}

		public bool isOpen => isClosed == 0;

		public bool send(wWmscMessage message)
		{
			try
			{
				var bytes = message.toBytes();
				lock(stream)
				{
					stream.Write(bytes, 0, bytes.Length);
				}
				return true;
			}
			catch
			{
				close();
				return false;
			}
		}

		public void close()
		{
			if(Interlocked.Exchange(ref isClosed, 1) != 0)
			{
				return;
			}

			try { tcpClient.Close(); } catch { }
			onClosed(this);
		}

		void receiveThread()
		{
			var sign = PacketCommon.signForWmsc;
			var header = new byte[sign.Length + 6]; // sign + version + id + length
			try
			{
				while(isOpen)
				{
					readExactly(header, 0, header.Length);
					var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, sign.Length + 2));
					if(length < header.Length)
					{
						throw new InvalidDataException("Packet length is not correct.");
					}

					var bytes = new byte[length];
					Array.Copy(header, bytes, header.Length);
					readExactly(bytes, header.Length, length - header.Length);

					wWmscMessage message;
					using(var packet = wPacket.createFromBytes(sign, bytes))
					{
						message = wWmscMessage.fromPacket(packet);
					}
					lastReceivedTimeMs = wCommon.getTimerMsLong();
					onReceived(this, message);
				}
			}
			catch
			{
			}
			close();
		}

		void readExactly(byte[] buffer, int offset, int count)
		{
			while(count > 0)
			{
				var read = stream.Read(buffer, offset, count);
				if(read <= 0)
				{
					throw new EndOfStreamException();
				}
				offset += read;
				count -= read;
			}
		}
	}
}
