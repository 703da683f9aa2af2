/*
 * Hosts an upload panel as a COM object and gives it localized text from the local-machine
 * registry. CEDCSender gets a site from its container, creates an SNSUploadForm sized to the site
 * window's client area, and answers the container's command-status queries and command executions
 * by asking that form. Notification sinks are added and removed through Advice and Detach, in a
 * dictionary keyed by increasing ids, and Refresh and OnChange forward events to them. Property
 * reads and writes go to a bag supplied through Load, apart from the title. LocalString turns a
 * numeric id into a value name, and LocalConfigurationManager picks a language subkey and reads
 * that value from a per-module subkey beneath it.
 */
using System;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

using COMClasse;

namespace EDCSender
{
	/// <summary>
	/// Plain data holder with public fields and no behaviour.
	/// </summary>
	public class UploadProgress
	{
		public string file;
		public string path;
		public int percent;

		public UploadProgress()
		{
		}
	}
}
namespace EDCSender
{
	/// <summary>
	/// Resolves a UI language once and caches it in m_sLang and m_sLangCode, so GetString can skip
	/// the lookup on later calls made on the same instance.
	/// </summary>
	public class LocalConfigurationManager
	{
		public const int MAX_PATH = 260;
		public const int MAX_LANGS = 2048;
		public const int SSMUI_CHAR_LANGS = 8;

		public const string RESOURCE_XML_PREFIX = "EDCRes-";
		public const string EDC_SENDER_MODULE = "EDCSender.dll";

		public const string edcResourceKey = "Software\\Solvimex\\Easy Document Creator\\Resources";
		public const string edcLangValue = "CurrentLanguage";
		public const string edcLangCodeValue = "CurrentLangCode";
		public const string edcRTLValue = "RTL";

		public string m_sModuleName;
		public string m_sLang;
		public string m_sLangCode;

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern uint GetModuleFileName(
			IntPtr hModule,
			[MarshalAs(UnmanagedType.LPWStr)]
			string lpFilename,
			uint nSize);

		[DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
		public static extern string PathFindFileName(
			[MarshalAs(UnmanagedType.LPWStr)]
		string pPath);

		[DllImport("SSMUI.dll", CharSet = CharSet.Auto)]
		public static extern uint GetPreferredUILanguagesListW(
			uint dwFlags,
			[MarshalAs(UnmanagedType.LPWStr)]
			string pwszLanguagesBuffer
			);

		public LocalConfigurationManager()
		{
			// "EDCRes-" + "EDCSender.dll" gives "EDCRes-EDCSender.dll", and the Replace turns it
			// into "EDCRes-EDCSender.xml", which is the subkey name read under each language key.
			m_sModuleName = RESOURCE_XML_PREFIX + EDC_SENDER_MODULE;
			m_sModuleName = m_sModuleName.Replace(".dll", ".xml");
		}

		/// <summary>
		/// Walks the preferred UI language list and compares each entry with the default value of
		/// every language subkey; the first match stores the subkey name and the entry and returns.
		/// With no list, no match or an exception, it uses the CurrentLanguage and CurrentLangCode
		/// values of rkEDCRes, so the initial "English" is always overwritten.
		/// </summary>
		public void GetCurrentLanguage(ref string s_lang, Microsoft.Win32.RegistryKey rkEDCRes)
		{
			s_lang = "English";
			// A buffer of MAX_LANGS NUL characters is handed to the native call, which is expected
			// to fill it with a colon-separated list.
			string sB = new string('\0', MAX_LANGS);
			
			try
			{
				uint nBuff = GetPreferredUILanguagesListW(SSMUI_CHAR_LANGS, sB);
				if (nBuff != 0)
				{
		    		// Example: for "en-US:fr-FR:", the first colon is at 5, so the first entry is
		    		// Substring(0, 5) = "en-US". iHit then becomes 6, the next colon is at 11, and
		    		// Substring(6, 5) = "fr-FR". The loop ends when IndexOf returns -1, or 0 for a
		    		// leading colon.
		    		int iStart = -1;
					int iHit   =  0;
					iStart = sB.IndexOf(':');
					while(iStart > 0)
					{
					    string sTmpLang = sB.Substring(iHit, iStart-iHit);
					    if(sTmpLang.Length > 0)
					    {
							string[] sLangKeys = rkEDCRes.GetSubKeyNames();
							foreach (string s in sLangKeys)
							{
								// The using block disposes each subkey, including the one that
								// matched before the return.
								using(var rkSub = rkEDCRes.OpenSubKey(s))
								if(sTmpLang == rkSub.GetValue("").ToString())
								{
									m_sLang = s_lang = s;
									m_sLangCode = sTmpLang;
									return;
								}
							}
						}
						// iHit moves one past the colon just found, so the next substring starts
						// at the following entry.
						iStart = sB.IndexOf(':', iHit = iStart + 1);
					}
				}
				
				// Reached when the call returned 0 or when no listed language matched a subkey.
				m_sLang = s_lang = rkEDCRes.GetValue(edcLangValue).ToString();
				m_sLangCode = rkEDCRes.GetValue(edcLangCodeValue).ToString();
			}
			catch(Exception)
			{
				m_sLang = s_lang = rkEDCRes.GetValue(edcLangValue).ToString();
				m_sLangCode = rkEDCRes.GetValue(edcLangCodeValue).ToString();
			}
		}

		/// <summary>
		/// The caller's value is overwritten only when a code is stored. m_sLangCode must already
		/// be set by GetCurrentLanguage, because Length is read without a null check.
		/// </summary>
		public void GetCurrentLangCode(ref string s_code)
		{
			if(m_sLangCode.Length > 0)
				s_code = m_sLangCode;
		}

		/// <summary>
		/// Resolves the language again on every call, then reads that language's RTL value.
		/// Convert.ToInt32 of a missing (null) value gives 0, so -1 comes back only when the
		/// resolved language name is empty.
		/// </summary>
		public int GetRTL(Microsoft.Win32.RegistryKey rkEDCRes)
		{
			int n_value = -1;
			string s_lang = "English";
			GetCurrentLanguage(ref s_lang, rkEDCRes);
			if(s_lang.Length > 0)
			{
				var rkLang = rkEDCRes.OpenSubKey(s_lang);
				n_value = Convert.ToInt32(rkLang.GetValue(edcRTLValue));
				rkLang.Close();
			}
			return n_value;
		}

		public bool GetString(string s_id, ref string s_out)
		{
			bool b_found = false;
			Microsoft.Win32.RegistryKey rkRoot = Microsoft.Win32.Registry.LocalMachine;
			string s_value = "English";
			string s_path = edcResourceKey;
			// The language is looked up in the registry only on the first call; later calls on
			// this instance reuse m_sLang.
			if(m_sLang == null)
			{
				var rkEDCRes = rkRoot.OpenSubKey(edcResourceKey);
				GetCurrentLanguage(ref s_value, rkEDCRes);
				rkEDCRes.Close();
			}
			else
			{
				s_value = m_sLang;
			}

			// Example: language "English" and id "String#105" read the value "String#105" from the
			// resource key plus "\English\EDCRes-EDCSender.xml".
			s_value += '\\';
			s_value += m_sModuleName;
			s_path += '\\';
			s_path += s_value;

			var rkVal = rkRoot.OpenSubKey(s_path);
			Object c_value = rkVal.GetValue(s_id);
			rkVal.Close();
			// A single string value is returned as is. A multi-string value is joined with '\n'.
			// Any other value type, or a missing value, returns false and leaves s_out unchanged.
			string s_read = c_value as string;
			string[] s_reads;
			if(s_read != null)
			{
				s_out = s_read;
				b_found = true;
			}
			else if((s_reads = c_value as string[]) != null)
			{
				s_out = "";
				foreach(string s in s_reads)
				{
					s_out += s;
					s_out += '\n';
				}
				// Example: {"a","b"} builds "a\nb\n", and the trailing newline is cut to give
				// "a\nb". An empty array gives "" and still counts as found.
				if(s_out.Length > 0)
					s_out = s_out.Substring(0, s_out.Length - 1);
				b_found = true;
			}
			return b_found;
		}
	}
}
namespace EDCSender
{
	/// <summary>
	/// Each constructor call creates a new LocalConfigurationManager, so the language is resolved
	/// again and the registry is read for every string. The constructor discards the
	/// found/not-found result, so the caller's initial value remains when the lookup fails.
	/// </summary>
	public class LocalString
	{
		public const string STRING_INI_PREFIX = "String#";

		public LocalString(int nID, ref string s_out)
		{
			LoadString(nID, ref s_out);
		}

		public bool LoadString(int nID, ref string s_out)
		{
			LocalConfigurationManager lcm = new LocalConfigurationManager();
			// Example: nID 105 becomes the value name "String#105".
			string s_id = STRING_INI_PREFIX + nID.ToString();
			return lcm.GetString(s_id, ref s_out);
		}
	}
}
namespace COMClasse
{
	public class OLECMDF
	{
		/// <summary>
		/// Bit flags that QueryStatus combines with | into each command's cmdf.
		/// </summary>
		public static uint OLECMDF_SUPPORTED     = 0x0001U;
    	public static uint OLECMDF_ENABLED       = 0x0002U;
    	public static uint OLECMDF_LATCHED       = 0x0004U;
    	public static uint OLECMDF_NINCHED       = 0x0008U;
    	public static uint OLECMDF_INVISIBLE     = 0x0010U;
    	public static uint OLECMDF_DEFHIDEONCTXTMENU = 0x0020U;
	}
	
	public class OLECMDTEXTF
	{
		public static uint OLECMDTEXTF_NONE   = 0U;
    	public static uint OLECMDTEXTF_NAME   = 1U;
    	public static uint OLECMDTEXTF_STATUS = 2U;
	}
}
namespace CommonServiceLocator.WindsorAdapter
{
	using Castle.Windsor;
	using CommonServiceLocator;
	using System.Collections.Generic;

	/// <summary>
	/// Adapts a Windsor container to the common service locator base class. A non-null key resolves
	/// a named component; otherwise the service type alone is used.
	/// </summary>
	public class WindsorServiceLocator : ServiceLocatorImplBase
	{
		private readonly IWindsorContainer container;

		public WindsorServiceLocator(IWindsorContainer container)
		{
			this.container = container;
		}

		protected override object DoGetInstance(System.Type serviceType, string key)
		{
			if (key != null)
				return container.Resolve(key, serviceType);
			return container.Resolve(serviceType);
		}

		protected override IEnumerable<object> DoGetAllInstances(System.Type serviceType)
		{
			return (object[])container.ResolveAll(serviceType);
		}
	}
}
namespace EDCSender
{
	using COMClasse;

	/// <summary>
	/// Lifecycle: SetSite with a site builds and shows the form, and SetSite(null) disposes it.
	/// Load swaps the property bag and re-registers this object with it. QueryStatus and Exec map
	/// the container's command ids onto the form's state.
	/// </summary>
	[Guid("0B1DC78B-EABA-41da-AED1-6D419AC58AFD")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CEDCSender : IEDCNotify, IEDCAdvice, IOleWindow, IObjectWithSite, IPropertyBag, IPersistPropertyBag, IOleCommandTarget
	{
		/// <summary>
		/// OnChange compares the incoming group guid with GUID_EDCPBase to decide whether to relay
		/// a change.
		/// </summary>
		public static Guid GUID_EDCPBase = new System.Guid("{ 0x00000000, 0x0000, 0x5542, "
			+ "{ 0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x68 }}");
		public static Guid GUID_EDCPScan = new System.Guid("{ 0x00000000, 0x0000, 0x5542, "
			+ "{ 0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x69 }}");
		public static Guid GUID_EDCPList = new System.Guid("{ 0x00000000, 0x0000, 0x5542, "
			+ "{ 0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x70 }}");
		public static Guid GUID_EDCPSave = new System.Guid("{ 0x00000000, 0x0000, 0x5542, "
			+ "{ 0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x72 }}");

		public const string EDCPR_BASE_TITLE = "base.title";
		public const string EDCPR_BASE_RANGE = "base.range";
		public const string EDCPR_BASE_SCALE = "base.scale";
		public const string EDCPR_BASE_STYLE = "base.style";
		public const string EDCPR_BASE_SHARE = "base.share";
		
		public const string EDCPR_SCAN_INIT = "scan.init";
		public const string EDCPR_SCAN_BUSY = "scan.busy";
		public const string EDCPR_SCAN_NAME = "scan.name";
		public const string EDCPR_SCAN_PROF = "scan.prof";
		public const string EDCPR_SCAN_TEMP = "scan.temp";
		public const string EDCPR_SCAN_PROG = "scan.prog";
		
		public const string EDCPR_LIST_FILE = "list.file";
		public const string EDCPR_LIST_PATH = "list.path";
		public const string EDCPR_LIST_SIZE = "list.size";
		public const string EDCPR_LIST_FILE_ARRAY = "list.file.array";

		public const string EDCPR_SAVE_FACEBOOK_TOKEN = "save.facebook.token";
		public const string EDCPR_SAVE_PICASA_TOKEN = "save.picasa.token";
		public const string EDCPR_SAVE_PICASA_SECRET = "save.picasa.secret";
		public const string EDCPR_SAVE_GOOGLEDOCS_TOKEN = "save.googledocs.token";
		public const string EDCPR_SAVE_GOOGLEDOCS_SECRET = "save.googledocs.secret";
		public const string EDCPR_SAVE_TWITTER_TOKEN = "save.twitter.token";
		public const string EDCPR_SAVE_TWITTER_SECRET = "save.twitter.secret";
		public const string EDCPR_SAVE_TWITTER_SCREENNAME = "save.twitter.name";
		public const string EDCPR_SAVE_TWITTER_USERID = "save.twitter.userid";
		public const string EDCPR_SAVE_FLICKR_TOKEN = "save.flickr.token";

		/// <summary>
		/// HRESULTs are kept as uint so the PreserveSig interface methods can return them directly.
		/// </summary>
		public const uint NOERROR = 0U;
		public const uint E_NOTIMPL = 0x80004001U;
		public const uint E_NOINTERFACE = 0x80004002U;
		public const uint E_INVALIDARG = 0x80070057U;
		public const uint E_UNEXPECTED = 0x8000FFFFU;
		public const uint OLE_E_FIRST = 0x80040000U;
		public const uint OLE_E_LAST = 0x800400FFU;
		/// <summary>
		/// OLE_E_LAST + 1 = 0x80040100, and OLECMDERR_E_NOTSUPPORTED has that same value.
		/// </summary>
		public const uint OLECMDERR_E_FIRST = OLE_E_LAST + 1;
		public const uint OLECMDERR_E_NOTSUPPORTED = (OLECMDERR_E_FIRST + 0);

		public const uint EDCNT_UPDATED = 0x00000001U;
		public const uint EDCNT_CHANGED = 0x00000002U;
		
		public const uint EDCID_BASE = 2000U;

		public const uint EDCID_ROOT = 2050U;
		public const uint EDCID_EDIT = 2100U;
		public const uint EDCID_LIST = 2150U;
		public const uint EDCID_SCAN = 2200U;
		public const uint EDCID_PROP = 2300U;
		
		public const uint EDCID_BASE_HOME		=	2001U;
		public const uint EDCID_BASE_INFO		=	2002U;
		public const uint EDCID_BASE_HELP		=	2003U;
		public const uint EDCID_BASE_FUNC1		=	2004U;
		public const uint EDCID_BASE_FUNC2		=	2005U;
		public const uint EDCID_BASE_FUNC3		=	2006U;
		public const uint EDCID_BASE_LABEL		=	2007U;
		public const uint EDCID_BASE_FRAME		=	2008U;
		public const uint EDCID_BASE_STATE		=	2009U;
		public const uint EDCID_BASE_PROGR		=	2010U;
		
		public const uint EDCID_BASE_MIN		=	2001U;
		public const uint EDCID_BASE_MAX		=	2010U;
		/// <summary>
		/// EDCID_BASE_MAX + 2 = 2012, so BACK, NEXT, SAVE and STOP are 2013 to 2016, and 2011 is
		/// left unused.
		/// </summary>
		public const uint EDCID_BASE_INIT		=	(EDCID_BASE_MAX + 2);
		public const uint EDCID_BASE_BACK		=	(EDCID_BASE_INIT + 1);
		public const uint EDCID_BASE_NEXT		=	(EDCID_BASE_INIT + 2);
		public const uint EDCID_BASE_SAVE		=	(EDCID_BASE_INIT + 3);
		public const uint EDCID_BASE_STOP		=	(EDCID_BASE_INIT + 4);

		/// <summary>
		/// Set only after the site returned a window, so the next SetSite call releases it.
		/// </summary>
		private object m_site;
		private SNSUploadForm m_form;
		private object m_prop;
		/// <summary>
		/// Id the current property bag handed back from Advice, passed to its Detach in the next
		/// Load.
		/// </summary>
		private uint m_cook;
		/// <summary>
		/// Notification sinks keyed by the ids issued in Advice.
		/// </summary>
		private Dictionary<uint, object> m_even = new Dictionary<uint, object>();

		public CEDCSender()
		{
		}

		/// <summary>
		/// Sends EDCNT_UPDATED with the form's window handle and a null value to every registered
		/// sink. m_form must exist, because its Handle is read without a check.
		/// </summary>
		public void Refresh()
		{
			if((m_even != null) && (m_even.Count > 0))
			{
				Dictionary<uint, object>.ValueCollection rC = m_even.Values;
				if((rC != null) && (rC.Count > 0))
				{
					for(int i = 0; i < rC.Count; i++)
					{
						IEDCNotify rP = (IEDCNotify) rC.ElementAt(i);
						if(rP != null)
						{
							IntPtr hSite = m_form.Handle;
							object ObjV = null;
							rP.OnNotify(hSite, EDCNT_UPDATED, ref ObjV);
						}
					}
				}
			}
		}

		public uint OnChange(
			System.Guid guid,
			string property,
			ref object value
			)
		{
			if(guid == GUID_EDCPBase)
			{
				// Only scale and range changes in the base group are relayed. Every sink gets the
				// same ref value, so a change one sink makes is seen by the sinks after it.
				// NOERROR is returned whatever the sinks return.
				if((property == EDCPR_BASE_SCALE) || (property == EDCPR_BASE_RANGE))
				{
					if((m_even != null) && (m_even.Count > 0))
					{
						Dictionary<uint, object>.ValueCollection rC = m_even.Values;
						if((rC != null) && (rC.Count > 0))
						{
							for(int i = 0; i < rC.Count; i++)
							{
								IEDCNotify rP = (IEDCNotify) rC.ElementAt(i);
								if(rP != null)
								{
									rP.OnChange(guid, property, ref value);
								}
							}
						}
					}
				}
			}
			return NOERROR;
		}

		public uint OnNotify(
			IntPtr hWnd,
			uint property,
			ref object value
			)
		{
			return E_NOTIMPL;
		}

		// IEDCAdvice
    	public uint Advice(
			[MarshalAs(UnmanagedType.IUnknown),In] object pNotify,
			[MarshalAs(UnmanagedType.U4),In,Out] ref uint pdwID
			)
		{
			if (pNotify == null)
				return E_INVALIDARG;

			if (m_even != null)
			{
				// The new id is one more than the largest key present, so the first sink gets 1.
				// Example: keys {1,3} give 4; after 3 is detached, keys {1} give 2. Id 0 is never
				// issued, which lets Detach treat 0 as remove-all.
				uint nMax = 0;
				Dictionary<uint, object>.KeyCollection rKeys = m_even.Keys;
				if (rKeys.Count != 0)
				{
					nMax = rKeys.Max();
				}
				// The id is handed back in pdwID, for the caller's Detach.
				m_even.Add(pdwID = ++nMax, pNotify);
			}

			return NOERROR;
		}

		public uint Detach(
			[MarshalAs(UnmanagedType.U4),In] uint dwID
			)
		{
			// 0 clears all sinks. An id that is not present is ignored, because Dictionary.Remove
			// just returns false.
			if (dwID > 0)
			{
				m_even.Remove(dwID);
			}
			else
			{
				m_even.Clear();
			}
			return NOERROR;
		}
		
		// IOleWindow
    	public uint GetWindow(ref System.IntPtr phwnd)
		{
			// Valid only after SetSite has created the form.
			phwnd = m_form.Handle;
			return NOERROR;
		}

    	public uint ContextSensitiveHelp(bool fEnterMode)
		{
			return E_NOTIMPL;
		}

		// IPropertyBag
    	public uint Read(
    		[MarshalAs(UnmanagedType.LPWStr),In] string propertyName,
    		[MarshalAs(UnmanagedType.Struct),In,Out] ref object pVar,
    		IntPtr pErrorLog
			)
		{
			// The title always comes from localized string 105, even when a bag is loaded. Other
			// names need a loaded bag that implements IPropertyBag; without a bag the result is
			// E_INVALIDARG.
			if(propertyName == EDCPR_BASE_TITLE)
			{
				string sT = "";
				new LocalString(105, ref sT);
				pVar = sT;
				return NOERROR;
			}
			else if(m_prop != null)
			{
				IPropertyBag rI = m_prop as IPropertyBag;
				if(rI == null)
					return E_NOINTERFACE;

				return rI.Read(propertyName, ref pVar, pErrorLog);
			}
			return E_INVALIDARG;
		}

    	public uint Write(
    		[MarshalAs(UnmanagedType.LPWStr),In] string propertyName,
    		[MarshalAs(UnmanagedType.Struct),In] ref object pVar
			)
		{
			// Every name is forwarded to the bag, and none is handled locally.
			if(m_prop != null)
			{
				IPropertyBag rI = m_prop as IPropertyBag;
				if(rI == null)
					return E_NOINTERFACE;
			
				return rI.Write(propertyName, ref pVar);
			}
			return E_INVALIDARG;
		}

		// IPersistPropertyBag
    	public uint GetClassID(
			[MarshalAs(UnmanagedType.Struct),In,Out] ref System.Guid pClassID
			)
		{
			// Same guid as the class's Guid attribute.
			pClassID = new Guid("0B1DC78B-EABA-41da-AED1-6D419AC58AFD");
			return NOERROR;
		}

    	public uint InitNew()
		{
			return E_NOTIMPL;
		}

    	public uint Load(
    		[MarshalAs(UnmanagedType.IUnknown),In] object pPropBag,
    		[MarshalAs(UnmanagedType.IUnknown),In] object pErrorLog
			)
		{
			// Undoes the registration made by the previous Load, using the stored cookie, then
			// releases the old bag and resets the cookie. A null pPropBag therefore only clears
			// the bag.
			if (m_prop != null)
			{
				IEDCAdvice rW = m_prop as IEDCAdvice;
				if (rW != null)
				{
					rW.Detach(m_cook);
				}
				Marshal.ReleaseComObject(m_prop);
				m_prop = null;
				m_cook = 0;
			}
			if (pPropBag != null)
			{
				m_prop = pPropBag;
				if (m_form != null)
					m_form.SetType();
				IEDCAdvice rW = m_prop as IEDCAdvice;
				if (rW != null)
				{
					// Registers this object as a sink on the new bag, which writes its id into
					// m_cook for the next Load.
					rW.Advice(this, ref m_cook);
				}
			}
			return NOERROR;
		}
		
    	public uint Save(
    		[MarshalAs(UnmanagedType.IUnknown),In] object pPropBag,
    		[MarshalAs(UnmanagedType.Bool),In] bool fClearDirty,
    		[MarshalAs(UnmanagedType.Bool),In] bool fSaveAllProperties
			)
		{
			return E_NOTIMPL;
		}

		// IObjectWithSite
    	public uint SetSite(
    		[MarshalAs(UnmanagedType.IUnknown),In] object site
			)
		{
			if (m_site != null)
			{
				Marshal.ReleaseComObject(m_site);
				m_site = null;
			}
			// Disposing the form also clears every sink, including the site added by the previous
			// SetSite.
			if (m_form != null)
			{
				m_form.Dispose();
				m_form = null;
				this.Detach(0);
			}

			if (site != null)
			{
				IntPtr hWndRef = new IntPtr();
				m_form = new SNSUploadForm();
				m_form.Init(this);
				uint nRet = ((IOleWindow) site).GetWindow(ref hWndRef);
				if (nRet == NOERROR)
				{
					// The site becomes a sink only when it implements IEDCNotify, so it then
					// receives Refresh and relayed changes.
					IEDCNotify site_notify = site as IEDCNotify;
					if(site_notify != null)
					{
						uint nIndex = 0;
						this.Advice(site_notify, ref nIndex);
					}
					
					WIN32.RECT winRect = new WIN32.RECT();
					WIN32.GetClientRect(hWndRef, ref winRect);
					// SetBounds takes a width and height. Passing right and bottom works because
					// GetClientRect always reports left and top as 0.
					m_form.SetBounds(winRect.left, winRect.top,
					winRect.right, winRect.bottom);
					m_form.Show(new HWND(hWndRef));
					m_site = site;
				}
			}

			return NOERROR;
		}

    	public uint GetSite(
    		[MarshalAs(UnmanagedType.Struct),In,Out] ref System.Guid guid,
    		[MarshalAs(UnmanagedType.IUnknown),Out] IntPtr ppvSite
			)
		{
			return E_NOTIMPL;
		}
		
		// IOleCommandTarget
    	public uint QueryStatus(
			[MarshalAs(UnmanagedType.Struct),In] ref System.Guid pguidCmdGroup,
			[MarshalAs(UnmanagedType.U4),In] uint cCmds,
			OLECMD[] prgCmds,
			IntPtr pCmdText
			)
		{
			// Text is filled only on request, and only for exactly one command, a non-empty buffer
			// and a NAME or STATUS flag; any other request gets E_UNEXPECTED.
			if( pCmdText != IntPtr.Zero )
			{
				OLECMDTEXT ctext = (OLECMDTEXT)
				  Marshal.PtrToStructure(pCmdText, typeof(OLECMDTEXT));
				if(((cCmds != 1) || (ctext.cwBuf == 0)) ||
				(( ctext.cmdtextf != OLECMDTEXTF.OLECMDTEXTF_NAME ) &&
				 ( ctext.cmdtextf != OLECMDTEXTF.OLECMDTEXTF_STATUS)))
					return E_UNEXPECTED;
				
				if(ctext.cmdtextf == OLECMDTEXTF.OLECMDTEXTF_STATUS)
				{
					// The offsets let the code write straight into the caller's native OLECMDTEXT,
					// whose rgwz field starts the inline wide-character buffer.
					int nTextOffset = (int) Marshal.OffsetOf(
						typeof(OLECMDTEXT), "rgwz");
					int nActualOffset = (int) Marshal.OffsetOf(
						typeof(OLECMDTEXT), "cwActual");
						
					char[] cOut; int nOutL = 0;
					// FUNC2 gets one fixed character with cwActual 1. Every other id gets a NUL
					// with cwActual 0.
					if(prgCmds[0].cmdID == EDCID_BASE_FUNC2)
					{
						cOut = ('\u07DD'.ToString()).ToCharArray();
						nOutL = 1;
					}
					else
					{
						cOut = ('\0'.ToString()).ToCharArray();
					}
					Marshal.Copy(cOut, 0, pCmdText + nTextOffset, 1);
					Marshal.WriteInt32(pCmdText + nActualOffset, nOutL);
				}
				else // NAME
				{
					switch(prgCmds[0].cmdID)
					{
					case EDCID_BASE_FUNC1:
					case EDCID_BASE_FUNC2:
					case EDCID_BASE_FUNC3:
					case EDCID_BASE_PROGR:
					{
						string sBase = "";
						if(prgCmds[0].cmdID == EDCID_BASE_FUNC1)
						{
							new LocalString(107, ref sBase);
						}
						else if(prgCmds[0].cmdID == EDCID_BASE_FUNC2)
						{
							new LocalString(103, ref sBase);
						}
						else if(prgCmds[0].cmdID == EDCID_BASE_FUNC3)
						{
							new LocalString(105, ref sBase);
						}
						else
						{
							// String 106 is loaded first, but the form's current upload status
							// replaces it whenever a form exists.
							new LocalString(106, ref sBase);
							if(m_form != null)
							  sBase = m_form.GetStatusInUpload();
						}
						char[] cOut = sBase.ToCharArray();
						int nTextOffset = (int) Marshal.OffsetOf(
							typeof(OLECMDTEXT), "rgwz");
						int nActualOffset = (int) Marshal.OffsetOf(
							typeof(OLECMDTEXT), "cwActual");
						
						// Example: cwBuf 10 and a 15-character text copy 9 characters, write the
						// NUL at byte offset 18 (two bytes per UTF-16 character) and set cwActual
						// to 10, which counts the terminator.
						int nOutL =
						Math.Min((int)ctext.cwBuf - 1, cOut.Length);
						Marshal.Copy(cOut, 0, pCmdText + nTextOffset, nOutL);
						Marshal.WriteInt16(pCmdText + nTextOffset + nOutL*2, '\0');
						Marshal.WriteInt32(pCmdText + nActualOffset, nOutL + 1);
					}
					break;
					default:
						// Ids without a name get an empty string: the whole struct is written back
						// with cwActual 0.
						ctext.cwActual = 0;
						ctext.rgwz = '\0';
						Marshal.StructureToPtr(ctext, pCmdText, false);
						break;
					}
				}
			}
			
			// Sets cmdf for every requested command; ids not listed keep the caller's cmdf. m_form
			// is used unchecked here, so SetSite must have run.
			for(ulong i = 0; i < cCmds; i++)
			{
				switch(prgCmds[i].cmdID)
				{
				// HOME and FUNC2 are disabled while an upload is in progress. FUNC1 and PROGR are
				// shown only during progress and are invisible otherwise. FUNC3 is enabled only
				// when nothing is in progress and the form reports canUpload.
				case EDCID_BASE_HOME:
					prgCmds[i].cmdf = OLECMDF.OLECMDF_SUPPORTED |
						((m_form.IsProgress())
							? 0 : OLECMDF.OLECMDF_ENABLED);
					break;
				case EDCID_BASE_INFO:
				case EDCID_BASE_HELP:
					prgCmds[i].cmdf = OLECMDF.OLECMDF_SUPPORTED |
						OLECMDF.OLECMDF_ENABLED;
					break;
				case EDCID_BASE_LABEL:
				case EDCID_BASE_FRAME:
					prgCmds[i].cmdf = OLECMDF.OLECMDF_SUPPORTED |
						OLECMDF.OLECMDF_ENABLED;
					break;
				case EDCID_BASE_PROGR:
					prgCmds[i].cmdf = OLECMDF.OLECMDF_SUPPORTED |
						 ((m_form.IsProgress())
							? OLECMDF.OLECMDF_ENABLED
							: OLECMDF.OLECMDF_INVISIBLE);
					break;
				case EDCID_BASE_FUNC1:
				{
					prgCmds[i].cmdf = OLECMDF.OLECMDF_SUPPORTED | ((m_form.IsProgress())
						? OLECMDF.OLECMDF_ENABLED
						: OLECMDF.OLECMDF_INVISIBLE);
				}
				break;
				case EDCID_BASE_FUNC2:
					prgCmds[i].cmdf = OLECMDF.OLECMDF_SUPPORTED |
						((m_form.IsProgress())
							? 0 : OLECMDF.OLECMDF_ENABLED);
					break;
				case EDCID_BASE_FUNC3:
				{
					prgCmds[i].cmdf = OLECMDF.OLECMDF_SUPPORTED | ((m_form.IsProgress() || !m_form.canUpload())
						? 0 : OLECMDF.OLECMDF_ENABLED);
				}
				break;
				}
			}
			
			return NOERROR;
		}
    	public uint Exec(
			[MarshalAs(UnmanagedType.Struct),In] ref System.Guid pguidCmdGroup,
			[MarshalAs(UnmanagedType.U4),In] uint nCmdID,
			[MarshalAs(UnmanagedType.U4),In] uint nCmdexecopt,
			IntPtr pvaIn,
			IntPtr pvaOut
			)
		{
			uint nRes = NOERROR;
			// With no form, HELP, FUNC1 and FUNC3 do nothing but still return NOERROR.
			switch(nCmdID)
			{
			case EDCID_BASE_HELP:
				if(m_form != null)
				{
					// The help file sits beside this module in a folder named after the form's
					// language, such as English\EDCHelp.chm. The topic is a fixed anchor.
					string sLang = m_form.GetLang();
					if(sLang == null || sLang.Length == 0)
					{
						sLang = "English";
					}
					Help.ShowHelp(m_form, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
						typeof(CEDCSender).Assembly.Location), sLang +"\\EDCHelp.chm"),
						HelpNavigator.Topic, "sns.htm#BABBCJGF");
				}
				break;
			case EDCID_BASE_FUNC1:
				if(m_form != null)
				{
					// The cancel flag is set on the form before DoCancel runs.
					m_form.m_bCancel = true;
					m_form.DoCancel();
				}
				break;
			case EDCID_BASE_FUNC3:
				if(m_form != null) m_form.DoUpload();
				break;
			default:
				nRes = OLECMDERR_E_NOTSUPPORTED;
				break;
			}
			return nRes;
		}
	}
}
namespace COMClasse
{
	/// <summary>
	/// PreserveSig makes each method return its raw HRESULT as a uint instead of throwing on
	/// failure codes.
	/// </summary>
	[
	        Guid("927D26DA-2B44-47c9-BF25-41B757F945F6"),
			InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
			ComVisible(true),
			ComImport
	]
	public interface IEDCAdvice
	{
    	[PreserveSig]
    	[return: MarshalAs(UnmanagedType.U4)]
    	uint Advice(
			[MarshalAs(UnmanagedType.IUnknown),In] object pUnknown,
			[MarshalAs(UnmanagedType.U4),In] ref uint pdwID
			);

    	[PreserveSig]
    	[return: MarshalAs(UnmanagedType.U4)]
    	uint Detach(
			[MarshalAs(UnmanagedType.U4),In] uint dwID
			);
	}
}
namespace COMClasse
{
	/// <summary>
	/// Declared with PreserveSig, so SetSite and GetSite hand back HRESULTs as uint values rather
	/// than raising exceptions.
	/// </summary>
	[
		Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
		ComVisible(true),
		ComImport
	]
	public interface IObjectWithSite
	{
    	[PreserveSig]
    	[return: MarshalAs(UnmanagedType.U4)] 
    	uint SetSite(
    		[MarshalAs(UnmanagedType.IUnknown),In] object site
		);

    	[PreserveSig]
    	[return: MarshalAs(UnmanagedType.U4)] 
    	uint GetSite(
    		[In] ref System.Guid guid,
			[Out] IntPtr ppvSite
		);
	}
}
