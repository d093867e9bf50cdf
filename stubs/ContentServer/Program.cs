// A stand-in for the content server, not the server itself: it answers the calls of the
// CCServerProxies.Remote providers (its content and knowledge-library services) by running them
// on the desktop providers over a library folder of its own.
// Usage: ContentServer <port> <library folder>; it listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using CCServerProxies.Remote;
using CCServerProxies.Security;

namespace ContentServer
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: ContentServer <port> <library folder>");
				return 2;
			}
			CCServerProxies.Desktop.KnowledgeLibraryProvider.LibraryFolder = Path.GetFullPath(args[1]);
			SecurityContext context = new SecurityContext(SecurityContext.AccessOptionEnum.None, "localhost");
			Dictionary<string, object> services = new Dictionary<string, object>();
			services["Content"] = CCServerProxies.Desktop.ContentProvider.Factory(context);
			services["KnowledgeLibrary"] = CCServerProxies.Desktop.KnowledgeLibraryProvider.Factory(context);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
			while (true)
			{
				HttpListenerContext call = listener.GetContext();
				string[] path = call.Request.Url.AbsolutePath.Trim('/').Split('/');
				string reply;
				try
				{
					object service = services[path[0]];
					Type serviceType = service.GetType().GetInterfaces()[0];
					reply = Answer(service, serviceType.GetMethod(path[1]), context, new StreamReader(call.Request.InputStream).ReadToEnd());
					call.Response.StatusCode = 200;
				}
				catch (Exception e)
				{
					if (e is TargetInvocationException)
						e = e.InnerException;
					reply = Protocol.Write("Error", new List<Type> { typeof(string) }, new List<object> { e.GetType().Name + ": " + e.Message });
					call.Response.StatusCode = 500;
				}
				byte[] body = Encoding.UTF8.GetBytes(reply);
				call.Response.ContentType = "text/xml";
				call.Response.OutputStream.Write(body, 0, body.Length);
				call.Response.Close();
			}
		}

		/// <summary>
		/// Decodes the arguments by the method's parameter types, runs it, and encodes the return
		/// value and the out arguments.
		/// </summary>
		private static string Answer(object service, MethodInfo method, SecurityContext context, string body)
		{
			ParameterInfo[] parameters = method.GetParameters();
			List<Type> sentTypes = new List<Type>();
			foreach (ParameterInfo param in parameters)
				if (Protocol.IsSent(param))
					sentTypes.Add(param.ParameterType);
			List<object> sent = Protocol.Read(body, sentTypes);
			object[] args = new object[parameters.Length];
			int next = 0;
			for (int i = 0; i < parameters.Length; i++)
			{
				if (Protocol.IsSent(parameters[i]))
					args[i] = sent[next++];
				else if (parameters[i].ParameterType == typeof(SecurityContext))
					args[i] = context;
				else if (parameters[i].ParameterType == typeof(IntPtr))
					args[i] = IntPtr.Zero;
			}
			object result = method.Invoke(service, args);
			List<object> values = new List<object>();
			if (method.ReturnType != typeof(void))
				values.Add(result);
			for (int i = 0; i < parameters.Length; i++)
				if (parameters[i].IsOut)
					values.Add(args[i]);
			return Protocol.Write("Reply", Protocol.ReplyTypes(method), values);
		}
	}
}
