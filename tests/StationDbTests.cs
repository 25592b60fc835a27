/*
 * Checks station and bus-stop lookups from the Sqlite wrapper and the ride decoders that use it.
 * Each test gets a new instance; its constructor moves the working directory to the build output
 * and opens the database there, and Dispose closes it. The expected names, codes and coordinates
 * are rows of that data file, so editing the file changes these results. The decoders receive raw
 * 16-byte blocks together with the open database.
 */
using System;
using System.IO;
using pelvaLio.FeliCa;
using Xunit;

namespace Tadoru.Tests
{
	// ジョブ11と、駅名を引くデコーダ (ジョブ7, 8)
	public class StationDbTests : IDisposable
	{
		/// <summary>
		/// One test closes this early, so Dispose then closes it a second time.
		/// </summary>
		private readonly Sqlite db = new Sqlite();

		public StationDbTests()
		{
			// 駅名DBは作業フォルダの TadoruStn.db
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Assert.True(db.Open());
		}

		public void Dispose()
		{
			db.Close();
		}

		[Fact]
		public void OpenFailsWhereThereIsNoDatabase()
		{
			// A GUID-named temp folder holds no database, and the test also checks that Open
			// creates no file there.
			string empty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(empty);
			Environment.CurrentDirectory = empty;
			try
			{
				Assert.False(new Sqlite().Open());
				Assert.Empty(Directory.GetFiles(empty));
			}
			finally
			{
				// Environment.CurrentDirectory is process-wide, so it is restored for later tests.
				Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
				Directory.Delete(empty, true);
			}
		}

		[Fact]
		public void LooksUpStationsBusStopsAndVersion()
		{
			// Changing only the first argument to 1 finds no row, as checked below.
			StationData station = db.GetStationName(0, 0x25, 0x0A);
			Assert.Equal(("新宿", "山手線", "JY17", "JR東日本", "東日本旅客鉄道", string.Empty),
				(station.stationName, station.lineName, station.stationNumber, station.companyName, station.companyFullName, station.companyUrl));
			Assert.Equal((35.690921, 139.700258), (station.latitude, station.longitude));

			StationData bus = db.GetBusName(0x0123, 0x0045);
			Assert.Equal(("渋谷駅前", "都01", "01", "都営バス"), (bus.stationName, bus.lineName, bus.stationNumber, bus.companyName));
			Assert.Equal("3(20261201)", db.GetVersionString());

			// 該当なしはメッセージなしのクリア状態
			StationData unknown = db.GetStationName(1, 0x25, 0x0A);
			// A miss gives empty strings, zero coordinates and no error text, unlike the
			// closed-database case, which fills errorMessage.
			Assert.Equal((string.Empty, string.Empty, 0.0), (unknown.stationName, unknown.errorMessage, unknown.latitude));
			StationData unknownBus = db.GetBusName(0x0123, 0x0046);
			Assert.Equal((string.Empty, string.Empty), (unknownBus.stationName, unknownBus.errorMessage));
		}

		[Fact]
		public void LookupsOnAClosedDatabaseReportInsteadOfThrowing()
		{
			// After Close, every lookup reports its failure through errorMessage and leaves the
			// names empty, and the version comes back empty.
			db.Close();
			StationData failed = db.GetStationName(0, 0x25, 0x0A);
			Assert.Equal(string.Empty, failed.stationName);
			Assert.NotEqual(string.Empty, failed.errorMessage);
			Assert.NotEqual(string.Empty, db.GetBusName(0x0123, 0x0045).errorMessage);
			Assert.Equal(string.Empty, db.GetVersionString());
		}

		[Fact]
		public void ItSuicaGetsStationNamesDistanceAndBusStop()
		{
			ItSuica ride = new ItSuica(Hex.Bytes("16 01 00 02 35 8A 25 01 25 0A 1C 07 00 00 03 00"), db, 0);
			Assert.Equal(("東京", "JY01", "新宿", "山手線", "JR東日本"), (ride.InStationName, ride.InStationNumber, ride.OutStationName, ride.OutLineName, ride.OutCompanyName));
			// Distance and Angle are rounded before comparison so tiny floating-point differences
			// do not fail the test.
			Assert.Equal(6.14, Math.Round(ride.Distance, 2));
			Assert.Equal(280.1, Math.Round(ride.Angle, 1));
			// 地域をまたぐ乗車: 地域コードの上位2ビットが入場、次の2ビットが出場
			ItSuica crossArea = new ItSuica(Hex.Bytes("16 01 00 02 35 91 25 01 01 0A D0 07 00 00 09 10"), db, 0);
			Assert.Equal(("東京", "新清水"), (crossArea.InStationName, crossArea.OutStationName));

			// A bus record fills the Out properties from the bus table and leaves InStationName
			// empty.
			ItSuica bus = new ItSuica(Hex.Bytes("05 0D 00 0F 35 8A 01 23 00 45 10 27 00 00 05 00"), db, 0);
			Assert.Equal(("渋谷駅前", "都01", "都営バス", string.Empty), (bus.OutStationName, bus.OutLineName, bus.OutCompanyName, bus.InStationName));
		}

		[Fact]
		public void OtherSuicaDecodersAndItLulucaGetStationNames()
		{
			Assert.Equal("新宿", new ItSuicaIO(Hex.Bytes("20 00 25 0A 00 00 35 8A 18 05 B4 00 00 00 00 00"), db, 0).StationName);
			ItSuicaGreen green = new ItSuicaGreen(Hex.Bytes("25 01 25 0A 35 8A 51 E0 00 4E 00 00 25 05 52 83"), db);
			Assert.Equal(("東京", "新宿", "上野"), (green.DepStationName, green.ArvStationName, green.WicStationName));
			// The ticket blocks come from SuicaDecoderTests, so both classes share the same ticket
			// data.
			ItSuicaTicket ticket = new ItSuicaTicket(SuicaDecoderTests.TicketBlocks(), db);
			Assert.Equal(("東京", "新宿"), (ticket.DepStationName, ticket.ArvStationName));
			// ItLuluca は地域1で、鉄道の履歴だけ
			ItLuluca luluca = new ItLuluca(Hex.Bytes("4B A4 06 01 0A 00 00 01 01 00 20 00 00 00 05 DC"), db, 0);
			Assert.Equal(("新静岡", "新清水"), (luluca.InStationName, luluca.OutStationName));
			// Same block as the rail ride above except for one byte; with that byte, the decoder
			// yields no station names.
			ItLuluca bus = new ItLuluca(Hex.Bytes("4B A4 06 01 0A 00 00 01 01 00 20 08 00 00 05 DC"), db, 0);
			Assert.Equal((string.Empty, string.Empty), (bus.InStationName, bus.OutStationName));
		}
	}
}
