using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Ixvera.Proglibs.Dus
	{
	/// <summary>
	/// Writes trace lines to the console: the level, the module, the calling class and method,
	/// then the message. The class is taken from the caller's file name.
	/// </summary>
	public static class Dus
		{
		public static void Trace1(string message = "",
				[CallerFilePath] string file = "", [CallerMemberName] string method = "")
			{
			Write(1, message, file, method);
			}

		public static void Trace2(string message = "",
				[CallerFilePath] string file = "", [CallerMemberName] string method = "")
			{
			Write(2, message, file, method);
			}

		static void Write(int level, string message, string file, string method)
			{
			Console.WriteLine("{0} {1} {2}.{3} {4}", level, Defines.ModuleName,
					Path.GetFileNameWithoutExtension(file), method, message);
			}
		}
	}
