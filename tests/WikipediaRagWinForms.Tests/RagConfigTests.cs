using System.IO;
using LocalAI;
using Xunit;

namespace WikipediaRagWinForms.Tests
{
    public class RagConfigTests
    {
        [Fact]
        public void Load_TakesTheFilesKeysAndKeepsTheOtherDefaults()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{ \"MaxChunkSize\": 300, \"MinRelevanceScore\": 40 }");

            var cfg = RagConfig.Load(path);
            // A path that does not exist gives all the defaults.
            var none = RagConfig.Load(path + ".missing");
            // Deleted before the asserts, so a failing assert does not leave the temp file behind.
            File.Delete(path);

            Assert.Equal(300, cfg.MaxChunkSize);
            Assert.Equal(40, cfg.MinRelevanceScore);
            // These keys are not in the file, so they keep their defaults.
            Assert.Equal(3, cfg.MaxChunksPerArticle);
            Assert.Equal(10, cfg.MaxTotalChunks);
            Assert.Equal(2, cfg.MaxSentences);

            Assert.Equal(600, none.MaxChunkSize);
            Assert.Equal(15, none.MinRelevanceScore);
        }
    }
}
