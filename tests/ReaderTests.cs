/*
 * Exercises the FeliCa reader wrapper against a virtual PC/SC reader. CardOnReader puts a virtual
 * card on that reader for the span of a using block and waits until polling sees the change.
 * Because there is only one card and one reader, the assembly attribute turns off parallel runs so
 * one test's card cannot leak into another's expectations. The tests cover backend detection,
 * polling, block reads, system and service listing, and window messages posted during background
 * polling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using pelvaLio.FeliCa;
using VirtualFelicaCard;
using Xunit;

// リーダは1台なので、リーダを使うテストは順に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tadoru.Tests
{
	/// <summary>vpcd のリーダに仮想カードを置き、pcscd が認識するまで待つ。Dispose で取り去る</summary>
	sealed class CardOnReader : IDisposable
	{
		/// <summary>
		/// IDm the card image is expected to report; the polling and system-code tests compare
		/// against it.
		/// </summary>
		public static readonly byte[] SuicaIdm = Hex.Bytes("01140A123456789A");
		/// <summary>
		/// Static, so the presence checks in the constructor and Dispose share one instance,
		/// separate from the ItFelica each test creates.
		/// </summary>
		private static readonly ItFelica probe = new ItFelica();
		/// <summary>
		/// The card image is loaded from suica.card next to the test assembly, so that file must be
		/// in the build output.
		/// </summary>
		private readonly VirtualCard card = new VirtualCard(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "suica.card"));

		/// <summary>
		/// Returns only once polling succeeds, so a test's first read never races the reader
		/// noticing the card.
		/// </summary>
		public CardOnReader()
		{
			card.Insert();
			WaitFor(() => Present);
		}

		/// <summary>
		/// Waits until polling fails again, so the next test starts with an empty reader.
		/// </summary>
		public void Dispose()
		{
			card.Remove();
			WaitFor(() => !Present);
		}

		private static bool Present
		{
			get
			{
				byte[] idm = new byte[8], pmm = new byte[8];
				// The IDm and PMm buffers are thrown away; only whether the poll succeeded
				// matters.
				return probe.PollingOnce(ref idm, ref pmm, 0xFFFF);
			}
		}

		/// <summary>
		/// Re-evaluates the condition every 50 ms and fails the calling test after 10 000 ms; the
		/// service fixture also uses it to wait for HTTP readiness.
		/// </summary>
		public static void WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
				Thread.Sleep(50);
			}
		}
	}

	public class ReaderTests
	{
		/// <summary>
		/// xUnit builds a new class object for each fact, so CloseLibrary in one test leaves the
		/// other tests' instances open.
		/// </summary>
		private readonly ItFelica felica = new ItFelica();

		[Fact]
		public void DetectsThePcscReaderBeforeThePasori()
		{
			// With only the virtual reader present, the constructor must have taken the smart-card
			// path.
			Assert.Equal(ItFelica.Result.SmartCard, felica.InitResult);
			Assert.Equal("Virtual PCD 00 00", felica.GetVersionInformation());
			// vpcd はバージョン属性を返さない
			Assert.Equal(0, felica.GetVersionNumber());
			// Once closed, the version text reads as empty, and reopening must make the library
			// alive again.
			Assert.True(felica.CloseLibrary());
			Assert.False(felica.IsOpenLibrary());
			Assert.Equal(string.Empty, felica.GetVersionInformation());
			Assert.True(felica.OpenLibrary());
			Assert.True(felica.IsAlive());
			// felica.dll がなければパソリは開けない
			Assert.False(new ItPasori("FindFelica", "LoseFelica").OpenLibrary());
		}

		[Fact]
		public void PollingOnceFindsOnlyASystemOfTheCardOnTheReader()
		{
			byte[] idm = new byte[8], pmm = new byte[8];
			using (new CardOnReader())
			{
				// The IDm written back must be the card's, and PMm a fixed value from the card
				// image; polling a system code the card lacks returns false.
				Assert.True(felica.PollingOnce(ref idm, ref pmm, ItFelica.SystemCodeCyberne));
				Assert.Equal(CardOnReader.SuicaIdm, idm);
				Assert.Equal(Hex.Bytes("100B4B428485D0FF"), pmm);
				Assert.False(felica.PollingOnce(ref idm, ref pmm, 0x8000));
				// A four-byte IDm buffer is rejected rather than filled.
				byte[] shortIdm = new byte[4];
				Assert.False(felica.PollingOnce(ref shortIdm, ref pmm, ItFelica.SystemCodeCyberne));
			}
			Assert.False(felica.PollingOnce(ref idm, ref pmm, ItFelica.SystemCodeCyberne));
		}

		[Fact]
		public void BlockReadAndBlockReadAllReadTheServiceInOrder()
		{
			using (new CardOnReader())
			{
				byte[] block = new byte[16];
				Assert.True(felica.BlockRead(CardOnReader.SuicaIdm, ItSuica.SeviceCode, ItSuica.SystemCode, 1, ref block));
				Assert.Equal(Hex.Bytes("16 01 00 02 35 8A 25 01 25 0A 1C 07 00 00 03 00"), block);
				// 範囲外のブロックはステータスフラグ異常
				Assert.False(felica.BlockRead(CardOnReader.SuicaIdm, ItSuica.SeviceCode, ItSuica.SystemCode, 3, ref block));

				List<byte[]> blocks = new List<byte[]>();
				Assert.True(felica.BlockReadAll(CardOnReader.SuicaIdm, ItSuica.SeviceCode, ItSuica.SystemCode, ref blocks));
				// Only the first byte of each block is compared, as two-digit hex, which checks
				// block order without repeating whole blocks.
				Assert.Equal(new[] { "C7", "16", "08" }, blocks.ConvertAll(b => b[0].ToString("X2")));
				Assert.Equal(block, blocks[1]);
			}
		}

		[Fact]
		public void ListsSystemAndServiceCodes()
		{
			using (new CardOnReader())
			{
				byte[] idm = new byte[8];
				List<ushort> systems = new List<ushort>();
				Assert.True(felica.RequestSystemCode(ref idm, ref systems));
				Assert.Equal(CardOnReader.SuicaIdm, idm);
				Assert.Equal(new ushort[] { 0x0003, 0xFE00 }, systems);

				List<ushort> services = new List<ushort>();
				Assert.True(felica.SearchServiceCode(ItFelica.SystemCodeCyberne, ref services));
				Assert.Equal(new ushort[] { 0x090F, 0x108F }, services);
				// Cleared so the second check covers only the codes from the second search.
				services.Clear();
				Assert.True(felica.SearchServiceCode(ItFelica.SystemCodeCommon, ref services));
				Assert.Equal(new ushort[] { 0x1A8B }, services);
			}
		}

		/// <summary>
		/// Sequential layout matches the Win32 MSG fields so PeekMessage can fill the struct
		/// through P/Invoke.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct MSG
		{
			public IntPtr hwnd;
			public uint message;
			public IntPtr wParam;
			public IntPtr lParam;
			public uint time;
			public int x, y;
			public uint lPrivate;
		}

		[DllImport("user32.dll")]
		private static extern bool PeekMessage(out MSG msg, IntPtr hWnd, uint min, uint max, uint remove);

		[Fact]
		public void PollingPostsFindAndLoseMessages()
		{
			IntPtr window = new IntPtr(0x4D2);
			MSG msg = new MSG();
			Assert.True(felica.SetCallback(window));
			Assert.True(felica.StartPolling(ItFelica.SystemCodeCyberne));
			try
			{
				using (new CardOnReader())
				{
					// The test passes remove = 1, so each successful peek consumes one message.
					// The first message after insertion must be the find message, and the next one
					// after removal the lose message.
					CardOnReader.WaitFor(() => PeekMessage(out msg, window, 0, 0, 1));
					Assert.Equal(felica.wmFindCard, msg.message);
				}
				CardOnReader.WaitFor(() => PeekMessage(out msg, window, 0, 0, 1));
				Assert.Equal(felica.wmLoseCard, msg.message);
			}
			finally
			{
				// Kept in finally so a timed-out wait does not leave polling running.
				Assert.True(felica.StopPolling());
			}
			// 閉じたライブラリではポーリングできない
			felica.CloseLibrary();
			Assert.False(felica.StartPolling(ItFelica.SystemCodeCyberne));
		}
	}
}
