/*
 * Checks ConfigManagerDll against configuration files: reads, typed conversions with defaults,
 * edits that are written back to disk, refusal to edit a read-only file, and the static App.config
 * readers with their logging and directory helpers. The instance tests each write a fresh temp
 * file through WriteConfig, so no test sees another's edits. The static tests depend on keys in
 * the test project's App.config, and the assertions show which values those keys are expected to
 * hold.
 */
using System;
using System.IO;
using System.Linq;
using BralaNor.RaldaNix.Utilities.Configuration;
using NorraTix;
using Xunit;

namespace NorraTix.Tests
{
    public class ConfigurationTests
    {
        private static string WriteConfig(string pXml)
        {
            // Path.GetTempFileName creates an empty file with a unique name, and WriteAllText then
            // overwrites it, so each caller gets its own file.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, pXml);
            return path;
        }

        /// <summary>
        /// One file holds a string, an int, a float, a bool, a valid and an invalid Guid, and a key
        /// added twice, so every typed read can use the same sample.
        /// </summary>
        private const string SampleConfig =
            "<configuration><appSettings>" +
            "<add key=\"Name\" value=\"alpha\"/><add key=\"Count\" value=\"7\"/>" +
            "<add key=\"Ratio\" value=\"2.5\"/><add key=\"Enabled\" value=\"true\"/>" +
            "<add key=\"Id\" value=\"{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}\"/><add key=\"BadId\" value=\"not-a-guid\"/>" +
            "<add key=\"Twice\" value=\"1\"/><add key=\"Twice\" value=\"2\"/>" +
            "</appSettings></configuration>";

        [Fact]
        public void ConfigFileReadsTypedValuesAndDefaults()
        {
            ConfigManagerDll config = new ConfigManagerDll(WriteConfig(SampleConfig));
            Guid fallback = Guid.NewGuid();

            Assert.Equal("alpha", config.GetValue("Name"));
            Assert.Equal("none", config.GetValue("Missing", "none"));
            Assert.Equal(7, config.GetValue("Count", 0));
            Assert.Equal(3, config.GetValue("Missing", 3));
            Assert.Equal(2.5f, config.GetValue("Ratio", 0f));
            Assert.True(config.GetValue("Enabled", false));
            Assert.Equal(new Guid("AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE"), config.GetValue("Id", fallback));
            Assert.Equal(fallback, config.GetValue("Missing", fallback));
            Assert.Equal(Guid.Empty, config.GetValue("BadId", fallback));
            // Both values of the duplicated key come back joined by a comma, as "1,2".
            Assert.Equal("1,2", config.GetValue("Twice"));
        }

        [Fact]
        public void EditsChangeSettingsAndTheFileOnDisk()
        {
            string path = WriteConfig(SampleConfig);
            ConfigManagerDll config = new ConfigManagerDll(path);

            // Each edit is checked twice: in the live Settings, and through a second instance on
            // the same path, in the file itself.
            config.AddConfigValue("Added", "new");
            config.UpdateConfigValue("Name", "beta");
            config.DeleteConfigValue("Count");
            Assert.Equal("new", config.Settings["Added"]);
            Assert.Equal("beta", config.Settings["Name"]);
            Assert.Null(config.Settings["Count"]);

            // A fresh instance rereads the file, which shows the edits were saved and not only
            // kept in memory.
            ConfigManagerDll reread = new ConfigManagerDll(path);
            Assert.Equal("new", reread.GetValue("Added"));
            Assert.Equal("beta", reread.GetValue("Name"));
            Assert.Equal("", reread.GetValue("Count"));
        }

        [Fact]
        public void AppSettingsElementIsWrittenOnlyOnFirstEdit()
        {
            // The file has no appSettings element, and the constructor must not add one, as the
            // next assertion checks.
            string path = WriteConfig("<configuration/>");
            ConfigManagerDll config = new ConfigManagerDll(path);
            Assert.DoesNotContain("appSettings", File.ReadAllText(path));

            config.AddConfigValue("Key", "value");
            Assert.Contains("appSettings", File.ReadAllText(path));
            Assert.Equal("value", new ConfigManagerDll(path).GetValue("Key"));
        }

        [Fact]
        public void ReadOnlyFileRefusesEdits()
        {
            string path = WriteConfig(SampleConfig);
            ConfigManagerDll config = new ConfigManagerDll(path);
            // The attribute is set after the file is loaded, so IsReadOnly must still report the
            // file as read-only.
            File.SetAttributes(path, FileAttributes.ReadOnly);
            try
            {
                Assert.True(config.IsReadOnly);
                Assert.ThrowsAny<Exception>(() => config.AddConfigValue("Added", "new"));
                Assert.ThrowsAny<Exception>(() => config.UpdateConfigValue("Name", "beta"));
                Assert.ThrowsAny<Exception>(() => config.DeleteConfigValue("Count"));
                Assert.Equal(SampleConfig, File.ReadAllText(path));
                Assert.Null(config.Settings["Added"]);
            }
            finally
            {
                // Cleared in finally, so a failed assertion does not leave a read-only temp file
                // behind.
                File.SetAttributes(path, FileAttributes.Normal);
            }
        }

        [Fact]
        public void AppConfigTypedReads()
        {
            // Each expected value comes from the test App.config; the two AbsentKey reads show
            // that a missing key gives the supplied default, for a string and for an int.
            Assert.Equal(42, ConfigManagerDll.GetAppConfigValue("IntKey", 0));
            Assert.Equal(1.5f, ConfigManagerDll.GetAppConfigValue("FloatKey", 0f));
            Assert.True(ConfigManagerDll.GetAppConfigValue("BoolKey", false));
            Assert.Equal(new Guid("11111111-2222-3333-4444-555555555555"), ConfigManagerDll.GetAppConfigValue("GuidKey", Guid.Empty));
            Assert.Equal("dflt", ConfigManagerDll.GetAppConfigValue("AbsentKey", "dflt"));
            Assert.Equal(9, ConfigManagerDll.GetAppConfigValue("AbsentKey", 9));
        }

        [Fact]
        public void AppConfigValueThatDoesNotConvertGivesDefaultAndLogsWarn()
        {
            RecordingLog log = new RecordingLog();
            Assert.Equal(5, ConfigManagerDll.GetAppConfigValue("BadIntKey", 5, log));
            Tuple<string, LogLevel> entry = Assert.Single(log.Entries);
            Assert.Equal(LogLevel.Warn, entry.Item2);
            Assert.Contains("BadIntKey", entry.Item1);
            Assert.Throws<FormatException>(() => ConfigManagerDll.GetAppConfigValue("BadIntKey", 5));
        }

        [Fact]
        public void AppConfigStringListSplitsOnSemicolon()
        {
            string[] defaults = { "X" };
            // The expected empty third entry shows that an empty piece between two semicolons is
            // kept rather than dropped.
            Assert.Equal(new[] { "DWG", "DXF", "", "PDF" }, ConfigManagerDll.GetAppConfigValue("ListKey", defaults));
            // Assert.Same shows that an absent key returns the very default array passed in, not a
            // copy.
            Assert.Same(defaults, ConfigManagerDll.GetAppConfigValue("AbsentListKey", defaults));
        }

        [Fact]
        public void DirectoryPathsEndWithSeparatorAndMissingFoldersCanBeRefused()
        {
            char sep = Path.DirectorySeparatorChar;
            Assert.Equal("/no/such/folder" + sep, ConfigManagerDll.GetAppConfigDirectoryPath("MissingDirKey", null));
            Assert.Null(ConfigManagerDll.GetAppConfigDirectoryPath("MissingDirKey", null, true));
            string existing = Path.GetTempPath().TrimEnd(sep);
            // With the key absent, the default is used; it is passed with its separator trimmed,
            // so the test shows the separator being added back.
            Assert.Equal(existing + sep, ConfigManagerDll.GetAppConfigDirectoryPath("AbsentDirKey", existing, true));
            // The named directory properties also end in a separator; TempDLLMDirectory is the
            // DownloadListManager subfolder of TempDirectory.
            Assert.Equal("TestLogs" + sep, ConfigManagerDll.LogFileDirectory);
            Assert.Equal("Transfer" + sep, ConfigManagerDll.TransferDirectory);
            Assert.Equal(Path.Combine(ConfigManagerDll.TempDirectory, "DownloadListManager") + sep, ConfigManagerDll.TempDLLMDirectory);
        }
    }
}
