/*
 * Decides whether a machine is running by sending ICMP echo requests over a raw socket and waiting
 * for a matching reply. IsMachineRunning resolves the name and makes up to four attempts. Each
 * attempt builds a packet with CreateIcmpPacket, which serializes it once with a zero checksum to
 * compute the checksum; the packet is then serialized again for sending. Replies are matched on an
 * identifier chosen at random per call and on a sequence number that rises with each attempt. A
 * name that cannot be resolved returns false, while failures creating the socket or looking up the
 * local host throw to the caller.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Cyteno.LastBoxStanding
{
	public class NetworkMachineMonitor : MachineMonitor
	{
		private const int _SocketError = -1;
		private const int _IcmpEcho = 8;
		/// <summary>
		/// Sizes the receive buffer to the largest IPv4 datagram, so a reply plus its IP header
		/// always fits.
		/// </summary>
		private const int _MaxPacketSize = 0xFFFF;
		private const int _PingBytes = 32;
		private const int _MaxAttempts = 4;
		private const int _PingTimeout = 5 * 1000;

		// -- pinging -------------------------------------------------------------

		private IcmpPacket CreateIcmpPacket (ushort identifier,
		                                     ushort sequenceNumber,
		                                     int pingBytes)
		{
			IcmpPacket result = new IcmpPacket ();

			result.Type = _IcmpEcho;
			result.SubCode = 0;
			result.Checksum = 0;
			result.Identifier = identifier;
			result.SequenceNumber = sequenceNumber;
			result.Data = new byte[pingBytes];
			for (int i=0; i<pingBytes ;i++)
				result.Data[i] = (byte) '#';
			
			{
				int PacketSize = pingBytes + 8;
				byte[] Buffer = new byte[PacketSize];
				
				Serialize (result, Buffer, PacketSize, pingBytes);  
				
				// Reads the bytes back as 16-bit words in host order, so 40 bytes give 20 words.
				// The one's-complement sum does not depend on byte order, so the result stays
				// valid when it is stored back in the same order.
				ushort[] TempBuffer = new ushort[ Convert.ToInt32 (Math.Ceiling (Convert.ToDouble (PacketSize) / 2.0))];
				
				int	Pointer = 0;
				for (int i=0; i<TempBuffer.Length; i++)
				{
					TempBuffer[i] = BitConverter.ToUInt16 (Buffer, Pointer);
					Pointer += 2;
				}
				result.Checksum = CalculateChecksum (TempBuffer);
			}
			return result;
		}

		/// <summary>
		/// Writes the fields in order using BitConverter's host byte order and returns the byte
		/// count. It throws unless that count equals packetSize, so callers must pass pingBytes +
		/// 8.
		/// </summary>
		private int Serialize (IcmpPacket thePacket,
		                       byte[] buffer,
		                       int packetSize,
		                       int pingBytes)
		{
			int CurrentIndex = 0;
			
			byte[] B_Type = new byte [1] { thePacket.Type };
			Array.Copy (B_Type, 0, buffer, CurrentIndex, B_Type.Length );
			CurrentIndex += B_Type.Length ;
			
			byte[] B_SubCode = new byte [1] { thePacket.SubCode };
			Array.Copy (B_SubCode, 0, buffer, CurrentIndex, B_SubCode.Length );
			CurrentIndex += B_SubCode.Length ;
			
			byte[] B_Checksum = BitConverter.GetBytes (thePacket.Checksum);
			Array.Copy (B_Checksum, 0, buffer, CurrentIndex, B_Checksum.Length );
			CurrentIndex += B_Checksum.Length ;
			
			byte[] B_Identifier = BitConverter.GetBytes(thePacket.Identifier);
			Array.Copy (B_Identifier, 0, buffer, CurrentIndex, B_Identifier.Length );
			CurrentIndex += B_Identifier.Length ;
			
			byte[] B_SequenceNumber = BitConverter.GetBytes(thePacket.SequenceNumber);
			Array.Copy (B_SequenceNumber, 0, buffer, CurrentIndex, B_SequenceNumber.Length );
			CurrentIndex += B_SequenceNumber.Length ;
			
			Array.Copy (thePacket.Data, 0, buffer, CurrentIndex, pingBytes );
			CurrentIndex += pingBytes;

			if (CurrentIndex != packetSize)
				throw new InvalidOperationException ("Error serializing IcmpPacket");
			
			return CurrentIndex;
		}
		
		private class IcmpPacket {
			public Byte Type; 
			public Byte SubCode; 
			public UInt16 Checksum; 
			public UInt16 Identifier;  
			public UInt16 SequenceNumber; 
			public Byte[] Data;
		}
		
		/// <summary>
		/// Sums the words in an int, folds the carry bits back into the low 16 bits twice, and
		/// returns the complement. For a sum of 0x1A0B3, the first fold gives 0x1 + 0xA0B3 =
		/// 0xA0B4, the second adds nothing, and the result is 0x5F4B.
		/// </summary>
		private ushort CalculateChecksum (ushort[] buffer)
		{
			int Checksum = 0;
			
			for ( int i = 0; i<buffer.Length; ++i )
				Checksum += buffer[i];
			
			Checksum = (Checksum >> 16) + (Checksum & 0xffff);
			Checksum += (Checksum >> 16);
			
			ushort result = (ushort) ~Checksum;
			
			return result;
		}
	
		public override bool IsMachineRunning (string machine)
		{
			bool result = false;

			IPHostEntry remoteHost = null;
			try {
				// A name containing a dot is an address or a fully qualified host name; Resolve
				// takes either, and an address without a reverse record still resolves to itself.
				if (machine.IndexOf ('.') != -1)
					remoteHost = Dns.Resolve (machine);
				else
					remoteHost = Dns.GetHostByName (machine);
			}
			catch {
			}
			// If we couldn't resolve a host name to an IP then we assume
			// the machine isnt running. There is a possibility that the machine
			// name is resolved to more than one address. But we just try
			// with the first.
			if (remoteHost == null)
				return false;
		
			int nBytes = 0;
			
			Random Rand = new Random();
			ushort PingSeqNo = 0;
			// Random.Next with an upper bound of 0xFFFF yields 0 through 0xFFFE, and this
			// identifier stays the same for every attempt in this call.
			ushort PacketIDInit = (ushort) Rand.Next (0xFFFF);
	
			IPEndPoint theRemoteEndpoint = new IPEndPoint (remoteHost.AddressList [0], 0);
			EndPoint remoteEP = theRemoteEndpoint;
		
			IPHostEntry localHost = Dns.GetHostByName (Dns.GetHostName ());
			IPEndPoint theLocalEndPoint = new IPEndPoint (localHost.AddressList [0], 0);
			EndPoint localEP = theLocalEndPoint;
	
			for (int i=0; i<_MaxAttempts && !result; i++) {
				//Create the socket
				Socket socket = new Socket (AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
				//Set Socket timeout
				socket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _PingTimeout);     
				socket.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _PingTimeout);
				// Do not use bind if using raw sockets or it wont work....
		
				// Initialize the buffers.
				byte[] receiveBuffer = new byte[_MaxPacketSize];
		
				int CurrentTick = Environment.TickCount;
				//Create a new ICMP packet
				IcmpPacket  TheICMPPacket = CreateIcmpPacket(PacketIDInit, PingSeqNo++, _PingBytes);
		
				int PacketSize = _PingBytes  + 8;
				byte[] B_ICMPPacket = new byte[PacketSize];
		
				nBytes = Serialize  ( TheICMPPacket, B_ICMPPacket, PacketSize, _PingBytes);
		
				int RetValue = socket.SendTo (B_ICMPPacket, PacketSize, SocketFlags.None, remoteEP);
		
				if (RetValue == _SocketError)
					throw new InvalidOperationException ("Socket error: Cannot send packet");
			
				for (;;) {
					nBytes = 0;
					try {
						// A receive that times out after _PingTimeout, or fails in any other way,
						// throws, which ends this attempt as failed.
						nBytes = socket.ReceiveFrom (receiveBuffer, _MaxPacketSize, SocketFlags.None, ref localEP);
					}
					catch {
						break;
					}
		
					// The raw socket returns the IPv4 header first. With a 20-byte header, the
					// ICMP identifier sits at bytes 24 and 25 and the sequence number at 26 and
					// 27, both read low byte first.
					Int32 LoByte = receiveBuffer[24];
					Int32 HiByte = receiveBuffer[25];
					Int32 Data = HiByte * 256 + LoByte;
					ushort PID = (ushort)Data;
		
					LoByte = receiveBuffer[26];
					HiByte = receiveBuffer[27];
					Data = HiByte * 256 + LoByte;
					ushort SeqNo = (ushort) Data;
		
					// PingSeqNo was already incremented when the packet was built, so the expected
					// reply carries PingSeqNo - 1.
					// Another ICMP packet, such as a reply to another ping, is skipped until the
					// timeout has passed.
					if (((PID != PacketIDInit) || (SeqNo != PingSeqNo - 1)) && Environment.TickCount - CurrentTick <= _PingTimeout)
						continue;
					
					if (nBytes == _SocketError)
						break;
					
					
					if (nBytes <=0)
						continue;
			
					// Any packet that reaches this point after the timeout, matching or not, ends
					// the attempt as failed after a log entry and a one-second pause; otherwise it
					// is the matching reply.
					if (Environment.TickCount - CurrentTick > _PingTimeout) {
						EventLog.WriteEntry ("PING", "Timeout");
						System.Threading.Thread.Sleep (TimeSpan.FromMilliseconds (1000));
					}
					else
						result = true;
						
					break;
				}
				
				socket.Shutdown (SocketShutdown.Both);
				socket.Close();
				// Pauses one second between failed attempts but not after the last one. If every
				// receive times out, an unreachable host takes roughly 23 seconds: four 5-second
				// waits plus three pauses.
				if (!result && i < _MaxAttempts - 1)
					System.Threading.Thread.Sleep (TimeSpan.FromMilliseconds (1000));
			}
			return result;
		}
	}
}
