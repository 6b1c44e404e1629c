/*
 * Checks the licence gate shared by all Sollemex nodes: construction and loading refused without a
 * matching licence, how UpdataKeys filters listed licences by company and label and fills
 * Authorization.Keys, how the date checker keeps its latest time, what a License node does each
 * frame, and Designer registration of the node classes.
 */
using System;
using System.Linq;
using System.Reflection;
using Sollemex.Basics;
using Sollemex.Kernel;
using Sollemex.Map;
using TD.SandDock;
using Utilities.Fairy;
using Ventuz.Designer.Shared;
using Ventuz.Kernel;
using Ventuz.Kernel.CModel;
using Ventuz.Kernel.MetaData;
using Ventuz.Kernel.Sys;
using Xunit;
using static Sollemex.License;

namespace Sollemex.Tests
{
	public class LicenseTests
	{
		static readonly VSite site = new VSite();

		[Fact]
		public void WithoutLicenceEveryNodeIsRefused()
		{
			// Only the one-time flags are reset; the licence list itself must already be empty for
			// the three constructors to throw.
			TestLicence.ResetStatics();
			Assert.Empty(LicenseBase.LicenseInfos);
			Assert.ThrowsAny<Exception>(() => new License(site, "License"));
			Assert.ThrowsAny<Exception>(() => new S3mbLoader(site, "S3mbLoader"));
			Assert.ThrowsAny<Exception>(() => new AutoShear(site, "AutoShear"));

			// A node made under one company's licence fails to load when only another company's
			// licence is listed.
			License saved;
			using (new TestLicence("Old Company"))
				saved = new License(site, "License");
			using (new TestLicence("New Company"))
				Assert.Equal("Have no authority.", Assert.ThrowsAny<Exception>(() => VHost.SaveAndLoad(saved)).Message);
		}

		[Fact]
		public void UpdataKeysFiltersLicencesAndHandsOnTheirKeys()
		{
			var expired = TestLicence.New("X", DateTime.Now.AddDays(-1), "All");
			var ab = TestLicence.New("X", DateTime.Now.AddYears(1), "a", "b");
			var all = TestLicence.New("Y", DateTime.Now.AddYears(1), "All");
			var c = TestLicence.New("Z", DateTime.Now.AddYears(1), "c");
			var infos = new[] { expired, ab, all, c };
			LicenseBase.LicenseInfos.AddRange(infos);
			try
			{
				// UpdataKeys takes a company filter, then a label filter; null or empty means no
				// filter. The expired licence is never returned, and one labelled All passes every
				// label filter. "Y,W;V" keeps company Y; "a|c;b" keeps ab but not c, while "a c"
				// keeps both.
				Assert.Equal(new[] { ab, all, c }, LicenseBase.UpdataKeys(null, null));
				Assert.Equal(new[] { ab, all }, LicenseBase.UpdataKeys("X|Y", ""));
				Assert.Equal(new[] { all }, LicenseBase.UpdataKeys("Y,W;V", null));
				Assert.Equal(new[] { ab, all }, LicenseBase.UpdataKeys(null, "a|c;b"));
				Assert.Equal(new[] { ab, all, c }, LicenseBase.UpdataKeys(null, "a c"));
				Assert.Equal(new[] { all }, LicenseBase.UpdataKeys(null, "d"));

				var key = ab.Keys.Keys.Single();
				// Each kept licence's key maps to its company and an MD5 hash of the key wrapped
				// in fixed text.
				Assert.Equal(new[] { "X", LicenseBase.CreateMD5Hash("SALT_PREFIX_PLACEHOLDER_" + key + ".SALT_SUFFIX_PLACEHOLDER") }, Authorization.Keys[key]);
				Assert.False(Authorization.Keys.ContainsKey(expired.Keys.Keys.Single()));
			}
			finally
			{
				// The list is shared across tests, so only this test's licences are removed.
				LicenseBase.LicenseInfos.RemoveAll(infos.Contains);
			}
		}

		[Fact]
		public void DateCheckerKeepsTheLatestTime()
		{
			var now = DateTime.Now;
			// Starting at now + 1 day with limit now + 10: NetDateTime + 2 raises the maximum;
			// SaveTime keeps + 3 over a later − 3; SaveTime + 11 passes the limit and IsValid
			// turns false.
			var checker = new LicenseBase.DateChecker("id", now.AddDays(1), now.AddDays(10));
			Assert.Equal(now.AddDays(1), checker.GetMaxTime());
			checker.NetDateTime = now.AddDays(2);
			Assert.Equal(now.AddDays(2), checker.GetMaxTime());
			checker.SaveTime = now.AddDays(3);
			checker.SaveTime = now.AddDays(-3);
			Assert.Equal(now.AddDays(3), checker.SaveTime);
			Assert.Equal(now.AddDays(3), checker.GetMaxTime());
			Assert.True(checker.IsValid());
			checker.SaveTime = now.AddDays(11);
			Assert.False(checker.IsValid());
		}

		[Fact]
		public void LicenseNodeRunsItsFrames()
		{
			using (new TestLicence("A"))
			using (new TestLicence("B"))
			{
				var camera = new VCamera(site, "Camera");
				var license = camera.Add(new License(site, "License"));
				// Company joins the companies of every listed licence with '|'.
				Assert.Equal("A|B", license.Company);

				var log = Util.Console(() => { VHost.Frame(camera); VHost.Frame(camera); });
				Assert.Single(log.Split('\n'), l => l.Contains("License Node should put in layer level."));
				Assert.DoesNotContain("You will have no authority", log);
				var fairy = (FairyServer)Util.Field(license, "_FairyServer");
				Assert.Same(license, fairy.Owner);
				Assert.True(fairy.Ticks > 0);
				Assert.Equal(LicenseBase.DateTime.ToString(), license.SaveTime);

				// A company with no licence plus a disabled fairy server: the next frame logs the
				// refusal, disposes the server and clears the field.
				license.Company = "Other";
				license.FairyEnable = false;
				Assert.Contains("You will have no authority", Util.Console(() => VHost.Frame(camera)));
				Assert.True(fairy.Disposed);
				Assert.Null(Util.Field(license, "_FairyServer"));

				license.Company = "A|B";
				license.LicLabels = "x";
				var loaded = VHost.SaveAndLoad(license);
				Assert.Equal(new object[] { "A|B", "x", false, license.SaveTime }, new object[] { loaded.Company, loaded.LicLabels, loaded.FairyEnable, loaded.SaveTime });

				// Re-enabling builds a new server on the next frame; disposing the node disposes
				// it too.
				license.FairyEnable = true;
				VHost.Frame(camera);
				fairy = (FairyServer)Util.Field(license, "_FairyServer");
				license.Dispose();
				Assert.True(fairy.Disposed);
			}
		}

		[Fact]
		public void DesignerRegistersTheNodes()
		{
			using (new TestLicence())
			{
				var before = MetaDataManager.Classes.Count();
				// Outside design mode Init adds nothing. Once its one-time flag is cleared and
				// design mode is set, Init registers each node class with category, toolbox entry
				// and icon, plus a toolbox tab with an image; Last takes the newest entry for a
				// key.
				MetaDataHelper.Init();
				Assert.Equal(before, MetaDataManager.Classes.Count());

				TestLicence.ResetStatics();
				VCommonRemoting2.DesignMode = true;
				MetaDataHelper.Init();
				foreach (var type in new[] { typeof(S3mbLoader), typeof(AutoShear), typeof(License) })
				{
					var cls = MetaDataManager.Classes.Last(c => (string)c.Attribute("Key") == type.FullName);
					Assert.Equal("Sollemex", (string)cls.Attribute("Category"));
					Assert.Equal(type.Name, cls.Element("Toolbox").Value);
					Assert.NotNull(UIStyle.IconManager.GetBitmap("Sollemex", type.FullName.Substring("Sollemex.".Length)));
				}
				var toolBox = Util.Field(Ventuz.Designer.MainForm.Instance, "toolBox");
				var tabs = (TabControl)Util.Field(toolBox, "tabControl");
				Assert.NotNull(tabs.TabPages.Single(p => p.Text == "Sollemex").TabImage);
			}
		}
	}
}
