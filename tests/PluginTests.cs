/*
 * Drives the plug-in through the example host's code: Host.Start builds a Site, fills a
 * PropertyBag and calls Program.Start. The tests check that the form is embedded and that Refresh
 * sends a notice. They check bag reads and writes before and after Load, sink ids and which
 * OnChange notices are forwarded, and command flags and text truncation. They also run uploads
 * against a child server process, against a closed port and against a listener the test holds
 * open. Each Install rewrites the same registry keys, and the assembly attribute runs the tests
 * one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using COMClasse;
using EDCSender.Example;
using Xunit;

namespace EDCSender.Tests
{
	public class PluginTests
	{
		/// <summary>
		/// These are the OLECMDF bit values that QueryStatus reports in cmdf.
		/// </summary>
		const uint SUPPORTED = 0x1, ENABLED = 0x2, INVISIBLE = 0x10;

		[Fact]
		public void SetSiteShowsTheFormInTheSiteAndRefreshReachesIt()
		{
			// Nothing is uploaded in this test, so the address only has to exist in the registry.
			Host.Install("http://127.0.0.1:1/facebook/");
			Site site;
			CEDCSender rPlugin = Host.Start(out site, "t", "EDCSender.dll");
			using(site)
			{
				IntPtr hForm = IntPtr.Zero;
				Assert.Equal(CEDCSender.NOERROR, rPlugin.GetWindow(ref hForm));
				// The embedded form takes exactly the site panel's client size.
				Assert.Equal(site.m_site.ClientSize, Control.FromHandle(hForm).Size);
				rPlugin.Refresh();
				// One Refresh gives exactly one EDCNT_UPDATED notice, and that notice carries the
				// form's handle.
				Assert.Equal(new IntPtr[] { hForm }, site.m_updated);
			}
		}

		[Fact]
		public void ReadAndWriteGoToTheBagOnceLoaded()
		{
			Host.Install("http://127.0.0.1:1/facebook/");
			CEDCSender rPlugin = new CEDCSender();
			using(Site site = new Site(rPlugin))
			{
				rPlugin.SetSite(site);
				object oValue = "/x";
				// Even with a site set, Read and Write fail before Load is called.
				Assert.Equal(CEDCSender.E_INVALIDARG, rPlugin.Read(CEDCSender.EDCPR_LIST_PATH, ref oValue, IntPtr.Zero));
				Assert.Equal(CEDCSender.E_INVALIDARG, rPlugin.Write(CEDCSender.EDCPR_LIST_PATH, ref oValue));
				PropertyBag bag = new PropertyBag("facebook", "t", "a");
				rPlugin.Load(bag, null);
				// Load advises the bag with the plug-in itself as the sink.
				Assert.Same(rPlugin, bag.m_sink);
				Assert.Equal(CEDCSender.NOERROR, rPlugin.Write(CEDCSender.EDCPR_LIST_PATH, ref oValue));
				Assert.Equal("/x", bag[CEDCSender.EDCPR_LIST_PATH]);
				Assert.Equal(CEDCSender.NOERROR, rPlugin.Read(CEDCSender.EDCPR_BASE_SHARE, ref oValue, IntPtr.Zero));
				Assert.Equal("facebook", oValue);
				// The title is not in the bag, yet Read returns "Upload", the string Install
				// wrote.
				Assert.Equal(CEDCSender.NOERROR, rPlugin.Read(CEDCSender.EDCPR_BASE_TITLE, ref oValue, IntPtr.Zero));
				Assert.Equal("Upload", oValue);
			}
		}

		[Fact]
		public void SinksGetIdsFromOneAndOnlyBaseScaleAndRange()
		{
			CEDCSender rPlugin = new CEDCSender();
			using(Site a = new Site(rPlugin))
			using(Site b = new Site(rPlugin))
			using(Site c = new Site(rPlugin))
			{
				uint nID = 0;
				// A null sink is rejected.
				Assert.Equal(CEDCSender.E_INVALIDARG, rPlugin.Advice(null, ref nID));
				rPlugin.Advice(a, ref nID);
				Assert.Equal(1U, nID);
				rPlugin.Advice(b, ref nID);
				// b gets id 2 and is detached at once. c then receives 2 again, so a freed id is
				// reused.
				rPlugin.Detach(nID);
				rPlugin.Advice(c, ref nID);
				Assert.Equal(2U, nID);
				rPlugin.Detach(nID);
				object oValue = 1;
				// Only a is still advised. Of these four calls, only SCALE and RANGE under the
				// Base group are forwarded; STYLE, and RANGE under the List group, are not.
				rPlugin.OnChange(CEDCSender.GUID_EDCPBase, CEDCSender.EDCPR_BASE_SCALE, ref oValue);
				rPlugin.OnChange(CEDCSender.GUID_EDCPBase, CEDCSender.EDCPR_BASE_STYLE, ref oValue);
				rPlugin.OnChange(CEDCSender.GUID_EDCPList, CEDCSender.EDCPR_BASE_RANGE, ref oValue);
				rPlugin.OnChange(CEDCSender.GUID_EDCPBase, CEDCSender.EDCPR_BASE_RANGE, ref oValue);
				Assert.Equal(new[] { CEDCSender.EDCPR_BASE_SCALE, CEDCSender.EDCPR_BASE_RANGE }, a.m_changed);
				Assert.Empty(b.m_changed);
				Assert.Empty(c.m_changed);
				// a's id is 1, yet after Detach(0) a receives no further change notices.
				rPlugin.Detach(0);
				rPlugin.OnChange(CEDCSender.GUID_EDCPBase, CEDCSender.EDCPR_BASE_SCALE, ref oValue);
				Assert.Equal(2, a.m_changed.Count);
			}
		}

		[Fact]
		public void IdleCommandsAndTheirTexts()
		{
			Host.Install("http://127.0.0.1:1/facebook/");
			Site site, noToken, noFile;
			CEDCSender rPlugin = Host.Start(out site, "t", "a");
			// Start removes the token key when given null, so this plug-in has a file but no
			// token.
			CEDCSender rNoToken = Host.Start(out noToken, null, "a");
			CEDCSender rNoFile = Host.Start(out noFile, "t");
			using(site)
			using(noToken)
			using(noFile)
			{
				// When idle with a token and a file, HELP, FUNC2 and FUNC3 are enabled, while
				// FUNC1 and PROGR are supported but hidden.
				Assert.Equal(new[] { SUPPORTED | ENABLED, SUPPORTED | INVISIBLE, SUPPORTED | ENABLED, SUPPORTED | ENABLED, SUPPORTED | INVISIBLE },
					HostWindow.CommandFlags(rPlugin, HostWindow.s_nCommands));
				// With no token or no file, FUNC3 stays supported and visible but is disabled.
				Assert.Equal(new[] { SUPPORTED }, HostWindow.CommandFlags(rNoToken, CEDCSender.EDCID_BASE_FUNC3));
				Assert.Equal(new[] { SUPPORTED }, HostWindow.CommandFlags(rNoFile, CEDCSender.EDCID_BASE_FUNC3));

				uint cwActual;
				// A buffer of 5 chars holds 4 letters plus the terminator, and cwActual reports 5.
				Assert.Equal("Uplo", HostWindow.CommandText(rPlugin, CEDCSender.EDCID_BASE_FUNC3, OLECMDTEXTF.OLECMDTEXTF_NAME, 5, out cwActual));
				Assert.Equal(5U, cwActual);
				// "Cancel" has 6 letters, and cwActual 7 counts the terminator.
				Assert.Equal("Cancel", HostWindow.CommandText(rPlugin, CEDCSender.EDCID_BASE_FUNC1, OLECMDTEXTF.OLECMDTEXTF_NAME, 64, out cwActual));
				Assert.Equal(7U, cwActual);
				Assert.Equal("\u07DD", HostWindow.CommandText(rPlugin, CEDCSender.EDCID_BASE_FUNC2, OLECMDTEXTF.OLECMDTEXTF_STATUS, 64, out cwActual));
				Assert.Equal(1U, cwActual);
				// An empty status text gives cwActual 0, so no terminator is counted.
				Assert.Equal("", HostWindow.CommandText(rPlugin, CEDCSender.EDCID_BASE_FUNC3, OLECMDTEXTF.OLECMDTEXTF_STATUS, 64, out cwActual));
				Assert.Equal(0U, cwActual);

				OLECMD[] prgCmds = new OLECMD[2];
				Guid guid = Guid.Empty;
				IntPtr pText = Marshal.AllocHGlobal(64);
				Marshal.StructureToPtr(new OLECMDTEXT { cmdtextf = OLECMDTEXTF.OLECMDTEXTF_NAME, cwBuf = 10 }, pText, false);
				// Text is only served for a single command; asking for text with two commands
				// gives E_UNEXPECTED.
				Assert.Equal(CEDCSender.E_UNEXPECTED, rPlugin.QueryStatus(ref guid, 2, prgCmds, pText));
				Marshal.FreeHGlobal(pText);
				// Exec rejects HOME as not supported.
				Assert.Equal(CEDCSender.OLECMDERR_E_NOTSUPPORTED, Host.Exec(rPlugin, CEDCSender.EDCID_BASE_HOME));
			}
		}

		[Fact]
		public void UploadSendsEachFileWithTheTokenToTheService()
		{
			int nPort = Host.FreePort();
			string sFolder = Path.Combine(Path.GetTempPath(), "received-" + nPort);
			Process rServer = Process.Start(new ProcessStartInfo("mono",
				"SNSServer.exe http://127.0.0.1:" + nPort + "/ " + sFolder)
				{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
			try
			{
				// Reading the server's first line waits until its listener has started, before any
				// upload is attempted.
				rServer.StandardOutput.ReadLine();
				Host.Install("http://127.0.0.1:" + nPort + "/facebook/");
				Site site;
				CEDCSender rPlugin = Host.Start(out site, "t", "EDCSender.dll", "EDCSender.dll.config");
				using(site)
				{
					SNSUploadForm rForm = Host.Form(rPlugin);
					// The notices are cleared so that only those from the upload are counted.
					site.m_updated.Clear();
					Assert.Equal(CEDCSender.NOERROR, Host.Exec(rPlugin, CEDCSender.EDCID_BASE_FUNC3));
					Host.Pump(() => !rForm.IsProgress());
					foreach(string sFile in new[] { "EDCSender.dll", "EDCSender.dll.config" })
						Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(Path.Combine(sFolder, "facebook", sFile)));
					// At least three notices are expected: two per-file reports, the final 100
					// report and the end callback all refresh the owner.
					Assert.True(site.m_updated.Count >= 3);
					Assert.Equal("EDCSender.dll.config 100%", rForm.GetStatusInUpload());
					// The final report, for the last file at 100, is what both the status and the
					// bar end on.
					Assert.Equal(100, rForm.Controls.OfType<ProgressBar>().Single().Value);
				}
			}
			finally
			{
				// The server loops forever, so it is killed whatever the outcome.
				rServer.Kill();
			}
		}

		[Fact]
		public void UploadToAnAddressWhereNothingListensEndsWithTheError()
		{
			// The port was free when picked and nothing listens on it, so the connection is
			// refused.
			Host.Install("http://127.0.0.1:" + Host.FreePort() + "/facebook/");
			Site site;
			CEDCSender rPlugin = Host.Start(out site, "t", "EDCSender.dll", "EDCSender.pdb");
			using(site)
			{
				SNSUploadForm rForm = Host.Form(rPlugin);
				Host.Exec(rPlugin, CEDCSender.EDCID_BASE_FUNC3);
				Host.Pump(() => !rForm.IsProgress());
				// Upload's catch puts the exception message into the status label.
				Assert.Contains("refused", rForm.Controls.OfType<Label>().Single().Text);
			}
		}

		[Fact]
		public void CancelDuringAnUploadStopsItBeforeTheNextFile()
		{
			int nPort = Host.FreePort();
			HttpListener rListener = new HttpListener();
			// This listener never answers on its own, so the first file is held until the test
			// closes its response.
			rListener.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
			rListener.Start();
			Host.Install("http://127.0.0.1:" + nPort + "/facebook/");
			Site site;
			CEDCSender rPlugin = Host.Start(out site, "t", "EDCSender.dll", "EDCSender.pdb");
			using(site)
			{
				SNSUploadForm rForm = Host.Form(rPlugin);
				Host.Exec(rPlugin, CEDCSender.EDCID_BASE_FUNC3);
				// The first file is held here until the cancel is in.
				IAsyncResult rFirst = rListener.BeginGetContext(null, null);
				Host.Pump(() => rFirst.IsCompleted);
				// While the upload runs, HOME and FUNC3 are supported but disabled, and FUNC1
				// (cancel) and PROGR are enabled.
				Assert.Equal(new[] { SUPPORTED, SUPPORTED | ENABLED, SUPPORTED, SUPPORTED | ENABLED },
					HostWindow.CommandFlags(rPlugin, CEDCSender.EDCID_BASE_HOME, CEDCSender.EDCID_BASE_FUNC1, CEDCSender.EDCID_BASE_FUNC3, CEDCSender.EDCID_BASE_PROGR));
				uint cwActual;
				// The first of the two files is reported at 0% before it is sent.
				Assert.Equal("EDCSender.dll 0%", HostWindow.CommandText(rPlugin, CEDCSender.EDCID_BASE_PROGR, OLECMDTEXTF.OLECMDTEXTF_NAME, 64, out cwActual));
				Host.Exec(rPlugin, CEDCSender.EDCID_BASE_FUNC1);
				// The test listens for a second request before releasing the first, so a second
				// file would not be missed.
				IAsyncResult rNext = rListener.BeginGetContext(null, null);
				rListener.EndGetContext(rFirst).Response.Close();
				// The pump stops when the upload ends or a second request arrives, whichever comes
				// first.
				Host.Pump(() => !rForm.IsProgress() || rNext.IsCompleted);
				// No second request came, because the cancel was read before the next file.
				Assert.False(rNext.IsCompleted);
			}
			// Abort drops the pending BeginGetContext.
			rListener.Abort();
		}
	}
}
