/*
 * Checks that CompanionConfig settings persist: values set on one instance are written to a
 * temporary .cfg file and read back by a second instance built over the same file. The file is
 * deleted in the finally block.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using PeakCompanion.Config;
using Xunit;

namespace PeakCompanion.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ChangedValueIsSavedAndReadBackByANewConfig()
        {
            // A fresh GUID in the name gives each run its own file, so the "placeholder" default
            // asserted below is never read from an earlier run's file.
            var path = Path.Combine(Path.GetTempPath(), "pc-config-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                var first = new CompanionConfig(new ConfigFile(path, true));
                Assert.Equal("placeholder", first.VisualMode.Value);
                first.VisualMode.Value = "billboard";
                first.CompanionScale.Value = 0.5f;

                // Nothing calls Save, so the second config can only see the values that were
                // written to disk when they were set on the first config.
                var second = new CompanionConfig(new ConfigFile(path, true));
                Assert.Equal("billboard", second.VisualMode.Value);
                Assert.Equal(0.5f, second.CompanionScale.Value);
                Assert.Contains("VisualMode = billboard", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
