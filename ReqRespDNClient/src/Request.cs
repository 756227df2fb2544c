/*
 * Sends a text payload to an HTTP server as a POST and parses a reply that starts with "RC:", a
 * numeric return code, a newline and the data. Host and port are static and shared by every
 * Request instance, while bForceASCII chooses the payload encoding per instance. Errors along the
 * way go through RecordErrMsg, as does the first unhandled exception once EnableExceptionHandling
 * has hooked the process-wide handlers. RecordErrMsg prints to the console and appends a line to
 * the file named by sLogFilePath. sHostServer and sPort must be set before SendRequest is called,
 * or it fails without contacting the server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ReqRespDNClient
{
    public class Request
    {
        /// <summary>
        /// Null or empty turns off file logging; RecordErrMsg strips surrounding double quotes from
        /// this value and stores the result back here.
        /// </summary>
        public static string sLogFilePath = null;
        public static string sHostServer = "127.0.0.1";
        /// <summary>
        /// Zero means unset and makes SendRequest fail at once.
        /// </summary>
        public static ushort sPort = 0;
        public bool bForceASCII = false;
        /// <summary>
        /// Shared by both handlers, so only the first exception that reaches either of them is
        /// logged; later ones just exit.
        /// </summary>
        private static bool bFirstException = true;

        public static void EnableExceptionHandling()
        {

            // Add the event handlers for handling unhandled and UI thread exceptions.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(ThreadExceptionHandler);
            // CatchException sends Windows Forms UI thread exceptions to ThreadExceptionHandler
            // instead of the default dialog. Windows Forms requires this call before any control
            // is created, so EnableExceptionHandling belongs at startup.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }

        // Handle the UI thread exceptions by logging the first one and terminating the application.
        private static void ThreadExceptionHandler(object sender, System.Threading.ThreadExceptionEventArgs t)
        {
            if (bFirstException)
            {
                bFirstException = false;
                try
                {
                    // A failure while logging is swallowed so the process still reaches
                    // Environment.Exit.
                    RecordErrMsg("ThreadExceptionHandler", t.Exception.ToString());
                }
                catch (Exception exc)
                {
                }
            }

            // Exit code 4 marks a UI thread exception; 5 below marks any other unhandled
            // exception.
            Environment.Exit(4);
        }

        // Handle unhandled exceptions by logging the first one and terminating the application.
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (bFirstException)
            {
                bFirstException = false;
                try
                {
                    RecordErrMsg("CurrentDomain_UnhandledException", e.ExceptionObject.ToString());
                }
                catch (Exception exc)
                {
                }
            }

            Environment.Exit(5);
        }


        public bool SendRequest(uint requestID, string xmlPayload, ref string returnedData, ref uint retCode, bool bRetryOnError, string caller)
        {
            // UInt32.MaxValue stays the result whenever no "RC:" line is parsed.
            retCode = UInt32.MaxValue;
            // Rejects null, empty and one-character hosts.
            if (sHostServer == null || sHostServer.Length < 2)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]",caller, requestID), "Host not set");
                return false;
            }

            if (sPort == 0 || sPort > UInt16.MaxValue)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]",caller, requestID), "Port not set");
                return false;
            }

            if (requestID == 0)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]",caller, requestID), "RID not set");
                return false;
            }

            // These ServicePointManager settings are process-wide, so each call also applies them
            // to every other web request the process makes.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            int n = 0;
            // Runs once, or twice when bRetryOnError is set. After the first attempt the condition
            // sees n=0, which is true and makes n 1; after the second it sees n=1, which is false.
            // A parsed reply returns from inside the loop, while an unrecognized reply, a bad code
            // or any exception falls through to the condition.
            do
            {
                if (n != 0)
                {
                    RecordErrMsg(String.Format("SendRequest[{0}:{1}]",caller, requestID), "Retrying previous failed call");
                }
                try
                {
                    string url = String.Format("{0}:{1}/SIMPLEREQUEST?RID={2}", sHostServer, sPort, requestID);
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE+6.0; PA_ReqRespDN)";
                    httpWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    httpWebRequest.KeepAlive = false;
                    httpWebRequest.Timeout = 30000;
                    httpWebRequest.Method = "POST";

                    byte[] request = null;
                    // ASCII turns non-ASCII characters into '?'. Otherwise the payload is sent as
                    // UTF-16 little-endian with no byte order mark.
                    if (bForceASCII)
                    {
                        ASCIIEncoding myEncoder = new ASCIIEncoding();
                        request = myEncoder.GetBytes(xmlPayload);

                    }
                    else
                    {
                        UnicodeEncoding myEncoder = new UnicodeEncoding();
                        request = myEncoder.GetBytes(xmlPayload);
                    }

                    httpWebRequest.ContentType = "application/octet-stream";
                    httpWebRequest.ContentLength = request.Length;

                    Stream requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(request, 0, request.Length);
                    requestStream.Close();
                    WebResponse webResponse = httpWebRequest.GetResponse();

                    Stream responseStream = webResponse.GetResponseStream();
                    // The reply is always decoded as UTF-16, whatever bForceASCII says.
                    StreamReader streamReader = new StreamReader(responseStream, new UnicodeEncoding());
                    string xmlRaw = streamReader.ReadToEnd();
                    webResponse.Close();

                    if (xmlRaw.IndexOf("RC:") == 0)
                    {
                        // For "RC:0\nabc" the newline is at 4, so rcVal is "0" and returnedData
                        // becomes "abc". A reply with no newline gives -1 here, the Substring call
                        // throws, and the outer catch logs it.
                        int nBreakPos = xmlRaw.IndexOf("\n");
                        string rcVal = xmlRaw.Substring(3,nBreakPos-3);
                        try {
                            retCode = Convert.ToUInt32(rcVal);
                            returnedData = xmlRaw.Substring(nBreakPos + 1, xmlRaw.Length - (nBreakPos + 1));

                            // Codes with the high bit set are logged as failures. The call still
                            // returns true with retCode and returnedData filled in, so callers
                            // must check retCode as well.
                            if (retCode >= 0x80000000)
                            {
                                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), String.Format("Request failed with code {2}.  Payload=[{0}].  RetData=[{1}]", xmlPayload, returnedData, retCode));
                            }
                            return true;
                        }
                        catch (Exception exc)
                        {
                            // A non-numeric or out-of-range code lands here before returnedData is
                            // assigned, so returnedData keeps its earlier value and the loop may
                            // retry.
                            RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), String.Format("Exception parsing result from web: Msg={0}, Source={1}, Stack={2}.  rcVal={3}, Data={4}", exc.Message, exc.Source, exc.StackTrace, rcVal,xmlRaw));
                        }
                    }
                    else
                    {
                        RecordErrMsg(String.Format("SendRequest[{0}:{1}]",caller, requestID), "unrecognized response -- no RC:");
                        // Only this path and a parsed reply write returnedData; exceptions leave
                        // it as it was.
                        returnedData = "Error - Unrecognized Response";
                    }
                }
                catch (Exception exc)
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}", exc.Message, exc.Source, exc.StackTrace);
                    RecordErrMsg(String.Format("SendRequest[{0}:{1}]",caller, requestID), s.ToString());
                }
            } while (bRetryOnError && n++ < 1);

            return false;
        }

        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts only certificates with no policy errors. A name mismatch or chain error
            // fails the HTTPS request, and SendRequest logs that as an exception.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
            return false;
        }

        // Global simple routine to record a fatal error, as well as print it on the console.
        public static void RecordErrMsg(string caller, string msg)
        {
            try
            {
                // Console errors are ignored so file logging still runs.
                Console.WriteLine(msg);            
            }
            catch (Exception exc)
            {
            }

            if (Request.sLogFilePath == null || msg == null || caller == null || Request.sLogFilePath.Length == 0)
            {
                // It seems a policy to never throw exceptions from here because we could find
                // ourselves in an endless loop trying to report an exception.  
                return;
            }

            try
            {
                char[] cArray = { '"' };
                // Removes double quotes around a path that was passed in quoted.
                Request.sLogFilePath = Request.sLogFilePath.Trim(cArray);
                FileInfo fileInfo = new FileInfo(Request.sLogFilePath);
                // Once the log passes 8192000 bytes it is deleted, and the append below starts a
                // new file. If the file does not exist yet, reading Length throws, and the empty
                // catch lets the append create the file.
                if (fileInfo.Length > 8192000)
                    fileInfo.Delete();
            }
            catch (Exception)
            {
                // It seems a policy to never throw exceptions from here because we could find
                // ourselves in an endless loop trying to report an exception.  
            }

            try
            {
                StreamWriter w = System.IO.File.AppendText(Request.sLogFilePath);
                Process currentProcess = Process.GetCurrentProcess();
                // Each line holds the executable path, process id, local time in sortable format,
                // the caller and the message.
                w.WriteLine(String.Format("{0}({1}): {2}: {3}: {4}", currentProcess.MainModule.FileName, currentProcess.Id, DateTime.Now.ToString("s"), caller, msg));
                w.Flush();
                w.Close();
            }
            catch (Exception exc)
            {
                // It seems a policy to never throw exceptions from here because we could find
                // ourselves in an endless loop trying to report an exception.  
            }
        }
    }

}
