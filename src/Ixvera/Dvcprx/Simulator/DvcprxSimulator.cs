/*
 * Module answers each lifecycle call by scheduling its work on one active object and returning the
 * task that Schedule gives back. Init builds the panel simulator connection first, then a State
 * that wraps it, then the XML-RPC server that shares that State. Building the connection and the
 * server starts their background threads. Stop shuts down the server and then the connection.
 * Connect, Start, Disconnect and Terminate schedule empty actions.
 */
using System.Threading.Tasks;

using Ixvera.IFace.Pri2;
using Ixvera.Proglibs.AO;

namespace Ixvera.Dvcprx.Simulator
	{
	public class Constants
		{
		public const string sModuleName = "DvcprxSimulator";
		}
	public class Pri2Module : ForwardingModule<Module> {}
	public class Module : ModuleRequest
		{
		/// <summary>
		/// The same active object is handed to the connection, the state and the server, and all
		/// lifecycle work here is scheduled on it.
		/// </summary>
		internal Ixvera.Proglibs.AO.IActiveObject mActiveObject =
				Ixvera.Proglibs.AO.ActiveObjectFactory.CreateActiveObject();

		State mState;
		PanelSimulatorConnection mPanelSimulatorConnection;
		FatXmlRpcServer mXmlRpcServer;

		public override Task Init()
			{
			return mActiveObject.Schedule(() =>
				{
				mPanelSimulatorConnection = new PanelSimulatorConnection(mActiveObject);
				// State needs the connection, so the connection has to be built first.
				mState = new State(mActiveObject, mPanelSimulatorConnection);

				// Constructing the server starts its listener thread at once; there is no separate
				// start call.
				mXmlRpcServer = new FatXmlRpcServer(mActiveObject,mState);
				});
			}

		public override Task Connect()
			{
			// Nothing to do here; only the task for an empty scheduled action is returned.
			return mActiveObject.Schedule(() =>
				{
				}
			);
			}

		public override Task Start()
			{
			return mActiveObject.Schedule(() =>
				{
				}
			);
			}

		public override Task Disconnect()
			{
			return mActiveObject.Schedule(() =>
				{
				}
			);
			}

		/// <summary>
		/// The RPC server and the panel connection thread are stopped here. A Stop before Init
		/// would find a null server.
		/// </summary>
		public override Task Stop()
			{
			return mActiveObject.Schedule(() =>
				{
				// The server is stopped before the connection, so no new soft press can reach the
				// connection while it shuts down.
				mXmlRpcServer.Stop();
				mPanelSimulatorConnection.Stop();
				}
			);
			}

		public override Task Terminate()
			{
			return mActiveObject.Schedule(() =>
				{
				}
			);
			}
		}
	}
