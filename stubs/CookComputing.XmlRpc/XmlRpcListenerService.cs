// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), which no registry here serves: only the
// members that the module calls, written from the XML-RPC specification. Fault codes follow the
// XML-RPC fault code interoperability proposal.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
	{
	/// <summary>
	/// Marks a public method of an XmlRpcListenerService as callable under its own name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class XmlRpcMethodAttribute : Attribute
		{
		}

	public abstract class XmlRpcListenerService
		{
		class FaultException : Exception
			{
			internal readonly int mCode;
			internal FaultException(int code, string message) : base(message) { mCode = code; }
			}

		/// <summary>
		/// Answers one POSTed methodCall with a methodResponse, a fault where the call fails, and
		/// closes the response.
		/// </summary>
		public void ProcessRequest(HttpListenerContext context)
			{
			XElement answer;
			try
				{
				object result = Invoke(XDocument.Load(context.Request.InputStream).Root);
				answer = new XElement("params", new XElement("param", new XElement("value",
						new XElement(result is int ? "i4" : "string", result))));
				}
			catch (FaultException e)
				{
				answer = Fault(e.mCode, e.Message);
				}
			catch (TargetInvocationException e)
				{
				answer = Fault(-32500, e.InnerException.Message);
				}
			catch (Exception e)
				{
				answer = Fault(-32700, e.Message);
				}

			byte[] body = Encoding.UTF8.GetBytes(new XElement("methodResponse", answer).ToString());
			context.Response.ContentType = "text/xml";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
			}

		static XElement Fault(int code, string message)
			{
			return new XElement("fault", new XElement("value", new XElement("struct",
					new XElement("member", new XElement("name", "faultCode"),
						new XElement("value", new XElement("int", code))),
					new XElement("member", new XElement("name", "faultString"),
						new XElement("value", new XElement("string", message))))));
			}

		object Invoke(XElement call)
			{
			if (call.Name != "methodCall" || call.Element("methodName") == null)
				throw new FaultException(-32600, "The request is not a methodCall");

			string name = call.Element("methodName").Value.Trim();
			MethodInfo method = GetType().GetMethods().FirstOrDefault(
					m => m.Name == name && m.IsDefined(typeof(XmlRpcMethodAttribute), true));
			if (method == null)
				throw new FaultException(-32601, "Unknown method " + name);

			XElement[] values = call.Elements("params").Elements("param").Elements("value").ToArray();
			ParameterInfo[] parameters = method.GetParameters();
			if (values.Length != parameters.Length)
				throw new FaultException(-32602, name + " takes " + parameters.Length + " parameters");

			object[] arguments = new object[values.Length];
			for (int i = 0; i < values.Length; i++)
				arguments[i] = Convert(values[i], parameters[i].ParameterType, name);

			return method.Invoke(this, arguments);
			}

		/// <summary>
		/// A value with bare text is a string; int comes from i4 or int, bool from boolean 0 or 1,
		/// and an array from its data.
		/// </summary>
		static object Convert(XElement value, Type type, string name)
			{
			XElement typed = value.Elements().FirstOrDefault();
			string kind = typed == null ? "string" : typed.Name.LocalName;
			string text = typed == null ? value.Value : typed.Value;
			int number;

			if (type == typeof(string) && kind == "string")
				return text;
			if (type == typeof(int) && (kind == "i4" || kind == "int") && int.TryParse(text.Trim(), out number))
				return number;
			if (type == typeof(bool) && kind == "boolean" && (text.Trim() == "0" || text.Trim() == "1"))
				return text.Trim() == "1";
			if (type.IsArray && kind == "array")
				{
				XElement[] items = typed.Elements("data").Elements("value").ToArray();
				Array array = Array.CreateInstance(type.GetElementType(), items.Length);
				for (int i = 0; i < items.Length; i++)
					array.SetValue(Convert(items[i], type.GetElementType(), name), i);
				return array;
				}

			throw new FaultException(-32602, name + " expects " + type.Name + ", not " + kind);
			}
		}
	}
