using System.Threading.Tasks;

using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Pri2
	{
	/// <summary>
	/// Creates one T and forwards each call to it, so that a host can create a non-generic
	/// subclass.
	/// </summary>
	public class ForwardingModule<T> : ModuleRequest where T : ModuleRequest, new()
		{
		readonly T mModule = new T();

		public override Task Init()
			{
			Dus.Trace2();
			return mModule.Init();
			}

		public override Task Connect()
			{
			Dus.Trace2();
			return mModule.Connect();
			}

		public override Task Start()
			{
			Dus.Trace2();
			return mModule.Start();
			}

		public override Task Disconnect()
			{
			Dus.Trace2();
			return mModule.Disconnect();
			}

		public override Task Stop()
			{
			Dus.Trace2();
			return mModule.Stop();
			}

		public override Task Terminate()
			{
			Dus.Trace2();
			return mModule.Terminate();
			}
		}
	}
