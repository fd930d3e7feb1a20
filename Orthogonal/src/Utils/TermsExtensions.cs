using System.Collections.Generic;
using Lucene.Net.Index;

namespace Orthogonal.Utils
{
    public static class TermsExtensions
    {
        /// <summary>
        /// The terms of a term vector, in index order.
        /// </summary>
        public static string[] GetTerms(this Terms terms)
        {
            List<string> list = new List<string>();
            TermsEnum termsEnum = terms.GetEnumerator();
            while (termsEnum.MoveNext())
                list.Add(termsEnum.Term.Utf8ToString());
            return list.ToArray();
        }
    }
}
