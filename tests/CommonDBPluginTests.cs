/*
 * Runs PluginHost.exe under Mono on the plugin DLL: from the build folder it must create the
 * plugin and finish Distribute and Terminate, while a lone copy must exit with 1, name
 * CommonDBPlugin.xml and never distribute.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class CommonDBPluginTests
    {
        private const string PluginFile = "Syravex.Impact.Databases.Plugins.dll";

        [Fact]
        public void HostLoadsPluginAndDistributes()
        {
            var (exitCode, output) = Mono.Run("PluginHost.exe", $"\"{Path.Combine(Mono.BinDir, PluginFile)}\"");

            Assert.Equal(0, exitCode);
            Assert.Contains("Created Syravex.Impact.Databases.Plugins.CommonDBPlugin", output);
            Assert.Contains("Distribute done", output);
            Assert.Contains("Terminate done", output);
        }

        [Fact]
        public void PluginWithoutConfigurationFails()
        {
            // A fresh folder holds nothing but the copied DLL, unlike Mono.BinDir with the rest of
            // the build.
            var plugin = Path.Combine(Mono.NewFolder(), PluginFile);
            File.Copy(Path.Combine(Mono.BinDir, PluginFile), plugin);

            var (exitCode, output) = Mono.Run("PluginHost.exe", $"\"{plugin}\"");

            Assert.Equal(1, exitCode);
            Assert.Contains("CommonDBPlugin.xml", output);
            Assert.DoesNotContain("Distribute done", output);
        }
    }
}
