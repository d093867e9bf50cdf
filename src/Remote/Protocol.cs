using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CCServerProxies.Security;

namespace CCServerProxies.Remote
{
	//Summary
	// The calls to the content server: each is an HTTP POST to
	// http://<RemoteHost>/<service>/<method> whose body holds the arguments, XML-serialized in
	// parameter order (the security context and window handles stay here). The reply holds the
	// return value and then the out arguments, or, with a failure status, the server's error.
	//
	internal static class Protocol
	{
		private static HttpClient m_client = new HttpClient();

		/// <summary>
		/// Whether a parameter travels: the context and window handles are the caller's own.
		/// </summary>
		internal static bool IsSent(ParameterInfo param)
		{
			return !param.IsOut && param.ParameterType != typeof(SecurityContext) && param.ParameterType != typeof(IntPtr);
		}

		/// <summary>
		/// The types of a reply: the return value's, unless void, then the out arguments'.
		/// </summary>
		internal static List<Type> ReplyTypes(MethodInfo method)
		{
			List<Type> types = new List<Type>();
			if (method.ReturnType != typeof(void))
				types.Add(method.ReturnType);
			foreach (ParameterInfo param in method.GetParameters())
				if (param.IsOut)
					types.Add(param.ParameterType.GetElementType());
			return types;
		}

		internal static string Write(string rootName, List<Type> types, List<object> values)
		{
			StringBuilder xml = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(xml))
			{
				writer.WriteStartElement(rootName);
				for (int i = 0; i < types.Count; i++)
					new XmlSerializer(types[i]).Serialize(writer, values[i]);
				writer.WriteEndElement();
			}
			return xml.ToString();
		}

		internal static List<object> Read(string xml, List<Type> types)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			List<object> values = new List<object>();
			int i = 0;
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				if (node is XmlElement)
					values.Add(new XmlSerializer(types[i++]).Deserialize(new XmlNodeReader(node)));
			}
			return values;
		}

		/// <summary>
		/// Calls the method of the service's interface on the server at the context's RemoteHost;
		/// returns the return value (unless void) and the out arguments, in that order.
		/// </summary>
		internal static object[] Call(SecurityContext secCtxt, Type service, string methodName, params object[] args)
		{
			MethodInfo method = service.GetMethod(methodName);
			List<Type> types = new List<Type>();
			foreach (ParameterInfo param in method.GetParameters())
				if (IsSent(param))
					types.Add(param.ParameterType);
			string body = Write("Call", types, new List<object>(args));
			string serviceName = service.Namespace.Substring(service.Namespace.LastIndexOf('.') + 1);
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "http://" + secCtxt.RemoteHost + "/" + serviceName + "/" + methodName);
			request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
			using (HttpResponseMessage response = m_client.Send(request))
			{
				string reply = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
				if (!response.IsSuccessStatusCode)
					throw new Exception("The content server failed " + methodName + ": " + Read(reply, new List<Type> { typeof(string) })[0]);
				return Read(reply, ReplyTypes(method)).ToArray();
			}
		}
	}
}
