// Stands in for the studio's RSG.Base.IO: '*' and '?' file-name patterns, matched by the framework.
using System;
using System.IO.Enumeration;

namespace RSG.Base.IO
{
    public class Wildcard
    {
        private String pattern;

        public Wildcard(String pattern)
        {
            this.pattern = pattern;
        }

        /// <summary>Whole name, case-insensitive, as file names are on Windows.</summary>
        public bool IsMatch(String name)
        {
            return (FileSystemName.MatchesSimpleExpression(pattern, name, true));
        }
    }
}
