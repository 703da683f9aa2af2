// Example host: the document program that loads the plug-in can't be had here, so this does the
// host's part and no more. Usage: EDCSender.Example.exe <share> <token> <file>...
// The upload address of the share is SNS_ADDRESS (such as http://127.0.0.1:8765/) and the share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.XPath;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using COMClasse;
using CommonServiceLocator.WindsorAdapter;
using Microsoft.Win32;

namespace EDCSender.Example
{
	/// <summary>
	/// The host's window: a toolbar with the plug-in's commands over the site it fills.
	/// </summary>
	public class HostWindow : Form, IOleWindow, IEDCNotify
	{
		public static readonly uint[] s_nCommands = { CEDCSender.EDCID_BASE_HELP, CEDCSender.EDCID_BASE_FUNC1,
			CEDCSender.EDCID_BASE_FUNC2, CEDCSender.EDCID_BASE_FUNC3, CEDCSender.EDCID_BASE_PROGR };

		public Panel m_site = new Panel();
		private ToolStrip m_tools = new ToolStrip();
		private CEDCSender m_plugin;

		public HostWindow(CEDCSender plugin)
		{
			m_plugin = plugin;
			ClientSize = new System.Drawing.Size(480, 320);
			m_site.Dock = DockStyle.Fill;
			Controls.Add(m_site);
			Controls.Add(m_tools);
			foreach(uint nCmdID in s_nCommands)
			{
				ToolStripItem item = (nCmdID == CEDCSender.EDCID_BASE_PROGR) ? (ToolStripItem) new ToolStripLabel() : new ToolStripButton("?");
				item.Click += delegate { Guid guid = Guid.Empty; m_plugin.Exec(ref guid, nCmdID, 0, IntPtr.Zero, IntPtr.Zero); };
				m_tools.Items.Add(item);
			}
		}

		/// <summary>
		/// Asks the plug-in for the commands' flags and names, and sets the toolbar by them.
		/// </summary>
		public void UpdateCommands()
		{
			uint[] nFlags = CommandFlags(m_plugin, s_nCommands);
			for(int i = 0; i < s_nCommands.Length; i++)
			{
				uint cwActual;
				string sText = CommandText(m_plugin, s_nCommands[i], OLECMDTEXTF.OLECMDTEXTF_NAME, 64, out cwActual);
				if(sText.Length > 0)
					m_tools.Items[i].Text = sText;
				m_tools.Items[i].Enabled = (nFlags[i] & OLECMDF.OLECMDF_ENABLED) != 0;
				m_tools.Items[i].Visible = (nFlags[i] & OLECMDF.OLECMDF_INVISIBLE) == 0;
			}
		}

		public static uint[] CommandFlags(CEDCSender plugin, params uint[] nCmdIDs)
		{
			OLECMD[] prgCmds = nCmdIDs.Select(n => new OLECMD { cmdID = n }).ToArray();
			Guid guid = Guid.Empty;
			plugin.QueryStatus(ref guid, (uint) prgCmds.Length, prgCmds, IntPtr.Zero);
			return prgCmds.Select(c => c.cmdf).ToArray();
		}

		public static string CommandText(CEDCSender plugin, uint nCmdID, uint nTextFlags, uint cwBuf, out uint cwActual)
		{
			OLECMDTEXT ctext = new OLECMDTEXT();
			ctext.cmdtextf = nTextFlags;
			ctext.cwBuf = cwBuf;
			int nTextOffset = (int) Marshal.OffsetOf(typeof(OLECMDTEXT), "rgwz");
			IntPtr pText = Marshal.AllocHGlobal(nTextOffset + (int) cwBuf * 2);
			try
			{
				Marshal.StructureToPtr(ctext, pText, false);
				OLECMD[] prgCmds = { new OLECMD { cmdID = nCmdID } };
				Guid guid = Guid.Empty;
				plugin.QueryStatus(ref guid, 1, prgCmds, pText);
				ctext = (OLECMDTEXT) Marshal.PtrToStructure(pText, typeof(OLECMDTEXT));
				cwActual = ctext.cwActual;
				return Marshal.PtrToStringUni(pText + nTextOffset);
			}
			finally
			{
				Marshal.FreeHGlobal(pText);
			}
		}

		public uint GetWindow(ref IntPtr phwnd)
		{
			phwnd = m_site.Handle;
			return CEDCSender.NOERROR;
		}

		public uint ContextSensitiveHelp(bool fEnterMode)
		{
			return CEDCSender.E_NOTIMPL;
		}

		public virtual uint OnChange(Guid guid, string property, ref object value)
		{
			return CEDCSender.NOERROR;
		}

		public virtual uint OnNotify(IntPtr hWnd, uint property, ref object value)
		{
			if(property == CEDCSender.EDCNT_UPDATED)
				UpdateCommands();
			return CEDCSender.NOERROR;
		}
	}

	/// <summary>
	/// The host's property bag, which keeps the sink it was advised with.
	/// </summary>
	public class PropertyBag : Dictionary<string, object>, IPropertyBag, IEDCAdvice
	{
		public object m_sink;

		public PropertyBag(string sShare, string sToken, params string[] sFiles)
		{
			this[CEDCSender.EDCPR_BASE_SHARE] = sShare;
			this["save." + sShare + ".token"] = sToken;
			if(sFiles.Length > 0)
				this[CEDCSender.EDCPR_LIST_PATH] = Path.GetDirectoryName(Path.GetFullPath(sFiles[0]));
			this[CEDCSender.EDCPR_LIST_FILE_ARRAY] = sFiles.Select(Path.GetFileName).ToArray();
		}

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
			m_sink = pUnknown;
			return CEDCSender.NOERROR;
		}

		public uint Detach(uint dwID)
		{
			m_sink = null;
			return CEDCSender.NOERROR;
		}
	}

	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Install(AppDomain.CurrentDomain.BaseDirectory, args[0], Environment.GetEnvironmentVariable("SNS_ADDRESS") + args[0] + "/");
			WindsorContainer container = new WindsorContainer();
			container.Register(Component.For<CEDCSender>());
			CEDCSender plugin = new WindsorServiceLocator(container).GetInstance<CEDCSender>();
			HostWindow host = new HostWindow(plugin);
			Start(plugin, host, new PropertyBag(args[0], args[1], args.Skip(2).ToArray()));
			Application.Run(host);
		}

		/// <summary>
		/// Writes the module's strings and the share's upload address, as the host's installer does.
		/// </summary>
		public static void Install(string sFolder, string sShare, string sAddress)
		{
			// The data file is named like the module's subkey under each language.
			string sModule = new LocalConfigurationManager().m_sModuleName;
			XPathNavigator nav = new XPathDocument(Path.Combine(sFolder, sModule)).CreateNavigator().SelectSingleNode("/EDCRes");
			string sLang = nav.GetAttribute("language", "");
			string sCode = nav.GetAttribute("code", "");
			using(RegistryKey rk = Registry.LocalMachine.CreateSubKey(LocalConfigurationManager.edcResourceKey))
			using(RegistryKey rkLang = rk.CreateSubKey(sLang))
			using(RegistryKey rkXml = rkLang.CreateSubKey(sModule))
			{
				rk.SetValue(LocalConfigurationManager.edcLangValue, sLang);
				rk.SetValue(LocalConfigurationManager.edcLangCodeValue, sCode);
				rkLang.SetValue("", sCode);
				rkLang.SetValue(LocalConfigurationManager.edcRTLValue, Convert.ToInt32(nav.GetAttribute("rtl", "")));
				foreach(XPathNavigator s in nav.Select("String"))
					rkXml.SetValue(LocalString.STRING_INI_PREFIX + s.GetAttribute("id", ""), s.Value);
			}
			using(RegistryKey rk = Registry.LocalMachine.CreateSubKey(SNSUploadForm.s_sSNSKey))
				rk.SetValue(sShare, sAddress);
		}

		/// <summary>
		/// Sites the plug-in in the host window, embeds its window in the site and loads the bag.
		/// </summary>
		public static void Start(CEDCSender plugin, HostWindow host, PropertyBag bag)
		{
			object oTitle = null;
			plugin.Read(CEDCSender.EDCPR_BASE_TITLE, ref oTitle, IntPtr.Zero);
			host.Text = (string) oTitle;
			plugin.SetSite(host);
			IntPtr hWnd = IntPtr.Zero;
			plugin.GetWindow(ref hWnd);
			Form form = (Form) Control.FromHandle(hWnd);
			form.TopLevel = false;
			form.Parent = host.m_site;
			// Mono hides a form whose TopLevel is turned off, so it is shown again in the site.
			form.Show();
			plugin.Load(bag, null);
			host.UpdateCommands();
		}
	}
}
