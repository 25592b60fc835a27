/*
 * Starts the built proxy as a separate mono-service process for the whole test class through
 * IClassFixture, and checks its HTTP answers on localhost port 60009. The fixture constructor
 * waits until /crossdomain.xml answers. Dispose sends SIGTERM and waits up to ten seconds. Get
 * returns the body as UTF-8 text, or null on any WebException, which lets WaitFor poll for
 * readiness.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace Tadoru.Tests
{
	/// <summary>ビルドした tadoruProxy.exe を mono-service で起動し (OnStart)、SIGTERM で止める (OnStop)</summary>
	public sealed class ServiceUnderMonoService : IDisposable
	{
		private readonly Process service;

		public ServiceUnderMonoService()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// --no-daemon keeps the service in the started process, whose Id Dispose later
			// signals; the lock file sits in the build output.
			ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(dir, "tadoruProxy.lock") + " tadoruProxy.exe")
			{
				WorkingDirectory = dir,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			// MONO_IOMAP=all makes Mono ignore path case and separator differences when the
			// service opens files.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			service = Process.Start(info);
			// Output is redirected and drained asynchronously so the child never blocks on a full
			// stdout pipe.
			service.BeginOutputReadLine();
			CardOnReader.WaitFor(() => Get("/crossdomain.xml") != null);
		}

		public void Dispose()
		{
			Process.Start("kill", "-TERM " + service.Id).WaitForExit();
			// Waits at most ten seconds and does not fail if the service is still running.
			service.WaitForExit(10000);
		}

		public static string Get(string path)
		{
			try
			{
				using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
				{
					return client.DownloadString("http://localhost:60009" + path);
				}
			}
			catch (WebException)
			{
				// Covers connection refusals while the service starts as well as HTTP error
				// statuses such as 404.
				return null;
			}
		}
	}

	public class ServiceTests : IClassFixture<ServiceUnderMonoService>
	{
		[Fact]
		public void CrossdomainXmlAnswersThePolicyFile()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crossdomain.xml");
			string policy = File.ReadAllText(path);
			Assert.Contains("<cross-domain-policy>", policy);
			Assert.Equal(policy, ServiceUnderMonoService.Get("/crossdomain.xml"));

			// ファイルが無ければ待たせずに 404 を返す
			File.Move(path, path + ".bak");
			try
			{
				// A raw request is used because Get hides the status code; the 5 s timeout makes a
				// hanging reply fail as a timeout rather than pass.
				HttpWebRequest request = WebRequest.CreateHttp("http://localhost:60009/crossdomain.xml");
				request.Timeout = 5000;
				WebException e = Assert.Throws<WebException>(() => request.GetResponse());
				Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
			}
			finally
			{
				File.Move(path + ".bak", path);
			}
		}

		[Fact]
		public void AnyOtherRequestAnswersTheSuicaHistory()
		{
			using (new CardOnReader())
			{
				// The expected body is the IDm followed by the card's three history blocks in hex,
				// in the same order BlockReadAll returns them.
				Assert.Equal("CINFO,01140A123456789A,C7460000358B63C00000860600000400,16010002358A2501250A1C0700000300,08020000358925010000D00700000200",
					ServiceUnderMonoService.Get("/"));
			}
		}

		[Fact]
		public void NoCardAnswersReadErrorAndTheNextRequestReadsTheCard()
		{
			// With no card, the service answers with error text rather than an HTTP error, and a
			// card placed afterwards is read by the very next request.
			Assert.Equal("カードリードエラー", ServiceUnderMonoService.Get("/card"));
			using (new CardOnReader())
			{
				Assert.StartsWith("CINFO,01140A123456789A,C746", ServiceUnderMonoService.Get("/card"));
			}
		}
	}
}
