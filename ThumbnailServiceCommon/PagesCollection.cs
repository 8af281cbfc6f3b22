/*
 * Parses a page selection such as "1,3-5" into an ordered list of page numbers, writes it back as
 * comma-separated text, and compares instances by that list. An empty list stands for every page:
 * Parse returns one for null, blank or "all" input, and ToString prints it as "ALL". With the
 * constructor private, instances come from Parse or from data contract deserialization of the
 * "List" member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ThumbnailServiceCommon
{
    [DataContract(Name = "PagesCollection", Namespace = "http://www.pelriria.com")]
    public class PagesCollection
    {
        [DataMember(Name = "List")]
        readonly List<uint> m_pages = new List<uint>();

        PagesCollection()
        {
        }

        public static PagesCollection Parse(string src)
        {
            PagesCollection collection = new PagesCollection();

            if(String.IsNullOrEmpty(src) 
                || String.IsNullOrEmpty(src.Trim()) 
                || src.Equals("all", StringComparison.OrdinalIgnoreCase))
                return collection;

            // Commas and spaces both separate entries, and repeated separators leave no empty
            // entries, so "1, 2" gives two entries.
            string[] parts = src.Split(new []{',',' '}, StringSplitOptions.RemoveEmptyEntries);


            foreach (string part in parts)
            {
                // Empty pieces are dropped, so "-5" or "5-" counts as the single page 5 and "1--3"
                // as a range, while "1-2-3" or a lone "-" throws FormatException.
                string[] range = part.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                if(range.Length == 1)
                {
                    collection.m_pages.Add(uint.Parse(range[0]));
                }
                else if(range.Length == 2)
                {
                    uint first = uint.Parse(range[0]);
                    uint end = uint.Parse(range[1]);
                    // A reversed range is reordered, so "5-3" adds 3, 4 and 5.
                    uint iterationStart = first < end ? first : end;
                    uint iterationEnd = first >= end ? first : end;

                    // Equality is tested before the increment, so an end of uint.MaxValue stops
                    // without wrapping; duplicates across entries are kept in input order.
                    while(true)
                    {
                        collection.m_pages.Add(iterationStart);
                        if(iterationStart == iterationEnd)
                            break;
                        iterationStart++;
                    }
                }
                else
                {
                    throw new FormatException();
                }
            }

            return collection;
        }

        public override string ToString()
        {
            if (m_pages.Count == 0)
                return "ALL";

            string result = "";
            string separator = "";

            foreach (uint page in m_pages)
            {
                result += separator + page;
                separator = ",";
            }

            return result;
        }

        public override bool Equals(object obj)
        {
            PagesCollection collection = obj as PagesCollection;

            if(collection == null)
                return false;

            if (collection.m_pages.Count != m_pages.Count)
                return false;

            // Pages are compared position by position, so "1,2" and "2,1" are not equal.
            return !m_pages.Where((t, i) => collection.m_pages[i] != t).Any();
        }

        public override int GetHashCode()
        {
            // Hashing the text keeps equal collections on equal hash codes.
            return ToString().GetHashCode();
        }
    }
}
