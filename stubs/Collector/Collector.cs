// Stand-in for the Google Analytics collection server: an HTTP proxy on 127.0.0.1 that takes
// every hit, prints "<full request URL> <User-Agent>" on a line of its own, and answers 200 with
// a GIF. Start it as "Collector.exe <port>" and point the reporter at it with
// http_proxy=http://127.0.0.1:<port>; port 0 takes a free one. Its first line names the port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Collector
{
	class Collector
	{
		// A transparent 1x1 GIF, as the collection server answers.
		static readonly byte[] Gif = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

		static void Main(string[] args)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);

			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				using (NetworkStream stream = client.GetStream())
				{
					StreamReader reader = new StreamReader(stream, Encoding.ASCII);
					string requestLine = reader.ReadLine();
					string userAgent = "";
					string header;
					while (!string.IsNullOrEmpty(header = reader.ReadLine()))
					{
						if (header.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase))
							userAgent = header.Substring("User-Agent:".Length).Trim();
					}
					if (requestLine == null)
						continue;

					// "GET http://host/path?query HTTP/1.1": a proxy is sent the full URL.
					Console.WriteLine(requestLine.Split(' ')[1] + " " + userAgent);

					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: image/gif\r\nContent-Length: " + Gif.Length + "\r\nConnection: close\r\n\r\n");
					stream.Write(head, 0, head.Length);
					stream.Write(Gif, 0, Gif.Length);
				}
			}
		}
	}
}
