using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;
using Ixledor.Registry;
using System.Security.Cryptography;
using System.Text;

namespace Ixledor.Analytics {
	public class ReportElement {
		public string url;
		public DateTime timestamp;
	}
	
	public abstract class Reporter {
		protected string uuid;
		protected static int REPORT_QUEUE_LENGTH = 25;
		protected List<ReportElement> reportQueue;
		/// <summary>
		/// Field initializers run in declaration order, but installDir is static and is set before
		/// any instance exists, so this path is already known here.
		/// </summary>
		protected string xmlFile = installDir + "\\analytics_queue.xml";
		protected bool queue = false;
		protected static string installDir = getInstallDirectory();
		protected string browser = "Ixledor";

		public Reporter() : this(true) { }
		public Reporter(bool queue) {
			// Initialize the UUID
			this.queue = queue;
			// Computed once per reporter; every hit from this instance carries the same
			// identifier.
			uuid = FetchSystemUUID();
			// Without queueing, reportQueue stays null and the lock-based queue methods must not
			// be called.
			if(queue)
				deserializeFromXml();
		}
		public Reporter(String browser) : this() { SetBrowser(browser); }
		public Reporter(String browser, bool queue) : this(queue) { SetBrowser(browser); }
		
		/// <summary>
		/// Ignored for reporters that ignore browser.
		/// </summary>
		/// <param name="browser"></param>
		public void SetBrowser(String browser)
		{
			if(browser != null)
				this.browser = browser;			
		}
		
		public String GetBrowser()
		{
			return browser;			
		}

        /// <summary>
        /// Records that a user has navigated to a given page.		
		/// </summary>
        /// <param name="section">Section of the website being viewed.  For example:  WebClient</param>
        /// <param name="feature">Feature of the section being viewed.  For example:  Sharing</param>
        /// <param name="action">Any specific action the user is taking on the feature.  If unspecified, use array['view'].  For example:   array['view'],[array['new access point'], array['start sharing']</param>
        public void ReportNavigation(string section, string feature, string action)
        {
            this.ReportNavigation(section, feature, action, null);
        }
		
		/// <summary>
        /// Records that a user has triggered an event.		
		/// </summary>
        /// <param name="section">Section of the website being viewed.  For example:  WebClient</param>
        /// <param name="feature">Feature of the section being viewed.  For example:  Sharing</param>
        /// <param name="action">Any specific action the user is taking on the feature.  If unspecified, use array['view'].  For example:   array['view'],[array['new access point'], array['start sharing']</param>
        public void ReportEvent(string section, string feature, string action)
        {
            this.ReportEvent(section, feature, action, null);
        }
		
		/// <summary>
        /// Records that a user has modified a variable.		
		/// </summary>
        /// <param name="section">Section of the website being viewed.  For example:  WebClient</param>
        /// <param name="feature">Feature of the section being viewed.  For example:  Sharing</param>
        /// <param name="action">Any specific action the user is taking on the feature.  If unspecified, use array['view'].  For example:   array['view'],[array['new access point'], array['start sharing']</param>
        public void ReportVariable(string section, string feature, string action)
        {
            this.ReportVariable(section, feature, action, null);
        }
		
		public abstract void ReportNavigation(string section, string feature, string action, Dictionary<string, string> nameValuePairs);
		public abstract void ReportEvent(string section, string feature, string action, Dictionary<string, string> nameValuePairs);
		public abstract void ReportVariable(string section, string feature, string action, Dictionary<string, string> nameValuePairs);

        public static Reporter GetDefaultReporter()
        {
			return new GoogleAnalyticsReporter();
		}
		
		public static Reporter GetDefaultReporter(String browser)
		{
			return new GoogleAnalyticsReporter(browser);
		}
		
		protected abstract void SendReportsInQueue();

		private string FetchSystemUUID()
		{
			// Returned unchanged when the WMI query yields no rows.
			string analyticsString = "0000000000000000";
			ManagementScope ms = new ManagementScope();
			ObjectQuery om = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
			ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, om);
			ManagementObjectCollection moc = mos.Get();
			byte[] hash = new byte[32];
			HashAlgorithm sha;
			foreach (ManagementObject mo in moc)
			{
            sha = new System.Security.Cryptography.SHA256Managed();
				// The raw UUID never leaves the machine; only its SHA-256 digest is kept. With
				// several rows, the last one wins.
				hash = sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes((string)mo["UUID"]));
            // 32 bytes give 64 hex digits; only the first 32 are kept.
            analyticsString = BitConverter.ToString(hash).Replace("-", "").Substring(0, 32);
			}
			moc.Dispose();
			mos.Dispose();

			return analyticsString.Trim();
		}

		public static bool DoNotTrack()
		{
			string ud = Ixledor.Registry.Helpers.ReadString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Ixledor", "UsageData");

			// Only the exact value "0" opts out; a missing value, "1" or anything else allows
			// tracking.
			if(!String.IsNullOrEmpty(ud) && ud.Equals("0"))
				return true;

			return false;
		}

		public static void DoNotTrack(bool doNotTrack)
		{
			if(doNotTrack)
				Ixledor.Registry.Helpers.WriteString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Ixledor", "UsageData", "0");
			else
				Ixledor.Registry.Helpers.WriteString(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Ixledor", "UsageData", "1");
		}

		/**
		 * Retrieves the installation path for Ixledor for both 32 and 64 bit installations
		 */
		public static string getInstallDirectory()
		{
			string path = null;

			// check registry at HKEY_LOCAL_MACHINE\SOFTWARE\Ixledor and use default value
			RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Ixledor");
			if (key != null)
			{
				// The key's default value holds the install path; an empty value falls through to
				// the Program Files default.
				path = (string)key.GetValue("");
				key.Close();
			}

			// use default installation path
			if (path == null || path.Length <= 0)
			{
				// if 64 bit
				if (IntPtr.Size == 8 || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
					path = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				else // if 32 bit
					path = Environment.GetEnvironmentVariable("ProgramFiles");

				path += "\\Ixledor";
			}

			return path;
		}

		protected void AddToReportQueue(string url)
		{
			lock(reportQueue)
			{
				ReportElement el = new ReportElement();
				el.url = url;
				el.timestamp = DateTime.Now;
				// At most 25 hits are kept; when full, the oldest is dropped first.
				if (reportQueue.Count >= REPORT_QUEUE_LENGTH) {
					reportQueue.RemoveAt (0);
				}
				reportQueue.Add(el);
			}
		}

		protected void FlushReportQueue()
		{
			lock(reportQueue)
			{
				reportQueue.Clear();
			}
		}

		protected void RemoveExpiredReports()
		{
			lock(reportQueue)
			{
				List<ReportElement> toRemove = new List<ReportElement>();
				foreach (ReportElement el in reportQueue) {
					TimeSpan ts = DateTime.Now.Subtract(el.timestamp);
					// Days counts whole days, so a hit expires only once it is at least 24 hours
					// old.
					if (ts.Days > 0) {
						toRemove.Add(el);
					}
				}
				foreach (ReportElement el in toRemove) {
					reportQueue.Remove(el);
				}
				// The pruned queue is written back so that expired hits do not return on the next
				// start.
				serializeToXml ();
			}
		}

		protected void serializeToXml()
		{
			try {
				if (!Directory.Exists(installDir))
				{
					Directory.CreateDirectory(installDir);
				}
				XmlSerializer serializer = new XmlSerializer(typeof(List<ReportElement>));
				
				TextWriter textWriter = new StreamWriter(xmlFile);
				serializer.Serialize(textWriter, reportQueue);
    			textWriter.Close();
			} catch (Exception) {
			}
		}

		protected void deserializeFromXml()
		{
			try {
				if (!Directory.Exists(installDir))
				{
					Directory.CreateDirectory(installDir);
				}

				XmlSerializer deserializer = new XmlSerializer(typeof(List<ReportElement>));
				// A missing or unreadable file leaves an empty queue instead of failing
				// construction.
				using (TextReader textReader = new StreamReader(xmlFile))
					reportQueue = (List<ReportElement>)deserializer.Deserialize(textReader);
			} catch (Exception) {
				reportQueue = new List<ReportElement>();
			}
		}
	}
}
