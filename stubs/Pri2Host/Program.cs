// Stand-in for the PRI2 host: it loads the DVCPRX module, starts it, and stops it when Enter is
// pressed or the input ends.
using System;
using System.Threading.Tasks;

using Ixvera.Dvcprx.Simulator;

namespace Pri2Host
	{
	static class Program
		{
		static async Task Main()
			{
			var module = new Pri2Module();
			await module.Init();
			await module.Connect();
			await module.Start();

			Console.WriteLine("DVCPRX runs: XML-RPC on 127.0.0.1:8001, panel on port 44953. Enter stops it.");
			Console.ReadLine();

			await module.Stop();
			await module.Disconnect();
			await module.Terminate();
			}
		}
	}
