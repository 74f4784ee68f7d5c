/*
 * Answers a user question by retrieval-augmented generation: the question is translated to German
 * if needed, Wikidata facts are reported first, search terms come from a fixed role map, a chess
 * shortcut or an LLM moderator, and Wikipedia articles are fetched and filtered. The accepted
 * articles are then cut into chunks, ranked by embedding cosine similarity, and passed as context
 * to a streamed LLM answer. Afterwards a paragraph-level word check filters that answer, and it is
 * optionally translated back. Every piece of output reaches the caller through the onChunk
 * callback, in the order it is produced. A config loaded at construction and an embedding cache
 * are shared by all calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WikipediaRagWinForms.Services;
using LocalAI;

namespace WikipediaRagWinForms.Rag
{
    /// <summary>
    /// A single instance can serve many questions, because the Wikipedia client, the Ollama client,
    /// the config and the embedding cache are kept for its whole lifetime.
    /// </summary>
    public class RagEngine
    {
        private readonly WikipediaOnlineClient _wiki;
        private readonly OllamaClient _ollama;
        /// <summary>
        /// Read once when the instance is created, from a relative path that resolves against the
        /// process working directory. Its chunk sizes and limits, TopK, MinRelevanceScore and
        /// MaxSentences drive chunking, ranking and the answer prompt.
        /// </summary>
        private readonly RagConfig _cfg = RagConfig.Load("ragconfig.json");
        /// <summary>
        /// Keyed by the exact text with ordinal case-insensitive comparison, so two texts that
        /// differ only in letter case share one embedding. Entries are never removed, so the cache
        /// grows with every distinct question and chunk embedded by this instance.
        /// </summary>
        private readonly Dictionary<string, List<float>> _embeddingCache =
    new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);

        public RagEngine(WikipediaOnlineClient wiki, OllamaClient ollama)
        {
            _wiki = wiki;
            _ollama = ollama;
            // Writes the loaded config values to the debug output once per engine, which shows
            // which settings a run actually used.
            Debug.WriteLine(_cfg.Dump());
        }

        // -------------------------------------------------------------------
        // 0) Übersetzung
        // -------------------------------------------------------------------
        private async Task<string> TranslateToGermanAsync(string text, string model, CancellationToken token)
        {
            // Asks the model to keep each line that starts with "•" separate, and to add no
            // explanation, so the result can be used directly as the German question.
            string prompt =
            "Du bist ein Übersetzer. Übersetze den folgenden Text präzise ins Deutsche.\n" +
            "Regeln:\n" +
            "- Erhalte jeden Bulletpoint (Beginn mit '•') als separate Zeile.\n" +
            "- Keine Erklärungen.\n" +
            "- Keine zusätzlichen Wörter.\n\n" +
            "Text:\n" + text + "\n\n" +
            "Übersetzung (nur Deutsch):";

            string raw = await _ollama.GenerateAsync(prompt, token);
            // When the model returns nothing usable, the original text is returned untranslated,
            // so the pipeline continues in the source language rather than failing.
            return string.IsNullOrWhiteSpace(raw) ? text : raw.Trim();
        }

        /// <summary>
        /// Maps the ISO code to a German language name for use in the prompt. Unknown codes are
        /// inserted verbatim, so "fr" produces the instruction "präzise in fr".
        /// </summary>
        private async Task<string> TranslateFromGermanAsync(string germanText, string targetIso, CancellationToken token)
        {
            // Zielsprache als Namen festlegen
            string targetLang = targetIso switch
            {
                "es" => "Spanisch",
                "en" => "Englisch",
                "de" => "Deutsch",
                _ => targetIso
            };

            // This prompt also forbids paraphrasing ("Keine Umschreibungen"), which the
            // translation into German does not.
            string prompt =
                "Du bist ein Übersetzer. Übersetze den folgenden Text präzise in " + targetLang + ".\n" +
                "Regeln:\n" +
                "- Erhalte jeden Bulletpoint (Beginn mit '•') als separate Zeile.\n" +
                "- Keine Erklärungen.\n" +
                "- Keine Umschreibungen.\n" +
                "- Keine zusätzlichen Wörter.\n\n" +
                "Text:\n" + germanText + "\n\n" +
                "Übersetzung (nur " + targetLang + "):";

            string raw = await _ollama.GenerateAsync(prompt, token);
            // A blank model reply falls back to the German text, so the caller still receives
            // something to show under the translation header.
            return string.IsNullOrWhiteSpace(raw) ? germanText : raw.Trim();
        }


        // -------------------------------------------------------------------
        // 1) Moderator: dynamische Suchbegriff-Extraktion über LLM
        // -------------------------------------------------------------------
        private async Task<List<string>> GetSearchTermsFromModeratorAsync(string question, string model, CancellationToken token)
        {
            // Case-insensitive substring test on the model name; for example "qwen2.5:7b" matches.
            // For such models the whole question becomes the only search term, which skips the
            // role map, the moderator call and the chess shortcut further down.
            bool isQwen = model.IndexOf("qwen", StringComparison.OrdinalIgnoreCase) >= 0;

            // Qwen: kein Moderator → die Frage selbst ist der Suchbegriff
            if (isQwen)
            {
                return new List<string> { question };
            }

            // The lowercased copy is used only for the role-map and chess checks. The moderator
            // prompt receives the question in its original case.
            string q = question.ToLowerInvariant();

            // Spezieller Zweig: Ministerfragen hart abfangen
            Dictionary<string, List<string>> roleMap = new Dictionary<string, List<string>>
            {
                { "außenminister", new List<string> {
                    "Bundesminister des Auswärtigen",
                    "Auswärtiges Amt",
                    "Außenminister"
                }},
                { "innenminister", new List<string> {
                    "Bundesminister des Innern",
                    "Bundesministerium des Innern",
                    "Innenminister"
                }},
                { "finanzminister", new List<string> {
                    "Bundesminister der Finanzen",
                    "Bundesministerium der Finanzen",
                    "Finanzminister"
                }},
                { "verkehrsminister", new List<string> {
                    "Bundesminister für Verkehr",
                    "Bundesministerium für Verkehr",
                    "Verkehrsminister"
                }}
            };

            // A question containing one of the four role words returns that fixed list of three
            // terms without calling the model. For example, "wer ist finanzminister?" yields
            // "Bundesminister der Finanzen", "Bundesministerium der Finanzen" and
            // "Finanzminister". The test is a substring test, so "bundesaußenminister" also
            // matches "außenminister".
            foreach (var kv in roleMap)
            {
                if (q.Contains(kv.Key))
                {
                    return kv.Value;
                }
            }



            
            // -----------------------------
            // Allgemeiner Prompt
            // -----------------------------
            string prompt =
    "Du bist ein präziser \"Wikipedia-Begriff-Extraktor\".\r\n" +
    "Du erzeugst IMMER 1–3 Suchbegriffe:\r\n" +
    "  1) den zentralen Kernbegriff (z.B. Bundeskanzler)\r\n" +
    "  2) falls ein Land genannt wird: zusätzlich die offizielle Rollenform mit Land,\r\n" +
    "       z.B. 'Bundeskanzler (Deutschland)' oder 'Präsident der Vereinigten Staaten'\r\n" +
    "  3) falls Thema Politik/Regierung: optional einen passenden Oberbegriff,\r\n" +
    "       z.B. 'Regierung Deutschlands', 'Politisches System Deutschlands'\r\n" +
    "       → nur falls relevant und eindeutig.\r\n\r\n" +

    "REGELN:\r\n" +
    "1. Gib pro Zeile GENAU EINEN Begriff aus. Maximal 3 Zeilen.\r\n" +
    "2. KEINE Sätze, KEINE Erklärungen, KEINE Zusatzwörter.\r\n" +
    "3. Wenn die Frage mit 'wer ist', 'wer war', 'wer wurde' beginnt:\r\n" +
    "      → extrahiere NUR die Rolle (Bundeskanzler, Präsident, Papst).\r\n" +
    "4. Wenn ein Land genannt wird:\r\n" +
    "      → erstelle zusätzlich exakt diesen Begriff: <Rolle> (<Land>)\r\n" +
    "5. Füge nur dann einen Oberbegriff hinzu, wenn die Frage inhaltlich klar politisch ist.\r\n" +
    "6. Das Land DARF NICHT allein als Suchbegriff erscheinen.\r\n" +
    "7. Keine Vermutungen, kein zusätzliches Wissen.\r\n" +
    "8. Bei Zweifel: lieber 2 statt 3 Begriffe.\r\n\r\n" +

    "Frage: " + question + "\r\n\r\n" +
    "Gib jetzt NUR die Suchbegriffe aus:";



            // Antwort des Moderators holen
            string raw = await _ollama.GenerateAsync(prompt, token);
            // The unparsed moderator reply is logged so that the filtering below can be checked
            // against it.
            Debug.WriteLine("MODERATOR RAW OUTPUT:");
            Debug.WriteLine(raw);

            List<string> results = new List<string>();

            // An empty or whitespace reply falls back to searching for the question text itself.
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string> { question };

            // Antwort an Zeilen trennen
            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                // After trimming whitespace, punctuation and quote marks are stripped from both
                // ends only, so "\"Bundeskanzler (Deutschland)\"." becomes Bundeskanzler
                // (Deutschland), with the parentheses kept.
                string term = line.Trim();

                // Entferne Satzzeichen und Anführungszeichen an den Rändern
                // Klammern nicht löschen: "Bundeskanzler (Deutschland)"
                term = term.Trim(new[] { '.', '-', ':', '–', '—', '"', '\'', '„', '“' });

                // zu kurze Begriffe ignorieren
                if (term.Length < 2)
                    continue;

                // dürfen nicht zu lang sein (z.B. Halluzinationssätze)
                if (term.Contains(" "))
                {
                    // A term with five or more spaces (six or more words) is treated as a sentence
                    // and skipped. "Präsident der Vereinigten Staaten" has three spaces and is
                    // kept.
                    if (term.Count(c => c == ' ') >= 5)
                        continue;
                }

                // Duplikate ignorieren
                if (!results.Contains(term, StringComparer.OrdinalIgnoreCase))
                    results.Add(term);

                // Maximal 3 Suchbegriffe pro Frage
                if (results.Count >= 3)
                    break;
            }


                // This check runs after the moderator call, so for any question containing
                // "schach" the moderator's terms are discarded. Because "schachwelt" contains
                // "schach", the first condition already covers both.
                Debug.WriteLine("QUESTION (q): " + q);

                // Schach-/Schachwelt-spezifischer Hack:
                // - Matcht nur, wenn "schach" im question-string vorkommt.
                // - KEINE Vorlieben für bestimmte Personen; rein domänenbasiert.
                if (q.Contains("schach") || q.Contains("schachwelt"))
                {
                    // The three chess terms are returned as they are, without going through the
                    // length or duplicate filtering above.
                    return new List<string>
                    {
                        "Schachweltmeister",
                        "Schachweltmeisterschaft",
                        "Liste der Schachweltmeister"
                    };
                }
                // Sicherheitsnetz: wenn Modell überhaupt nichts Sinnvolles liefert
                if (results.Count == 0)
            {
                // Reached when every moderator line was too short, too long or a duplicate. The
                // question text is then the only search term.
                return new List<string> { question };
            }

            Debug.WriteLine("SEARCH TERMS (FINAL):");
            foreach (string t in results)
                Debug.WriteLine(" - " + t);

            return results;
            }


        // -------------------------------------------------------------------
        // Artikel-Retrieval (nutzt Moderator)
        // -------------------------------------------------------------------
        private async Task<List<(string Title, string Extract)>> RetrieveArticlesAsync(string question, List<string> searchTerms, CancellationToken token)
        {
            // Terms are processed in order and each accepted article is appended, so the result
            // order follows the order of the search terms. Each term costs one search call, plus
            // one summary call for a new title, plus one full-text call if the title passes the
            // filter.
            var results = new List<(string Title, string Extract)>();

            foreach (var term in searchTerms)
            {
                // A null or blank title means the search found nothing, and the term is dropped.
                string? title = await _wiki.SearchAsync(term);
                Debug.WriteLine("WIKI SEARCH for term '" + term + "': title='" + title + "'");

                if (string.IsNullOrWhiteSpace(title))
                {
                    Debug.WriteLine("FILTER DROP: term='" + term + "', title='" + title + "'");
                    continue;
                }

                // duplicates vermeiden
                if (results.Any(r => string.Equals(r.Title, title, StringComparison.OrdinalIgnoreCase)))
                {
                    // Titles are compared case-insensitively, so two terms that resolve to the
                    // same article keep only the first, and skip the summary and extract calls.
                    Debug.WriteLine("FILTER DROP (duplicate): term='" + term + "', title='" + title + "'");
                    continue;
                }

                // Themen-Check mit Summary
                WikiSummary sum = await _wiki.GetSummaryAsyncExtended(title);
                // A null extract becomes an empty summary. Every text check below then fails, and
                // only a chess question can still let the title through.
                string summary = sum.Extract ?? "";

                // The question passed in here is qFinal, so its "[Datum: …]" prefix is lowercased
                // and takes part in the word and n-gram checks as well.
                string q = question.ToLowerInvariant();
                string s = summary.ToLowerInvariant();

                // 1) Basis: Normalisierte Wörter ohne künstliche Filtergrößen
                var qWords = q
                    .Split(' ')
                    .Where(w => w.Length >= 4)   // minimaler Sinnfilter
                    .Select(w => w.Trim('.', ',', ':', ';', '?', '!'))
                    .ToList();

                // 2) Klassischer thematischer Check
                int thematicMatches = 0;
                // Words with at least four characters before trimming are kept, then punctuation
                // is trimmed, so "wer ist bundeskanzler?" gives "bundeskanzler". Matching is by
                // substring, so "kanzler" also hits "bundeskanzlerin".
                foreach (var w in qWords)
                {
                    if (s.Contains(w)) thematicMatches++;
                }
                // One question word found anywhere in the summary is enough to accept the article.
                bool thematicOk = (thematicMatches > 0);

                // 3) Soft-Tolerance via Levenshtein (1–2 Tippfehler)
                bool softMatch = false;
                // The fuzzy pass runs only when there was no direct hit. It compares every
                // question word with every summary token of three or more characters, which costs
                // words × tokens edit-distance tables.
                if (!thematicOk)
                {
                    var summaryTokens = s.Split(' ')
                        .Select(t => t.Trim('.', ',', ':', ';', '?', '!', '„', '“', '"', '\''))
                        .Where(t => t.Length >= 3)
                        .ToList();

                    foreach (var qw in qWords)
                    {
                        foreach (var st in summaryTokens)
                        {
                            // Distance 2 is loose for short words; for example "wann" and "man"
                            // are two edits apart, so they count as a match.
                            int dist = LevenshteinDistance(qw, st);
                            if (dist <= 2)  // 1–2 Tippfehler erlauben (tolerant, aber nicht blind)
                            {
                                softMatch = true;
                                break;
                            }
                        }
                        // Stops the outer loop as soon as the inner loop has found one close pair.
                        if (softMatch) break;
                    }
                }

                // 4) N-Gram-Matching (ein gemeinsames 2–4-Gramm reicht)
                bool ngramMatch = false;
                // Runs only when both earlier checks failed, and builds every 2-, 3- and
                // 4-character sequence of the space-free question.
                if (!thematicOk && !softMatch)
                {
                    var qN = BuildNGrams(q, new[] { 2, 3, 4 });
                    foreach (var ng in qN)
                    {
                        // A single shared sequence as short as two letters, such as "en", is
                        // enough to accept the article.
                        if (s.Contains(ng))
                        {
                            ngramMatch = true;
                            break;
                        }
                    }
                }

                // 5) Domain-Hack (Schach bleibt eingebaut)
                bool domainMatch = false;
                // Any question containing "schach" accepts every found title, whatever its summary
                // says.
                if (q.Contains("schach"))
                {
                    // Schach als harte Domäne: sobald die Frage "schach" enthält,
                    // wollen wir Schach-Artikel nicht über-tolerant filtern.
                    domainMatch = true;
                }

                // 6) FINAL FILTER DECISION
                if (!thematicOk && !softMatch && !ngramMatch && !domainMatch)
                {
                    // A title is dropped only when all four checks failed.
                    Debug.WriteLine($"FILTER DROP: term='{term}', title='{title}'");
                    continue;
                }

                // Erst jetzt kosten wir den Aufruf für den Volltext
                string extract = await _wiki.GetFullExtractAsync(title);

                // Bei Wikipedia-Listen (z.B. Liste der Schachweltmeister) bleibt
                // der normale Wikipedia-Extrakt oft leer. In diesem Fall
                // nutzen wir die Summary als Inhalt.
                bool isList = title.StartsWith("Liste der", StringComparison.OrdinalIgnoreCase);

                // A title with an empty full extract is dropped, unless it starts with "Liste
                // der". For such list titles the summary is used instead, and it may itself be
                // empty.
                if (string.IsNullOrWhiteSpace(extract))
                {
                    if (!isList)
                    {
                        Debug.WriteLine($"FILTER DROP (no extract): term='{term}', title='{title}'");
                        continue;
                    }

                    // IMPORTANT: für Listen nehmen wir die Summary als "Extract"
                    extract = summary;
                }

                Debug.WriteLine($"ARTICLE ACCEPTED: {title}");
                // Extracts are stored at full length; they are limited only later, by
                // ChunkArticles.
                results.Add((title, extract));


            }
            return results;
        }




        // -------------------------------------------------------------------
        // Chunking + Reranking + Embeddings-Caching
        // -------------------------------------------------------------------
        private class ArticleChunk
        {
            public string Title { get; }
            public string Text { get; }

            public ArticleChunk(string title, string text)
            {
                Title = title;
                Text = text;
            }
        }

        /// <summary>
        /// Walks each extract in windows of at most maxChunkSize characters, cutting just after the
        /// last '.', '!', '?' or newline inside the window. For example, with maxChunkSize 1000 and
        /// a '.' at index 940, the first chunk is characters 0–940 and the next window starts at
        /// 941.
        /// </summary>
        private List<ArticleChunk> ChunkArticles(List<(string Title, string Extract)> articles, int maxChunkSize, int maxChunksPerArticle, int maxTotalChunks)
        {
            List<ArticleChunk> all = new List<ArticleChunk>();

            foreach (var (title, extract) in articles)
            {
                // A null extract is treated as empty, so that article contributes no chunks.
                string text = extract ?? string.Empty;
                int pos = 0;
                int chunkCount = 0;

                // Three limits stop the loop: the end of the text, the per-article chunk count,
                // and the total across all articles.
                while (pos < text.Length && chunkCount < maxChunksPerArticle && all.Count < maxTotalChunks)
                {
                    int remaining = text.Length - pos;
                    int desired = Math.Min(maxChunkSize, remaining);

                    // Versuche, an einem Satzende zu schneiden
                    int endIndex = pos + desired - 1;
                    // LastIndexOfAny searches backwards from endIndex to the start of the text, so
                    // it can return a terminator before pos. The check below treats any result at
                    // or before pos as "none found" and cuts hard at the end of the window.
                    int lastSentenceEnd = text.LastIndexOfAny(new[] { '.', '!', '?', '\n' }, endIndex);
                    if (lastSentenceEnd <= pos)
                    {
                        lastSentenceEnd = endIndex;
                    }

                    // Because lastSentenceEnd is at least pos, length is at least 1 whenever
                    // maxChunkSize is positive.
                    int length = lastSentenceEnd - pos + 1;
                    if (length <= 0) break;

                    string piece = text.Substring(pos, length).Trim();
                    // Pieces shorter than 200 characters after trimming are discarded, but pos
                    // still moves past them, so their text is lost rather than merged. If
                    // maxChunkSize is below 200, no chunk is ever produced.
                    if (piece.Length >= 200) // nicht zu winzig
                    {
                        all.Add(new ArticleChunk(title, piece));
                        chunkCount++;
                    }

                    // The next window starts right after the cut character, so consecutive chunks
                    // never overlap.
                    pos = lastSentenceEnd + 1;
                }

                // Stops processing later articles once the global chunk limit has been reached
                // inside the loop.
                if (all.Count >= maxTotalChunks) break;
            }

            return all;
        }

        /// <summary>
        /// Returns dot(a,b) / (|a|·|b|), in the range −1 to 1. For a = [1,0] and b = [1,1] this
        /// gives 1 / (1 · 1.414) ≈ 0.707. A null vector, vectors of different length, or a zero
        /// vector give 0.
        /// </summary>
        private static float CosineSimilarity(List<float> a, List<float> b)
        {
            if (a == null || b == null || a.Count != b.Count) return 0f;

            float dot = 0f;
            float normA = 0f;
            float normB = 0f;
            for (int i = 0; i < a.Count; i++)
            {
                dot += a[i] * b[i];
                normA += a[i] * a[i];
                normB += b[i] * b[i];
            }

            // The square roots are computed in double and then cast, so the denominator is exactly
            // 0 only for an all-zero vector.
            float denom = (float)(Math.Sqrt(normA) * Math.Sqrt(normB));
            if (denom == 0f) return 0f;
            return dot / denom;
        }

        private async Task<List<(string Title, string Text)>> RankChunksAsync(string question, List<ArticleChunk> chunks, int topK, CancellationToken token)
        {
            // If the question cannot be embedded, the first topK chunks are returned in chunking
            // order, without any scoring.
            List<float> queryEmbedding = await GetCachedEmbeddingAsync(question, token);
            if (queryEmbedding == null || queryEmbedding.Count == 0)
                return chunks.Take(topK).Select(c => (c.Title, c.Text)).ToList();

            var scored = new List<(float Score, ArticleChunk Chunk)>();

            foreach (var c in chunks)
            {
                // Chunks are embedded one after another through the cache. A chunk whose embedding
                // is missing or has a different dimension is left out of scoring, and so can never
                // be returned below.
                var emb = await GetCachedEmbeddingAsync(c.Text, token);
                if (emb == null || emb.Count != queryEmbedding.Count) continue;

                float score = CosineSimilarity(queryEmbedding, emb);
                scored.Add((score, c));
            }

            // The config value is read on a 0–100 scale; for example, 35 means a cosine similarity
            // of at least 0.35.
            float minScore = _cfg.MinRelevanceScore / 100f;

            var filtered = scored
                .Where(x => x.Score >= minScore)
                .OrderByDescending(x => x.Score)
                .Take(topK)
                .Select(x => (x.Chunk.Title, x.Chunk.Text))
                .ToList();

            // If no chunk reaches the threshold, the single best-scoring chunk is returned. If no
            // chunk could be scored at all, the list is empty, and the caller goes on with an
            // empty context.
            if (filtered.Count == 0)
            {
                // Wenn Schwelle zu streng war: wenigstens den besten Chunk nehmen
                return scored
                    .OrderByDescending(x => x.Score)
                    .Take(1)
                    .Select(x => (x.Chunk.Title, x.Chunk.Text))
                    .ToList();
            }

            return filtered;
        }

        // -------------------------------------------------------------------
        // Hauptablauf (ohne CRAG)
        // -------------------------------------------------------------------
        public async Task AskStreamAsync(
            string question,
            string model,
            string targetLang,
            Action<string> onChunk,
            CancellationToken token)
        {
            // --------------------------------------------------------------
            // 0) Übersetzung in Deutsch + ZEITSTEMPEL IN qFinal (für LLM)
            // --------------------------------------------------------------

            // Frage ins Deutsche übersetzen
            string questionDe = question;
            // Only the exact, case-sensitive value "de" skips translation. "DE", "en", "fr" or
            // null all send the question through the model first.
            if (targetLang != "de")
                questionDe = await TranslateToGermanAsync(question, model, token);

            // AUTO-BULLET-CLEANUP
            questionDe = questionDe
                .Replace("•", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();


            // Zeitstempel voranstellen
            string today = DateTime.Now.ToString("dd.MM.yyyy");

            // The date prefix goes into qFinal, which feeds the self-check and the article filter;
            // the moderator, ranking and the answer prompt use questionDe without it.
            string qFinal = $"[Datum: {today}] " + questionDe;

            // The date is taken from the local clock in day.month.four-digit-year form on every
            // call.
            Debug.WriteLine("qFinal = " + qFinal);
            // --------------------------------------------------------------
            // 0.0) Wikidata-Fakten vor RAG holen (sofort für die GUI)
            // --------------------------------------------------------------

            // Fakten vor RAG holen
            WikidataClient wikidata = new WikidataClient();
            // Looks up the German question without the date prefix, using a new client per call.
            // The code below reads facts and facts.Positions directly, so both must be non-null.
            WikidataFacts facts = await wikidata.GetFactsAsync(questionDe, token);

            // Fakten per Callback melden
            StringBuilder sbFacts = new StringBuilder();
            sbFacts.AppendLine("--- Strukturierte Fakten (Wikidata) ---");
            // This records the length after the header line, so a later comparison can tell
            // whether any fact line was added.
            int headerLength = sbFacts.Length;

            // Only "en" and "es" pick foreign labels; every other target, including "de", shows
            // the German label and description.
            string lbl = targetLang switch
            {
                "en" => facts.LabelEn,
                "es" => facts.LabelEs,
                _ => facts.LabelDe
            };

            string desc = targetLang switch
            {
                "en" => facts.DescriptionEn,
                "es" => facts.DescriptionEs,
                _ => facts.DescriptionDe
            };

            if (!string.IsNullOrWhiteSpace(lbl))
                sbFacts.AppendLine("Bezeichnung: " + lbl);

            if (!string.IsNullOrWhiteSpace(desc))
                sbFacts.AppendLine("Beschreibung: " + desc);

            if (facts.Positions.Count > 0)
            {
                sbFacts.AppendLine("Position(en):");
                foreach (string p in facts.Positions)
                    sbFacts.AppendLine(" - " + p);
            }

            if (!string.IsNullOrWhiteSpace(facts.StartTime))
                sbFacts.AppendLine("Amtsbeginn: " + WikidataClient.FormatGermanDate(facts.StartTime));

            if (!string.IsNullOrWhiteSpace(facts.EndTime))
                sbFacts.AppendLine("Amtsende: " + WikidataClient.FormatGermanDate(facts.EndTime));

            if (!string.IsNullOrWhiteSpace(facts.Replaces))
                sbFacts.AppendLine("Vorgänger: " + facts.Replaces);

            if (!string.IsNullOrWhiteSpace(facts.ReplacedBy))
                sbFacts.AppendLine("Nachfolger: " + facts.ReplacedBy);

            if (!string.IsNullOrWhiteSpace(facts.BirthDate))
                sbFacts.AppendLine("Geburtsdatum: " + WikidataClient.FormatGermanDate(facts.BirthDate));

            // GUI einmalig
            if (sbFacts.Length > headerLength)
            {
                sbFacts.AppendLine();
                // The facts are emitted as one block before any Wikipedia work starts, so the
                // caller shows them first.
                onChunk(sbFacts.ToString());
            }
            else
            {
                // A fixed notice is sent instead when not a single label, description, position,
                // date or neighbour was found.
                onChunk("--- Strukturierte Fakten (Wikidata): Keine Daten gefunden ---\r\n\r\n");
            }

            // --------------------------------------------------------------
            // 0.1) Selbsteinschätzung des Modells (nur Protokoll)
            // --------------------------------------------------------------
            bool sure = await AskModelIfSureAsync(qFinal, model, token);
            // The result is only logged and does not change the flow. Because qFinal starts with
            // "[Datum:", the pattern "datum" always matches, so with this argument the method
            // returns false before the model is asked.
            Debug.WriteLine("=== MODEL_SURE (STREAM) ===");
            Debug.WriteLine("RESULT: " + sure.ToString());
            Debug.WriteLine("============================");



            // --------------------------------------------------------------
            // 1) TIMING initialisieren
            // --------------------------------------------------------------
            Stopwatch swTotal = Stopwatch.StartNew();
            Stopwatch swWiki = new Stopwatch();
            Stopwatch swLLM = new Stopwatch();
            Stopwatch swFactCheck = new Stopwatch();

            // =====================================================================
            // WIKIPEDIA-PIPELINE (Moderator → Suche → Chunks → TopK → Kontext)
            // =====================================================================
            swWiki.Start();

            // 2) Moderatorbasierte Suchbegriffe
            var terms = await GetSearchTermsFromModeratorAsync(questionDe, model, token);

            // 3) Wikipedia-Artikel sammeln
            var articles = await RetrieveArticlesAsync(qFinal, terms, token);

            // The Wikipedia time includes the moderator LLM call as well as all search, summary
            // and extract requests.
            swWiki.Stop();

            if (articles.Count == 0)
            {
                // Returning early skips the answer, the fact check and the timing lines; only this
                // message follows the facts.
                onChunk($"\r\nWikipedia: Keine passenden Artikel gefunden. ({swWiki.ElapsedMilliseconds} ms)");
                return;
            }

            // 4) Chunking
            var chunks = ChunkArticles(articles, _cfg.MaxChunkSize, _cfg.MaxChunksPerArticle, _cfg.MaxTotalChunks);

            if (chunks.Count == 0)
            {
                // Reached when every accepted extract yielded only pieces under 200 characters, or
                // no text at all.
                onChunk($"\r\nWikipedia: Keine nutzbaren Textpassagen gefunden. ({swWiki.ElapsedMilliseconds} ms)");
                return;
            }

            // 5) Dynamischer TopK (z. B. 3 Artikel × 3 Chunks = 9)
            int dynamicTopK = Math.Max(1, articles.Count * _cfg.MaxChunksPerArticle);

            // Sicherstellen, dass nicht weniger als in der Config eingestellt
            dynamicTopK = Math.Max(dynamicTopK, _cfg.TopK);

            // The logged value is max(1, articles × MaxChunksPerArticle, TopK). For example, with
            // 3 articles, 3 chunks per article and TopK 5 it is 9; with TopK 12 it is 12. Since no
            // article yields more than MaxChunksPerArticle chunks, this is never below the chunk
            // count, so ranking is limited only by the score threshold.
            Debug.WriteLine(
                $"RAG dynamicTopK = {dynamicTopK} " +
                $"(articles={articles.Count}, cfg.TopK={_cfg.TopK}, maxChunksPerArticle={_cfg.MaxChunksPerArticle})");

            // 6) Reranking
            var ranked = await RankChunksAsync(questionDe, chunks, dynamicTopK, token);

            // 7) Header ausgeben
            StringBuilder header = new StringBuilder();
            // Titles are listed in rank order of their chunks and de-duplicated, so an accepted
            // article without a surviving chunk does not appear.
            header.AppendLine("Verwendete Artikel:");

            foreach (string title in ranked.Select(r => r.Title).Distinct(StringComparer.OrdinalIgnoreCase))
                header.AppendLine(" - " + title);

            header.AppendLine();
            // The figure shown is the elapsed Wikipedia time measured above, which includes the
            // moderator.
            header.AppendLine($"Wikipedia-Suche: {swWiki.ElapsedMilliseconds} ms");
            header.AppendLine();
            header.AppendLine("Antwort:\r\n");

            onChunk(header.ToString());

            // 8) Kontext für LLM
            string context = string.Join(
                "\n\n",
                ranked.Select(r =>
                    "Artikel: " + r.Title + "\n" +
                    r.Text
                )
            );

            // 8.1) Prompt-Auswahl basierend auf Modell
            bool isQwen = model.IndexOf("qwen", StringComparison.OrdinalIgnoreCase) >= 0;

            // -----------------------------
            // ANTWORT-PROMPT
            // -----------------------------




            string prompt;

            // Qwen models get a prompt that allows one to three paragraphs; other models get a
            // prompt limited to one paragraph of at most MaxSentences sentences.
            if (isQwen)
            {
                // QWEN: präziser Prompt
                prompt =
                    "Du erhältst einen Wikipedia-Kontext und eine Nutzerfrage.\n\n" +

                    "AUFGABE:\n" +
                    "- Antworte präzise.\n" +
                    "- Verwende ausschließlich Informationen aus dem bereitgestellten Wikipedia-Kontext.\n" +
                    "- Wenn die Information nicht im Kontext steht, sage: \"Im bereitgestellten Text steht darüber nichts.\".\n" +
                    "- Schreibe 1–3 kurze Absätze.\n" +
                    "- Keine Meta-Erklärungen.\n" +
                    "- Kein Rollenspiel.\n\n" +

                    "KONTEXT:\n" + context + "\n\n" +
                    "FRAGE:\n" + questionDe + "\n\n" +
                    "ANTWORT:";
            }
            else
            {
                // LLAMA/MISTRAL: strikter Prompt
                prompt =
                    "Du erhältst eine Nutzerfrage und Auszüge aus Wikipedia.\n\n" +

                    "REGELN:\n" +
                    "- Antworte ausschließlich basierend auf dem bereitgestellten Text.\n" +
                    $"- Maximal {_cfg.MaxSentences} Sätze.\n" +
                    "- Formuliere die Informationen knapp und sachlich, aber NICHT wortwörtlich aus dem Original.\n" +
                    "- Verwende keine Sätze oder Formulierungen wortwörtlich aus dem Kontext.\n" +
                    "- Schreibe genau EINEN klaren, kompakten Absatz.\n" +
                    "- Keine Listen, keine Bulletpoints, keine Gliederungen.\n" +
                    "- Wenn die benötigte Information im Text fehlt, sage: \"Dazu enthält der bereitgestellte Text keine Angaben.\"\n\n" +

                    "Wikipedia-Kontext:\n" + context + "\n\n" +
                    "Frage: " + questionDe + "\n\n" +
                    "Antwort:";
            }


            // 9) LLM-Ausgabe streaming → Antwort sammeln
            swLLM.Start();

            // Collects the streamed tokens so that the fact check can run on the complete answer
            // once streaming ends.
            StringBuilder answerCollector = new StringBuilder();

            // Every token is both stored and forwarded right away, so the unfiltered answer is
            // already on screen before the check runs.
            await _ollama.GenerateStreamAsync(prompt, tok =>
            {
                answerCollector.Append(tok);
                onChunk(tok); // User sieht live
            }, token);

            // 10) Nach dem Streaming: Faktencheck ausführen
            swLLM.Stop();

            string rawAnswer = answerCollector.ToString();

            swFactCheck.Start();
            // The checked text is shown below the streamed answer; it does not replace what the
            // caller has already received.
            string verified = await FactGuardAsync(rawAnswer, context, token);
            swFactCheck.Stop();


            // --------------------------------------------------------------
            // 10) DEUTSCHE Faktencheck-Sektion
            // --------------------------------------------------------------
            onChunk("\r\n\n--- Faktenprüfung (Deutsch) ---\r\n");
            // Can be an empty string when no paragraph passed the check, in which case only the
            // section header appears.
            onChunk(verified);


            // --------------------------------------------------------------
            // 11) Übersetzung des geprüften Ergebnisses
            // --------------------------------------------------------------
            if (targetLang != "de" && verified.Length > 0)
            {
                // Runs only for non-German targets and a non-empty checked answer. The translation
                // covers only the checked text, not the facts or the header.
                string translated = await TranslateFromGermanAsync(verified, targetLang, token);

                // The labels appear in several languages because this header is shown whatever the
                // target language is.
                onChunk("\r\n\n--- Übersetzung/Translation/Traducción ---\r\n");
                onChunk(translated);
            }


            // --------------------------------------------------------------
            // 12) Timing-Ausgabe am Ende
            // --------------------------------------------------------------
            onChunk($"\r\n\r\nKI-Antwort: {swLLM.ElapsedMilliseconds} ms\r\n");
            // Each stopwatch covers only its own phase, so the three numbers do not add up to the
            // total.
            onChunk($"FactCheck: {swFactCheck.ElapsedMilliseconds} ms\r\n");
            onChunk($"Gesamt: {swTotal.ElapsedMilliseconds} ms\r\n\r\n");
        }

        // -------------------------------------------------------------------
        // Hilfsfunktionen
        // -------------------------------------------------------------------
        // -------------------------------------------------------------------
        // 1) Embedding-Cache für Chunks
        // -------------------------------------------------------------------
        private async Task<List<float>> GetCachedEmbeddingAsync(string text, CancellationToken token)
        {
            // Lookup is case-insensitive, so a repeated question or chunk skips the model call.
            if (_embeddingCache.TryGetValue(text, out var cached))
                return cached;

            var emb = await _ollama.GetEmbeddingAsync(text, token);
            // Null or empty embeddings are not stored, so the next request for the same text asks
            // the model again.
            if (emb != null && emb.Count > 0)
                _embeddingCache[text] = emb;      // NUR VALIDE EMBEDDINGS CACHEN

            // Callers must handle null or empty results; RankChunksAsync does so.
            return emb; // kann NULL sein → weiter unten abfangen
        }


        // -------------------------------------------------------------------
        // 2) "Bin ich mir sicher?" → JA/NEIN-Frage an das Modell
        // -------------------------------------------------------------------
        private async Task<bool> AskModelIfSureAsync(string question, string model, CancellationToken token)
        {
            // --- (A) Harter Keyword-Vetomodus ---
            // Diese Fragen dürfen NIE ohne Wikipedia beantwortet werden,
            // WEDER lokal noch von der KI, FÜR ALLE LÄNDER & Themen.
            string q = question.ToLowerInvariant();

            // Matching is by substring on the lowercased text, so "wann" also matches inside
            // "gewann", and "jahr " requires a following space.
            string[] unsafePatterns =
            {
        "aktuell", "derzeit", "momentan", "jetzt",
        "wer ist", "wie viele", "wieviele", "wann",
        "datum", "stand ", "jahr ", "202", "203",
        "nächste", "zukünftig"
    };

            foreach (string p in unsafePatterns)
            {
                // The first pattern found ends the method with false, without any model call.
                if (q.Contains(p))
                    return false;  // ← sofortiger Veto: NEIN
            }

            // --- (B) KI-Selbsteinschätzung ---
            string prompt =
        "Beantworte die folgende Frage ausschließlich mit JA oder NEIN.\r\n\r\n" +

        "DEFINITIONEN:\r\n" +
        "JA = Du besitzt die exakte, zuverlässige und eindeutig richtige Antwort sicher aus deinem internen Trainingswissen.\r\n" +
        "NEIN = Du bist dir nicht absolut sicher ODER die Antwort könnte sich seit deinem Trainingszeitpunkt geändert haben.\r\n" +
        "Wenn du rätst oder vermutest: IMMER NEIN.\r\n\r\n" +

        "WICHTIG:\r\n" +
        "- Du darfst nur JA sagen, wenn du die Antwort *wortwörtlich aus deinem Trainingswissen kennst*.\r\n" +
        "- Bei jeder Unsicherheit: NEIN.\r\n" +
        "- Keine Erklärungen. Nur JA oder NEIN.\r\n\r\n" +

        "Frage: " + question + "\r\nAntwort:";


            // A null reply counts as "not sure".
            string raw = await _ollama.GenerateAsync(prompt, token);
            if (raw == null) return false;

            // Trimming and uppercasing let a reply such as "ja." or " Ja, sicher" count as yes.
            raw = raw.Trim().ToUpperInvariant();

            // Nur wenn Antwort *mit 'JA'* beginnt → wahr
            if (raw.StartsWith("JA"))
                return true;

            // Every reply that does not start with "JA", including "NEIN", blank text or free
            // text, is treated as not sure.
            return false;
        }





        // -------------------------------------------------------------------
        // 3) Strenge Faktenprüfung: nur Absätze mit Kontext behalten
        // -------------------------------------------------------------------
        private Task<string> FactGuardAsync(string rawAnswer, string context, CancellationToken token)
        {
            // Runs synchronously and wraps its result in a completed task; an empty answer yields
            // an empty string.
            if (string.IsNullOrWhiteSpace(rawAnswer))
                return Task.FromResult("");

            // Antwort in Absätze zerlegen
            List<string> paragraphs = rawAnswer
                .Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();

            if (paragraphs.Count == 0)
                paragraphs.Add(rawAnswer.Trim());

            // The whole context is lowercased once and used as a single haystack for substring
            // tests.
            string ctx = context.ToLowerInvariant();

            List<string> verified = new List<string>();

            foreach (string p in paragraphs)
            {
                string lp = p.ToLowerInvariant();

                // Words longer than four characters before trimming are kept. For example,
                // "Kanzler." becomes "kanzler", and a context containing "bundeskanzler" counts as
                // a hit.
                var candidates = lp
                    .Split(' ')
                    .Where(w => w.Length > 4) // nur Wörter mit mehr als 4 Zeichen
                    .Select(w => w.Trim('.', ',', ':', ';', '?', '!', '"'))
                    .ToList();

                int hits = 0;
                foreach (var w in candidates)
                {
                    if (ctx.Contains(w))
                        hits++;
                }

                // A single hit keeps the whole paragraph; paragraphs without any hit are dropped
                // silently.
                if (hits > 0)
                    verified.Add(p);
            }

            // Wenn überhaupt nichts matched → leere Antwort.
            if (verified.Count == 0)
                return Task.FromResult("");

            // The kept paragraphs are joined with blank lines, in their original order.
            return Task.FromResult(string.Join("\r\n\r\n", verified));
        }

        // =====================================================
        //  A)  LEVENSHTEIN DISTANCE FUNCTION
        // =====================================================
        private static int LevenshteinDistance(string a, string b)
        {
            // If one string is empty, the distance is the length of the other, since that many
            // insertions are needed.
            if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
            if (string.IsNullOrEmpty(b)) return a.Length;

            // The table has (|a|+1)·(|b|+1) cells, so time and memory grow with the product of the
            // two lengths.
            int[,] dp = new int[a.Length + 1, b.Length + 1];

            for (int i = 0; i <= a.Length; i++) dp[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) dp[0, j] = j;

            for (int i = 1; i < dp.GetLength(0); i++)
            {
                for (int j = 1; j < dp.GetLength(1); j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;

                    // Each cell takes the cheapest of deletion, insertion and substitution (or a
                    // match at no cost). For example, "kanzlr" against "kanzler" gives 1.
                    dp[i, j] = Math.Min(
                        Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                        dp[i - 1, j - 1] + cost
                    );
                }
            }

            // The bottom-right cell holds the distance between the full strings.
            return dp[a.Length, b.Length];
        }



        // =====================================================
        //  B)  N-GRAM GENERATOR (BESSERE TOLERANZ)
        // =====================================================
        private static List<string> BuildNGrams(string text, int[] sizes)
        {
            // Nur sinnvolle Längen verwenden
            int minLen = 2;  // kurze N-Grams sind bedeutsam

            // Leerzeichen entfernen, Kleinschreibung
            string cleaned = text
                .Replace(" ", "")
                .ToLowerInvariant();

            // Spaces are removed before slicing, so n-grams can span word boundaries. For "ab cd",
            // size 2 gives ab, bc and cd, and size 4 gives abcd.
            List<string> result = new List<string>();

            // Sizes below 2, or larger than the cleaned text, are skipped. The list may contain
            // duplicates, which callers tolerate because they stop at the first match.
            foreach (int size in sizes)
            {
                // Zu kleine Größen überspringen
                if (size < minLen)
                    continue;

                // Zu kurze Strings überspringen
                if (cleaned.Length < size)
                    continue;

                for (int i = 0; i <= cleaned.Length - size; i++)
                {
                    result.Add(cleaned.Substring(i, size));
                }
            }

            return result;
        }











    }
}
