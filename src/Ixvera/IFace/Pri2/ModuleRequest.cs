using System.Threading.Tasks;

namespace Ixvera.IFace.Pri2
	{
	/// <summary>
	/// The calls a PRI2 host makes on a module: Init, Connect, Start, then Stop, Disconnect,
	/// Terminate.
	/// </summary>
	public abstract class ModuleRequest
		{
		public abstract Task Init();
		public abstract Task Connect();
		public abstract Task Start();
		public abstract Task Disconnect();
		public abstract Task Stop();
		public abstract Task Terminate();
		}
	}
