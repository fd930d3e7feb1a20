using System;
using System.Collections.Generic;
using System.Linq;
using Orthogonal;
using OrthogonalSimpleApp.Models;
using OrthogonalSimpleApp.Aspects;
using Orthogonal.Query;
using Orthogonal.Aspect;
using System.Diagnostics;
using System.Configuration;

namespace OrthogonalSimpleApp
{
    class Program
    {
        
        /// <summary>
        /// Registration must come before ClearIndex and Store, so that each stored invoice is
        /// handled by both maps and the binder.
        /// </summary>
        static void Main(string[] args)
        {
            // get the path value
            AspectsDataStore dStore = new AspectsDataStore(ConfigurationManager.AppSettings["ORTHOGONALIDXPATH"]);

            // register atleast 1 aspect map
            dStore.RegisterMap(new InvoicePrimaryAspect());

            // register another aspect
            dStore.RegisterMap(new InvoiceMaxValItem());

            dStore.RegisterBinder(new InvoiceMaxValItemPriceAspectBinder());

            //clear all index
            dStore.ClearIndex();

            Stopwatch w = new Stopwatch();
            
            // The loop writes upto invoices: with start 1 and upto 2000, they are numbered 1 to
            // 2000.
            int start = 1;
            int upto = 2000;
            w.Start();
            for (int i =start; i < start+upto; i++)
            {
                Item a = new Item { ArticleId = 1, Description = "Article 1" };
                Item b = new Item { ArticleId = 2, Description = "Article 2" };
                Invoice o = new Invoice
                {
                    InvoiceNumber = i.ToString(),
                    CustomerName = "Customer 1",
                    Notes = "general notes for invoice dated 01/01/2013",
                    NotInPrimaryAspect = "NOT IN ASPECT"
                };
                // Every invoice gets two items with Qty 10.2 and 30.2, so the binder derives 30.2
                // for each one.
                o.items=new List<InvoiceItem>();
                o.items.Add(new InvoiceItem { item = a, Qty = 10.2});
                o.items.Add(new InvoiceItem { item=b, Qty=30.2});

                dStore.Store(o);
            }
            w.Stop();
            Console.WriteLine("Write Async "+upto+" items in "+w.Elapsed);

            // inquire from the primary 
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry(true))
            {
                // count total objects and for the invoice items
                int tot = 0;
                // The first count has no type, the second is limited to Invoice; the two totals
                // can differ.
                ins.Count(new AspectQuery().AddMatchAllClause(), out tot);
                Console.WriteLine("Indexed " + tot + " total");

                ins.Count<Invoice>(new AspectQuery().AddMatchAllClause<Invoice>(),out tot);
                Console.WriteLine("Indexed " + tot + " total ");
            }
            
            
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry(true))
            {
                int mTotRec = 0;
                AspectQuery qry = new AspectQuery();
                // get all the invoice for customer 1 with 'dated' term in notes describing which year it should be dated
                qry.AddClause<Invoice>(x => x.CustomerName, "Customer 1", QueryClause.MUST);
                // SHOULD only affects ranking, so the MUST clause on CustomerName alone decides
                // which invoices match.
                qry.AddClause<Invoice>(x => x.Notes, "dated", QueryClause.SHOULD);
                w.Reset();
                w.Start();
                var resultset = ins.Retrieve<Invoice>(qry,out mTotRec);
                w.Stop();
                Console.WriteLine("Query executed " + resultset.Count() + " items in " + w.Elapsed);
           }
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry(true))
            {
                int mTotRec = 0;
                AspectQuery qry = new AspectQuery();
                // get all the invoice where the MAXQTY for the invoice items has Qty between 5 and 40
                // this is one way to query an aspect
                qry.AddRangeClause<InvoiceMaxValItem>(x => x.ItemPrice, 5d, 40d, true, QueryClause.MUST);
                w.Reset();
                w.Start();
                var resultset = ins.Retrieve<Invoice>(qry, out mTotRec);
                w.Stop();
                Console.WriteLine("Query executed " + resultset.Count() + " items in " + w.Elapsed);
            }

            

            // Flush runs before ShutDown so that pending writes are persisted.
            dStore.Flush();
            dStore.ShutDown();
           
            Console.ReadKey();
        }
    }
}
