using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using EDCSender.Example;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EDCSender.Tests
{
	/// <summary>
	/// The example host's window, which also keeps the notices it gets.
	/// </summary>
	public class Site : HostWindow
	{
		public List<IntPtr> m_updated = new List<IntPtr>();
		public List<string> m_changed = new List<string>();

		public Site(CEDCSender plugin) : base(plugin)
		{
		}

		public override uint OnChange(Guid guid, string property, ref object value)
		{
			m_changed.Add(property);
			return base.OnChange(guid, property, ref value);
		}

		public override uint OnNotify(IntPtr hWnd, uint property, ref object value)
		{
			if(property == CEDCSender.EDCNT_UPDATED)
				m_updated.Add(hWnd);
			return base.OnNotify(hWnd, property, ref value);
		}
	}

	public static class Host
	{
		/// <summary>
		/// Installs the module's strings and the upload address as the example host does, and
		/// leaves no preferred language.
		/// </summary>
		public static void Install(string sAddress)
		{
			Environment.SetEnvironmentVariable("LANGUAGE", null);
			Program.Install(AppDomain.CurrentDomain.BaseDirectory, "facebook", sAddress);
		}

		/// <summary>
		/// A plug-in in the example host, loaded with a bag of this folder's files to share.
		/// </summary>
		public static CEDCSender Start(out Site site, string sToken, params string[] sFiles)
		{
			CEDCSender rPlugin = new CEDCSender();
			site = new Site(rPlugin);
			PropertyBag rBag = new PropertyBag("facebook", sToken, Array.ConvertAll(sFiles,
				s => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s)));
			if(sToken == null)
				rBag.Remove(CEDCSender.EDCPR_SAVE_FACEBOOK_TOKEN);
			Program.Start(rPlugin, site, rBag);
			site.Show();
			return rPlugin;
		}

		public static uint Exec(CEDCSender rPlugin, uint nCmdID)
		{
			Guid guid = Guid.Empty;
			return rPlugin.Exec(ref guid, nCmdID, 0, IntPtr.Zero, IntPtr.Zero);
		}

		public static SNSUploadForm Form(CEDCSender rPlugin)
		{
			IntPtr hForm = IntPtr.Zero;
			rPlugin.GetWindow(ref hForm);
			return (SNSUploadForm) Control.FromHandle(hForm);
		}

		public static void Pump(Func<bool> fDone)
		{
			Stopwatch rWatch = Stopwatch.StartNew();
			while(!fDone())
			{
				if(rWatch.Elapsed.TotalSeconds > 30)
					throw new TimeoutException();
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public static int FreePort()
		{
			TcpListener rListener = new TcpListener(IPAddress.Loopback, 0);
			rListener.Start();
			int nPort = ((IPEndPoint) rListener.LocalEndpoint).Port;
			rListener.Stop();
			return nPort;
		}
	}
}
