/*
 * On a background thread, accepts one TCP client on port 44953 on every interface and reads 4-byte
 * integers from it until the peer closes. The client reference lives in an Inner created through
 * the active object. It is set and cleared only by scheduled actions, so ReportSoftOnOffRequest,
 * which writes the integer 3 to that client, sees it on the active object's side. After the first
 * client goes away, the listener is stopped and no further client is accepted.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Ixvera.Proglibs.AO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Dvcprx.Simulator
	{
	class PanelSimulatorConnection
		{
		IActiveObject mActiveObject;
		readonly Thread mThread;
		//	Create a listener
		readonly TcpListener mListener = new TcpListener(IPAddress.Any, PANEL_SIMULATOR_PMP_PORT);

		/// <summary>
		/// Runs on the active object. Closing the listener and the client ends a blocked accept or
		/// read, which an abort alone need not interrupt.
		/// </summary>
		public void Stop()
			{
			mListener.Stop();
			if (mInner.Value.mClient != null)
				mInner.Value.mClient.Close();
			mThread.Abort();
			mThread.Join();
			}

		const int PANEL_SIMULATOR_PMP_PORT = 44953;

		class Inner
			{
			internal TcpClient mClient = null;
			}
		/// <summary>
		/// Holds the connected client. It is accessed inside scheduled actions, and by Stop, which
		/// also runs on the active object.
		/// </summary>
		IInner<Inner> mInner;

		public PanelSimulatorConnection(IActiveObject ActiveObject)
			{
			Dus.Trace2(System.Net.IPAddress.Any.ToString() + ":" + PANEL_SIMULATOR_PMP_PORT);

			mActiveObject = ActiveObject;
			mInner = mActiveObject.CreateInner<Inner>(new Inner());

			mThread = new Thread(() =>
				{
				// The listener is started on the worker thread, not in the constructor.
				mListener.Start();

				TcpClient client = null;
				try
					{
					//	Let's wait for the connection!
					client = mListener.AcceptTcpClient();
					// The client is published through the active object so that
					// ReportSoftOnOffRequest can write to it.
					mActiveObject.Schedule(() =>
						{
						Dus.Trace2("Client connected");
						mInner.Value.mClient = client;
						});

					NetworkStream ns = client.GetStream();
					int bytesRead;
					do
						{
						byte[] message = new byte[4];
						// Read can return fewer than 4 bytes; the fresh buffer leaves the rest as
						// zero. At end of stream it returns 0, so job decodes as 0 and is traced
						// once more before the loop ends.
						bytesRead = ns.Read(message, 0, 4);

						// BitConverter uses machine byte order: on a little-endian host, the bytes
						// 03 00 00 00 give 3.
						int job = BitConverter.ToInt32(message, 0);
						Dus.Trace2(job.ToString());

						//	PANEL_SIMULATOR_REPORT_SOFT_PRESSED 	0x0001
						//	PANEL_SIMULATOR_REPORT_HARD_PRESSED 	0x0002
						//	PANEL_SIMULATOR_REPORT_SOFT_ON_OFF	0x0003
						//	PANEL_SIMULATOR_REPORT_HARD_ON_OFF	0x0004

						if (job == REPORT_SOFT_ON_OFF_REQUEST)
							{
							Dus.Trace2("Button pressed");

							mActiveObject.Schedule(() =>
								{
								});
							}
						}
					while (bytesRead != 0);

					Dus.Trace1("Disconnected");
					client.Close();
					}
				catch (System.Exception e)
					{
					Dus.Trace1(e.Message);
					}
				finally
					{
					// Stopping the listener here means only one client is ever served.
					mListener.Stop();
					if (client != null)
						{
						client.Close();
						mActiveObject.Schedule(() =>
							{
							// Clearing the field makes later ReportSoftOnOffRequest calls skip the
							// write.
							mInner.Value.mClient = null;
							});
						}
					}
				});

			mThread.Start();
			}

		const int REPORT_SOFT_ON_OFF_REQUEST = 0x00000003;

		public void ReportSoftOnOffRequest()
			{
			mActiveObject.Schedule(() =>
				{
				if (mInner.Value.mClient != null)
					{
					Dus.Trace1();

					// Sends 3 as four bytes in machine order, the same layout the reader decodes.
					mInner.Value.mClient.GetStream()
						.Write(BitConverter.GetBytes(REPORT_SOFT_ON_OFF_REQUEST), 0, 4);
					}
				});
			}
		}
	}
