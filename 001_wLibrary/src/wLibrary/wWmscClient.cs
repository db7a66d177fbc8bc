using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace wLibrary
{
	/// <summary>
	/// The client end of the link: one connection to its server, made again each second while it is
	/// down. It says hello with its MAC and keeps the connection alive every second, which the server
	/// takes as the client being online.
	/// </summary>
	public class wWmscClient : wThread
	{
		const int timeoutMs = 10000;

		/// <summary>
		/// Every message from the server other than hello and keep-alive (a reboot request, a
		/// payload) is handed to this, with message.from set to the sender.
		/// </summary>
		public Action<wWmscMessage> receivedCallback;
		public wWmscId id;
		IPEndPoint serverIpEndPoint;
		volatile wWmscSocket socket;

		public wWmscClient(byte[] mac)
		{
			id = wWmscId.fromMac(mac);
		}

		public void start(IPEndPoint serverIpEndPoint)
		{
			this.serverIpEndPoint = serverIpEndPoint;
			start($"wWmscClient {serverIpEndPoint}", true);
		}

		public void stop()
		{
			stop(true);
			socket?.close();
		}

		/// <summary>
		/// The id of the server this client is connected to, once the server's hello has come; else
		/// null.
		/// </summary>
		public wWmscId getServerSocketId()
		{
			var socket = this.socket;
			return socket?.isOpen == true ? socket.id : null;
		}

		public void sendPayloadToServer(wWmscId id, byte[] payload)
		{
			send(new wWmscMessage { type = wWmscMessage.MessageType.Payload, to = id, data = payload });
		}

		/// <summary>
		/// The server passes the payload on to the client with that id. The flag travels with it to
		/// the receiving program (true: a request that expects an answer).
		/// </summary>
		public void sendPayloadToClient(wWmscId id, byte[] payload, bool flag)
		{
			send(new wWmscMessage { type = wWmscMessage.MessageType.Payload, to = id, flag = flag, data = payload });
		}

		public void sendPowerSaving(int value)
		{
			send(new wWmscMessage { type = wWmscMessage.MessageType.PowerSaving, value = value });
		}

		/// <summary>
		/// Closes the connection to the server with that id; the next second connects again.
		/// </summary>
		public void close(wWmscId id)
		{
			var socket = this.socket;
			if(id != null && id.Equals(socket?.id))
			{
				socket.close();
			}
		}

		bool send(wWmscMessage message)
		{
			var socket = this.socket;
			return socket?.isOpen == true && socket.send(message);
		}

		void onReceived(wWmscSocket socket, wWmscMessage message)
		{
			switch(message.type)
			{
				case wWmscMessage.MessageType.Hello:
					socket.id = message.from;
					break;

				case wWmscMessage.MessageType.KeepAlive:
					break;

				default:
					if(message.from == null) message.from = socket.id;
					receivedCallback?.Invoke(message);
					break;
			}
		}

		protected override bool run()
		{
			var socket = this.socket;
			if(socket?.isOpen == true)
			{
				if(wCommon.getTimerMsLong() - socket.lastReceivedTimeMs >= timeoutMs)
				{
					socket.close();
				}
				else
				{
					socket.send(new wWmscMessage { type = wWmscMessage.MessageType.KeepAlive });
				}
			}
			else
			{
				try
				{
					var tcpClient = new TcpClient(serverIpEndPoint.AddressFamily);
					if(tcpClient.ConnectAsync(serverIpEndPoint.Address, serverIpEndPoint.Port).Wait(timeoutMs))
					{
						socket = new wWmscSocket(tcpClient, onReceived, (_) => { });
						socket.helloSent = true;
						socket.start();
						// The hello carries the link speed (Mbit/s) of this PC's adapter, for the server's auto reboot.
						var speed = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(i => id.Equals(wWmscId.fromMac(i.GetPhysicalAddress()?.GetAddressBytes())))?.Speed ?? 0;
						socket.send(new wWmscMessage { type = wWmscMessage.MessageType.Hello, from = id, value = (int)(speed / 1000000) });
						this.socket = socket;
					}
					else
					{
						tcpClient.Close();
					}
				}
				catch
				{
				}
			}

			waitEvent(true, 1000);
			return true;
		}
	}
}
