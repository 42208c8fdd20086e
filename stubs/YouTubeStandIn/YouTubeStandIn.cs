/*
 * Stand-in for the video site, for tests and tries on a machine that can't reach it. It is not the
 * site: it serves a folder of videos that its user lays out, on 127.0.0.1 and a port.
 *
 *   FOLDER/ID/title.txt    the video's title
 *   FOLDER/ID/18.mp4 ...   one file per stream, named by its itag and extension
 *
 * GET /watch?v=ID answers a page with the title and a "ytplayer.config = {...};" line whose
 * args.url_encoded_fmt_stream_map lists each stream as url=...&itag=N&sig=...; the url points at
 * /videoplayback on this server, and a request for it with &signature= and the given sig answers
 * the file's bytes (another signature answers 403). An unknown id or stream answers 404.
 * Everything is read from the folder at each request.
 *
 * Start: mono YouTubeStandIn.exe FOLDER PORT
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace YouTubeStandIn
{
	public class VideoSiteStandIn
	{
		private readonly string _folder;
		private readonly int _port;
		private readonly HttpListener _listener = new HttpListener();
		private readonly byte[] _signingKey = Guid.NewGuid().ToByteArray();
		private Thread _thread;

		public VideoSiteStandIn(string folder, int port)
		{
			_folder = folder;
			_port = port;
			_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
		}

		public static void Main(string[] args)
		{
			VideoSiteStandIn standIn = new VideoSiteStandIn(args[0], int.Parse(args[1]));
			standIn.Start();
			Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/ ; press Enter to stop.", args[0], args[1]);
			Console.ReadLine();
			standIn.Stop();
		}

		public void Start()
		{
			_listener.Start();
			_thread = new Thread(ListenThreadProc) { IsBackground = true };
			_thread.Start();
		}

		public void Stop()
		{
			_listener.Stop();
			_thread.Join();
		}

		private void ListenThreadProc()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return; // Stopped.
				}
				ThreadPool.QueueUserWorkItem(state => Answer(context));
			}
		}

		private void Answer(HttpListenerContext context)
		{
			HttpListenerResponse response = context.Response;
			try
			{
				string id = context.Request.QueryString["v"] ?? context.Request.QueryString["id"] ?? string.Empty;
				string videoFolder = Path.Combine(_folder, id);
				if (!File.Exists(Path.Combine(videoFolder, "title.txt")))
				{
					response.StatusCode = 404;
				}
				else if (context.Request.Url.AbsolutePath == "/watch")
				{
					Send(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(WatchPage(id, videoFolder)));
				}
				else if (context.Request.Url.AbsolutePath == "/videoplayback")
				{
					string itag = context.Request.QueryString["itag"] ?? string.Empty;
					string[] files = Directory.GetFiles(videoFolder, itag + ".*");
					int number;
					if (!int.TryParse(itag, out number) || files.Length == 0)
					{
						response.StatusCode = 404;
					}
					else if (context.Request.QueryString["signature"] != Sign(id, itag))
					{
						response.StatusCode = 403;
					}
					else
					{
						Send(response, "application/octet-stream", File.ReadAllBytes(files[0]));
					}
				}
				else
				{
					response.StatusCode = 404;
				}
			}
			catch (Exception)
			{
				response.StatusCode = 500;
			}
			response.Close();
		}

		private string WatchPage(string id, string videoFolder)
		{
			string title = File.ReadAllText(Path.Combine(videoFolder, "title.txt")).Trim();

			List<string> streams = new List<string>();
			foreach (string file in Directory.GetFiles(videoFolder))
			{
				string itag = Path.GetFileNameWithoutExtension(file);
				int number;
				if (int.TryParse(itag, out number))
				{
					string url = string.Format("http://127.0.0.1:{0}/videoplayback?id={1}&itag={2}", _port, HttpUtility.UrlEncode(id), itag);
					streams.Add(string.Format("url={0}&itag={1}&sig={2}", HttpUtility.UrlEncode(url), itag, Sign(id, itag)));
				}
			}

			StringBuilder page = new StringBuilder();
			page.AppendLine("<html><head>");
			page.AppendFormat("<meta name=\"title\" content=\"{0}\">", title).AppendLine();
			page.AppendLine("</head><body><script>");
			page.AppendFormat("ytplayer.config = {{\"args\":{{\"url_encoded_fmt_stream_map\":\"{0}\"}}}};", string.Join(",", streams)).AppendLine();
			page.AppendLine("</script></body></html>");
			return page.ToString();
		}

		private string Sign(string id, string itag)
		{
			using (HMACSHA1 hmac = new HMACSHA1(_signingKey))
			{
				byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(id + "/" + itag));
				return BitConverter.ToString(hash).Replace("-", string.Empty);
			}
		}

		private static void Send(HttpListenerResponse response, string contentType, byte[] body)
		{
			response.ContentType = contentType;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
		}
	}
}
