using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using Microsoft.Win32;

namespace Ixledor.Analytics
{
	class GoogleAnalyticsReporter : Reporter
	{
		private const string GaAccount     = "UA-0000000-0";
		private const string Version       = "4.4sa";
		private static double MINIMUM_INTERNET_SPEED_MBPS = 0.5;

		private static Random RandomClass = new Random();
  	[DllImport("iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
  	static extern int GetBestInterface(UInt32 DestAddr, out UInt32 BestIfIndex);

		public GoogleAnalyticsReporter() : base(){ }
		public GoogleAnalyticsReporter(bool queue) : base(queue){ }
		public GoogleAnalyticsReporter(String browser) : base(browser){ }
		public GoogleAnalyticsReporter(String browser, bool queue) : base(browser, queue){ }

        /// <summary>
        /// Records that a user has navigated to a given page.		
		/// </summary>
        /// <param name="section">Section of the website being viewed.  For example:  WebClient</param>
        /// <param name="feature">Feature of the section being viewed.  For example:  Sharing</param>
        /// <param name="action">Any specific action the user is taking on the feature.  If unspecified, use array['view'].  For example:   array['view'],[array['new access point'], array['start sharing']</param>
		/// <param name="nameValuePairs">Arbitrary name value pairs not used by this reporter.</param> 
        public override void ReportNavigation(string section, string feature, string action, Dictionary<string, string> nameValuePairs)
        {
            try
			{
				// Opt-out is checked again on every call, so a change in the registry takes effect
				// without a new reporter.
				if( DoNotTrack() )
					return;

    			// The hit is built and sent on a separate thread so the caller never waits on the
    			// network.
    			new Thread(delegate() { 
					GoogleAnalyticsGetImageUrlForNavigation(section, feature, action, nameValuePairs);
				}).Start();		
            }             
			catch (Exception)
			{
            }			
        }

        /// <summary>
        /// Records that a user has triggered an event.  
		/// </summary>
        /// <param name="section">Section of the website being viewed.  For example:  WebClient</param>
        /// <param name="feature">Feature of the section being viewed.  For example:  Sharing</param>
        /// <param name="action">Any specific action the user is taking on the feature.  If unspecified, use array['view'].  For example:   array['view'],[array['new access point'], array['start sharing']</param>
		/// <param name="nameValuePairs">Arbitrary name value pairs not used by this reporter.</param> 
        public override void ReportEvent(string section, string feature, string action, Dictionary<string, string> nameValuePairs)
        {
            try
			{
				if( DoNotTrack() )
					return;

            	new Thread(delegate() { 
					GoogleAnalyticsGetImageUrlForEvent(section, feature, action, nameValuePairs); 
				}).Start();				
            }             
			catch (Exception)
			{
            }
        }

        /// <summary>
        /// Records that a user has modified a variable.
		/// </summary>
        /// <param name="section">Section of the website being viewed.  For example:  WebClient</param>
        /// <param name="feature">Feature of the section being viewed.  For example:  Sharing</param>
        /// <param name="action">Any specific action the user is taking on the feature.  If unspecified, use array['view'].  For example:   array['view'],[array['new access point'], array['start sharing']</param>
		/// <param name="nameValuePairs">Arbitrary name value pairs not used by this reporter.</param> 
        public override void ReportVariable(string section, string feature, string action, Dictionary<string, string> nameValuePairs)
        {
            try
			{
				if( DoNotTrack() )
					return;

            	new Thread(delegate() { 
					// Variables are sent as page views, not as events.
					GoogleAnalyticsGetImageUrlForNavigation(section, feature, action, nameValuePairs); 
				}).Start();				
            }             
			catch (Exception)
			{
            }
        }

		private void GoogleAnalyticsGetImageUrlForNavigation(string section, string feature, string action, Dictionary<string, string> nameValuePairs)
		{
            Dictionary<string, object> requestObjects = new Dictionary<string, object>();
			requestObjects.Add("utmac", GaAccount);
			// A null action still yields a trailing "/" path segment, e.g. "WebClient/Sharing/".
			requestObjects.Add("utmp", section + "/" + feature + "/" + action);
			requestObjects.Add("guid", "ON");
			this.TrackPageView(requestObjects, nameValuePairs);
		}

        private void GoogleAnalyticsGetImageUrlForEvent(string section, string feature, string action, Dictionary<string, string> nameValuePairs)
        {
			Dictionary<string, object> requestObjects = new Dictionary<string, object>();
			requestObjects.Add("utmac", GaAccount);
            if (action == null) {
                // Event data uses the 5(category*action*label) form; the label is left out when
                // action is null.
                requestObjects.Add("utme", "5(" + section + "*" + feature + ")");
            } else {
                requestObjects.Add("utme", "5(" + section + "*" + feature + "*" + action + ")");
            }
            requestObjects.Add("utmp", section + "/" + feature + "/" + action);
			requestObjects.Add("guid", "ON");
			this.TrackEvent(requestObjects, nameValuePairs);
        }

        private static bool IsEmpty(string input)
        {
            // "-" counts as empty as well as null and "".
            if (input == null || "-" == input || "" == input) {
                return true;
            }
            return false;
        }

		private static string GetRandomNumber()
		{
			return RandomClass.Next(int.MaxValue).ToString();
		}

		protected override void SendReportsInQueue()
		{
			RemoveExpiredReports();
			double speed = GetInternetSpeedMbps();

			// Zero means the speed is unknown, and the send goes ahead anyway rather than holding
			// hits forever.
			if (speed == 0 || speed >= MINIMUM_INTERNET_SPEED_MBPS) {
				new Thread(delegate() {
					List<ReportElement> toRemove = new List<ReportElement>();
					lock(reportQueue)
					{
						foreach (ReportElement el in reportQueue) {
							try {
								this.SendRequestToGoogleAnalytics(el.url);
							} catch (Exception) {
								// Sending stops at the first failure; that hit and all later ones
								// stay queued in order for a later attempt.
								break;
							}
							toRemove.Add(el);
						}
						foreach(ReportElement el in toRemove) {
							reportQueue.Remove(el);
						}
						// Only the hits actually sent are removed before the queue is saved.
						serializeToXml();
					}
				}).Start();
			}
		}

		private static double GetInternetSpeedMbps()
		{
			uint ifIndex = 0;
			UInt32 destIP = BitConverter.ToUInt32(IPAddress.Parse("0.0.0.0").GetAddressBytes(), 0);
			GetBestInterface(destIP, out ifIndex);

			foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
			{
				IPInterfaceProperties par = n.GetIPProperties();
				IPv4InterfaceProperties ip4 = par.GetIPv4Properties();
				if (ip4 != null && ip4.Index == ifIndex)
				{
					try {
						// Speed is in bits per second; e.g. 10,000,000 / 1,048,576 ≈ 9.54.
						return n.Speed / 1048576.0; // in Mbits/sec
					}
					catch (Exception)	{
						return 0;
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Sends a single hit to Google Analytics.
		/// </summary>
		/// <param name="utmUrl">Hit URL</param>
		private void SendRequestToGoogleAnalytics(string utmUrl)
		{
			try
			{
                Console.WriteLine(utmUrl);
				// Create the request
                HttpWebRequest gaImageRequest = (HttpWebRequest)WebRequest.Create(utmUrl + "&utmdebug=ON");
				gaImageRequest.UserAgent = GetUserAgent();

                // Get the response
                using (WebResponse webResponse = gaImageRequest.GetResponse()) { }
			}
			catch (Exception)
			{
			    // Callers rely on this exception to know the hit was not delivered and must stay
			    // queued.
			    throw new Exception("Error contacting Google Analytics");
            }
		}

		/// <summary>
		/// Tracks the user's navigation to a page.
		/// </summary>
		/// <param name="requestObjects">Target page info</param>
		private void TrackPageView(Dictionary<string, object> requestObjects, Dictionary<string, string> nameValuePairs)
		{
            const string host = "analytics.example";

            string utmp = (string)requestObjects["utmp"];

            if (IsEmpty(utmp))
            {
                utmp = "";
            }

            string utmac = (string)requestObjects["utmac"];

			// GetHashCode of a string is not guaranteed to be stable across runtimes, so the
			// visitor number may change after a framework upgrade. Math.Abs throws
			// OverflowException for int.MinValue.
			string visitorNumber = Math.Abs(uuid.GetHashCode()).ToString();
            string source = Ixledor.Registry.Helpers.ReadString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Ixledor", "Source");
            if (String.IsNullOrEmpty(source))
            {
                source = "ixledor";
            }

			// The fixed 999 fields fill the cookie's other slots; only the hashed visitor number
			// varies.
			string utms1 = "__utma%3D999." + visitorNumber + ".999.999.999.1%3B";
            string utms2 = "%2B__utmz%3D999.999.999.999.utmcsr%3D" + source + "%7Cutmccn%3D(referral)%7Cutmcmd%3Dreferral%7Cutmcct%3D" + HttpUtility.UrlEncode(utmp) + "%3B";

            // Construct the gif hit url.
			string utmGifLocation = "http://www.google-analytics.com/__utm.gif";
			string utmUrl = utmGifLocation + "?" +
                            "utmwv=" + Version +
                            "&utmn=" + GetRandomNumber() +
                            "&utmhn=" + HttpUtility.UrlEncode(host) +
                            "&utmp=" + HttpUtility.UrlEncode(utmp) +
                            "&utmac=" + utmac +
                            "&utmcc=" + utms1 + utms2  +
                            "&utmul=" + CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            // Direct mode sends once and loses the hit on failure; queue mode keeps it on disk
            // until sent or a day old.
            if (!queue)
			{
	            new Thread(delegate() { 
					try {
						this.SendRequestToGoogleAnalytics(utmUrl); 
					} catch (Exception) {
					}
				}).Start();
			}
			else
			{
				this.AddToReportQueue(utmUrl);
				// Each new hit also triggers a retry of everything still queued.
				SendReportsInQueue ();
			}
		}

		/// <summary>
		/// Tracks an event triggered by the user.
		/// </summary>
		/// <param name="requestObjects">Event info</param>
		private void TrackEvent(Dictionary<string, object> requestObjects, Dictionary<string, string> nameValuePairs)
		{
            const string host = "analytics.example";

            string utmp = (string)requestObjects["utmp"];

            if (IsEmpty(utmp))
            {
                utmp = "";
            }

            string utme = (string)requestObjects["utme"];

            if (IsEmpty(utme))
            {
                utme = "";
            }

            string utmac = (string)requestObjects["utmac"];

			// Same visitor number as in page views, so events and views join to one visitor.
			string visitorNumber = Math.Abs(uuid.GetHashCode()).ToString();
            string source = Ixledor.Registry.Helpers.ReadString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Ixledor", "Source");
            if (String.IsNullOrEmpty(source))
            {
                source = "ixledor";
            }

			string utms1 = "__utma%3D999." + visitorNumber + ".999.999.999.1%3B";
            string utms2 = "%2B__utmz%3D999.999.999.999.utmcsr%3D" + source + "%7Cutmccn%3D(referral)%7Cutmcmd%3Dreferral%7Cutmcct%3D" + HttpUtility.UrlEncode(utmp) + "%3B";

            // Construct the gif hit url.
			string utmGifLocation = "http://www.google-analytics.com/__utm.gif";
			string utmUrl = utmGifLocation + "?" +
                            "utmwv=" + Version +
                            "&utmn=" + GetRandomNumber() +
                            "&utmhn=" + HttpUtility.UrlEncode(host) +
                            "&utmt=event" +
                            "&utme=" + HttpUtility.UrlEncode(utme) +
                            "&utmac=" + utmac +
                            "&utmcc=" + utms1 + utms2  +
                            "&utmul=" + CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            if (!queue)
			{
	            new Thread(delegate() { 
					try {
						this.SendRequestToGoogleAnalytics(utmUrl); 
					} catch (Exception) {
					}
				}).Start();
			}
			else
			{
				this.AddToReportQueue(utmUrl);
				SendReportsInQueue ();
			}
		}

		private string GetUserAgent()
		{
			OperatingSystem os = Environment.OSVersion;
			System.Version osVersion = os.Version;
			String userAgent = "";

			if (os.Platform == PlatformID.Win32Windows)
			{
				userAgent = "Windows";
				userAgent = userAgent + " " + osVersion.Major + "." + osVersion.Minor;
			}
			else if (os.Platform == PlatformID.Win32NT)
			{
				userAgent = "Windows NT";
				userAgent = userAgent + " " + osVersion.Major + "." + osVersion.Minor;
			}
			else
			{
				userAgent = "Unknown OS";
			}


			// Example: "Ixledor/x.y (Windows NT 6.1; Service Pack 1; .NET CLR 4.0.30319.42000)";
			// the service pack part appears only when one is reported.
			string result = this.browser + "/" + BuildProps.Props.FullVersionStr + " (" + userAgent + ";" + (String.IsNullOrEmpty(os.ServicePack) ? "" : " " + os.ServicePack + ";") + " .NET CLR " + Environment.Version + ")";

			System.Console.WriteLine(result);

            return result;
		}
	}
}
