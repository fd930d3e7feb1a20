/*
 * Gives each test its own index folder under the temp path and a store opened on it. Whole-object
 * serialization is turned off, and the program's invoice maps and binder are registered along with
 * an article map. Dispose shuts the store down and deletes the folder. Test parallelization is
 * disabled for the assembly because the maps, binders and Config values are static and shared by
 * every store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Orthogonal;
using Orthogonal.Aspect;
using Orthogonal.Aspect.Enums;
using Orthogonal.Infrastructure;
using OrthogonalSimpleApp.Aspects;
using OrthogonalSimpleApp.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Orthogonal.Tests
{
    /// <summary>
    /// A second stored type, with a numeric property to sort on and a tag to find similar ones by.
    /// </summary>
    public class Article
    {
        public int Id { get; set; }
        public int Rank { get; set; }
        public string Tag { get; set; }
    }

    public class ArticleMap : PrimaryAspectMap<Article>
    {
        public ArticleMap()
        {
            // Id is the first Exact field, so it becomes the primary key. Rank is numeric, for
            // ranges and numeric sorting. Tag is a lowercased keyword with a term vector, but it
            // is not stored.
            AddAspectFieldMap(x => x.Id, FieldIndexHandling.Exact, FieldStoreHandling.YES, FieldUseVector.NO);
            AddAspectFieldMap(x => x.Rank, FieldIndexHandling.Indexable, FieldStoreHandling.YES, FieldUseVector.NO);
            AddAspectFieldMap(x => x.Tag, FieldIndexHandling.Keyword, FieldStoreHandling.NO, FieldUseVector.YES);
        }
    }

    /// <summary>
    /// Opens the store on a new folder with the program's maps and binder, as Program does.
    /// </summary>
    public abstract class StoreTestBase : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps each test instance on its own index.
        /// </summary>
        protected readonly string IdxPath = Path.Combine(Path.GetTempPath(), "orthogonal-" + Guid.NewGuid());
        protected AspectsDataStore Store;

        protected StoreTestBase()
        {
            // These statics are reset because the LoadConfig test changes them, and the changes
            // would otherwise carry into later tests.
            Config.SERIALIZE_ENTITY = false;
            Config.ENTITY_SERIALIZE_COMPRESS_DATA = false;
            Store = new AspectsDataStore(IdxPath);
            // Maps and binders are static, so they are cleared first; otherwise an earlier test's
            // binder would stay registered and run twice.
            Store.ClearMaps();
            Store.RegisterMap(new InvoicePrimaryAspect());
            Store.RegisterMap(new InvoiceMaxValItem());
            Store.RegisterBinder(new InvoiceMaxValItemPriceAspectBinder());
            Store.RegisterMap(new ArticleMap());
        }

        protected static Invoice NewInvoice(string number, string customer, double maxQty)
        {
            return new Invoice
            {
                InvoiceNumber = number,
                CustomerName = customer,
                Notes = "general notes for invoice dated 01/01/2013",
                NotInPrimaryAspect = "NOT IN ASPECT",
                items = new List<InvoiceItem>
                {
                    new InvoiceItem { item = new Item { ArticleId = 1, Description = "Article 1" }, Qty = 1.5 },
                    new InvoiceItem { item = new Item { ArticleId = 2, Description = "Article 2" }, Qty = maxQty }
                }
            };
        }

        public virtual void Dispose()
        {
            Store.ShutDown();
            Directory.Delete(IdxPath, true);
        }
    }
}
