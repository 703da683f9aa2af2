// Stand-in for the social network services' upload servers, which can't be had here.
// Usage: SNSServer <address on 127.0.0.1, such as http://127.0.0.1:8765/> <folder>
// A POST with a token saves its body as <folder>/<first path segment>/<name> and answers 200;
// one without a token gets 401 and nothing is saved.
using System;
using System.IO;
using System.Net;

namespace SNSServer
{
	public class Program
	{
		public static void Main(string[] args)
		{
			HttpListener rListener = new HttpListener();
			rListener.Prefixes.Add(args[0]);
			rListener.Start();
			Console.WriteLine("Listening on " + args[0]);
			while(true)
			{
				HttpListenerContext rContext = rListener.GetContext();
				HttpListenerRequest rRequest = rContext.Request;
				string sName = Path.GetFileName(rRequest.QueryString["name"]);
				if(String.IsNullOrEmpty(rRequest.QueryString["token"]))
				{
					rContext.Response.StatusCode = 401;
				}
				else
				{
					string sFolder = Path.Combine(args[1], rRequest.Url.Segments.Length > 1
						? rRequest.Url.Segments[1].TrimEnd('/') : "");
					Directory.CreateDirectory(sFolder);
					using(FileStream rFile = File.Create(Path.Combine(sFolder, sName)))
						rRequest.InputStream.CopyTo(rFile);
					Console.WriteLine("Received " + Path.Combine(sFolder, sName));
				}
				rContext.Response.Close();
			}
		}
	}
}
