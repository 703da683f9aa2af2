/*
 * Checks that strings, the language name and its code, and the right-to-left flag are resolved
 * from the registry according to the LANGUAGE variable. It also checks that WindsorServiceLocator
 * resolves named and unnamed CEDCSender registrations.
 */
using System;
using System.Linq;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using CommonServiceLocator.WindsorAdapter;
using Microsoft.Win32;
using Xunit;

namespace EDCSender.Tests
{
	public class RulesTests
	{
		[Fact]
		public void StringsComeFromTheResolvedLanguage()
		{
			Host.Install("http://127.0.0.1:1/facebook/");
			RegistryKey rkEDCRes = Registry.LocalMachine.CreateSubKey(LocalConfigurationManager.edcResourceKey);
			// A multi-string value under English tests how lists are joined.
			rkEDCRes.CreateSubKey("English\\EDCRes-EDCSender.xml").SetValue("String#200", new[] { "first", "second" });
			RegistryKey rkHebrew = rkEDCRes.CreateSubKey("Hebrew");
			rkHebrew.SetValue("", "he-IL");
			rkHebrew.SetValue(LocalConfigurationManager.edcRTLValue, 1);
			rkHebrew.CreateSubKey("EDCRes-EDCSender.xml").SetValue("String#105", "Hebrew upload");
			string sOut = "";
			// With no LANGUAGE set, English is used, and the multi-string is joined with "\n".
			new LocalString(105, ref sOut);
			Assert.Equal("Upload", sOut);
			new LocalString(200, ref sOut);
			Assert.Equal("first\nsecond", sOut);
			Assert.Equal(0, new LocalConfigurationManager().GetRTL(rkEDCRes));

			// The second preferred language has a subkey of its own.
			Environment.SetEnvironmentVariable("LANGUAGE", "fr_FR:he_IL");
			LocalConfigurationManager lcm = new LocalConfigurationManager();
			Assert.Equal(1, lcm.GetRTL(rkEDCRes));
			Assert.Equal("Hebrew", lcm.m_sLang, ignoreCase: true);
			Assert.Equal("he-IL", lcm.m_sLangCode);
			new LocalString(105, ref sOut);
			Assert.Equal("Hebrew upload", sOut);

			// A preference with no matching subkey falls back to English with en-US.
			Environment.SetEnvironmentVariable("LANGUAGE", "fr_FR");
			lcm = new LocalConfigurationManager();
			string sLang = "";
			lcm.GetCurrentLanguage(ref sLang, rkEDCRes);
			Assert.Equal("English", sLang);
			Assert.Equal("en-US", lcm.m_sLangCode);
		}

		[Fact]
		public void WindsorServiceLocatorResolvesFromTheContainer()
		{
			WindsorContainer container = new WindsorContainer();
			container.Register(Component.For<CEDCSender>().Named("first"), Component.For<CEDCSender>().Named("second"));
			WindsorServiceLocator locator = new WindsorServiceLocator(container);
			// The unnamed GetInstance returns the first registration, "first".
			Assert.Same(locator.GetInstance<CEDCSender>("first"), locator.GetInstance<CEDCSender>());
			Assert.NotSame(locator.GetInstance<CEDCSender>("first"), locator.GetInstance<CEDCSender>("second"));
			// Both registrations come back as two distinct instances.
			Assert.Equal(2, locator.GetAllInstances<CEDCSender>().Distinct().Count());
		}
	}
}
