// Stand-in for WMI (System.Management), which these Linux machines lack: it answers
// Win32_ComputerSystemProduct with this machine's own UUID, and no other class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementScope
	{
	}

	public class ObjectQuery
	{
		public ObjectQuery(string queryString)
		{
			QueryString = queryString;
		}

		public string QueryString { get; private set; }
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> properties;

		internal ManagementObject(Dictionary<string, object> properties)
		{
			this.properties = properties;
		}

		public object this[string propertyName]
		{
			// An unknown property name throws KeyNotFoundException in this stub, unlike
			// System.Management, which throws ManagementException.
			get { return properties[propertyName]; }
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> rows;

		internal ManagementObjectCollection(List<ManagementObject> rows)
		{
			this.rows = rows;
		}

		public IEnumerator GetEnumerator()
		{
			return rows.GetEnumerator();
		}

		// Holds no native resources here.
		public void Dispose()
		{
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private readonly ObjectQuery query;

		/// <summary>
		/// The scope argument is ignored in this stub, unlike System.Management, which runs the
		/// query in the namespace the scope names.
		/// </summary>
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.query = query;
		}

		public ManagementObjectCollection Get()
		{
			List<ManagementObject> rows = new List<ManagementObject>();
			string[] words = query.QueryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
			if (from >= 0 && from + 1 < words.Length && words[from + 1].Equals("Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
			{
				string uuid = ReadFirst("/sys/class/dmi/id/product_uuid", "/etc/machine-id");
				if (uuid != null)
					rows.Add(new ManagementObject(new Dictionary<string, object> { { "UUID", uuid } }));
			}
			return new ManagementObjectCollection(rows);
		}

		// Holds no native resources here.
		public void Dispose()
		{
		}

		private static string ReadFirst(params string[] paths)
		{
			foreach (string path in paths)
			{
				try
				{
					return File.ReadAllText(path).Trim();
				}
				catch (Exception)
				{
				}
			}
			return null;
		}
	}
}
