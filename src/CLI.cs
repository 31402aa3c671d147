using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ixledor.Analytics
{
	class CLI
	{
		public static void Run(string[] args)
		{
			// With no arguments, or an unknown first word, nothing happens.
			if( args.Length < 1 )
				return;

			switch( args[0] ){

				case "daemon":
				
					// spawn ourselves as a new process
					var psi = new ProcessStartInfo() {
						FileName = Assembly.GetExecutingAssembly().Location,
						// Each argument is quoted, with its quotes and the backslashes before them escaped,
						// so that one with spaces reaches the child whole.
						Arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""), 1, args.Length - 1),
						CreateNoWindow = true,
						UseShellExecute = false,
			    };
					// The child receives args from index 1 on, so "daemon event a b c" runs "event
					// a b c" in a new windowless process and this one returns at once.
					Process.Start(psi);
					break;
				
				case "navigation":					
					if( args.Length < 4 )
						return;
	
					// args[1] is passed both as the reporter's browser name and as the section.
					Reporter.GetDefaultReporter(args[1]).ReportNavigation(args[1], args[2], args[3]);
					break;
					
				case "event":
					if( args.Length < 4 )
						return;

					Reporter.GetDefaultReporter(args[1]).ReportEvent(args[1], args[2], args[3]);
					break;

				case "variable":
					if( args.Length < 4 )
						return;

					Reporter.GetDefaultReporter(args[1]).ReportVariable(args[1], args[2], args[3]);
					break;
			}
		}
		
		static void Main(string[] args)
		{
			// An opted-out machine prints DONOTTRACK and sends nothing, whatever the command.
			if( Reporter.DoNotTrack() ){
				Console.WriteLine("DONOTTRACK");
				return;
			}

			Run(args);
		}
	}
}
