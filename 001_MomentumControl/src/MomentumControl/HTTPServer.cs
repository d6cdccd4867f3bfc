using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using System.Web;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MomentumControl
{
	internal class HTTPServer
	{
		#region Private attributes

        /// <summary>
        /// Bound to every interface on port 80 in the constructor, started by the listener thread
        /// and stopped by Stop.
        /// </summary>
        private TcpListener FTCPListener;
        /// <summary>
        /// Stays null until Start runs; IsAlive and Stop test it before touching the thread.
        /// </summary>
        private Thread FListenThread = null;
		
		/// <summary>
		/// Raised with NotifyEventArgs text for request-handling exceptions and Modbus client
		/// errors; for request errors the handlers run on the client's worker thread.
		/// </summary>
		public event EventHandler OnNotify;

		private string FServerName = "HTTPServer";
		/// <summary>
		/// Maps an integer status to the text used in both the status line and the error page; a
		/// status missing from the table adds nothing to either.
		/// </summary>
		private Hashtable FResponseStatus;
		private string FWebFolder;

        private ModbusLibrary.ModbusClient momentumClient;

		#endregion

		#region Public attributes

		public class NotifyEventArgs : EventArgs 
		{
			private string FMessage;
			
			public NotifyEventArgs(string Message) 
			{
				FMessage = Message;
			}

			public string Message 
			{
				get 
				{
					return FMessage;
				}
			}
		}

		#endregion

		#region Private types

		/// <summary>
		/// Args is created only when the URL contains '?'. Headers keeps names exactly as sent in a
		/// case-sensitive Hashtable, so only a header spelled "Content-Length" sets BodySize.
		/// </summary>
		private struct SHTTPRequest 
		{
			public string Method;
			public string URL;
			public string Version;
			public Hashtable Args;
			public bool Execute;
			public Hashtable Headers;
			public int BodySize;
			public byte[] BodyData;
            public Hashtable PostData;
		}

		/// <summary>
		/// The body comes from BodyData (built in memory) or fs (a file streamed after the
		/// headers); HandleClient writes both when both are set.
		/// </summary>
		private struct SHTTPResponse 
		{
			public int status;
			public string version;
			public Hashtable Headers;
			public int BodySize;
			public byte[] BodyData;
			public FileStream fs;
		}

		private enum TResponseState
		{
			OK = 200,
			BAD_REQUEST = 400,
			NOT_FOUND = 404,
			SERVER_ERROR = 500
		}

        /// <summary>
        /// States follow the order of a request: request line (method, URL, query pairs, version),
        /// header lines, raw body, then the form pairs of a POST body; OK marks a completely parsed
        /// request.
        /// </summary>
        private enum TParseState
        {
            METHOD,
            URL,
            URLPARM,
            URLVALUE,
            VERSION,
            HEADERKEY,
            HEADERVALUE,
            BODY,
            POSTPARM,
            POSTVALUE,
            OK
        }

		#endregion

		#region Public members

		public string WebFolder 
		{
			get
			{
				return FWebFolder;
			}
			set 
			{
				FWebFolder = value;
			}
		}

		public bool IsAlive 
		{
			get 
			{
				if (FListenThread == null)
					return false;
				else
					return FListenThread.IsAlive;
			}
		}

        /// <summary>
        /// Index i holds the field named with number i+1: form fields DO1..DO8 and AO1..AO4, and
        /// page placeholders #DI1#..#DI8# and #AI1#..#AI6#.
        /// </summary>
        private bool[] dOuts = new bool[8];
        private bool[] dIns = new bool[8];
        private ushort[] aOuts = new ushort[4];
        private ushort[] aIns = new ushort[6];

		#endregion

		#region Constructor

		public HTTPServer()
		{
            ResonseStatusInit();

            FWebFolder = Application.StartupPath + "\\Web";

            FTCPListener = new TcpListener(IPAddress.Any, 80);

            // Created once here, but connected and disconnected around each exchange in
            // RefreshMomentum.
            momentumClient = new ModbusLibrary.ModbusClient("127.0.0.1", 502);
            momentumClient.OnError += new EventHandler(MomentumErrorEvent);

            for (ushort i = 0; i < 8; i++) 
            {
                dIns.SetValue(false, i);
            }

            for (ushort i = 0; i < 6; i++)
            {
                aIns.SetValue((ushort)0, i);
            }

            for (ushort i = 0; i < 8; i++)
            {
                dOuts.SetValue(false, i);
            }

            for (ushort i = 0; i < 4; i++)
            {
                aOuts.SetValue((ushort)0, i);
            }
		}

        /// <summary>
        /// The cast assumes the client raises OnError with ModbusLibrary.ErrorEventArgs; the code
        /// and message are forwarded as "code - message".
        /// </summary>
        private void MomentumErrorEvent(object sender, EventArgs e) 
        {
            ModbusLibrary.ErrorEventArgs err = (ModbusLibrary.ErrorEventArgs)e;
            DoOnNotify(new NotifyEventArgs(err.ErrorCode.ToString() + " - " + err.Message));

        }
		
		/// <summary>
		/// Stops the listener when the object is finalized.
		/// </summary>
		~HTTPServer() 
		{
			Stop();
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Fills the status table consulted by HandleClient and ErrorResponse.
		/// </summary>
		private void ResonseStatusInit() 
		{
			FResponseStatus = new Hashtable();

			FResponseStatus.Add(200, "200 Ok");
			FResponseStatus.Add(201, "201 Created");
			FResponseStatus.Add(202, "202 Accepted");
			FResponseStatus.Add(204, "204 No Content");
			FResponseStatus.Add(301, "301 Moved Permanently");
			FResponseStatus.Add(302, "302 Redirection");
			FResponseStatus.Add(304, "304 Not Modified");
			FResponseStatus.Add(400, "400 Bad Request");
			FResponseStatus.Add(401, "401 Unauthorized");
			FResponseStatus.Add(403, "403 Forbidden");
			FResponseStatus.Add(404, "404 Not Found");
			FResponseStatus.Add(500, "500 Internal Server Error");
			FResponseStatus.Add(501, "501 Not Implemented");
			FResponseStatus.Add(502, "502 Bad Gateway");
			FResponseStatus.Add(503, "503 Service Unavailable");        
		}

		/// <summary>
		/// Runs on FListenThread until it is aborted; AcceptTcpClient blocks until a connection
		/// arrives, and each client gets a new thread that is not tracked afterwards.
		/// </summary>
		private void ListenForClients()
		{
            FTCPListener.Start();
            
			while ( true ) 
			{
                TcpClient client = FTCPListener.AcceptTcpClient();

                Thread aThread = new Thread(new ParameterizedThreadStart(HandleClient));
                aThread.Start(client);
			}
		}

		/// <summary>
		/// Reads and parses one request, builds the response, writes it, then closes the
		/// connection; exceptions are reported through OnNotify and the socket is closed in every
		/// case.
		/// </summary>
		private void HandleClient(object acceptedClient)
		{
            TcpClient client = (TcpClient)acceptedClient;

            NetworkStream stream = client.GetStream();

			TParseState parseState;
			SHTTPRequest request;
	
			request.Args = null;
			request.BodyData = null;
			request.BodySize = 0;
			request.Execute = false;
			request.Headers = null;
			request.Method = null;
			request.URL = "";
			request.Version = "";
			request.PostData = null;

			SHTTPResponse response;
			response.BodyData = null;
			response.BodySize = 0;
			response.fs = null;
			response.Headers = null;
			response.status = 0;
			response.version = "";

			byte[] recvBuffer = new byte[4096];
			String Data = "";
			int readLen;
			int offset;
			int bodyOffset;
			String localHeader = "";
			String localData = "";
						
			try 
			{
				bodyOffset = 0;
				parseState = TParseState.METHOD;

				// Keeps reading while more bytes are already waiting, or while a body is still
				// short of BodySize and the last read returned data; parseState and partial tokens
				// carry across reads.
				do 
				{
					readLen = stream.Read(recvBuffer, 0, recvBuffer.Length);
					Data += System.Text.Encoding.ASCII.GetString(recvBuffer, 0, readLen);
					offset = 0;

					// Consumes bytes 0..readLen-1 of the current read, one character per step
					// except in BODY, which takes the rest of the buffer.
					do
					{
						switch(parseState)
						{
							// For "GET /a?x=1 HTTP/1.1" this collects "GET", then skips the space.
							case TParseState.METHOD:
								if (recvBuffer[offset] != ' ')
									request.Method += ((char)recvBuffer[offset++]);
								else 
								{
									offset++;
									parseState = TParseState.URL;
								}
								break;

							// A '?' starts query parsing; the path itself is URL-decoded only once
							// its terminating space is reached.
							case TParseState.URL:
								if (recvBuffer[offset] == '?')
								{
									offset++;
									localHeader = "";
									request.Execute = true;
									request.Args = new Hashtable();
									parseState = TParseState.URLPARM;
								}
								else if (recvBuffer[offset] != ' ')
									request.URL += ((char)recvBuffer[offset++]);
								else 
								{
									offset++;
									request.URL = HttpUtility.UrlDecode(request.URL);
									parseState = TParseState.VERSION;
								}
								break;

							case TParseState.URLPARM:
								if (recvBuffer[offset] == '=') 
								{
									offset++;
									localData = "";
									parseState = TParseState.URLVALUE;
								}
								else if (recvBuffer[offset] == ' ') 
								{
									offset++;
									request.URL = HttpUtility.UrlDecode(request.URL);
									parseState = TParseState.VERSION;
								}
								else
									localHeader += ((char)recvBuffer[offset++]);
								break;

							// Keys and values are URL-decoded before storing; a repeated key is
							// joined with ", ", so "?a=1&a=2" gives Args["a"] = "1, 2".
							case TParseState.URLVALUE:
								if (recvBuffer[offset] == '&')
								{
									offset++;
									localHeader = HttpUtility.UrlDecode(localHeader);
									localData = HttpUtility.UrlDecode(localData);
									request.Args[localHeader] = request.Args[localHeader] != null ? request.Args[localHeader] + ", " + localData : localData;
									localHeader = "";
									parseState = TParseState.URLPARM;
								}
								else if (recvBuffer[offset] == ' ')
								{
									offset++;
									localHeader = HttpUtility.UrlDecode(localHeader);
									localData = HttpUtility.UrlDecode(localData);
									request.Args[localHeader] = request.Args[localHeader] != null ? request.Args[localHeader] + ", " + localData : localData;									
									request.URL = HttpUtility.UrlDecode(request.URL);
									parseState = TParseState.VERSION;
								}
								else
									localData += ((char)recvBuffer[offset++]);
								break;

							// CR is skipped and LF ends the request line, so "HTTP/1.1\r\n" yields
							// Version "HTTP/1.1".
							case TParseState.VERSION:
								if (recvBuffer[offset] == '\r')
									offset++;
								else if (recvBuffer[offset] != '\n')
									request.Version += ((char)recvBuffer[offset++]);
								else
								{
									offset++;
									localHeader = "";
									request.Headers = new Hashtable();
									parseState = TParseState.HEADERKEY;
								}
								break;

							// A line holding only CRLF ends the headers: with Content-Length the
							// body buffer is sized and BODY follows, otherwise the request is
							// complete. The ':' is dropped and the first space switches to the
							// value.
							case TParseState.HEADERKEY:
								if (recvBuffer[offset] == '\r')
									offset++;						
								else if (recvBuffer[offset] == '\n') 
								{
									offset++;
									if (request.Headers["Content-Length"] != null) 
									{
										request.BodySize = Convert.ToInt32(request.Headers["Content-Length"]);
										request.BodyData = new byte[request.BodySize];
										parseState = TParseState.BODY;
									}
									else
										parseState = TParseState.OK;
								}
								else if (recvBuffer[offset] == ':')
									offset++;
								else if (recvBuffer[offset] != ' ')
									localHeader += ((char)recvBuffer[offset++]);
								else 
								{
									offset++;
									localData = "";															
									parseState = TParseState.HEADERVALUE;
								}
								break;

							// Headers.Add throws on a repeated header name; the outer catch then
							// reports it and the client gets no response.
							case TParseState.HEADERVALUE:
								if (recvBuffer[offset] == '\r')
									offset++;
								else if (recvBuffer[offset] != '\n')
									localData += ((char)recvBuffer[offset++]);
								else 
								{
									offset++;
									request.Headers.Add(localHeader, localData);
									localHeader = "";
									parseState = TParseState.HEADERKEY;
								}
								break;

							// Copies everything left in this read into BodyData at bodyOffset; OK
							// is reached once bodyOffset covers BodySize.
							case TParseState.BODY:
								Array.Copy(recvBuffer, offset, request.BodyData, bodyOffset, readLen - offset);
								bodyOffset += (readLen - offset);
								offset = readLen;
								if (request.BodySize <= bodyOffset) 
								{
									parseState = TParseState.OK;
								}

								break;
						}
					} while (offset < readLen);
				} while (stream.DataAvailable || (parseState == TParseState.BODY && bodyOffset < request.BodySize && readLen > 0));

				// PostData is created for every POST so PrepareResponse can query it even when the
				// body is empty; form parsing runs only when a body was declared.
				if (request.Method == "POST") 
				{
					if (request.BodySize > 0)
						parseState = TParseState.POSTPARM;
					request.PostData = new Hashtable();
				}

				offset = 0;
				localHeader = "";
				localData = "";

				// Splits the body into key=value pairs separated by '&', without URL-decoding. For
				// "DO1=1&AO1=5" (BodySize 11): DO1 gets "1" at the '&', then AO1 gets "5" at
				// offset 10, the last byte, and the state becomes OK. A repeated key makes
				// PostData.Add throw.
				do
				{
					switch(parseState)
					{
						case TParseState.POSTPARM:
							if (request.BodyData[offset] == '=')
							{
								offset++;
								localData = "";
								parseState = TParseState.POSTVALUE;
							}
							else
								localHeader += ((char)request.BodyData[offset++]);
							break;

						case TParseState.POSTVALUE:
							if (request.BodyData[offset] != '&' && offset < (request.BodySize - 1)) 
								localData += ((char)request.BodyData[offset++]);
							else if (offset == (request.BodySize - 1))
							{
								localData += ((char)request.BodyData[offset++]);
								request.PostData.Add(localHeader, localData);
								parseState = TParseState.OK;
							}
							else 
							{
								offset++;
								request.PostData.Add(localHeader, localData);
								localHeader = "";
								parseState = TParseState.POSTPARM;
							}
							break;
						case TParseState.OK:
							offset = request.BodySize;
							break;
					}
				} while(offset < request.BodySize);
				

				// Prepare response
				response.version = "HTTP/1.1";
				// Any parse that did not end in OK, such as an unfinished POST pair, is answered
				// with 400.
				if (parseState != TParseState.OK)
					response.status = (int)TResponseState.BAD_REQUEST;
				else
					response.status = (int)TResponseState.OK;

				// Date uses the "r" pattern, e.g. "Mon, 01 Jan 2024 10:00:00 GMT" style text.
				response.Headers = new Hashtable();
				response.Headers.Add("Server", FServerName);
				response.Headers.Add("Date", DateTime.Now.ToString("r"));

				// May change status, fill BodyData, open fs or add a Content-type header.
				PrepareResponse(ref request, ref response);

                // Build response
                String responseString = response.version + " " + FResponseStatus[response.status] + "\n";

                // Status line and headers end with "\n" and a blank line closes the header block;
                // no Content-Length is sent, so the body ends when the connection closes.
                foreach (DictionaryEntry entry in response.Headers) 
                {
                    responseString = responseString + entry.Key + ": " + entry.Value + "\n";
                }
                responseString = responseString + "\n";

				Byte[] send = System.Text.Encoding.ASCII.GetBytes(responseString);
				stream.Write(send, 0, send.Length);

				if (response.BodyData != null)
					stream.Write(response.BodyData, 0, response.BodyData.Length);

				// The file is copied in chunks of the socket's send buffer size until Read returns
				// 0.
				if (response.fs != null) 
				{
					using (response.fs)
					{
						byte[] fBytes = new byte[client.SendBufferSize];
						int bytesRead;

						while ((bytesRead = response.fs.Read(fBytes, 0, fBytes.Length)) > 0)
						{
							stream.Write(fBytes, 0, bytesRead);
						}
						response.fs.Close();
					}			
				}
			} 
			catch (Exception ex) 
			{
				DoOnNotify(new NotifyEventArgs("HTTPServer: Error: " + ex.ToString()));
			}
            finally 
            {
                // Closing happens after success or failure, then the worker thread is ended by
                // aborting itself.
                stream.Close();
                client.Close();

			    if (response.fs != null)
				    response.fs.Close();

			    Thread.CurrentThread.Abort();
            }
		}

		private void FillKey(String Key, String Value, String Text) 
		{
		    int pos = Text.IndexOf(Key); 
		}

		/// <summary>
		/// Decides in order: parse error page, out-of-folder check, directory (index.htm or
		/// generated listing), control panel, then static file or 404.
		/// </summary>
		private void PrepareResponse(ref SHTTPRequest rq, ref SHTTPResponse rp) 
		{
			// Slashes become backslashes and GetFullPath resolves ".." segments, so the prefix
			// check below sees the real target.
			String filePath = Path.GetFullPath(FWebFolder + "\\" + rq.URL.Replace("/","\\"));

			String controlPanelFile = "/controlpanel.htm";
		
			// Error
			if (rp.status != (int)TResponseState.OK) 
			{
				ErrorResponse(ref rp);
				return;
			}

			// Outside the web folder ?
			if (!filePath.StartsWith(Path.GetFullPath(FWebFolder + "\\")))
			{
				rp.status = (int)TResponseState.NOT_FOUND;
				ErrorResponse(ref rp);
				return;
			}

			// Directory ?
			if (Directory.Exists(filePath)) 
			{
				// index.htm ?
				if (File.Exists(filePath + "\\index.htm")) 
					filePath = filePath + "\\index.htm";
				else 
				{
					String[] dirs = Directory.GetDirectories(filePath);
					String[] files = Directory.GetFiles(filePath);

					StringBuilder Text = new StringBuilder();

					Text.Append("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">");
					Text.Append("<HTML><HEAD>");
					Text.Append("<META http-equiv=Content-Type content=\"text/html; charset=windows-1252\">");
					Text.Append("</HEAD>");
					Text.Append("<BODY><p>Folder listing, to do not see this add a 'index.htm' document\n<p>");

					for (int i = 0; i < dirs.Length; i++)
						Text.Append("<br><a href = \"" + rq.URL + Path.GetFileName(dirs[i]) + "/\">[" + Path.GetFileName(dirs[i]) + "]</a>");

					for (int i = 0; i < files.Length; i++)
						Text.Append("<br><a href = \"" + rq.URL + Path.GetFileName(files[i]) + "\">" + Path.GetFileName(files[i]) + "</a>");

					Text.Append("</BODY></HTML>");
					rp.BodyData = System.Text.Encoding.ASCII.GetBytes(Text.ToString());
					return;
				}
			}

			// Exact, case-sensitive match on the decoded path; only this page triggers a module
			// exchange.
			if (rq.URL == controlPanelFile) 
			{
                ushort i = 0;
                // Every output missing from the form is reset, so an unchecked box (not sent by
                // the browser) turns its output off: DO3=1 sets dOuts[2] true, no DO3 sets it
                // false. An AO value that is not a number in 0..65535 makes Convert.ToUInt16
                // throw, and the client gets no response.
                if (rq.Method == "POST")
                {                
                    for (i = 0; i < 8; i++)
                    {
                        if (rq.PostData.ContainsKey("DO" + Convert.ToString(i + 1)))
                        {
                            if (rq.PostData["DO" + Convert.ToString(i + 1)].ToString() == "1")
                                dOuts.SetValue(true, i);
                            else
                                dOuts.SetValue(false, i);
                        }
                        else 
                        {
                            dOuts.SetValue(false, i);
                        }
                    }

                    for (i = 0; i < 4; i++)
                    {
                        if (rq.PostData.ContainsKey("AO" + Convert.ToString(i + 1)))
                            aOuts.SetValue(Convert.ToUInt16(rq.PostData["AO" + Convert.ToString(i + 1)].ToString()), i);
                        else
                            aOuts.SetValue((ushort)0, i);
                    }
                }

                // A true result means the exchange failed: the inputs are zeroed and a 500 page
                // replaces the panel.
                bool result = RefreshMomentum(dOuts, aOuts, ref dIns, ref aIns);
                if (result)
                {
                    for (i = 0; i < 8; i++)
                    {
                        dIns.SetValue(false, i);
                    }

                    for (i = 0; i < 6; i++)
                    {
                        aIns.SetValue((ushort)0, i);
                    }

                    rp.status = (int)TResponseState.SERVER_ERROR;
                    ErrorResponse(ref rp);
                }
                else 
                {
                    // The template is read as ASCII; each #DIn# becomes a checked attribute or
                    // nothing, and each #AIn# becomes the decimal register value.
                    StreamReader str = new StreamReader(filePath, System.Text.Encoding.ASCII);
                    StringBuilder Text = new StringBuilder();
                    Text.Append(str.ReadToEnd());
                    str.Close();

                    Text.Replace("#DI1#", (bool)dIns.GetValue(0) == true ? " checked='checked'" : "");
                    Text.Replace("#DI2#", (bool)dIns.GetValue(1) == true ? " checked='checked'" : "");
                    Text.Replace("#DI3#", (bool)dIns.GetValue(2) == true ? " checked='checked'" : "");
                    Text.Replace("#DI4#", (bool)dIns.GetValue(3) == true ? " checked='checked'" : "");
                    Text.Replace("#DI5#", (bool)dIns.GetValue(4) == true ? " checked='checked'" : "");
                    Text.Replace("#DI6#", (bool)dIns.GetValue(5) == true ? " checked='checked'" : "");
                    Text.Replace("#DI7#", (bool)dIns.GetValue(6) == true ? " checked='checked'" : "");
                    Text.Replace("#DI8#", (bool)dIns.GetValue(7) == true ? " checked='checked'" : "");

                    Text.Replace("#AI1#", aIns.GetValue(0).ToString());
                    Text.Replace("#AI2#", aIns.GetValue(1).ToString());
                    Text.Replace("#AI3#", aIns.GetValue(2).ToString());
                    Text.Replace("#AI4#", aIns.GetValue(3).ToString());
                    Text.Replace("#AI5#", aIns.GetValue(4).ToString());
                    Text.Replace("#AI6#", aIns.GetValue(5).ToString());

                    rp.BodyData = System.Text.Encoding.UTF8.GetBytes(Text.ToString());
            
                }
            }
            else
            {
			    // The Content-type comes from the "Content Type" value under the extension's key
			    // in HKEY_CLASSES_ROOT; if the key is missing, no header is added and the file is
			    // still sent.
			    if (File.Exists(filePath)) 
			    {
				    RegistryKey k = Registry.ClassesRoot.OpenSubKey(Path.GetExtension(filePath), false);
				    String contentType = k != null ? (string)k.GetValue("Content Type") : "";
				    if (k != null)
					    k.Close();

				    rp.fs = File.OpenRead(filePath);

				    if (contentType != "")
					    rp.Headers["Content-type"] = contentType;	
			    }
			    else
			    {
				    rp.status = (int)TResponseState.NOT_FOUND;
				    ErrorResponse(ref rp);
			    }
            }
		}

		/// <summary>
		/// Builds a minimal HTML page showing the status number and its text from FResponseStatus,
		/// replacing any earlier BodyData.
		/// </summary>
		private void ErrorResponse(ref SHTTPResponse rp) 
		{
			StringBuilder Text = new StringBuilder();

			Text.Append("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">");
			Text.Append("<HTML><HEAD>");
			Text.Append("<META http-equiv=Content-Type content=\"text/html; charset=windows-1252\">");
			Text.Append("</HEAD>");
			Text.Append("<BODY><h1>Error " + rp.status.ToString() + "</h2>" + FResponseStatus[rp.status] + "</BODY></HTML>");
			
			rp.BodyData = System.Text.Encoding.ASCII.GetBytes(Text.ToString());
		}


		#endregion

		#region Public methods

		/// <summary>
		/// The listener starts on the new thread, so a failure to bind port 80 is raised there, not
		/// to Start's caller.
		/// </summary>
		public void Start() 
		{
            FListenThread = new Thread(new ThreadStart(ListenForClients));
            FListenThread.Start();
		}

		/// <summary>
		/// Aborts the listener thread and closes the socket; client threads already running carry
		/// on to completion.
		/// </summary>
		public void Stop() 
		{
			if (IsAlive) 
			{
				FListenThread.Abort();
				FTCPListener.Stop();
				FListenThread = null;
			}
		}

		#endregion

		#region Events management
		
		/// <summary>
		/// Calls the OnNotify handlers only when any are attached.
		/// </summary>
		protected virtual void DoOnNotify(EventArgs e) 
		{
			if (OnNotify != null) 
				OnNotify(this, e);
		}

		/// <summary>
		/// Exchanges the control panel's IO with the module; returns whether an error occurred.
		/// </summary>
		protected virtual bool RefreshMomentum(bool[] DigitalOutputs, ushort[] AnalogOutputs, ref bool[] DigitalInputs, ref ushort[] AnalogInputs)
		{
			// Connects before every exchange and disconnects afterwards, so no Modbus connection
			// is held between page loads.
			momentumClient.ConnectClient();
			bool result = momentumClient.RefreshMomentum(DigitalOutputs, AnalogOutputs, ref DigitalInputs, ref AnalogInputs);
			momentumClient.DisconnectClient();
			return result;
		}

		#endregion
	}
}
