/*
 * Plain holder for a page title, its extract text and a Wikidata identifier.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace WikipediaRagWinForms.Services
{
    public class WikiSummary
    {
        public string? Title { get; set; }
        public string? Extract { get; set; }
        public string? WikidataId { get; set; }
    }
}
