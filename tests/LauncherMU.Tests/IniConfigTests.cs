/*
 * Checks IniConfig.Load on a nonexistent path and on a temporary file mixing comments, a section
 * header, a blank line and a lower-case key.
 */
using System.IO;
using LauncherMU.Methods;
using LauncherMU.Models;
using Xunit;

namespace LauncherMU.Tests
{
    public class IniConfigTests
    {
        [Fact]
        public void MissingFileGivesDefaults()
        {
            LauncherConfig config = IniConfig.Load(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

            Assert.False(config.AllowHttp);
            Assert.Null(config.ProtectedFiles);
        }

        [Fact]
        public void ReadsKeysSkippingCommentsAndSections()
        {
            string path = Path.GetTempFileName();
            // If '#' lines were not skipped, the commented line would set ProtectedFiles to x;
            // "allowhttp = 1" checks that keys are trimmed and ignore case.
            File.WriteAllText(path, "; comentario\n[Launcher]\n# ProtectedFiles=x\nallowhttp = 1\n\nProtectedFiles=Launcher.ini; Data\\Custom.bmd\n");
            try
            {
                LauncherConfig config = IniConfig.Load(path);

                Assert.True(config.AllowHttp);
                // The second item keeps its leading space because pieces are not trimmed.
                Assert.Equal(new[] { "Launcher.ini", " Data\\Custom.bmd" }, config.ProtectedFiles);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
