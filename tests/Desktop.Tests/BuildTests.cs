/*
 * Checks that version parts pack two decimal digits each into the build number. It also checks
 * that the web, API and CDN addresses and the data folder name follow UseLocalServer, with each
 * flag read inside a new AppDomain and the results passed back through the domain's data slots.
 */
using System;
using Desktop.Properties;
using Xunit;

namespace Desktop.Tests
{
    public class BuildTests
    {
        [Fact]
        public void BuildNumberPacksTwoDigitsAPart()
        {
            Assert.Equal(1020304, Build.GetBuildNumber(new Version(1, 2, 3, 4)));
            // A part of 100 needs three digits, so the call must throw exactly Exception, not a
            // subclass.
            Assert.Throws<Exception>(() => Build.GetBuildNumber(new Version(1, 100, 0, 0)));
        }

        /// <summary>
        /// Host reads the settings once per process, so each setting gets a domain of its own.
        /// </summary>
        [Theory]
        [InlineData(false, "https://jaltetra.example", "https://api.jaltetra.example", "https://cdn.jaltetra.example", "Jaltetra")]
        [InlineData(true, "http://localhost:9010", "http://localhost:9020", "http://localhost:7000", "JaltetraLocal")]
        public void HostsAndDataFolderFollowUseLocalServer(bool local, string web, string api, string cdn, string folder)
        {
            var domain = AppDomain.CreateDomain("host", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("local", local);
                domain.DoCallBack(ReadHosts);
                Assert.Equal(new[] { web, api, cdn, folder }, (string[]) domain.GetData("hosts"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ReadHosts()
        {
            // Set before Host is first read in this domain.
            Settings.Default.UseLocalServer = (bool) AppDomain.CurrentDomain.GetData("local");
            AppDomain.CurrentDomain.SetData("hosts", new[]
            {
                Host.WebBaseUrl, Host.ApiBaseUrl, Host.CdnBaseUrl,
                System.IO.Path.GetFileName(Build.GetBaseDataPath())
            });
        }
    }
}
