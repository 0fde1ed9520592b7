/*
 * Writes a line of three dots to the console each time Alive is called.
 */
using System;


namespace kl_export_the.Utility
{
	internal class KeepAlive
	{
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Performance", "CA1822:MarkMembersAsStatic" )]
		public static void Alive()
		{
			Console.WriteLine("...");
		}
	}
}
