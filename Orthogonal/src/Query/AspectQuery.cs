/*
 * Builds a Lucene BooleanQuery through chained calls. Each Add method appends a term, range or
 * match-all subquery to one query held by the instance, turning QueryClause into Lucene's Occur,
 * and returns the same object. The expression overloads read a member name from the lambda and
 * pass it to the string overloads. GetQuery hands out that same query object.
 */
using System.Linq;
using System.Linq.Expressions;
using Orthogonal.Aspect;
using Orthogonal.Utils;
using Lucene.Net.Documents;
using Lucene.Net.Search;
using Lucene.Net;
using System;

namespace Orthogonal.Query
{
    public class AspectQuery : IAspectQuery
    {
        /// <summary>
        /// This is the single query that every method adds to, and it is never reset, so an
        /// instance keeps gathering clauses.
        /// </summary>
        BooleanQuery qry = new BooleanQuery();

        public AspectQuery AddClause<TAspect>
            (Expression<Func<TAspect, object>> expression, object SearchValue, QueryClause clause) where TAspect: class
        {
            return AddClause<TAspect>(expression.GetMemberName(), SearchValue, clause);
        }

        public AspectQuery AddMatchAllClause()
        {
            AspectQueryHelpers.addMatchAllQuery( qry, Occur.MUST);
            return this;
        }

        public AspectQuery AddMatchAllClause<T>()
        {
            AspectQueryHelpers.addMatchAllQuery( qry, Occur.MUST);
            return this;
        }

        public AspectQuery AddClause<T>(string termName, object SearchValue, QueryClause clause)
        {
            // Any clause other than EXCLUDEEQUAL or SHOULDBEEQUAL becomes a required (MUST)
            // clause.
            Occur occur = Occur.MUST;
            if (clause == QueryClause.EXCLUDEEQUAL) occur = Occur.MUST_NOT;
            if (clause == QueryClause.SHOULDBEEQUAL) occur = Occur.SHOULD;

            AspectQueryHelpers.addTermQuery<T>(termName, SearchValue, qry, occur);
            return this;
        }

        public AspectQuery AddRangeClause<TAspect>(Expression<Func<TAspect, object>> expression, object SearchValueStart, object SearchValueStop, bool limitInclude, QueryClause clause)
        {
            return AddRangeClause<TAspect>(expression.GetMemberName(), SearchValueStart, SearchValueStop, limitInclude, clause);
        }

        public AspectQuery AddRangeClause<T>(string propertyName, object SearchValueStart, object SearchValueStop, bool limitInclude, QueryClause clause)
        {
            var aspectFieldMap = AspectQueryHelpers.GetFieldMap<T>(propertyName);

            // Both bounds must be assignable to the property's type, so an int property with a
            // long start value throws here. A null bound fails earlier, at GetType.
            if (!aspectFieldMap.propertyInfo.PropertyType.IsAssignableFrom(SearchValueStart.GetType()) ||
                !aspectFieldMap.propertyInfo.PropertyType.IsAssignableFrom(SearchValueStop.GetType()))
                throw new ApplicationException("Search criterias for " + propertyName + "must be of the same type " + propertyName);


            Occur occur = Occur.MUST;
            if (clause == QueryClause.SHOULDBEEQUAL) occur = Occur.SHOULD;
            if (clause == QueryClause.EXCLUDEEQUAL) occur = Occur.MUST_NOT;

            AspectQueryHelpers.addRangeTermQuery<T>(propertyName, SearchValueStart, SearchValueStop, qry, occur, limitInclude);

            return this;
        }

        public void MergeQuery(IAspectQuery qryToMerge)
        {
            // The other query is nested whole as one required subclause, so its own clauses and
            // their Occur values are kept inside it.
            qry.Add(qryToMerge.GetQuery(),Occur.MUST);
        }
        
        public Lucene.Net.Search.Query GetQuery()
        {
            return qry;
        }
    }
}
