/*
 * Runs the end-to-end flow over a freshly cleared index of 2000 invoices. It counts all documents
 * and then only invoices, and retrieves by customer and by ItemPrice range. Both retrieves match
 * all 2000 invoices, yet the returned list holds Config.MAX_RETURNED items while tot still reports
 * the full match count.
 */
using System.Linq;
using Orthogonal.Infrastructure;
using Orthogonal.Query;
using OrthogonalSimpleApp.Aspects;
using OrthogonalSimpleApp.Models;
using Xunit;

namespace Orthogonal.Tests
{
    public class ProgramFlowTests : StoreTestBase
    {
        [Fact]
        public void ProgramFlowStoresCountsAndQueriesTheInvoices()
        {
            Store.ClearIndex();
            for (int i = 1; i <= 2000; i++)
                Store.Store(NewInvoice(i.ToString(), "Customer 1", 30.2));

            // true is the same sync flag that StoreTests passes in CountInvoices, where it lets a
            // count include stores that have not been flushed.
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry(true))
            {
                int tot;
                ins.Count(new AspectQuery().AddMatchAllClause(), out tot);
                Assert.Equal(2000, tot);
                ins.Count<Invoice>(new AspectQuery().AddMatchAllClause<Invoice>(), out tot);
                Assert.Equal(2000, tot);

                AspectQuery qry = new AspectQuery();
                qry.AddClause<Invoice>(x => x.CustomerName, "Customer 1", QueryClause.MUST);
                qry.AddClause<Invoice>(x => x.Notes, "dated", QueryClause.SHOULD);
                Assert.Equal(Config.MAX_RETURNED, ins.Retrieve<Invoice>(qry, out tot).Count());
                Assert.Equal(2000, tot);

                qry = new AspectQuery().AddRangeClause<InvoiceMaxValItem>(x => x.ItemPrice, 5d, 40d, true, QueryClause.MUST);
                Assert.Equal(Config.MAX_RETURNED, ins.Retrieve<Invoice>(qry, out tot).Count());
                // Every invoice has an ItemPrice of 30.2, so a range starting at 30.3 matches
                // none.
                qry = new AspectQuery().AddRangeClause<InvoiceMaxValItem>(x => x.ItemPrice, 30.3d, 40d, true, QueryClause.MUST);
                Assert.Empty(ins.Retrieve<Invoice>(qry, out tot));
            }
        }
    }
}
