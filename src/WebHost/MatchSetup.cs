/*
 * What the matcher needs for special-purpose rows: the company, its coded names and its group
 * names.
 */
using System.Collections.Generic;

namespace WebHost
{
    public sealed class MatchSetup
    {
        public string Company { get; set; }
        public List<Keyed> CodedNames { get; set; }
        public List<string> GroupNames { get; set; }
    }
}
