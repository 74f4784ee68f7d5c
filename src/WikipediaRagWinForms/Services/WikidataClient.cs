/*
 * Looks up a term on Wikidata and gathers a WikidataFacts object of labels, descriptions, offices,
 * term dates, predecessor, successor and birth date. GetFactsAsync finds an entity id with
 * SearchQidAsync, which retries with a shortened term when an office word is present. It then
 * loads the entity with LoadEntityAsync and turns referenced ids into labels through
 * ResolveLabelAsync. All requests go through SafeGetAsync on one HttpClient, which maps every
 * failure to an empty string, so each step signals failure with an empty or null result and
 * GetFactsAsync returns the facts filled so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace WikipediaRagWinForms.Services
{
    /// <summary>
    /// Result object of GetFactsAsync. Fields stay null when the lookup stops before reaching them,
    /// and Positions starts as an empty list so values can be added directly.
    /// </summary>
    public class WikidataFacts
    {
        // Stabile/aktuelle Fakten
        public string? LabelDe { get; set; }
        public string? LabelEn { get; set; }
        public string? LabelEs { get; set; }

        public string? DescriptionDe { get; set; }
        public string? DescriptionEn { get; set; }
        public string? DescriptionEs { get; set; }

        public List<string> Positions { get; set; } = new();
        /// <summary>
        /// Both come from the start and end qualifiers of the office claims; when several claims
        /// carry them, the values from later claims in response order win.
        /// </summary>
        public string? StartTime { get; set; }
        public string? EndTime { get; set; }

        public string? Replaces { get; set; }
        public string? ReplacedBy { get; set; }

        public string? BirthDate { get; set; }
    }

    public class WikidataClient
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Read once per instance from the WIKIDATA_URL environment variable with a public default;
        /// the trailing slash is trimmed because every request appends a path that starts with a
        /// slash.
        /// </summary>
        private readonly string _baseUrl = (Environment.GetEnvironmentVariable("WIKIDATA_URL") ?? "https://www.wikidata.org").TrimEnd('/');

        /// <summary>
        /// Each instance owns its own HttpClient with a 3 second timeout and a fixed User-Agent
        /// header sent on every request.
        /// </summary>
        public WikidataClient()
        {
            _http = new HttpClient
            {
                Timeout = TimeSpan.FromMilliseconds(3000)
            };
            _http.DefaultRequestHeaders.Add("User-Agent", "LocalAI-Wikipedia-RAG/1.0");
        }

        /// <summary>
        /// Returns the response body, or an empty string on a non-success status, any exception,
        /// the 3 second limit or the caller's cancellation. Callers therefore test for empty text
        /// instead of catching, and cancellation is never rethrown from here.
        /// </summary>
        internal static async Task<string> SafeGetAsync(HttpClient http, string url, CancellationToken token)
        {
            CancellationTokenSource? cts = null;

            try
            {
                // The linked source fires when either the caller's token is cancelled or 3000 ms
                // pass; the finally block disposes it on every path.
                cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                cts.CancelAfter(3000);

                var resp = await http.GetAsync(url, cts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return "";

                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch
            {
                return "";
            }
            finally
            {
                cts?.Dispose();
            }
        }

        public async Task<string> SearchQidAsync(string term, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(term))
                return "";

            term = term.Trim();

            // 1) exakt wie der Nutzer es geschrieben hat
            string qid = await SearchQidSingleAsync(term, token);
            if (!string.IsNullOrEmpty(qid))
                return qid;

            // 2) Fallback: generischen Amtsbegriff am Anfang abspalten
            var lower = term.ToLowerInvariant();
            // These are plain lowercase substring tests, so compound words such as Vizekanzler or
            // Ministerpräsident also trigger the fallback.
            if (lower.Contains("bundeskanzler") ||
                lower.Contains("kanzler") ||
                lower.Contains("präsident") ||
                lower.Contains("minister"))
            {
                // The first word is retried. For example, "Scholz Bundeskanzler" falls back
                // to "Scholz". When the first word is the office itself, the rest is retried:
                // "Bundeskanzler Olaf Scholz" falls back to "Olaf Scholz". Because the entries are
                // split only on spaces and the term was trimmed, the array always has at least
                // one element.
                var words = term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var firstLower = words[0].ToLowerInvariant();
                var retryTerm = firstLower.Contains("kanzler") || firstLower.Contains("präsident") || firstLower.Contains("minister")
                    ? string.Join(" ", words, 1, words.Length - 1)
                    : words[0];

                // The retry is skipped when nothing is left or when it would repeat the first
                // query; for example, the term Bundeskanzler alone leaves an empty rest.
                if (!string.IsNullOrWhiteSpace(retryTerm) &&
                    !retryTerm.Equals(term, StringComparison.OrdinalIgnoreCase))
                {
                    qid = await SearchQidSingleAsync(retryTerm, token);
                    if (!string.IsNullOrEmpty(qid))
                        return qid;
                }
            }

            return "";
        }

        /// <summary>
        /// Queries the entity search in German and returns the id of the first hit, or an empty
        /// string when the request fails, the JSON cannot be parsed or the search list is empty.
        /// </summary>
        private async Task<string> SearchQidSingleAsync(string searchTerm, CancellationToken token)
        {
            var url =
                _baseUrl + "/w/api.php" +
                "?action=wbsearchentities&format=json&language=de&search=" +
                Uri.EscapeDataString(searchTerm);

            var json = await SafeGetAsync(_http, url, token);
            if (string.IsNullOrWhiteSpace(json))
                return "";

            try
            {
                var obj = JObject.Parse(json);
                var first = obj["search"]?.First;
                if (first == null) return "";
                return (string?)first["id"] ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Fetches the whole entity document for one id; null signals a failed request or
        /// unparsable JSON.
        /// </summary>
        private async Task<JObject?> LoadEntityAsync(string qid, CancellationToken token)
        {
            var url =
                _baseUrl + "/w/api.php" +
                "?action=wbgetentities&format=json&ids=" +
                Uri.EscapeDataString(qid);

            var json = await SafeGetAsync(_http, url, token);
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each early return hands back the facts gathered so far, so when no id is found the
        /// object has every field null and an empty Positions list.
        /// </summary>
        public async Task<WikidataFacts> GetFactsAsync(string term, CancellationToken token)
        {
            var facts = new WikidataFacts();

            // 1) QID über Suche
            var qid = await SearchQidAsync(term, token);
            if (string.IsNullOrWhiteSpace(qid))
                return facts;

            // 2) Entity laden
            var entRoot = await LoadEntityAsync(qid, token);
            if (entRoot == null)
                return facts;

            // The response nests the entity under entities, keyed by its id.
            var entity = entRoot["entities"]?[qid];
            if (entity == null)
                return facts;

            try
            {
                // --- Labels ---
                facts.LabelDe = (string?)entity["labels"]?["de"]?["value"] ?? "";
                facts.LabelEn = (string?)entity["labels"]?["en"]?["value"] ?? "";
                facts.LabelEs = (string?)entity["labels"]?["es"]?["value"] ?? "";

                // --- Descriptions ---
                facts.DescriptionDe = (string?)entity["descriptions"]?["de"]?["value"] ?? "";
                facts.DescriptionEn = (string?)entity["descriptions"]?["en"]?["value"] ?? "";
                facts.DescriptionEs = (string?)entity["descriptions"]?["es"]?["value"] ?? "";
            }
            catch
            {
                // Labels sind nicht kritisch
            }

            Debug.WriteLine($"WIKIDATA LABELS: DE='{facts.LabelDe}', EN='{facts.LabelEn}', ES='{facts.LabelEs}'");
            Debug.WriteLine($"WIKIDATA DESCR: DE='{facts.DescriptionDe}', EN='{facts.DescriptionEn}', ES='{facts.DescriptionEs}'");

            // The cast yields null when claims is missing or not an object, leaving only labels
            // and descriptions filled.
            var claims = entity["claims"] as JObject;
            if (claims == null)
                return facts;

            // One try block covers all claim parsing, so an exception stops the remaining sections
            // but keeps every value already set.
            try
            {
                // --- Positions (P39) ---
                var p39 = claims["P39"];
                if (p39 != null)
                {
                    // Offices are resolved one after another, costing one label request per claim
                    // that holds an office id.
                    foreach (var c in p39)
                    {
                        // 1) Position / Amt
                        string? posId = (string?)c["mainsnak"]?["datavalue"]?["value"]?["id"];
                        if (!string.IsNullOrWhiteSpace(posId))
                        {
                            string posLabel = await ResolveLabelAsync(posId, token);
                            // This ordinal check only catches exact repeats; differences in case
                            // or surrounding spaces are merged in the cleanup below.
                            if (!string.IsNullOrWhiteSpace(posLabel) && !facts.Positions.Contains(posLabel))
                            {
                                facts.Positions.Add(posLabel);
                            }
                        }

                        // 2) StartTime / EndTime (Legislaturperiode)
                        var qualifiers = c["qualifiers"];
                        if (qualifiers != null)
                        {
                            var qStart = qualifiers["P580"]; // start time
                            if (qStart != null && qStart.HasValues)
                            {
                                var t = (string?)qStart[0]?["datavalue"]?["value"]?["time"];
                                if (!string.IsNullOrWhiteSpace(t))
                                {
                                    // Neue Amtszeit: ein Amtsende früherer Ämter gilt nicht mehr
                                    facts.StartTime = NormalizeTimeString(t);
                                    facts.EndTime = null;
                                }
                            }

                            var qEnd = qualifiers["P582"]; // end time
                            if (qEnd != null && qEnd.HasValues)
                            {
                                var t = (string?)qEnd[0]?["datavalue"]?["value"]?["time"];
                                if (!string.IsNullOrWhiteSpace(t))
                                    facts.EndTime = NormalizeTimeString(t);
                            }
                        }
                    }
                }

                // --- Replaces (P1365) ---
                var p1365 = claims["P1365"];
                if (p1365 != null && p1365.HasValues)
                {
                    // Only the first predecessor statement is used, and its id is replaced by its
                    // label.
                    string? prevId = (string?)p1365[0]?["mainsnak"]?["datavalue"]?["value"]?["id"];
                    if (!string.IsNullOrWhiteSpace(prevId))
                        facts.Replaces = await ResolveLabelAsync(prevId, token);
                }

                // --- Replaced by (P1366) ---
                var p1366 = claims["P1366"];
                if (p1366 != null && p1366.HasValues)
                {
                    string? nextId = (string?)p1366[0]?["mainsnak"]?["datavalue"]?["value"]?["id"];
                    if (!string.IsNullOrWhiteSpace(nextId))
                        facts.ReplacedBy = await ResolveLabelAsync(nextId, token);
                }

                // --- Geburtstag (P569) ---
                var p569 = claims["P569"];
                if (p569 != null && p569.HasValues)
                {
                    // The birth date follows the same first-statement rule and is cut to its date
                    // part.
                    var t = (string?)p569[0]?["mainsnak"]?["datavalue"]?["value"]?["time"];
                    if (!string.IsNullOrWhiteSpace(t))
                        facts.BirthDate = NormalizeTimeString(t);
                }
            }
            catch
            {
            }

            // --- Position-Liste säubern (Duplikate entfernen, normalisieren) ---
            if (facts.Positions != null && facts.Positions.Count > 0)
            {
                // Trims each entry, drops blanks and merges case variants while keeping the first
                // spelling seen, then sorts alphabetically, so the response order is lost; for
                // example, Minister, minister and Bundeskanzler become Bundeskanzler, Minister.
                var cleaned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in facts.Positions)
                {
                    if (!string.IsNullOrWhiteSpace(p))
                        cleaned.Add(p.Trim());
                }
                facts.Positions = cleaned.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            }

            return facts;
        }

        /// <summary>
        /// Strips a leading plus and keeps the first ten characters, so +1958-06-14T00:00:00Z
        /// becomes 1958-06-14. Shorter input is returned trimmed, and null or empty input gives an
        /// empty string.
        /// </summary>
        private static string NormalizeTimeString(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return "";

            raw = raw.Trim().Trim('+');

            // Wir brauchen nur YYYY-MM-DD
            if (raw.Length >= 10)
                return raw.Substring(0, 10);

            return raw;
        }

        // Wandelt YYYY-MM-DD in deutsches Datum um
        public static string FormatGermanDate(string? isoDate)
        {
            if (string.IsNullOrWhiteSpace(isoDate))
                return "";

            // Parsing follows the current culture's rules. Text that does not parse, such as the
            // year-only form 1958-00-00, is returned as is, while 1958-06-14 becomes 14. Juni
            // 1958.
            if (!DateTime.TryParse(isoDate, out var d))
                return isoDate; // Fallback: Original zurückgeben

            // Beispiel: 06. März 2000
            return d.ToString("dd. MMMM yyyy", CultureInfo.GetCultureInfo("de-DE"));
        }

        /// <summary>
        /// Requests only the German, English and Spanish labels of one entity and returns the first
        /// one present in that order, or an empty string on any failure.
        /// </summary>
        private async Task<string> ResolveLabelAsync(string qid, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(qid))
                return "";

            var url =
                _baseUrl + "/w/api.php" +
                "?action=wbgetentities&format=json&props=labels&languages=de|en|es&ids=" +
                Uri.EscapeDataString(qid);

            var json = await SafeGetAsync(_http, url, token);
            if (string.IsNullOrWhiteSpace(json))
                return "";

            try
            {
                var root = JObject.Parse(json);
                var ent = root["entities"]?[qid];
                if (ent == null) return "";

                var label =
                    (string?)ent["labels"]?["de"]?["value"] ??
                    (string?)ent["labels"]?["en"]?["value"] ??
                    (string?)ent["labels"]?["es"]?["value"];

                return label ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
