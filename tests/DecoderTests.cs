/*
 * Unit tests that give the card history decoders 16-byte blocks built from hex strings and check
 * the fields they decode. Each test class groups the decoders of one family of cards, and the last
 * class checks the shared conversions: packed dates, BCD and byte-order readers, and distance with
 * bearing. Most blocks carry the packed date 0x358A, which the ToDate test fixes as 2026/12/10.
 * Where a decoder takes a trailing integer, the nonzero values 1, 2, 3, 4 and 5 all come back as
 * the seconds of Date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pelvaLio.FeliCa;
using Xunit;

namespace Tadoru.Tests
{
	static class Hex
	{
		/// <summary>"35 8A ..." をバイト列に</summary>
		public static byte[] Bytes(string text)
		{
			// Spaces are removed and each pair of hex digits becomes one byte; integer division
			// drops an odd final digit.
			string s = text.Replace(" ", "");
			return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
		}
	}

	// ジョブ7: Suica と互換カード
	public class SuicaDecoderTests
	{
		[Fact]
		public void ItSuicaDecodesRideSaleAndBusRecords()
		{
			ItSuica ride = new ItSuica(Hex.Bytes("16 01 00 02 35 8A 25 01 25 0A 1C 07 00 00 03 00"), null, 1);
			Assert.Equal(("改札機", "運賃支払", "入出場"), (ride.TypeString, ride.ProcString, ride.IoKindString));
			Assert.Equal(new DateTime(2026, 12, 10, 0, 0, 1), ride.Date);
			Assert.Equal(new ushort[] { 0x25, 0x01, 0x25, 0x0A }, new[] { ride.InLineCode, ride.InStationCode, ride.OutLineCode, ride.OutStationCode });
			// Balance 1820 is bytes 10 and 11 (1C 07) read little-endian, 0x071C.
			Assert.Equal((1820, 3, false), (ride.Balance, ride.SerialNo, ride.IsSale));

			// 物販は時分を持つ
			ItSuica sale = new ItSuica(Hex.Bytes("C7 46 00 00 35 8B 63 C0 00 00 86 06 00 00 04 00"), null, 0);
			Assert.True(sale.IsSale);
			Assert.Equal(new DateTime(2026, 12, 11, 12, 30, 0), sale.Date);
			// 1670 is 0x0686 from bytes 10 and 11 (86 06), little-endian as for the ride record.
			Assert.Equal(1670, sale.Balance);

			// バス等は出場側に16ビットの路線・停留所
			ItSuica bus = new ItSuica(Hex.Bytes("05 0D 00 0F 35 8A 01 23 00 45 10 27 00 00 05 00"), null, 0);
			// Bytes 6 to 9 (01 23 00 45) give two big-endian 16-bit codes on the exit side, while
			// the entry side decodes as 0.
			Assert.Equal(new ushort[] { 0, 0, 0x0123, 0x0045 }, new[] { bus.InLineCode, bus.InStationCode, bus.OutLineCode, bus.OutStationCode });
			Assert.Equal(new DateTime(2026, 12, 10), bus.Date);
			Assert.Equal("オートチャージ", ItSuica.ProcName(0x02, 0x0d));
		}

		[Fact]
		public void ItSuicaIODecodesGateRecord()
		{
			// Bytes 8 and 9 (18 05) read digit for digit give 18:05, and Money 180 is 0x00B4 from
			// bytes 10 and 11 little-endian.
			ItSuicaIO io = new ItSuicaIO(Hex.Bytes("20 00 25 0A 00 00 35 8A 18 05 B4 00 00 00 00 00"), null, 0);
			Assert.Equal("出場", io.IoKindString);
			Assert.Equal(new ushort[] { 0x25, 0x0A }, new[] { io.LineCode, io.StationCode });
			Assert.Equal(new DateTime(2026, 12, 10, 18, 5, 0), io.Date);
			Assert.Equal(180, io.Money);
		}

		[Fact]
		public void ItSuicaGreenDecodesTicket()
		{
			// Line and station codes come in pairs: departure at bytes 0 to 3, arrival at 4 to
			// 7... of the block, with the third pair at bytes 12 and 13.
			ItSuicaGreen green = new ItSuicaGreen(Hex.Bytes("25 01 25 0A 35 8A 51 E0 00 4E 00 00 25 05 52 83"), null);
			Assert.Equal(new ushort[] { 0x25, 0x01, 0x25, 0x0A, 0x25, 0x05 },
				new[] { green.DepLineCode, green.DepStationCode, green.ArvLineCode, green.ArvStationCode, green.WicLineCode, green.WicStationCode });
			Assert.Equal(new DateTime(2026, 12, 10, 10, 15, 0), green.ValidDate);
			Assert.Equal(new DateTime(2026, 12, 10, 10, 20, 0), green.WicTime);
			Assert.Equal(780, green.Money);
			Assert.True(green.IsSeat);
		}

		[Fact]
		public void ItSuicaTicketDecodesSevenBlocks()
		{
			ItSuicaTicket ticket = new ItSuicaTicket(TicketBlocks(), null);
			// The number joins the date of bytes 0 and 1 (0x358A, 20261210) with the digits 00 12
			// 34 of bytes 2 to 4; the purchase and use dates are 35 89 and 35 8A at bytes 11 to
			// 14.
			Assert.Equal("20261210001234", ticket.TicketNo);
			Assert.Equal(new DateTime(2026, 12, 9), ticket.BuyDate);
			Assert.Equal(new DateTime(2026, 12, 10), ticket.TakeDate);
			Assert.Equal(new ushort[] { 0x25, 0x01, 0x25, 0x0A }, new[] { ticket.DepLineCode, ticket.DepStationCode, ticket.ArvLineCode, ticket.ArvStationCode });
			// The expected name has none of the full-width spaces (81 40) that pad blocks 1 and 2.
			Assert.Equal("はやぶさ", ticket.TrainName);
		}

		/// <summary>
		/// Seven blocks: block 0 holds the number and dates, blocks 1 and 2 the Shift_JIS train
		/// name, and block 5 the departure and arrival codes.
		/// </summary>
		public static List<byte[]> TicketBlocks()
		{
			byte[] empty = new byte[16];
			return new List<byte[]> {
				Hex.Bytes("35 8A 00 12 34 00 00 00 00 00 00 35 89 35 8A 00"),
				// 列車名 Shift_JIS "はやぶさ" と全角空白
				Hex.Bytes("82 CD 82 E2 82 D4 82 B3 81 40 81 40 81 40 81 40"),
				Hex.Bytes("81 40 81 40 81 40 00 00 00 00 00 00 00 00 00 00"),
				empty, empty,
				Hex.Bytes("25 01 25 0A 00 00 00 00 00 00 00 00 00 00 00 00"),
				empty };
		}

		[Fact]
		public void ShortOrEmptyBlocksGiveEmptyRecords()
		{
			// An 8-byte block gives default fields instead of an exception, and names come out
			// empty rather than null.
			ItSuica suica = new ItSuica(new byte[8], null, 0);
			Assert.Equal((default(DateTime), 0, 0, string.Empty), (suica.Date, suica.Balance, (int)suica.TypeCode, suica.InStationName));
			ItSuicaIO io = new ItSuicaIO(new byte[8], null, 0);
			Assert.Equal((default(DateTime), 0, string.Empty), (io.Date, io.Money, io.StationName));
			ItSuicaGreen green = new ItSuicaGreen(new byte[8], null);
			Assert.Equal((default(DateTime), 0, false), (green.ValidDate, green.Money, green.IsSeat));

			// 7ブロック未満、または先頭ブロックが空
			List<byte[]> blocks = TicketBlocks();
			// Six blocks are too few, and a zero block 0 empties even the train name that blocks 1
			// and 2 still hold.
			Assert.Equal(string.Empty, new ItSuicaTicket(blocks.Take(6).ToList(), null).TicketNo);
			blocks[0] = new byte[16];
			ItSuicaTicket emptyTicket = new ItSuicaTicket(blocks, null);
			Assert.Equal((string.Empty, string.Empty, default(DateTime)), (emptyTicket.TicketNo, emptyTicket.TrainName, emptyTicket.BuyDate));
		}
	}

	// ジョブ8: 地域の交通系カード
	public class RegionalDecoderTests
	{
		[Fact]
		public void ItAyucaDecodesPayment()
		{
			ItAyuca ayuca = new ItAyuca(Hex.Bytes("35 8A 29 E2 01 02 02 03 03 00 DC 03 E8 00 0C 80"), 5);
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 5), ayuca.Date);
			// Money 220 (00 DC) and Balance 1000 (03 E8) are big-endian bytes 9 to 12; the
			// stations are bytes 4 and 5 (01 02) and 6 and 7 (02 03).
			Assert.Equal((220, 0, 1000, 0x102, 0x203), (ayuca.Money, ayuca.Charge, ayuca.Balance, ayuca.InStation, ayuca.OutStation));
			Assert.Equal((20f, (byte)2), (ayuca.Point, ayuca.Transfer));
		}

		[Fact]
		public void ItBascaDecodesBothTimePositions()
		{
			ItBasca basca = new ItBasca(Hex.Bytes("35 8A 00 02 9E 00 00 11 00 22 00 00 DC 00 03 E8"), 2);
			// The low 11 bits of bytes 3 and 4 are 0x29E, which as a 5-bit hour and a 6-bit minute
			// is 10:30; the argument 2 supplies the seconds.
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 2), basca.Date);
			Assert.Equal((220, 1000, 0x11, 0x22), (basca.Money, basca.Balance, basca.InStation, basca.OutStation));
			// 0x7FF なら時刻はバイト2-3の上位12ビット
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), new ItBasca(Hex.Bytes("35 8A 29 E7 FF 00 00 11 00 22 00 00 DC 00 03 E8"), 0).Date);
		}

		[Fact]
		public void ItEcardDecodesHistory()
		{
			ItEcard ecard = new ItEcard(Hex.Bytes("35 8A 3F 00 00 00 01 01 01 05 00 00 00 00 05 DC"), 3);
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 3), ecard.Date);
			// Balance 1500 is 0x05DC in the last two bytes, and the stations are bytes 6 and 7 and
			// 8 and 9.
			Assert.Equal((1500, (ushort)0x101, (ushort)0x105), (ecard.Balance, ecard.InStation, ecard.OutStation));
		}

		[Fact]
		public void ItHimawariDecodesBinaryDateAndEmptyRecord()
		{
			// Each of the first six bytes is a plain binary value: 0x1A=26, 0x0C=12, 0x0A=10,
			// 0x0A=10, 0x1E=30 and 0x05=5.
			ItHimawari himawari = new ItHimawari(Hex.Bytes("1A 0C 0A 0A 1E 05 00 00 00 00 00 00 00 01 03 E8"));
			Assert.Equal((new DateTime(2026, 12, 10, 10, 30, 5), 1000), (himawari.Date, himawari.Balance));
			// Only byte 13 differs (00 instead of 01), and the balance drops to 0 even though
			// bytes 14 and 15 still hold 0x03E8.
			Assert.Equal(0, new ItHimawari(Hex.Bytes("1A 0C 0A 0A 1E 05 00 00 00 00 00 00 00 00 03 E8")).Balance);
		}

		[Fact]
		public void ItIcaDecodesCompanyAndSignedAmount()
		{
			ItIca ica = new ItIca(Hex.Bytes("35 8A 3F 00 00 00 00 01 05 09 00 10 14 03 E8 00"), 0);
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), ica.Date);
			// Money is ten times the low 12 bits of bytes 11 and 12 (0x014 = 20, so 200), while
			// Balance 1000 is 0x03E8 unscaled.
			Assert.Equal((200, 1000, "北陸鉄道", (short)1), (ica.Money, ica.Balance, ica.CompanyString, ica.System));
			Assert.Equal(((byte)5, (byte)9), (ica.InStation, ica.OutStation));
			// 12ビットの負数
			Assert.Equal(-200, new ItIca(Hex.Bytes("35 8A 3F 00 00 00 00 01 05 09 00 1F EC 03 E8 00"), 0).Money);
		}

		[Fact]
		public void ItLulucaDecodesDecimalDateAndCodes()
		{
			ItLuluca luluca = new ItLuluca(Hex.Bytes("4B A4 06 25 0A 00 00 25 01 00 20 00 00 00 05 DC"), null, 4);
			Assert.Equal(new DateTime(2000, 12, 10, 10, 30, 4), luluca.Date);
			Assert.Equal(("鉄道", 1500), (luluca.ProcString, luluca.Balance));
			// The exit codes come first in the block (25 0A at bytes 3 and 4), ahead of the entry
			// codes (25 01 at bytes 7 and 8).
			Assert.Equal(new ushort[] { 0x25, 0x01, 0x25, 0x0A }, new[] { luluca.InLineCode, luluca.InStationCode, luluca.OutLineCode, luluca.OutStationCode });
		}

		[Fact]
		public void ItRapicaDecodesDecimalDate()
		{
			ItRapica rapica = new ItRapica(Hex.Bytes("4B A4 06 00 00 00 00 00 00 00 00 00 00 00 05 DC"), 1);
			Assert.Equal((new DateTime(2000, 12, 10, 10, 30, 1), 1500), (rapica.Date, rapica.Balance));
		}

		[Fact]
		public void ItNicopaDecodesSignedCharge()
		{
			ItNicopa nicopa = new ItNicopa(Hex.Bytes("35 8A 00 02 9E 00 11 00 22 00 00 14 00 64 00 C8"), 0);
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), nicopa.Date);
			// Bytes 10 to 15 hold three big-endian values, 0x14, 0x64 and 0xC8, which come out ten
			// times larger as 200, 1000 and 2000.
			Assert.Equal((200, 1000, 2000, 0x11, 0x22), (nicopa.Charge, nicopa.Money, nicopa.Balance, nicopa.InStation, nicopa.OutStation));
			// The low 12 bits of 0x0FEC are -20 in two's complement, which gives -200.
			Assert.Equal(-200, new ItNicopa(Hex.Bytes("35 8A 00 02 9E 00 11 00 22 00 0F EC 00 64 00 C8"), 0).Charge);
		}

		[Fact]
		public void ItCicaSplitsPaymentAndChargeAndSwitchesTimePosition()
		{
			// 上位0x1は支払(負数)
			ItCica pay = new ItCica(Hex.Bytes("35 8A 00 02 9E 00 11 00 22 00 1F EC 00 00 00 C8"), 0);
			// 0xFEC is -20, giving -200, and Balance 2000 is ten times 0xC8.
			Assert.Equal((-200, 0, 2000), (pay.Money, pay.Charge, pay.Balance));
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), pay.Date);
			// 上位0x5はチャージ、時刻は別の位置
			ItCica charge = new ItCica(Hex.Bytes("35 8A 29 E7 FF 00 11 00 22 00 50 14 00 00 00 C8"), 0);
			Assert.Equal((0, 200), (charge.Money, charge.Charge));
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), charge.Date);
		}

		[Fact]
		public void ItSetamaruDecodesRecord()
		{
			ItSetamaru setamaru = new ItSetamaru(Hex.Bytes("17 10 00 35 8A 00 06 00 00 96 00 01 00 0A 00 07"), 0);
			// The station name comes out even though no database is passed.
			Assert.Equal(("駅端末", "支払", "三軒茶屋"), (setamaru.terminalString, setamaru.ProcString, setamaru.StationString));
			Assert.Equal(new DateTime(2026, 12, 10), setamaru.Date);
			// Balance 150 is 0x96 (bytes 8 and 9), Point is byte 11, SumPoint 10 is 0x0A (bytes 12
			// and 13) and SerialNo 7 is bytes 14 and 15.
			Assert.Equal((150, (sbyte)1, 10, 7), (setamaru.Balance, setamaru.Point, setamaru.SumPoint, setamaru.SerialNo));
		}

		[Fact]
		public void ItNicePassDecodesTwentyBitStations()
		{
			ItNicePass nice = new ItNicePass(Hex.Bytes("35 8A 3F 00 00 CA A3 AC AA E4 23 00 14 05 DC 00"), 0);
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), nice.Date);
			// The top 20 bits of bytes 5 to 7 (CA A3 AC) are 0xCAA3A = 830010; the low nibble of
			// byte 7 and bytes 8 and 9 (C AA E4) make 0xCAAE4 = 830180.
			Assert.Equal((830010, "新浜松", 830180, "西鹿島"), (nice.InStation, nice.InStationString, nice.OutStation, nice.OutStationString));
			Assert.Equal(("改札機", "SF", 200, 1500), (nice.TypeString, nice.ProcString, nice.Money, nice.Balance));
		}
	}

	// ジョブ9: 電子マネーとIDカード
	public class MoneyDecoderTests
	{
		[Fact]
		public void ItNanacoDecodesHistoryNumberAndPoints()
		{
			ItNanaco nanaco = new ItNanaco(Hex.Bytes("47 00 00 00 DC 00 00 03 E8 03 58 A2 9E 00 05 00"), 0);
			// Money 220 and Balance 1000 are 4-byte big-endian values at bytes 1 to 4 and 5 to 8,
			// and SerialNo 5 is bytes 13 and 14.
			Assert.Equal(("支払", 220, 1000, 5), (nanaco.ProcString, nanaco.Money, nanaco.Balance, nanaco.SerialNo));
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), nanaco.Date);
			// The digits are the hex digits of bytes 0 to 7, in groups of four joined by hyphens.
			Assert.Equal("1234-5678-9012-3456", ItNanaco.ConvertNanacoNo(Hex.Bytes("12 34 56 78 90 12 34 56 00 00 00 00 00 00 00 00")));

			int point = 0;
			DateTime date = DateTime.MinValue;
			// One 5-byte entry holds 3-byte points (0x0001F4 = 500) and a 2-byte packed date
			// (0x358A).
			ItNanaco.ConvertNanacoPoint(Hex.Bytes("00 01 F4 35 8A"), ref point, ref date);
			Assert.Equal((500, new DateTime(2026, 12, 10)), (point, date));
			// The entries are 5 bytes each, so 500 + 100 = 600; the zero bytes after them add
			// nothing.
			Assert.Equal(600, ItNanaco.ConvertNanacoPointAll(Hex.Bytes("00 01 F4 35 8A 00 00 64 35 8A 00 00 00 00 00 00")));
		}

		[Fact]
		public void ItWaonDecodesHistoryNumberAndPoints()
		{
			ItWaon waon = new ItWaon(Hex.Bytes("00 00 00 00 00 00 00 00 00 00 00 00 00 00 2A 00"), Hex.Bytes("00 04 ae 29 4f 00 7d 00 06 e0 00 00 00 00 00 00"), 0);
			// The history is spread over two blocks, and the first one supplies only SerialNo,
			// 0x2A = 42 at byte 14.
			Assert.Equal(("支払", 42, 1000, 220, 0), (waon.ProcString, waon.SerialNo, waon.Balance, waon.Money, waon.Charge));
			Assert.Equal(new DateTime(2026, 12, 10, 10, 30, 0), waon.Date);
			// Bytes 12 to 15 of the first block and 0 to 3 of the second form the digits, in
			// groups of four separated by spaces.
			Assert.Equal("1234 5678 9012 3456", ItWaon.ConvertWaonNo(Hex.Bytes("00 00 00 00 00 00 00 00 00 00 00 00 12 34 56 78"), Hex.Bytes("90 12 34 56 00 00 00 00 00 00 00 00 00 00 00 00")));

			int point = 0;
			DateTime date = DateTime.MinValue;
			// Points are 0x0001F4 = 500 in bytes 0 to 2, and bytes 11 to 13 (26 12 10) read digit
			// for digit give the date.
			byte[] pointBlock = Hex.Bytes("00 01 F4 00 00 00 00 00 00 00 00 26 12 10 00 00");
			ItWaon.ConvertWaonPoint(pointBlock, ref point, ref date);
			Assert.Equal((500, new DateTime(2026, 12, 10)), (point, date));
			Assert.Equal(500, ItWaon.ConvertWaonPoint(pointBlock));
		}

		[Fact]
		public void ItJmbDecodesBcdHistoryAndMemberBlocks()
		{
			ItJmb jmb = new ItJmb(Hex.Bytes("00 43 41 23 01 00 00 78 56 00 00 10 12 26 20 06"), 0);
			// Balance 5678 is bytes 7 and 8 (78 56) read backwards as BCD.
			Assert.Equal(("支払", 1234, 5678), (jmb.ProcString, jmb.Money, jmb.Balance));
			Assert.Equal(new DateTime(2026, 12, 10, 14, 30, 0), jmb.Date);
			Assert.Equal("12 345 6789", ItJmb.ConvertJmbNo(Hex.Bytes("00 00 00 00 00 00 00 00 00 00 00 90 78 56 34 12")));
			// 有効期限は16バイトのブロック内 (バイト12-15)
			Assert.Equal(new DateTime(2027, 3, 31), ItJmb.ConvertJmbExpDate(Hex.Bytes("00 00 00 00 00 00 00 00 00 00 00 00 31 03 27 20")));

			byte[] name1 = "YAMADA/TARO     ".Select(c => (byte)c).Reverse().ToArray();
			// The name bytes are given reversed, and the result comes back in reading order,
			// padded with spaces to 26 characters.
			Assert.Equal("YAMADA/TARO".PadRight(26), ItJmb.ConvertJmbName(name1, Enumerable.Repeat((byte)' ', 16).ToArray()));
		}

		[Fact]
		public void ItIdDecodesFourBlocks()
		{
			ItId id = new ItId(new List<byte[]> {
				Hex.Bytes("00 00 00 00 00 56 34 12 90 78 56 34 12 00 00 00"),
				Hex.Bytes("00 00 00 00 00 00 00 00 00 00 00 00 30 06 28 20"),
				Hex.Bytes("00 00 00 00 00 00 00 00 07 80 19 00 00 00 00 05"),
				Hex.Bytes("00 00 00 50 00 34 12 00 00 06 05 04 03 02 01 00") });
			// Bytes 5 to 12 of block 0 read backwards give 12 34 56 78 90 12 34 56.
			Assert.Equal("1234 5678 9012 3456", id.IdNo);
			Assert.Equal((new DateTime(2028, 6, 30), new DateTime(1980, 7, 1)), (id.ExpDate, id.Birthday));
			// Block 1 bytes 12 to 15 reversed give 20 28 06 30, and block 3 bytes 9 to 14 reversed
			// give 01 02 03 04 05 06, that is 2001-02-03 04:05:06.
			Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), id.Date);
			// 今月以外の利用なので残額は上限額
			Assert.Equal((50000, 1234, 5000, 50000), (id.UpperLimit, id.Money, id.SumMoney, id.Balance));
		}
	}

	// ジョブ10: デコーダが頼る変換
	public class ItMiscTests
	{
		[Fact]
		public void BcdAndEndianHelpers()
		{
			byte[] data = { 0x12, 0x34, 0xFF, 0xFE };
			// ToNum は最後のバイトから前へ、ToNumRev は先頭から
			Assert.Equal(3412, ItMisc.ToNum(data, 1, 2));
			Assert.Equal(1234, ItMisc.ToNumRev(data, 0, 2));
			// ToShort reads FF FE big-endian as -2, and ToShortRev reads 12 34 little-endian as
			// 0x3412.
			Assert.Equal(((short)-2, (short)0x3412), (ItMisc.ToShort(data, 2), ItMisc.ToShortRev(data, 0)));
			// The four bytes read little-endian make 0xFEFF3412, which is negative as an int.
			Assert.Equal(unchecked((int)0xFEFF3412), ItMisc.ToIntRev(data, 0));
		}

		[Fact]
		public void ToDateFallsBackToStartOf2000()
		{
			// 0x358A splits into a 7-bit year 26, a 4-bit month 12 and a 5-bit day 10.
			Assert.Equal(new DateTime(2026, 12, 10, 23, 59, 59), ItMisc.ToDate(0x358A, 23, 59, 59));
			// Hour 24, day 0 (0x3580 has zero day bits) and second 60 each give 2000/1/1 rather
			// than an exception.
			Assert.Equal(new DateTime(2000, 1, 1), ItMisc.ToDate(0x358A, 24, 0, 0));
			Assert.Equal(new DateTime(2000, 1, 1), ItMisc.ToDate(0x3580, 0, 0, 0));
			Assert.Equal(new DateTime(2000, 1, 1), ItMisc.ToDate(0x358A, 0, 0, 60));
		}

		[Fact]
		public void GetDistanceGivesKilometresAndBearing()
		{
			float distance = 0, angle = 0;
			ItMisc.GetDistance(35, 139, 36, 139, ref distance, ref angle);
			// One degree north along the same meridian is about 111.3 km, with bearing 0.
			Assert.Equal((111.3f, 0f), ((float)Math.Round(distance, 1), angle));
			ItMisc.GetDistance(35, 139, 35, 138, ref distance, ref angle);
			// One degree west gives 270, so the angle is measured in degrees clockwise from north.
			Assert.Equal(270f, angle, 3);
			// 座標のない駅 (0, 0) は距離も方向も 0
			ItMisc.GetDistance(0, 0, 35, 139, ref distance, ref angle);
			Assert.Equal((0f, 0f), (distance, angle));
		}
	}
}
