/*
 * Checks that a TabletDb.config in the application's base folder overrides an App.config value
 * while the file exists. Once the file is deleted, App.config's value is read again.
 */
using System;
using System.IO;
using BralaNor.RaldaNix.Utilities.Configuration;
using Xunit;

namespace NorraTix.Tests
{
    public class TabletOverrideTests
    {
        [Fact]
        public void TabletDbValueOverridesAppConfigWhileTheFileIsThere()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TabletDb.config");
            // The file gets a new TabletID on each run, and the override is still expected to
            // apply.
            File.WriteAllText(path, "<configuration><appSettings>" +
                "<add key=\"TabletID\" value=\"" + Guid.NewGuid() + "\"/>" +
                "<add key=\"TabletOverrideKey\" value=\"fromTablet\"/>" +
                "</appSettings></configuration>");
            try
            {
                Assert.Equal("fromTablet", ConfigManagerDll.GetAppConfigValue("TabletOverrideKey"));
            }
            finally
            {
                // Deleted in finally, so the override cannot leak into other tests that read
                // App.config.
                File.Delete(path);
            }
            // This read comes after the deletion, so the override must stop as soon as the file is
            // gone, not remain cached.
            Assert.Equal("fromAppConfig", ConfigManagerDll.GetAppConfigValue("TabletOverrideKey"));
        }
    }
}
