/*
 * Shows the files named in the owner's property bag and uploads them one by one to an address kept
 * in the registry, on a background thread. Init must run first, because it sets m_owner, which
 * ReadProperty, Report and Upload all use. SetType then loads the share, the token, the optional
 * secret, the folder and the files through the owner's Read. DoUpload starts a thread only when no
 * upload is running and canUpload holds. The worker hands every UI change back to the form's
 * thread with BeginInvoke. The UI thread and the worker share m_bCancel, m_bProgress and
 * m_current.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace EDCSender
{
	/// <summary>
	/// The panel that CEDCSender shows in its site: it lists the bag's files and uploads them to
	/// the social network service that base.share names.
	/// </summary>
	public class SNSUploadForm : Form
	{
		/// <summary>
		/// The key beside the Resources key that holds each service's upload address, as a value
		/// named like base.share.
		/// </summary>
		public static readonly string s_sSNSKey = LocalConfigurationManager.edcResourceKey.Substring(0,
			LocalConfigurationManager.edcResourceKey.LastIndexOf('\\') + 1) + "SNS";

		/// <summary>
		/// DoCancel writes this on the UI thread, and the upload thread reads it on each pass of
		/// its loop, hence volatile.
		/// </summary>
		public volatile bool m_bCancel;

		private CEDCSender m_owner;
		private ListBox m_list = new ListBox();
		private ProgressBar m_progress = new ProgressBar();
		private Label m_status = new Label();
		private string m_sShare;
		private string m_sToken;
		private string m_sSecret;
		private string m_sPath;
		private string[] m_sFiles = new string[0];
		/// <summary>
		/// This is set in DoUpload before the thread starts. It is cleared only in the final
		/// BeginInvoke callback of Upload, so a second DoUpload during an upload returns early.
		/// </summary>
		private volatile bool m_bProgress;
		/// <summary>
		/// Report replaces this with a new object and never changes it once published, so a reader
		/// sees a file and a percent that belong together.
		/// </summary>
		private UploadProgress m_current;

		public void Init(CEDCSender owner)
		{
			m_owner = owner;
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			m_list.Dock = DockStyle.Fill;
			m_progress.Dock = DockStyle.Bottom;
			m_status.Dock = DockStyle.Bottom;
			Controls.Add(m_list);
			Controls.Add(m_progress);
			Controls.Add(m_status);
			LocalConfigurationManager lcm = new LocalConfigurationManager();
			using(Microsoft.Win32.RegistryKey rkEDCRes = ResourceKey())
				RightToLeft = (lcm.GetRTL(rkEDCRes) > 0) ? RightToLeft.Yes : RightToLeft.No;
		}

		public void SetType()
		{
			// The share is read first because the token and secret names are built from it. For
			// example, share "x" gives "save.x.token".
			m_sShare = ReadProperty(CEDCSender.EDCPR_BASE_SHARE) as string;
			m_sToken = ReadProperty("save." + m_sShare + ".token") as string;
			m_sSecret = ReadProperty("save." + m_sShare + ".secret") as string;
			m_sPath = ReadProperty(CEDCSender.EDCPR_LIST_PATH) as string;
			m_sFiles = ReadProperty(CEDCSender.EDCPR_LIST_FILE_ARRAY) as string[];
			// If neither the array nor the single-file property is present, the list is empty and
			// canUpload returns false.
			if(m_sFiles == null)
			{
				string sFile = ReadProperty(CEDCSender.EDCPR_LIST_FILE) as string;
				m_sFiles = (sFile == null) ? new string[0] : new string[] { sFile };
			}
			m_list.Items.Clear();
			m_list.Items.AddRange(m_sFiles);
		}

		public bool canUpload()
		{
			// At least one file and a non-empty token are required. The secret stays optional.
			return (m_sFiles.Length > 0) && !String.IsNullOrEmpty(m_sToken);
		}

		public bool IsProgress()
		{
			return m_bProgress;
		}

		public void DoUpload()
		{
			if(m_bProgress || !canUpload())
				return;
			m_bCancel = false;
			// This is set before the thread starts, so IsProgress reports true as soon as DoUpload
			// returns.
			m_bProgress = true;
			Thread tUpload = new Thread(Upload);
			tUpload.IsBackground = true;
			tUpload.Start();
		}

		public void DoCancel()
		{
			// The running upload reads m_bCancel before each file, so the file on its way is
			// finished and no other is sent.
			m_bCancel = true;
		}

		public string GetStatusInUpload()
		{
			UploadProgress rP = m_current;
			// For example, this gives "a.txt 50%". It gives an empty string before the first
			// Report.
			return (rP == null) ? "" : String.Format("{0} {1}%", rP.file, rP.percent);
		}

		public string GetLang()
		{
			string sLang = "English";
			using(Microsoft.Win32.RegistryKey rkEDCRes = ResourceKey())
				new LocalConfigurationManager().GetCurrentLanguage(ref sLang, rkEDCRes);
			return sLang;
		}

		private void Upload()
		{
			string sError = null;
			int i = 0;
			try
			{
				// The address is looked up by share name on each upload. A missing key or value
				// throws inside the try, and its message becomes the status text.
				string sUrl = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(s_sSNSKey).GetValue(m_sShare).ToString();
				using(WebClient wc = new WebClient())
				{
					for(; (i < m_sFiles.Length) && !m_bCancel; i++)
					{
						// The percent is reported before each file is sent. With two files this
						// gives 0, then 50; the 100 comes only after the loop.
						Report(m_sFiles[i], i * 100 / m_sFiles.Length);
						string sQuery = "?name=" + Uri.EscapeDataString(m_sFiles[i])
							+ "&token=" + Uri.EscapeDataString(m_sToken);
						if(m_sSecret != null)
							sQuery += "&secret=" + Uri.EscapeDataString(m_sSecret);
						// The file is read from m_sPath joined with its name and posted as the raw
						// body. A WebClient failure throws, which ends the loop and lands in the
						// catch.
						wc.UploadData(sUrl + sQuery, "POST", File.ReadAllBytes(Path.Combine(m_sPath, m_sFiles[i])));
					}
				}
				// i equals the length only when every file went out uncancelled. canUpload
				// guarantees at least one file, so i - 1 is a valid index.
				if(i == m_sFiles.Length)
					Report(m_sFiles[i - 1], 100);
			}
			catch(Exception e)
			{
				sError = e.Message;
			}
			// This callback is queued after every Report callback, so once IsProgress turns false
			// the bar and status already show the last report. The tests rely on this.
			BeginInvoke((MethodInvoker) delegate
			{
				m_bProgress = false;
				if(sError != null)
					m_status.Text = sError;
				// In the tests, this Refresh reaches the site as an EDCNT_UPDATED notice.
				m_owner.Refresh();
			});
		}

		private void Report(string sFile, int nPercent)
		{
			UploadProgress rP = new UploadProgress();
			rP.file = sFile;
			rP.path = m_sPath;
			rP.percent = nPercent;
			m_current = rP;
			BeginInvoke((MethodInvoker) delegate
			{
				m_progress.Value = rP.percent;
				m_status.Text = GetStatusInUpload();
				m_owner.Refresh();
			});
		}

		private object ReadProperty(string sName)
		{
			object oValue = null;
			// Any result other than NOERROR becomes null. For example, an absent secret leaves
			// m_sSecret null, and no secret parameter is sent.
			if(m_owner.Read(sName, ref oValue, IntPtr.Zero) != CEDCSender.NOERROR)
				return null;
			return oValue;
		}

		private static Microsoft.Win32.RegistryKey ResourceKey()
		{
			// This returns null when the key does not exist, and that null is passed on to GetRTL
			// or GetCurrentLanguage.
			return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LocalConfigurationManager.edcResourceKey);
		}
	}
}
