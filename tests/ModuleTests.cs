/*
 * Drives one Pri2Module per test through the host's Init, Connect, Start and, in Dispose, Stop,
 * Disconnect, Terminate calls, then exercises its XML-RPC port 8001 and its panel port 44953.
 * Every console write goes into one shared StringWriter, so a test can wait for trace text that
 * the module writes after the test began. Answers are checked as raw XML fragments: values, empty
 * strings and fault codes. One test covers the active object's ordering and fault handling on its
 * own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Ixvera.Dvcprx.Simulator;
using Ixvera.Proglibs.AO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dvcprx.Tests
	{
	/// <summary>
	/// Each test drives its own Pri2Module as a host does, over the fixed ports 8001 and 44953. No
	/// client connects before the ports listen: Mono's HttpListener fails on a connection that
	/// arrives while it starts.
	/// </summary>
	public class ModuleTests : IDisposable
		{
		/// <summary>
		/// Collects all console output for the test run; Trace reads it under a lock on sConsole.
		/// </summary>
		static readonly StringWriter sTrace = new StringWriter();
		static readonly TextWriter sConsole = TextWriter.Synchronized(sTrace);

		readonly Pri2Module mModule = new Pri2Module();
		/// <summary>
		/// Trace length when this test began, so Traced ignores lines left by earlier tests.
		/// </summary>
		readonly int mTraceStart;
		/// <summary>
		/// Set by a test that has already stopped the module, so Dispose skips a second Stop.
		/// </summary>
		bool mStopped;

		static ModuleTests()
			{
			Console.SetOut(sConsole);
			}

		public ModuleTests()
			{
			mTraceStart = Trace().Length;
			mModule.Init().Wait();
			mModule.Connect().Wait();
			mModule.Start().Wait();
			// Polls the OS listener table instead of connecting, so no client arrives while the
			// listeners start.
			Assert.True(WaitUntil(() => Listening(8001) && Listening(44953)));
			}

		public void Dispose()
			{
			if (!mStopped)
				mModule.Stop().Wait();
			mModule.Disconnect().Wait();
			mModule.Terminate().Wait();
			}

		static string Trace()
			{
			lock (sConsole)
				return sTrace.ToString();
			}

		bool Traced(string text)
			{
			return WaitUntil(() => Trace().IndexOf(text, mTraceStart) >= 0);
			}

		/// <summary>
		/// Tries up to 100 times, 50 ms apart, so it gives up after about 5 s and returns false.
		/// </summary>
		static bool WaitUntil(Func<bool> condition)
			{
			for (int i = 0; i < 100; i++)
				{
				if (condition())
					return true;
				Thread.Sleep(50);
				}
			return false;
			}

		static bool Listening(int port)
			{
			return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
			}

		/// <summary>
		/// Makes a real connection attempt and reports a refusal as false; used only after Stop.
		/// </summary>
		static bool Accepts(int port)
			{
			try
				{
				new TcpClient("127.0.0.1", port).Close();
				return true;
				}
			catch (SocketException)
				{
				return false;
				}
			}

		static string Post(string body)
			{
			using (var client = new WebClient())
				return client.UploadString("http://127.0.0.1:8001/", body);
			}

		/// <summary>
		/// Inserts each value inside value tags without escaping, so a caller passes either typed
		/// XML such as &lt;i4&gt;1&lt;/i4&gt; or bare text for a string.
		/// </summary>
		static string Call(string method, params string[] values)
			{
			return Post("<methodCall><methodName>" + method + "</methodName><params>"
					+ string.Concat(values.Select(v => "<param><value>" + v + "</value></param>")) + "</params></methodCall>");
			}

		/// <summary>
		/// An empty string result, which setters and soft presses answer with.
		/// </summary>
		const string Empty = "<string></string>";

		[Fact]
		public void QueriesAnswerTheirValues()
			{
			Assert.Contains("<i4>47</i4>", Call("getPageCounter"));
			Assert.Contains("<string>467</string>", Call("prn_GetCounter"));
			}

		[Fact]
		public void SettersAnswerEmptyAndConvertTheirParameters()
			{
			Assert.Contains(Empty, Call("setTonerLevel",
					"<array><data><value>black</value><value><string>cyan</string></value></data></array>",
					"<array><data><value><i4>80</i4></value><value><int>20</int></value></data></array>"));
			Assert.Contains(Empty, Call("prn_SetDfdError", "<boolean>1</boolean>", "51002-100"));

			Assert.Contains(Empty, Call("applyConfiguration",
					"<array><data><value>[PRINTER]</value><value>Engines=x</value></data></array>"));
			Assert.True(Traced("applyConfiguration [PRINTER]"));
			Assert.True(Traced("applyConfiguration Engines=x"));
			}

		[Fact]
		public void RequestErrorsAnswerFaults()
			{
			Assert.Contains("<int>-32601</int>", Call("noSuchMethod"));
			Assert.Contains("<int>-32602</int>", Call("getPageCounter", "<i4>1</i4>"));
			Assert.Contains("<int>-32602</int>", Call("closeTray", "<string>1</string>"));
			Assert.Contains("<int>-32602</int>", Call("closeTray", "<i4>one</i4>"));
			Assert.Contains("<int>-32602</int>", Call("sendDfdErrorLocation", "<boolean>2</boolean>"));
			// A well-formed document that is not a methodCall gives -32600, while truncated XML
			// fails to parse and gives -32700.
			Assert.Contains("<int>-32600</int>", Post("<methodResponse/>"));
			Assert.Contains("<int>-32700</int>", Post("<methodCall>"));
			}

		[Fact]
		public void SoftPressSendsSoftOnOffRequestToThePanel()
			{
			using (TcpClient panel = new TcpClient("127.0.0.1", 44953))
				{
				Assert.True(Traced("Client connected"));
				panel.ReceiveTimeout = 5000;
				foreach (string method in new[] { "SetSoftPressed", "prn_SetSoftPressed" })
					{
					Assert.Contains(Empty, Call(method));
					byte[] message = new byte[4];
					// Each of the two method names must deliver one 4-byte message 3,0,0,0 to the
					// connected panel.
					Assert.Equal(4, panel.GetStream().Read(message, 0, 4));
					Assert.Equal(new byte[] { 3, 0, 0, 0 }, message);
					}
				}
			}

		[Fact]
		public void SoftPressWithoutPanelAnswersEmpty()
			{
			Assert.Contains(Empty, Call("SetSoftPressed"));
			}

		[Fact]
		public void PanelMessagesAreTraced()
			{
			using (TcpClient panel = new TcpClient("127.0.0.1", 44953))
				{
				// Sends the int 3 in BitConverter's byte order, which the module must trace as a
				// button press.
				panel.GetStream().Write(BitConverter.GetBytes(3), 0, 4);
				Assert.True(Traced("Button pressed"));
				}
			Assert.True(Traced("Disconnected"));
			}

		[Fact]
		public async Task StopClosesBothPorts()
			{
			using (TcpClient panel = new TcpClient("127.0.0.1", 44953))
				{
				Assert.True(Traced("Client connected"));
				// Stops while a panel client is still connected, and then both ports must refuse
				// connections.
				await mModule.Stop();
				mStopped = true;
				Assert.False(Accepts(8001));
				Assert.False(Accepts(44953));
				}
			}

		[Fact]
		public async Task ActiveObjectFaultsTheTaskOfAThrowingActionAndGoesOn()
			{
			IActiveObject activeObject = ActiveObjectFactory.CreateActiveObject();
			string order = "";
			// The first action throws; its Task must fault while the worker still runs the second,
			// giving "ab".
			Task failed = activeObject.Schedule(() => { order += "a"; throw new InvalidOperationException(); });
			Task next = activeObject.Schedule(() => { order += "b"; });

			await Assert.ThrowsAsync<InvalidOperationException>(() => failed);
			await next;
			Assert.Equal("ab", order);
			}
		}
	}
