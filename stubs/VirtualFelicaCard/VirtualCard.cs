/*
 * Stand-in for the FeliCa card in the field: a virtual card in the reader of vpcd (Debian's
 * vsmartcard-vpcd), answering from a card image file. It connects to vpcd on 127.0.0.1 and
 * speaks vpcd's protocol (2-byte big-endian length, then a control byte or an APDU). The
 * pass-through APDU FF 00 00 00 Lc <FeliCa frame> is answered with the FeliCa response frame and
 * 90 00; other APDUs with 6D 00. Closing the connection takes the card away.
 * Usage: mono VirtualFelicaCard.exe <image> [port]   (35963 is the reader "Virtual PCD 00 00")
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace VirtualFelicaCard
{
	/// <summary>カードイメージの1システム</summary>
	public class CardSystem
	{
		public ushort Code;
		public byte[] Idm;
		public byte[] Pmm;
		public List<ushort> Services = new List<ushort>();
		public Dictionary<ushort, List<byte[]>> Blocks = new Dictionary<ushort, List<byte[]>>();
	}

	/// <summary>仮想FeliCaカード</summary>
	public class VirtualCard
	{
		private static readonly byte[] Atr = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A };
		public readonly List<CardSystem> Systems = new List<CardSystem>();
		private TcpClient client;
		private Thread thread;

		/// <summary>カードイメージを読み込む</summary>
		public VirtualCard(string imagePath)
		{
			CardSystem system = null;
			ushort service = 0;
			foreach (string raw in File.ReadAllLines(imagePath))
			{
				string line = raw.Split('#')[0].Trim();
				string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
				{
					continue;
				}
				if (words[0] == "system")
				{
					system = new CardSystem { Code = Convert.ToUInt16(words[1], 16), Idm = Hex(words[2]), Pmm = Hex(words[3]) };
					Systems.Add(system);
				}
				else if (words[0] == "service")
				{
					service = Convert.ToUInt16(words[1], 16);
					system.Services.Add(service);
					system.Blocks[service] = new List<byte[]>();
				}
				else
				{
					system.Blocks[service].Add(Hex(string.Concat(words)));
				}
			}
		}

		/// <summary>リーダに置く(vpcdに接続する)</summary>
		public void Insert(int port = 35963)
		{
			// vpcd がまだ待ち受けていなければ少し待つ
			for (int i = 0; client == null; i++)
			{
				try
				{
					client = new TcpClient("127.0.0.1", port);
				}
				catch (SocketException) when (i < 50)
				{
					Thread.Sleep(100);
				}
			}
			client.NoDelay = true;
			thread = new Thread(Serve) { IsBackground = true };
			thread.Start();
		}

		/// <summary>リーダから取り去る</summary>
		public void Remove()
		{
			client.Close();
			thread.Join();
			client = null;
		}

		private void Serve()
		{
			try
			{
				NetworkStream stream = client.GetStream();
				byte[] message;
				while ((message = Receive(stream)) != null)
				{
					byte[] reply = Answer(message);
					if (reply != null)
					{
						stream.Write(new byte[] { (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply).ToArray(), 0, reply.Length + 2);
					}
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is InvalidOperationException)
			{
			}
		}

		private static byte[] Receive(Stream stream)
		{
			byte[] head = ReadFully(stream, 2);
			return head == null ? null : ReadFully(stream, head[0] << 8 | head[1]);
		}

		private static byte[] ReadFully(Stream stream, int length)
		{
			byte[] buffer = new byte[length];
			for (int read = 0, n; read < length; read += n)
			{
				if ((n = stream.Read(buffer, read, length - read)) <= 0)
				{
					return null;
				}
			}
			return buffer;
		}

		/// <summary>vpcdからのメッセージに答える 制御バイトは ATR 要求(4)のみ応答</summary>
		public byte[] Answer(byte[] message)
		{
			if (message.Length == 1)
			{
				return message[0] == 4 ? Atr : null;
			}
			if (message.Length < 6 || message[0] != 0xFF || message[1] != 0 || message[2] != 0 || message[3] != 0 || message[4] != message.Length - 5)
			{
				return new byte[] { 0x6D, 0x00 };
			}
			byte[] response = Command(message.Skip(5).ToArray()) ?? new byte[0];
			return response.Concat(new byte[] { 0x90, 0x00 }).ToArray();
		}

		/// <summary>FeliCaコマンドフレームに答える 答えないときは null</summary>
		public byte[] Command(byte[] frame)
		{
			if (frame.Length < 2 || frame[0] != frame.Length)
			{
				return null;
			}
			// The request code and time slot are ignored, so request code 01 gets the plain
			// 18-byte answer; a real FeliCa card appends its system code in that case.
			if (frame[1] == 0x00 && frame.Length >= 6)
			{
				// Polling
				ushort code = (ushort)(frame[2] << 8 | frame[3]);
				CardSystem polled = Systems.FirstOrDefault(s => code == 0xFFFF || s.Code == code);
				return polled == null ? null : Frame(0x01, polled.Idm, polled.Pmm);
			}
			CardSystem system = frame.Length < 10 ? null : Systems.FirstOrDefault(s => s.Idm.SequenceEqual(frame.Skip(2).Take(8)));
			if (system == null)
			{
				return null;
			}
			switch (frame[1])
			{
				case 0x06:
					return Read(system, frame);
				// Only service codes are listed by index here; a real card's Search Service Code
				// also returns its area codes, as 4-byte entries, in the same sequence.
				case 0x0A:
					// Search Service Code: インデックス順、終わりは FFFF
					int index = frame[10] | frame[11] << 8;
					ushort service = index < system.Services.Count ? system.Services[index] : (ushort)0xFFFF;
					return Frame(0x0B, system.Idm, new byte[] { (byte)service, (byte)(service >> 8) });
				case 0x0C:
					// Request System Code
					return Frame(0x0D, system.Idm, new byte[] { (byte)Systems.Count }, Systems.SelectMany(s => new byte[] { (byte)(s.Code >> 8), (byte)s.Code }).ToArray());
				default:
					return null;
			}
		}

		/// <summary>Read Without Encryption</summary>
		private static byte[] Read(CardSystem system, byte[] frame)
		{
			int services = frame[10];
			int blocks = frame[11 + services * 2];
			List<byte> data = new List<byte>();
			for (int i = 0, pos = 12 + services * 2; i < blocks; i++)
			{
				// ブロックリストエレメント: 2バイト(先頭ビット1)または3バイト
				bool twoBytes = (frame[pos] & 0x80) != 0;
				int serviceIndex = frame[pos] & 0x0F;
				int number = twoBytes ? frame[pos + 1] : frame[pos + 1] | frame[pos + 2] << 8;
				pos += twoBytes ? 2 : 3;
				List<byte[]> list = null;
				bool found = serviceIndex < services && system.Blocks.TryGetValue((ushort)(frame[11 + serviceIndex * 2] | frame[12 + serviceIndex * 2] << 8), out list);
				if (!found || number >= list.Count)
				{
					return Frame(0x07, system.Idm, new byte[] { 0x01, (byte)(found ? 0xA8 : 0xA6) });
				}
				data.AddRange(list[number]);
			}
			return Frame(0x07, system.Idm, new byte[] { 0x00, 0x00, (byte)blocks }, data.ToArray());
		}

		private static byte[] Frame(byte code, params byte[][] parts)
		{
			byte[] body = parts.SelectMany(p => p).ToArray();
			return new byte[] { (byte)(body.Length + 2), code }.Concat(body).ToArray();
		}

		private static byte[] Hex(string text)
		{
			return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
		}

		public static void Main(string[] args)
		{
			VirtualCard card = new VirtualCard(args[0]);
			card.Insert(args.Length > 1 ? int.Parse(args[1]) : 35963);
			// vpcd が接続を閉じるまで
			card.thread.Join();
		}
	}
}
