using System;

namespace BuildProps
{
	static class Props
	{
		// The version that the build file gives the assembly.
		public static readonly string FullVersionStr = typeof(Props).Assembly.GetName().Version.ToString();
	}
}
