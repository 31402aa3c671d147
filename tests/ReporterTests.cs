/*
 * Runs the reporter as a child process through Host, with a fresh Host for each test, and checks
 * what it sends and what it keeps. The collector reports each hit's URL and User-Agent, and the
 * queue file holds hits that could not be sent. When a test skips StartCollector, nothing listens
 * on the proxy port, so sends fail and hits stay queued. ReadQueue and WriteQueue read and seed
 * that queue as XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace Ixledor.Analytics.Tests
{
	public class ReporterTests
	{
		/// <summary>
		/// Every hit URL starts with this prefix. The tests also build their seeded queue URLs from
		/// it.
		/// </summary>
		const string Gif = "http://www.google-analytics.com/__utm.gif?";

		[Fact]
		public void NavigationSendsPageViewWithSectionAsBrowser()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				host.Run("navigation", "S", "F", "A");

				string[] hit = host.Hit(1);
				Assert.StartsWith(Gif, hit[0]);
				// The three arguments are joined with "/" into the page path, and "%2f" is that
				// slash encoded.
				Assert.Contains("&utmp=S%2fF%2fA&", hit[0]);
				Assert.StartsWith("S/", hit[1]);
			}
		}

		[Fact]
		public void EventSendsEvent()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				host.Run("event", "S", "F", "A");

				string url = host.Hit(1)[0];
				Assert.Contains("&utmt=event&", url);
				// In the event field, the arguments are joined with "*".
				Assert.Contains("&utme=5(S*F*A)&", url);
			}
		}

		[Fact]
		public void VariableSendsPageView()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				host.Run("variable", "S", "F", "A");

				string url = host.Hit(1)[0];
				Assert.Contains("&utmp=S%2fF%2fA&", url);
				Assert.DoesNotContain("utmt=event", url);
			}
		}

		[Fact]
		public void DaemonReturnsAtOnceAndItsChildSends()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				// An action of two words reaches the child whole.
				var daemon = host.Launch("daemon", "event", "S", "F", "\"A B\"");
				daemon.WaitForExit();
				// The daemon has already exited but nothing has arrived yet; Hit(1) then polls for
				// up to 30 seconds for the child's hit.
				Assert.Empty(host.Hits);

				Assert.Contains("&utme=5(S*F*A+B)&", host.Hit(1)[0]);
			}
		}

		[Fact]
		public void DoNotTrackStopsEveryCommandUntilCleared()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				try
				{
					// The setting outlasts this process and is seen by the child runs, so finally
					// must clear it or later tests would send nothing.
					Reporter.DoNotTrack(true);
					Assert.Equal("DONOTTRACK", host.Run("event", "S", "F", "A").Trim());
					Assert.False(File.Exists(host.QueueFile));
				}
				finally
				{
					Reporter.DoNotTrack(false);
				}
				host.Run("event", "S", "F", "A");
				Assert.Contains("&utme=5(S*F*A)&", host.Hit(1)[0]);
			}
		}

		[Fact]
		public void OfflineHitIsKeptAndSentFirstOnceOnline()
		{
			using (Host host = new Host())
			{
				// No collector is running, so the send fails and the hit goes to the queue.
				host.Run("navigation", "S", "F", "kept");
				Assert.Single(ReadQueue(host));

				host.StartCollector();
				host.Run("navigation", "S", "F", "new");

				Assert.Contains("utmp=S%2fF%2fkept", host.Hit(1)[0]);
				Assert.Contains("utmp=S%2fF%2fnew", host.Hit(2)[0]);
				Assert.Empty(ReadQueue(host));
			}
		}

		[Fact]
		public void InProcessEventWithoutActionOrBrowser()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				// Host.Start sets http_proxy only for child processes, so the in-process reporter
				// is pointed at the collector here.
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + host.Port);
				Reporter.GetDefaultReporter().ReportEvent("s", "f", null);

				string[] hit = host.Hit(1);
				Assert.Contains("&utme=5(s*f)&", hit[0]);
				// With no source set, "ixledor" is used; "%3D" and "%7C" are "=" and "|" encoded.
				Assert.Contains("utmcsr%3Dixledor%7C", hit[0]);
				Assert.StartsWith("Ixledor/", hit[1]);
			}
		}

		[Fact]
		public void QueueKeepsOnlyTheNewest25()
		{
			using (Host host = new Host())
			{
				List<ReportElement> queue = new List<ReportElement>();
				for (int i = 1; i <= 25; i++)
					queue.Add(new ReportElement { url = Gif + "old=" + i, timestamp = DateTime.Now });
				WriteQueue(host, queue);

				host.Run("event", "S", "F", "A");

				queue = ReadQueue(host);
				Assert.Equal(25, queue.Count);
				Assert.Equal(Gif + "old=2", queue[0].url);
				Assert.Contains("utme=5(S*F*A)", queue[24].url);
			}
		}

		[Fact]
		public void HitADayOldIsDroppedUnsent()
		{
			using (Host host = new Host())
			{
				WriteQueue(host, new List<ReportElement> {
					new ReportElement { url = Gif + "expired", timestamp = DateTime.Now.AddDays(-1) },
				});
				host.StartCollector();
				host.Run("event", "S", "F", "A");

				Assert.Contains("utme=5(S*F*A)", host.Hit(1)[0]);
				// The day-old hit never reached the collector, and the queue ends empty.
				Assert.Single(host.Hits);
				Assert.Empty(ReadQueue(host));
			}
		}

		[Fact]
		public void QueueStopsAtFirstFailure()
		{
			using (Host host = new Host())
			{
				// A hit that can't be sent holds back every later one.
				WriteQueue(host, new List<ReportElement> {
					new ReportElement { url = "ftp://unsendable", timestamp = DateTime.Now },
				});
				host.StartCollector();
				host.Run("event", "S", "F", "A");

				List<ReportElement> queue = ReadQueue(host);
				// The unsendable hit stays first, with the new hit queued behind it, even though
				// the collector is running.
				Assert.Equal(2, queue.Count);
				Assert.Contains("utme=5(S*F*A)", queue[1].url);
				Assert.Empty(host.Hits);
			}
		}

		[Fact]
		public void SourceInRegistryReachesEveryHit()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				// HKLM here lives in this run's own registry folder, through MONO_REGISTRY_PATH
				// set in Host. Finally removes the value so later tests get the default source.
				using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Ixledor"))
					key.SetValue("Source", "partner");
				try
				{
					host.Run("navigation", "S", "F", "A");
					host.Run("event", "S", "F", "A");
				}
				finally
				{
					using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Ixledor"))
						key.DeleteValue("Source");
				}
				Assert.Contains("utmcsr%3Dpartner%7C", host.Hit(1)[0]);
				Assert.Contains("utmcsr%3Dpartner%7C", host.Hit(2)[0]);
			}
		}

		[Fact]
		public void TooFewArgumentsOrUnknownCommandSendNothing()
		{
			using (Host host = new Host())
			{
				host.StartCollector();
				// Run asserts exit code 0, so each of these must end cleanly without writing a
				// queue file or sending a hit.
				host.Run();
				host.Run("navigation", "S", "F");
				host.Run("event", "S", "F");
				host.Run("variable", "S", "F");
				host.Run("unknown", "S", "F", "A");

				Assert.False(File.Exists(host.QueueFile));
				Assert.Empty(host.Hits);
			}
		}

		static List<ReportElement> ReadQueue(Host host)
		{
			// Throws if the program has not written the queue file.
			using (StreamReader reader = new StreamReader(host.QueueFile))
				return (List<ReportElement>)new XmlSerializer(typeof(List<ReportElement>)).Deserialize(reader);
		}

		static void WriteQueue(Host host, List<ReportElement> queue)
		{
			// The program has not run yet, so its folder under Dir may not exist.
			Directory.CreateDirectory(Path.GetDirectoryName(host.QueueFile));
			using (StreamWriter writer = new StreamWriter(host.QueueFile))
				new XmlSerializer(typeof(List<ReportElement>)).Serialize(writer, queue);
		}
	}
}
