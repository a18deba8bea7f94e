/*
 * Serves XML-RPC over HTTP on a background thread that listens on loopback port 8001. Each request
 * is handed to ProcessRequest from XmlRpcListenerService, which calls the matching [XmlRpcMethod]
 * member. Most methods only accept the call, possibly trace it, and return an empty or fixed
 * string. The soft-press methods are the ones that act: they schedule State.SoftPressed on the
 * active object instead of touching State on the listener thread. Stop clears the loop flag,
 * aborts the listener to unblock the waiting thread, then aborts and joins that thread.
 */
using System;
using System.Net;
using System.Threading;
using CookComputing.XmlRpc;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Dvcprx.Simulator
	{
	public class FatXmlRpcServer :
		XmlRpcListenerService
		{
		/// <summary>
		/// Shared with Module and State; all work on State is scheduled through it.
		/// </summary>
		Ixvera.Proglibs.AO.IActiveObject mActiveObject;
		State mState;

		/// <summary>
		/// Runs DoCommand and is started by the constructor.
		/// </summary>
		Thread mThread;
		/// <summary>
		/// Loop condition for DoCommand, cleared by Stop from another thread.
		/// </summary>
		bool mContinue = true;
		/// <summary>
		/// Created and nulled by the listener thread; Stop reads it only to abort a listener that
		/// is still open.
		/// </summary>
		HttpListener mListener;

		internal FatXmlRpcServer(
				Ixvera.Proglibs.AO.IActiveObject activeObject,
				State state)
			{
			mActiveObject = activeObject;
			mState = state;

			mThread = new Thread(DoCommand);
			mThread.Start();
			}

		//
		//================================
		//

		public void Stop()
			{
			Dus.Trace1();

			// Clearing the flag first means that once GetContext returns, the loop does not wait
			// for another request.
			mContinue = false;

			try
				{
				// Aborting makes the blocked GetContext throw, so DoCommand leaves through its
				// catch and finally.
				if (mListener != null)
					mListener.Abort();

				if (mThread != null)
					{
					mThread.Abort();
					// Join waits until DoCommand's finally has closed the listener.
					mThread.Join();
					}
				}
			catch (Exception e)
				{
				// Any exception from aborting or joining is only traced, not rethrown.
				Dus.Trace1(e.ToString());
				}

			Dus.Trace2();
			}

		//
		//================================
		//

		[XmlRpcMethod]
		public string SetSoftPressed()
			{
			Dus.Trace1();

			// The request returns right away; it does not wait for the scheduled soft press to
			// run.
			mActiveObject.Schedule(() =>
				{
				mState.SoftPressed();
				});

			return "";
			}

		/// <summary>
		/// Like most methods below, this traces the call, ignores its arguments and returns an
		/// empty string without changing any state.
		/// </summary>
		[XmlRpcMethod]
		public string setFillLevel(string finisher, string tray, int level)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string sendDfdErrorLocation(bool enabled)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public int getPageCounter()
			{
			Dus.Trace1();
			// A fixed counter value; nothing here updates it.
			return 47;
			}

		[XmlRpcMethod]
		public string cleanup()
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string activateApvWriter()
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string deactivateApvWriter()
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string writeApvFile()
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string applyConfiguration(string[] configuration)
			{
			Dus.Trace1();

			// Each configuration entry is traced on its own; the array is not kept.
			foreach (var element in configuration)
				{
				Dus.Trace1(element);
				}

			return "";
			}

		[XmlRpcMethod]
		public string setDieset(string die)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setTonerLevel(string[] TonerMap, int[] FillMap)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setTonerBoxPresent(bool present)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setTonerBoxState(string state)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setStapleLevel(string level)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setStapleAlarm(string alarm)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setSaddleLevel(string level)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setSaddleAlarm(string alarm)
			{
			Dus.Trace1();
			return "";
			}
		[XmlRpcMethod]
		public string setGlueLevel(string level)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setEngineJamLocations(int[] locations)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setEngineCoverLocations(int[] locations)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setErrorCode(int suid, int errCode, int errDcode)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setPunchWasteLevel(string level)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setExternalPunchWasteLevel(string level)
			{
			Dus.Trace1();
			return "";
			}


		[XmlRpcMethod]
		public string setTrimmerWasteLevel(string trimmer, string level)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string setInputTrayPercentage(string tray, int min_x, int min_z, int percentage)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string getInputTrays()
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string getInputTrayName(string inputTray)
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string getInputDecks()
			{
			Dus.Trace1();
			return "";
			}

		[XmlRpcMethod]
		public string closeTray(int trayId)
			{
			Dus.Trace1();
			return "";
			}


		//=====================================
		//
		//      Sunglow panel methods
		//
		//=====================================
		[XmlRpcMethod]
		public string prn_GetBitmapCounters()	{return "47";}

		
		/// <summary>
		/// The prn_ methods below do not trace. Except for prn_SetSoftPressed, they return a fixed
		/// string without touching state.
		/// </summary>
		[XmlRpcMethod]
		public string prn_SetSafetyMode(bool on)	{return "";}

		
		/// <summary>
		/// Same behaviour as SetSoftPressed, offered under the prn_ name.
		/// </summary>
		[XmlRpcMethod]
		public string prn_SetSoftPressed()
			{
			Dus.Trace1();

			mActiveObject.Schedule(() =>
				{
				mState.SoftPressed();
				});

			return "";
			}


		[XmlRpcMethod]
		public string prn_SetPaper(int tray, int min_x, int max_x,
			int min_z, int max_z, int percentage) { return "";}

		
		[XmlRpcMethod]public string prn_CloseTray(int inputTray) { return "";}

		
		[XmlRpcMethod]
		public string prn_SetFinisherOutputIsFull(
			string finisherOutput, bool isFull, int printable_pages) {return "";}

		
		[XmlRpcMethod]
		public string prn_SetDfdError(bool enabled, string errorId){return "";}

		
		[XmlRpcMethod]
		public string prn_SetWarning(string warningMri) { return "";}

		
		[XmlRpcMethod]
		public string prn_startAPVLogging(string apvFile) { return "";}

		
		[XmlRpcMethod]
		public string prn_stopAPVLogging()	{ return "";}

		
		[XmlRpcMethod]
		public string prn_writeAPVFile()	{ return "";}

		
		/// <summary>
		/// A fixed "467", unrelated to getPageCounter's 47; prn_SetCounter does not change it.
		/// </summary>
		[XmlRpcMethod]
		public string prn_GetCounter() { return "467";}

		
		/// <summary>
		/// The value is discarded, so prn_GetCounter still returns "467" afterwards.
		/// </summary>
		[XmlRpcMethod]
		public string prn_SetCounter(int counter) { return "";}

		
		[XmlRpcMethod]
		public string prn_isPaperSupported(
			string inputTray, int width, int height, string orientation) { return "";}

		
		[XmlRpcMethod]
		public string prn_isErrorSupported(string errorID) { return "";}

		
		[XmlRpcMethod]
		public string prn_SetError(string error)	{ return "";}

		
		[XmlRpcMethod]
		public string prn_SetErrorLocation(string location) { return "";}

		
		[XmlRpcMethod]
		public string prn_ResetErrorLocation(string location) { return "";}

		
		[XmlRpcMethod]
		public string prn_SetIsMaxAmountActive(string device, string isActive)
			{ return "";}

		
		[XmlRpcMethod]
		public string prn_SetMaxAmount(string device, string amount)	{ return "";}

		[XmlRpcMethod]
		public string prn_applyConfiguration(string[] configuration) { return "";}

		//=====================================
		[XmlRpcMethod]
		public string prn_setTonerLevel(string tonerName, string tonerLevel) {return "";} 

		//=====================================
		
		[XmlRpcMethod]
		public string prn_setCcdCredits(string credits) {return "";}  

		/// <summary>
		/// Returns an empty string; prn_setCcdCredits stores nothing for it to return.
		/// </summary>
		[XmlRpcMethod]
		public string getprn_CcdCredits() {return "";}
		  
		[XmlRpcMethod]
		public string prn_setTrimmrWasteLevel(string trimmer, string level){return "";}
		 
		
		[XmlRpcMethod]
		public string prn_setInkStatus(string ink, string percentage, string amount, string status, string canStatus) {return "";} 

		
		[XmlRpcMethod]
		public string prn_setLiquidStatus(string liquids, string percentage, string amount, string status, string canStatus) {return "";} 

		
		[XmlRpcMethod]
		public string prn_setTissueStatus(string tissue, string percentage, string amount, string status, string canStatus){return "";}

		[XmlRpcMethod]
		public string prn_setWasteStatus(string waste, string percentage, string amount, string status, string canStatus){return "";}
		
		//=====================================
		//      Sunglow scanner methods
		//=====================================
		[XmlRpcMethod]
		public string scn_startAPVLogging(string apvfile)	{ return "";}

		
		/// <summary>
		/// The scanner and ADF methods from here on are stubs that neither trace nor keep their
		/// arguments.
		/// </summary>
		[XmlRpcMethod]
		public string scn_stopAPVLogging()	{ return "";}

		
		[XmlRpcMethod]
		public string scn_writeAPVFile()	{ return "";}

		
		[XmlRpcMethod]
		public string SetAdf(string nofSheets,string media, string orientation){return "";}

		
		[XmlRpcMethod]
		public string SetAdfMixed(string nofSheets, string media, string mixedMedia){return "";}

		
		[XmlRpcMethod]
		public string AddToAdf(string media, string feedEdge, string nofSheets){return "";}

		
		[XmlRpcMethod]
		public string EmptyAdf(){return "";}

		
		[XmlRpcMethod]
		public string PutOnGlassPlaten(string media, string feedEdge){return "";}


		//================================
		//

		void DoCommand()
			{
			Dus.Trace1();

			mContinue = true;
			mListener = new HttpListener();

			try
				{
				mListener.Prefixes.Add("http://127.0.0.1:8001/");
				mListener.Start();

				while (mContinue)
					{
					// GetContext blocks until a request arrives. Requests are served one at a time
					// on this thread, so a slow method delays the next one.
					HttpListenerContext context =mListener.GetContext();
					// ProcessRequest parses the XML-RPC call, invokes the matching method by
					// reflection and writes the response.
					ProcessRequest(context);
					}
				}
			catch (Exception e)
				{
				// A failed Start, for example when the port is taken, and the abort from Stop both
				// end here; the thread then finishes.
				Dus.Trace1(e.ToString());
				}
			finally
				{
				// Nulling the field tells Stop that the listener is already closed.
				mListener.Close();
				mListener = null;
				}

			Dus.Trace1();
			}
		}
	}
