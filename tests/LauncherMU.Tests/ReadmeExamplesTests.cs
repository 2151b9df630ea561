/*
 * Pulls the json code blocks out of README.md and reads them with DataContractJsonSerializer into
 * ServerFile[] and LauncherStatus.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using LauncherMU.Models;
using Xunit;

namespace LauncherMU.Tests
{
    public class ReadmeExamplesTests
    {
        /// <summary>
        /// The list.json and status.php examples of the README, read as MainWindow reads the
        /// server's answers.
        /// </summary>
        [Fact]
        public void ReadmeJsonExamplesDeserializeLikeMainWindow()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test output folder to the nearest one holding README.md; past the
            // root, GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "README.md")))
                dir = Path.GetDirectoryName(dir);
            // Singleline lets '.' cross lines and the lazy match ends at the first closing fence;
            // the pattern needs "\n" endings, so "\r\n" finds no blocks.
            MatchCollection blocks = Regex.Matches(File.ReadAllText(Path.Combine(dir, "README.md")), "```json\n(.*?)```", RegexOptions.Singleline);

            // Block order matters: the first json block must be the file list and the second the
            // status.
            ServerFile[] files = Read<ServerFile[]>(blocks[0].Groups[1].Value);
            LauncherStatus status = Read<LauncherStatus>(blocks[1].Groups[1].Value);

            Assert.Equal(2, files.Length);
            Assert.Equal("Data/Local/Text.bmd", files[1].Name);
            Assert.StartsWith("https://game-server.example/updates/", files[1].Url);
            Assert.Equal(64, files[1].Hash.Length);
            Assert.True(status.Online);
            Assert.Equal("https://game-server.example/", status.Site);
            Assert.Equal("https://discord.gg/example", status.Discord);
            Assert.Equal("https://wa.me/5500000000000", status.Whatsapp);
        }

        static T Read<T>(string json) where T : class
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
        }
    }
}
