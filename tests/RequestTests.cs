using System;
using System.IO;
using System.Net.Security;
using ReqRespDNClient;
using Xunit;

namespace Tests
{
	public class RequestTests : IClassFixture<MonitoringServiceFixture>
	{
		private readonly MonitoringServiceFixture service;
		private readonly Request request = new Request();
		private string data = "";
		private uint retCode = 0;

		/// <summary>
		/// Host and port are static, so they are set again for each test; the first test changes
		/// them and restores them as it goes.
		/// </summary>
		public RequestTests(MonitoringServiceFixture service)
		{
			this.service = service;
			Request.sHostServer = "http://127.0.0.1";
			Request.sPort = (ushort)service.Port;
		}

		[Fact]
		public void SendRequestWithoutHostPortOrRidRecordsTheError()
		{
			// Each failed call appends one log line ending in SendRequest[caller:rid]: reason, and
			// each call here leaves exactly one setting missing, checked in the order host, port,
			// RID.
			Request.sLogFilePath = Path.GetTempFileName();
			Request.sHostServer = null;
			Assert.False(request.SendRequest(35, "", ref data, ref retCode, false, "test"));
			Request.sHostServer = "http://127.0.0.1";
			Request.sPort = 0;
			Assert.False(request.SendRequest(35, "", ref data, ref retCode, false, "test"));
			Request.sPort = (ushort)service.Port;
			Assert.False(request.SendRequest(0, "", ref data, ref retCode, false, "test"));

			string[] lines = File.ReadAllLines(Request.sLogFilePath);
			Assert.Equal(3, lines.Length);
			Assert.EndsWith("SendRequest[test:35]: Host not set", lines[0]);
			Assert.EndsWith("SendRequest[test:35]: Port not set", lines[1]);
			Assert.EndsWith("SendRequest[test:0]: RID not set", lines[2]);
		}

		[Fact]
		public void SendRequestSplitsCodeAndData()
		{
			// RID 35 makes the service look up the ticket, so the reply RC:0 followed by the
			// ticket's arguments is split into retCode 0 and data.
			Assert.True(request.SendRequest(35, "<DEXID>ok</DEXID>", ref data, ref retCode, false, "test"));
			Assert.Equal(0u, retCode);
			Assert.StartsWith("/TARGET:127.0.0.1 /USER:bob ", data);

			// An unknown ticket still gives true, because the result reflects the exchange; the
			// service's failure code 0x80000000 arrives in retCode, with empty data.
			Assert.True(request.SendRequest(35, "<DEXID>unknown</DEXID>", ref data, ref retCode, false, "test"));
			Assert.Equal(0x80000000u, retCode);
			Assert.Equal("", data);
		}

		[Fact]
		public void ValidateServerCertificatePassesOnlyACertificateWithoutErrors()
		{
			// Only SslPolicyErrors.None passes, while any single error flag or a combination
			// fails; the sender, certificate and chain may be null.
			Assert.True(Request.ValidateServerCertificate(null, null, null, SslPolicyErrors.None));
			Assert.False(Request.ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
			Assert.False(Request.ValidateServerCertificate(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
			Assert.False(Request.ValidateServerCertificate(null, null, null,
				SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch));
		}
	}
}
