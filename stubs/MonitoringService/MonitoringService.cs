// Stand-in for the monitoring service that the probe asks for its logon parameters and reports its
// timings to; the real service can't be had here. It answers POST /SIMPLEREQUEST?RID=N on
// 127.0.0.1 as Request.SendRequest reads it: UTF-16 bodies, and the reply "RC:<code>\n<data>".
// Usage: MonitoringService.exe <port> <tickets file>, a line a ticket: "<ticket> <logon arguments>".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MonitoringService
{
	public class MonitoringService
	{
		private const uint REQUEST_REPORT_COLOGON		= 34;
		private const uint REQUEST_RESOLVE_COTICKETARGS	= 35;
		private const uint E_FAIL						= 0x80000000;

		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", args[0]));
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1:{0}", args[0]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string body = new StreamReader(context.Request.InputStream, new UnicodeEncoding()).ReadToEnd();
				string ticket = Regex.Match(body, "<DEXID>(.*?)</DEXID>").Groups[1].Value;
				uint rc = E_FAIL;
				string data = "";
				uint rid;
				UInt32.TryParse(context.Request.QueryString["RID"], out rid);
				if (context.Request.Url.AbsolutePath != "/SIMPLEREQUEST") rid = 0;
				if (rid == REQUEST_RESOLVE_COTICKETARGS)
				{
					string line = File.ReadLines(args[1]).FirstOrDefault(l => l.Split(' ')[0] == ticket);
					if (line != null)
					{
						rc = 0;
						data = line.Substring(ticket.Length).Trim();
					}
				}
				else if (rid == REQUEST_REPORT_COLOGON)
				{
					Console.WriteLine("{0} {1}", ticket, Regex.Match(body, "<DATA>(.*?)</DATA>").Groups[1].Value);
					rc = 0;
				}
				byte[] reply = new UnicodeEncoding().GetBytes(String.Format("RC:{0}\n{1}", rc, data));
				context.Response.ContentLength64 = reply.Length;
				context.Response.OutputStream.Write(reply, 0, reply.Length);
				context.Response.Close();
			}
		}
	}
}
