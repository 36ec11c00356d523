/*
 * Collects error, warning and detail messages with two result strings.
 */
using System.Collections.Generic;

namespace BranoZa
{
    internal sealed class Analysis
    {
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<string> Details = new List<string>();
        public string ColInternalName;
        public string PawnSnippet;

        public bool IsValid
        {
            // Only errors count here, so warnings alone leave the analysis valid.
            get { return Errors.Count == 0; }
        }
    }
}
