/*
 * Checks the query side of the store against a fixed index of three invoices and three articles
 * written by the constructor. The tests cover term and range clauses, paging and sorting, counts
 * across types, the similar-object search, term vectors and key ordering. Numbers reduces a
 * query's invoice results, sorted by InvoiceNumber, to their numbers, and ItemPrice builds a MUST
 * range clause on the aspect's ItemPrice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orthogonal.Query;
using OrthogonalSimpleApp.Aspects;
using OrthogonalSimpleApp.Models;
using Xunit;

namespace Orthogonal.Tests
{
    public class InquiryTests : StoreTestBase
    {
        private readonly AspectsDataStore.AspectInquiry ins;

        public InquiryTests()
        {
            // The last argument, 10, 20 or 30, is what the ItemPrice assertions look for: a price
            // of 20 finds invoice 2. Invoices 1 and 2 belong to "Customer 1".
            Store.Store(NewInvoice("1", "Customer 1", 10));
            Store.Store(NewInvoice("2", "Customer 1", 20));
            Store.Store(NewInvoice("3", "Customer 2", 30));
            // Ranks 10, 2 and 30 do not follow Id order, so a sort by Rank is visible in the
            // results; all three articles share Tag "a".
            Store.Store(new Article { Id = 1, Rank = 10, Tag = "a" });
            Store.Store(new Article { Id = 2, Rank = 2, Tag = "a" });
            Store.Store(new Article { Id = 3, Rank = 30, Tag = "a" });
            ins = new AspectsDataStore.AspectInquiry();
        }

        private string[] Numbers(AspectQuery qry)
        {
            int tot;
            return ins.Retrieve<Invoice>(qry, out tot, 0, 0, x => x.InvoiceNumber).Select(x => x.InvoiceNumber).ToArray();
        }

        private AspectQuery ItemPrice(double start, double stop, bool limitInclude)
        {
            return new AspectQuery().AddRangeClause<InvoiceMaxValItem>(x => x.ItemPrice, start, stop, limitInclude, QueryClause.MUST);
        }

        [Fact]
        public void ClausesFollowHowEachFieldIsIndexed()
        {
            // Searching in upper case still finds both Customer 1 invoices, because the clause
            // text is lowercased before the term is built.
            Assert.Equal(new[] { "1", "2" }, Numbers(new AspectQuery().AddClause<Invoice>(x => x.CustomerName, "CUSTOMER 1", QueryClause.MUST)));
            // A SHOULD clause that matches nothing leaves the MUST hits in place.
            Assert.Equal(new[] { "1", "2" }, Numbers(new AspectQuery().AddClause<Invoice>(x => x.CustomerName, "customer 1", QueryClause.MUST)
                .AddClause<Invoice>(x => x.Notes, "missing", QueryClause.SHOULD)));
            // Match-all supplies the set that EXCLUDEEQUAL removes from, leaving only invoice 3.
            Assert.Equal(new[] { "3" }, Numbers(new AspectQuery().AddMatchAllClause().AddClause<Invoice>(x => x.CustomerName, "Customer 1", QueryClause.EXCLUDEEQUAL)));
            Assert.Equal(new[] { "2" }, Numbers(new AspectQuery().AddClause<Invoice>(x => x.Notes, "DATED", QueryClause.MUST)
                .AddClause<Invoice>(x => x.InvoiceNumber, "2", QueryClause.MUST)));
            // An int 20 on the numeric ItemPrice becomes a range from 20 to 20, so only invoice 2
            // matches.
            Assert.Equal(new[] { "2" }, Numbers(new AspectQuery().AddClause<InvoiceMaxValItem>(x => x.ItemPrice, 20, QueryClause.MUST)));
        }

        [Fact]
        public void RangesIncludeOrExcludeTheirLimitsAndMergeAndRefuseOtherTypes()
        {
            // With the limits included, prices 10, 20 and 30 all match; with them excluded, only
            // 20 lies inside.
            Assert.Equal(new[] { "1", "2", "3" }, Numbers(ItemPrice(10, 30, true)));
            Assert.Equal(new[] { "2" }, Numbers(ItemPrice(10, 30, false)));
            // The test expects an int start mixed with a double stop to throw.
            Assert.Throws<ApplicationException>(() => new AspectQuery().AddRangeClause<InvoiceMaxValItem>(x => x.ItemPrice, 10, 30d, true, QueryClause.MUST));

            AspectQuery qry = new AspectQuery().AddClause<Invoice>(x => x.CustomerName, "Customer 1", QueryClause.MUST);
            // The merged clauses intersect: Customer 1 gives invoices 1 and 2, prices 15 to 40
            // give invoices 2 and 3, and only invoice 2 is in both.
            qry.MergeQuery(ItemPrice(15, 40, true));
            Assert.Equal(new[] { "2" }, Numbers(qry));
        }

        [Fact]
        public void SkipTakeAndSortGiveThePageAndTotalCountsEveryMatch()
        {
            int tot;
            // Sorted descending, the numbers run 3, 2, 1; skipping one and taking one gives "2",
            // while tot still counts all three matches.
            List<Invoice> page = ins.Retrieve<Invoice>(new AspectQuery().AddMatchAllClause(), out tot, 1, 1, x => x.InvoiceNumber, SortOrder.DESC);
            Assert.Equal(3, tot);
            Assert.Equal("2", page.Single().InvoiceNumber);
            // Rank sorts as a number: ranks 10, 2 and 30 ascend as 2, 10, 30, and taking two keeps
            // 2 and 10.
            List<Article> articles = ins.Retrieve<Article>(new AspectQuery().AddMatchAllClause(), out tot, 0, 2, x => x.Rank);
            Assert.Equal(new[] { 2, 10 }, articles.Select(x => x.Rank));
        }

        [Fact]
        public void CountsAndUntypedRetrieveSeeEveryType()
        {
            int tot;
            // The untyped count sees all six documents, while the typed count below sees only the
            // three articles.
            ins.Count(new AspectQuery().AddMatchAllClause(), out tot);
            Assert.Equal(6, tot);
            ins.Count<Article>(new AspectQuery().AddMatchAllClause(), out tot);
            Assert.Equal(3, tot);
            List<object> all = ins.Retrieve(new AspectQuery().AddMatchAllClause(), out tot);
            // These filters show that each object came back with its own type and its mapped
            // values filled in.
            Assert.Equal(3, all.OfType<Invoice>().Count(x => x.CustomerName != null));
            Assert.Equal(3, all.OfType<Article>().Count(x => x.Rank > 0));
        }

        [Fact]
        public void RetrieveSimilarGivesTheOtherObjectsSharingATermSortedByType()
        {
            int tot;
            // The probe invoice 1 is left out, so of the two Customer 1 invoices only invoice 2
            // comes back.
            List<Invoice> similar = ins.RetrieveSimilar<Invoice>(NewInvoice("1", "Customer 1", 10), x => x.CustomerName, out tot);
            Assert.Equal("2", similar.Single().InvoiceNumber);
            // The probe carries only Id 3, yet the articles tagged "a" are found, so the test
            // expects the tag to come from the stored article; the results are sorted by Rank.
            List<Article> articles = ins.RetrieveSimilar<Article>(new Article { Id = 3 }, x => x.Tag, out tot, 0, 0, x => x.Rank);
            Assert.Equal(new[] { 2, 10 }, articles.Select(x => x.Rank));
        }

        [Fact]
        public void GetObjectTermsGivesTheTermVectorOrNull()
        {
            // A single term, "customer 1", shows that CustomerName holds the whole lowered value
            // as one term. An unknown key, or the Notes field, gives null.
            Assert.Equal(new[] { "customer 1" }, ins.GetObjectTerms<Invoice>("1", x => x.CustomerName));
            Assert.Null(ins.GetObjectTerms<Invoice>("9", x => x.CustomerName));
            Assert.Null(ins.GetObjectTerms<Invoice>("1", x => x.Notes));
        }

        [Fact]
        public void RetrieveKeysSortsANumericPropertyAsANumber()
        {
            int tot;
            string prefix = Orthogonal.Utils.ObjectConverterUtil.DocumentObjectKeyPrefix<Article>();
            // Ids 1, 2 and 3 have ranks 10, 2 and 30. Ascending Rank gives keys 2, 1, 3 and
            // descending gives 3, 1, 2; a string sort would give 1, 2, 3.
            Assert.Equal(new[] { prefix + "2", prefix + "1", prefix + "3" }, ins.RetrieveKeys<Article>(new AspectQuery().AddMatchAllClause(), out tot, 0, 0, x => x.Rank));
            Assert.Equal(new[] { prefix + "3", prefix + "1", prefix + "2" }, ins.RetrieveKeys<Article>(new AspectQuery().AddMatchAllClause(), out tot, 0, 0, x => x.Rank, SortOrder.DESC));
        }

        public override void Dispose()
        {
            // The inquiry is disposed before the base class shuts the store down and deletes its
            // folder.
            ins.Dispose();
            base.Dispose();
        }
    }
}
