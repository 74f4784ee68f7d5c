using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace WikipediaRagWinForms.Services
{
    /// <summary>
    /// Liest Suche, Zusammenfassung und Volltext aus der deutschen Wikipedia (Einstellung WIKIPEDIA_URL).
    /// Ein fehlgeschlagener Aufruf liefert ein leeres Ergebnis, nie eine Ausnahme.
    /// </summary>
    public class WikipediaOnlineClient
    {
        private readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Without WIKIPEDIA_URL the German Wikipedia is used. The trailing slash is trimmed
        /// because every path starts with "/".
        /// </summary>
        private readonly string _baseUrl = (Environment.GetEnvironmentVariable("WIKIPEDIA_URL") ?? "https://de.wikipedia.org").TrimEnd('/');

        public WikipediaOnlineClient()
        {
            // Wikimedia APIs expect a descriptive User-Agent and may refuse requests without one.
            _http.DefaultRequestHeaders.Add("User-Agent", "LocalAI-Wikipedia-RAG/1.0");
        }

        // Titel des besten Suchtreffers, "" wenn es keinen gibt
        public async Task<string?> SearchAsync(string term)
        {
            // srlimit=1 asks only for the top hit. No hit gives "", not null.
            var root = await GetJsonAsync("/w/api.php?action=query&list=search&srlimit=1&format=json&srsearch=" + Uri.EscapeDataString(term));
            return (string?)root?["query"]?["search"]?.First?["title"] ?? "";
        }

        public async Task<WikiSummary> GetSummaryAsyncExtended(string title)
        {
            // The REST path takes the title with underscores instead of spaces.
            var root = await GetJsonAsync("/api/rest_v1/page/summary/" + Uri.EscapeDataString(title.Replace(' ', '_')));
            return new WikiSummary
            {
                Title = (string?)root?["title"] ?? title,
                Extract = (string?)root?["extract"] ?? "",
                WikidataId = (string?)root?["wikibase_item"]
            };
        }

        // Ganzer Artikel als reiner Text (Extrakt der einen gelieferten Seite)
        public async Task<string> GetFullExtractAsync(string title)
        {
            var root = await GetJsonAsync("/w/api.php?action=query&prop=extracts&explaintext=1&format=json&titles=" + Uri.EscapeDataString(title));
            // Pages are keyed by page id, so the first value is taken whatever its key. A missing
            // page has no "extract" and gives "".
            return (string?)root?["query"]?["pages"]?.First?.First?["extract"] ?? "";
        }

        private async Task<JObject?> GetJsonAsync(string pathAndQuery)
        {
            // These requests get CancellationToken.None, so a Wikipedia call cannot be cancelled.
            var json = await WikidataClient.SafeGetAsync(_http, _baseUrl + pathAndQuery, CancellationToken.None);
            try
            {
                return string.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
