/*
 * Holds the chunking caps and answer limits with built-in defaults, and can load them from a JSON
 * file or render them as a text block.
 */
using System.IO;
using System.Text.Json;

namespace LocalAI
{
    public class RagConfig
    {
        // allgemeine Caps / Limits
        public int MaxChunkSize { get; set; } = 600;
        public int MaxChunksPerArticle { get; set; } = 3;
        public int MaxTotalChunks { get; set; } = 10;

        // Für Antwort-Modus / Zeichenlimits
        public int TopK { get; set; } = 1;                // wie viele Sätze
        public int MinRelevanceScore { get; set; } = 15;  // Mindest-Score aus dem RAG
        public int MaxSentences { get; set; } = 2;        // für 'compact': Sätze pro Antwort

        /// <summary>
        /// Returns the defaults when the file is absent or contains the JSON literal null.
        /// Properties missing from the JSON keep their initializer values, while unreadable or
        /// malformed JSON throws.
        /// </summary>
        public static RagConfig Load(string path = "ragconfig.json")
        {
            if (!File.Exists(path)) return new RagConfig();
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<RagConfig>(json) ?? new RagConfig();
        }

        /// <summary>
        /// Writes one aligned name and value line per setting between two banner lines.
        /// </summary>
        public string Dump()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== RagConfig ===");
            sb.AppendLine($"MaxChunkSize        = {MaxChunkSize}");
            sb.AppendLine($"MaxChunksPerArticle = {MaxChunksPerArticle}");
            sb.AppendLine($"MaxTotalChunks      = {MaxTotalChunks}");
            sb.AppendLine($"TopK                = {TopK}");
            sb.AppendLine($"MinRelevanceScore   = {MinRelevanceScore}");
            sb.AppendLine($"MaxSentences        = {MaxSentences}");
            sb.AppendLine("==================");
            return sb.ToString();
        }
    }
}
