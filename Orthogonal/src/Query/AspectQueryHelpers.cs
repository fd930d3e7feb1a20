/*
 * Adds Lucene clauses to a BooleanQuery in the same form that ObjectConverterUtil.AddFields gave
 * the indexed values, finding each property's AspectFieldMap by name. A term clause on a numeric
 * field becomes a one-point numeric range. Other values are turned into invariant-culture text and
 * lowercased unless the field is Exact. Range clauses use a numeric range on Indexable fields and
 * a string range otherwise.
 */
using System;
using System.Globalization;
using System.Linq;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Orthogonal.Aspect;
using Orthogonal.Aspect.Enums;

namespace Orthogonal.Query
{
    /// <summary>
    /// Builds each clause as the field map of its property says the value was indexed.
    /// </summary>
    public static class AspectQueryHelpers
    {
        public static void addMatchAllQuery(BooleanQuery qry, Occur occur)
        {
            qry.Add(new MatchAllDocsQuery(), occur);
        }

        public static void addTermQuery<T>(string termName, object SearchValue, BooleanQuery qry, Occur occur)
        {
            AspectFieldMap fieldMap = GetFieldMap<T>(termName);
            // A value of 20 on an Indexable double property becomes NewDoubleRange(name, 20, 20,
            // true, true), which matches exactly 20.
            if (fieldMap.IndexHandling == FieldIndexHandling.Indexable && !(SearchValue is string))
            {
                qry.Add(NumericQuery(fieldMap, SearchValue, SearchValue, true), occur);
                return;
            }
            string text = Convert.ToString(SearchValue, CultureInfo.InvariantCulture);
            // Keyword values were indexed lowercased, so the search text is lowered the same way:
            // "CUSTOMER 1" is searched as "customer 1". Exact values keep their case.
            if (fieldMap.IndexHandling != FieldIndexHandling.Exact)
                text = text.ToLowerInvariant();
            qry.Add(new TermQuery(new Term(termName, text)), occur);
        }

        /// <summary>
        /// limitInclude applies to both ends at once; the string range compares the
        /// invariant-culture text of the limits without lowercasing.
        /// </summary>
        public static void addRangeTermQuery<T>(string termName, object SearchValueStart, object SearchValueStop, BooleanQuery qry, Occur occur, bool limitInclude)
        {
            AspectFieldMap fieldMap = GetFieldMap<T>(termName);
            if (fieldMap.IndexHandling == FieldIndexHandling.Indexable)
                qry.Add(NumericQuery(fieldMap, SearchValueStart, SearchValueStop, limitInclude), occur);
            else
                qry.Add(TermRangeQuery.NewStringRange(termName, Convert.ToString(SearchValueStart, CultureInfo.InvariantCulture), Convert.ToString(SearchValueStop, CultureInfo.InvariantCulture), limitInclude, limitInclude), occur);
        }

        internal static AspectFieldMap GetFieldMap<T>(string propertyName)
        {
            // T names either an aspect map class, which is looked up among the aspect maps, or a
            // stored type, which is looked up among the primary maps. For example,
            // addTermQuery<Invoice> uses the primary map registered for Invoice.
            IAspectMap _map = typeof(IAspectMap).IsAssignableFrom(typeof(T)) ? AspectMapManager.GetAspectMap<T>() : AspectMapManager.GetPrimaryAspectForType<T>();
            // SingleOrDefault throws if a map lists the same property twice; a property that is
            // not mapped gives null and the ApplicationException below.
            AspectFieldMap fieldMap = _map.AspectFieldMaps.SingleOrDefault(x => x.propertyInfo.Name == propertyName);
            if (fieldMap == null)
                throw new ApplicationException("No field map for " + propertyName);
            return fieldMap;
        }

        private static Lucene.Net.Search.Query NumericQuery(AspectFieldMap fieldMap, object start, object stop, bool limitInclude)
        {
            string name = fieldMap.propertyInfo.Name;
            Type type = fieldMap.propertyInfo.PropertyType;
            // The range type follows the declared property type, not the type of the arguments, so
            // both limits are converted to it. Any property that is not int, long or float falls
            // through to a double range.
            if (type == typeof(int))
                return NumericRangeQuery.NewInt32Range(name, Convert.ToInt32(start), Convert.ToInt32(stop), limitInclude, limitInclude);
            if (type == typeof(long))
                return NumericRangeQuery.NewInt64Range(name, Convert.ToInt64(start), Convert.ToInt64(stop), limitInclude, limitInclude);
            if (type == typeof(float))
                return NumericRangeQuery.NewSingleRange(name, Convert.ToSingle(start), Convert.ToSingle(stop), limitInclude, limitInclude);
            return NumericRangeQuery.NewDoubleRange(name, Convert.ToDouble(start), Convert.ToDouble(stop), limitInclude, limitInclude);
        }
    }
}
