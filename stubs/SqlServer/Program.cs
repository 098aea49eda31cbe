// Stand-in for SQL Server: answers enough of TDS for SqlClient to log in as the admin and send batches.
// It runs no SQL; each batch is appended to the record file, followed by a line GO.
// Usage: SqlServer PORT ADMIN_LOGIN ADMIN_PASSWORD RECORD_FILE
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	internal class Program
	{
		const byte PRELOGIN = 0x12;
		const byte LOGIN7 = 0x10;
		const byte SQLBATCH = 0x01;
		const byte REPLY = 0x04;

		static string _login;
		static string _password;
		static string _recordFile;
		static readonly object _recordLock = new object();

		private static void Main(string[] args)
		{
			_login = args[1];
			_password = args[2];
			_recordFile = args[3];
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("Listening on port " + args[0]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread thread = new Thread(new ParameterizedThreadStart(Serve));
				thread.IsBackground = true;
				thread.Start(client);
			}
		}

		private static void Serve(object state)
		{
			using (TcpClient client = (TcpClient)state)
			{
				NetworkStream stream = client.GetStream();
				try
				{
					byte type;
					byte[] message;
					while ((message = ReadMessage(stream, out type)) != null)
					{
						// Messages of any other type, such as RPC requests or attention signals,
						// get no reply here, whereas SQL Server answers them.
						if (type == PRELOGIN)
							Send(stream, PreLoginResponse());
						else if (type == LOGIN7)
							Send(stream, LoginResponse(message));
						else if (type == SQLBATCH)
						{
							Record(message);
							Send(stream, Done(0));
						}
					}
				}
				catch (IOException)
				{
				}
			}
		}

		// A message is one or more packets; status bit 0x01 marks the last.
		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (ReadFully(stream, header, 8) == false)
					return null;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (ReadFully(stream, body, body.Length) == false)
					return null;
				message.Write(body, 0, body.Length);
			}
			while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		private static bool ReadFully(Stream stream, byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = stream.Read(buffer, read, count - read);
				if (n == 0)
					return false;
				read += n;
			}
			return true;
		}

		/// <summary>
		/// Every reply goes out as one packet marked last, whatever packet size the client asked
		/// for; SQL Server splits longer replies into packets of the negotiated size.
		/// </summary>
		private static void Send(Stream stream, byte[] body)
		{
			byte[] packet = new byte[body.Length + 8];
			packet[0] = REPLY;
			packet[1] = 0x01;
			packet[2] = (byte)(packet.Length >> 8);
			packet[3] = (byte)packet.Length;
			packet[6] = 1;
			Array.Copy(body, 0, packet, 8, body.Length);
			stream.Write(packet, 0, packet.Length);
		}

		private static byte[] PreLoginResponse()
		{
			// Options VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17), then the terminator.
			return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF,
								11, 0, 0, 0, 0, 0,
								0x02 }; // ENCRYPT_NOT_SUP
		}

		private static byte[] LoginResponse(byte[] login)
		{
			string user = LoginString(login, 40);
			// The client sends the password with each byte's nibbles swapped and XORed with 0xA5.
			byte[] expected = Encoding.Unicode.GetBytes(_password);
			for (int i = 0; i < expected.Length; i++)
				expected[i] = (byte)(((expected[i] << 4) | (expected[i] >> 4)) ^ 0xA5);
			int offset = login[44] | (login[45] << 8);
			int length = 2 * (login[46] | (login[47] << 8));
			bool passwordMatches = length == expected.Length;
			for (int i = 0; passwordMatches && i < length; i++)
				passwordMatches = login[offset + i] == expected[i];

			// The successful reply carries only LOGINACK and DONE, while SQL Server also sends
			// ENVCHANGE tokens such as the database and the packet size.
			MemoryStream reply = new MemoryStream();
			if (user == _login && passwordMatches)
			{
				byte[] name = Encoding.Unicode.GetBytes("SqlServer");
				BinaryWriter writer = new BinaryWriter(reply);
				writer.Write((byte)0xAD); // LOGINACK
				writer.Write((ushort)(1 + 4 + 1 + name.Length + 4));
				writer.Write((byte)1);
				writer.Write(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
				writer.Write((byte)(name.Length / 2));
				writer.Write(name);
				writer.Write(new byte[] { 11, 0, 0, 0 });
				writer.Write(Done(0));
			}
			else
			{
				Error(reply, 18456, "Login failed for user '" + user + "'.");
				reply.Write(Done(0x02), 0, 13);
			}
			return reply.ToArray();
		}

		private static string LoginString(byte[] login, int position)
		{
			int offset = login[position] | (login[position + 1] << 8);
			int length = login[position + 2] | (login[position + 3] << 8);
			return Encoding.Unicode.GetString(login, offset, 2 * length);
		}

		private static void Error(Stream reply, int number, string text)
		{
			byte[] message = Encoding.Unicode.GetBytes(text);
			BinaryWriter writer = new BinaryWriter(reply);
			writer.Write((byte)0xAA); // ERROR
			writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
			writer.Write(number);
			writer.Write((byte)1); // state
			writer.Write((byte)14); // class
			writer.Write((ushort)(message.Length / 2));
			writer.Write(message);
			writer.Write((byte)0); // server name
			writer.Write((byte)0); // procedure name
			writer.Write(0); // line number
		}

		private static byte[] Done(ushort status)
		{
			byte[] done = new byte[13];
			done[0] = 0xFD;
			done[1] = (byte)status;
			done[2] = (byte)(status >> 8);
			return done;
		}

		private static void Record(byte[] batch)
		{
			int headers = BitConverter.ToInt32(batch, 0);
			string text = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
			lock (_recordLock)
			{
				File.AppendAllText(_recordFile, text + Environment.NewLine + "GO" + Environment.NewLine);
			}
		}
	}
}
