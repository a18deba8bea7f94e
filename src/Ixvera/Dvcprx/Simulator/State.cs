/*
 * Forwards a soft press to the panel connection as a soft on/off request. Its per-instance data
 * lives in an Inner created through the active object.
 */
using System.Timers;

using Ixvera.Proglibs.AO;

namespace Ixvera.Dvcprx.Simulator
	{
	class State
		{
		IActiveObject mActiveObject;
		PanelSimulatorConnection mPanelSimulatorConnection;

		class Inner
			{
			internal Timer mOnTimer;
			internal bool mOn = false;
			internal bool mShutdown = false;
			}
		IInner<Inner> mInner;
		Inner InnerData { get { return mInner.Value; } }

		internal State(IActiveObject ActiveObject, PanelSimulatorConnection panelSimulatorConnection)
			{
			mActiveObject = ActiveObject;
			mPanelSimulatorConnection = panelSimulatorConnection;

			mInner = mActiveObject.CreateInner<Inner>(new Inner());
			}

		internal void SoftPressed()
			{
			// Only queues the report; the write to the panel client happens later on the active
			// object.
			mPanelSimulatorConnection.ReportSoftOnOffRequest();
			}
		}
	}
