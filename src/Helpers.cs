using System;
using Microsoft.Win32;

namespace Ixledor.Registry
{
	public static class Helpers
	{
		/// <summary>
		/// Reads a string value; null when the key or the value is missing.
		/// </summary>
		public static string ReadString(RegistryKey root, string subKey, string name)
		{
			using (RegistryKey key = root.OpenSubKey(subKey))
			{
				if (key == null)
					return null;
				object value = key.GetValue(name);
				return value == null ? null : value.ToString();
			}
		}

		/// <summary>
		/// Writes a string value, creating the key when it is missing.
		/// </summary>
		public static void WriteString(RegistryKey root, string subKey, string name, string value)
		{
			using (RegistryKey key = root.CreateSubKey(subKey))
			{
				key.SetValue(name, value);
			}
		}
	}
}
