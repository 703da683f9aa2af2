using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using COMClasse;
using EDCSender;
using Microsoft.Win32;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EDCSender.Tests
{
	/// <summary>
	/// The host's side: a site window whose panel the plug-in fills, and the notices it gets.
	/// </summary>
	public class Site : Form, IOleWindow, IEDCNotify
	{
		public Panel m_panel = new Panel();
		public List<IntPtr> m_updated = new List<IntPtr>();
		public List<string> m_changed = new List<string>();

		public Site()
		{
			ClientSize = new System.Drawing.Size(320, 240);
			m_panel.Dock = DockStyle.Fill;
			Controls.Add(m_panel);
			Show();
			Application.DoEvents();
		}

		public uint GetWindow(ref IntPtr phwnd)
		{
			phwnd = m_panel.Handle;
			return CEDCSender.NOERROR;
		}

		public uint ContextSensitiveHelp(bool fEnterMode)
		{
			return CEDCSender.E_NOTIMPL;
		}

		public uint OnChange(Guid guid, string property, ref object value)
		{
			m_changed.Add(property);
			return CEDCSender.NOERROR;
		}

		public uint OnNotify(IntPtr hWnd, uint property, ref object value)
		{
			if(property == CEDCSender.EDCNT_UPDATED)
				m_updated.Add(hWnd);
			return CEDCSender.NOERROR;
		}
	}

	/// <summary>
	/// The host's property bag.
	/// </summary>
	public class Bag : Dictionary<string, object>, IPropertyBag, IEDCAdvice
	{
		public object m_advised;

		public uint Read(string propertyName, ref object pVar, IntPtr pErrorLog)
		{
			object oValue;
			if(!TryGetValue(propertyName, out oValue))
				return CEDCSender.E_INVALIDARG;
			pVar = oValue;
			return CEDCSender.NOERROR;
		}

		public uint Write(string propertyName, ref object pVar)
		{
			this[propertyName] = pVar;
			return CEDCSender.NOERROR;
		}

		public uint Advice(object pUnknown, ref uint pdwID)
		{
			m_advised = pUnknown;
			return CEDCSender.NOERROR;
		}

		public uint Detach(uint dwID)
		{
			return CEDCSender.NOERROR;
		}
	}

	public static class Host
	{
		/// <summary>
		/// Writes the module's strings as the host's installer does, with English current and
		/// Hebrew (right to left) beside it, and the upload address of the share.
		/// </summary>
		public static void Install(string sAddress)
		{
			Environment.SetEnvironmentVariable("LANGUAGE", null);
			Registry.LocalMachine.DeleteSubKeyTree(LocalConfigurationManager.edcResourceKey, false);
			using(RegistryKey rk = Registry.LocalMachine.CreateSubKey(LocalConfigurationManager.edcResourceKey))
			{
				rk.SetValue(LocalConfigurationManager.edcLangValue, "English");
				rk.SetValue(LocalConfigurationManager.edcLangCodeValue, "en-US");
				Language(rk, "English", "en-US", 0, "Upload to the network");
				Language(rk, "Hebrew", "he-IL", 1, "Hebrew upload");
			}
			using(RegistryKey rk = Registry.LocalMachine.CreateSubKey("Software\\Solvimex\\Easy Document Creator\\SNS"))
				rk.SetValue("facebook", sAddress);
		}

		private static void Language(RegistryKey rk, string sName, string sCode, int nRTL, string s105)
		{
			using(RegistryKey rkLang = rk.CreateSubKey(sName))
			{
				rkLang.SetValue("", sCode);
				rkLang.SetValue(LocalConfigurationManager.edcRTLValue, nRTL);
				using(RegistryKey rkXml = rkLang.CreateSubKey("EDCRes-EDCSender.xml"))
				{
					rkXml.SetValue("String#103", "Share");
					rkXml.SetValue("String#105", s105);
					rkXml.SetValue("String#106", "Progress");
					rkXml.SetValue("String#107", "Cancel");
					rkXml.SetValue("String#200", new string[] { "first", "second" });
				}
			}
		}

		/// <summary>
		/// A plug-in sited and loaded with a bag of files to share, as a host drives it.
		/// </summary>
		public static CEDCSender Start(Site site, Bag bag)
		{
			CEDCSender rPlugin = new CEDCSender();
			rPlugin.SetSite(site);
			rPlugin.Load(bag, null);
			return rPlugin;
		}

		public static Bag Files(string sToken, params string[] sFiles)
		{
			Bag rBag = new Bag();
			rBag[CEDCSender.EDCPR_BASE_SHARE] = "facebook";
			if(sToken != null)
				rBag[CEDCSender.EDCPR_SAVE_FACEBOOK_TOKEN] = sToken;
			rBag[CEDCSender.EDCPR_LIST_PATH] = AppDomain.CurrentDomain.BaseDirectory;
			rBag[CEDCSender.EDCPR_LIST_FILE_ARRAY] = sFiles;
			return rBag;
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

		/// <summary>
		/// Asks for one command's text, as a host fills a toolbar.
		/// </summary>
		public static string Text(CEDCSender rPlugin, uint nCmdID, uint nFlags, uint cwBuf, out uint cwActual)
		{
			OLECMDTEXT ctext = new OLECMDTEXT();
			ctext.cmdtextf = nFlags;
			ctext.cwBuf = cwBuf;
			int wotR = (int) Marshal.OffsetOf(typeof(OLECMDTEXT), "rgwz");
			IntPtr pText = Marshal.AllocHGlobal(wotR + (int) cwBuf * 2);
			try
			{
				Marshal.StructureToPtr(ctext, pText, false);
				OLECMD[] prgCmds = { new OLECMD { cmdID = nCmdID } };
				Guid guid = Guid.Empty;
				Assert.Equal(CEDCSender.NOERROR, rPlugin.QueryStatus(ref guid, 1, prgCmds, pText));
				cwActual = ((OLECMDTEXT) Marshal.PtrToStructure(pText, typeof(OLECMDTEXT))).cwActual;
				return Marshal.PtrToStringUni((IntPtr) ((long) pText + wotR));
			}
			finally
			{
				Marshal.FreeHGlobal(pText);
			}
		}

		/// <summary>
		/// The flags of each command, as a host asks for its toolbar.
		/// </summary>
		public static uint[] Flags(CEDCSender rPlugin, params uint[] nCmdIDs)
		{
			OLECMD[] prgCmds = nCmdIDs.Select(n => new OLECMD { cmdID = n }).ToArray();
			Guid guid = Guid.Empty;
			Assert.Equal(CEDCSender.NOERROR, rPlugin.QueryStatus(ref guid, (uint) prgCmds.Length, prgCmds, IntPtr.Zero));
			return prgCmds.Select(c => c.cmdf).ToArray();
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
