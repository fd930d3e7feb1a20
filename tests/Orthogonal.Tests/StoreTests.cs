/*
 * Exercises the write side of the store: replacing, updating and deleting by key, clearing the
 * index and the maps, reindexing, flushing and reopening, config-driven serialization of whole
 * objects, and stopword filtering. CountInvoices opens a short-lived inquiry with the given sync
 * flag and counts all invoices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Orthogonal.Infrastructure;
using Orthogonal.Query;
using OrthogonalSimpleApp.Aspects;
using OrthogonalSimpleApp.Models;
using Xunit;

namespace Orthogonal.Tests
{
    public class StoreTests : StoreTestBase
    {
        private static int CountInvoices(bool sync = true)
        {
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry(sync))
            {
                int tot;
                ins.Count<Invoice>(new AspectQuery().AddMatchAllClause(), out tot);
                return tot;
            }
        }

        [Fact]
        public void StoreReplacesUpdateReplacesDeleteRemovesAndKeysDoNotCollideAcrossTypes()
        {
            Invoice invoice = NewInvoice("1", "Customer 1", 10);
            Store.Store(invoice);
            // Storing the same invoice twice leaves one document, as the count of 1 below checks;
            // Update then replaces that document.
            Store.Store(invoice);
            invoice.CustomerName = "Customer 2";
            Store.Update(invoice);
            // Article 1 and Invoice "1" have different key prefixes, so storing the article leaves
            // the invoice in place.
            Store.Store(new Article { Id = 1, Rank = 7 });
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry())
            {
                Assert.Equal("Customer 2", ins.GetObject<Invoice>("1").CustomerName);
                Assert.Equal(7, ins.GetObject<Article>(1).Rank);
                // An unknown key gives null rather than throwing.
                Assert.Null(ins.GetObject<Invoice>("2"));
            }
            Assert.Equal(1, CountInvoices());

            // Delete removes only the invoice; the article with the same key value stays.
            Store.Delete(invoice);
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry())
            {
                Assert.Null(ins.GetObject<Invoice>("1"));
                Assert.NotNull(ins.GetObject<Article>(1));
            }
        }

        [Fact]
        public void ClearIndexEmptiesTheIndexKeepingTheWriterLockAndClearMapsForgetsTheBinder()
        {
            Store.Store(NewInvoice("1", "Customer 1", 10));
            Store.ClearIndex();
            Assert.Equal(0, CountInvoices());
            // The index is still locked after ClearIndex, so a writer still holds it even though
            // every document is gone.
            using (Lucene.Net.Store.Directory directory = Lucene.Net.Store.FSDirectory.Open(IdxPath))
                Assert.True(Lucene.Net.Index.IndexWriter.IsLocked(directory));

            // The maps are registered again without the binder, so new invoices get no ItemPrice
            // fields: a range from 0 to 100 finds nothing even though the invoice is counted.
            Store.ClearMaps();
            Store.RegisterMap(new InvoicePrimaryAspect());
            Store.RegisterMap(new InvoiceMaxValItem());
            Store.Store(NewInvoice("1", "Customer 1", 10));
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry())
            {
                int tot;
                ins.Count<Invoice>(new AspectQuery().AddRangeClause<InvoiceMaxValItem>(x => x.ItemPrice, 0d, 100d, true, QueryClause.MUST), out tot);
                Assert.Equal(0, tot);
            }
            Assert.Equal(1, CountInvoices());
        }

        [Fact]
        public void ReindexReplacesOrAddsAndRetrieveSimilarRefusesDuplicates()
        {
            Invoice invoice = NewInvoice("1", "Customer 1", 10);
            Store.Store(invoice);
            Store.Store(NewInvoice("2", "Customer 1", 10));
            invoice.CustomerName = "Customer 2";
            // Reindex(false) replaces the existing invoice 1 and keeps two invoices; Reindex(true)
            // below adds another copy, giving three.
            Store.Reindex(false, new List<Invoice> { invoice });
            Assert.Equal(2, CountInvoices());
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry())
                Assert.Equal("Customer 2", ins.GetObject<Invoice>("1").CustomerName);

            Store.Reindex(true, new List<Invoice> { invoice });
            Assert.Equal(3, CountInvoices());
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry())
            {
                int tot;
                // With two documents for key 1, the test expects RetrieveSimilar to refuse with
                // ApplicationException.
                Assert.Throws<ApplicationException>(() => ins.RetrieveSimilar<Invoice>(invoice, x => x.CustomerName, out tot));
            }
        }

        [Fact]
        public void FlushedAndShutDownIndexIsFoundAgainAndInquiriesSeeWhatTheyShould()
        {
            Store.Store(NewInvoice("1", "Customer 1", 10));
            // Only the flushed first invoice is seen by the non-sync inquiry and by GetSearcher's
            // reader; the sync inquiry and GetSyncStorageReader see both invoices.
            Store.Flush();
            Store.Store(NewInvoice("2", "Customer 1", 10));
            Assert.Equal(1, CountInvoices(false));
            Assert.Equal(2, CountInvoices(true));
            using (Lucene.Net.Index.IndexReader reader = Store.GetSearcher().IndexReader)
                Assert.Equal(1, reader.NumDocs);
            using (Lucene.Net.Index.IndexReader reader = Store.GetSyncStorageReader())
                Assert.Equal(2, reader.NumDocs);

            // After ShutDown, a new store on the same folder sees both invoices without sync, so
            // ShutDown wrote the pending invoice.
            Store.ShutDown();
            Store = new AspectsDataStore(IdxPath);
            Assert.Equal(2, CountInvoices(false));
        }

        [Fact]
        public void LoadConfigDecidesWhetherTheWholeObjectIsKept()
        {
            string configPath = Path.Combine(IdxPath, "test.config");
            // Points the application config at a file in the index folder, so ConfigurationManager
            // reads the Orthogonal section from that file.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configPath);
            // Each setting closes storeEntity's value and adds a compressData entry. The three
            // runs store invoice 0 compressed, invoice 1 as plain JSON and invoice 2 from its
            // mapped fields only.
            string[] settings = { "true\" /><add key=\"compressData\" value=\"true", "true\" /><add key=\"compressData\" value=\"false", "false" };
            for (int i = 0; i < settings.Length; i++)
            {
                File.WriteAllText(configPath, "<configuration><configSections><section name=\"Orthogonal\" type=\"System.Configuration.NameValueSectionHandler\" /></configSections>"
                    + "<Orthogonal><add key=\"storeEntity\" value=\"" + settings[i] + "\" /></Orthogonal></configuration>");
                // RefreshSection drops the cached section, so LoadConfig reads the file just
                // written.
                System.Configuration.ConfigurationManager.RefreshSection("Orthogonal");
                AspectsDataStore.LoadConfig();
                Store.Store(NewInvoice(i.ToString(), "Customer 1", 10));
            }
            // The last setting leaves both flags false, and the base class constructor resets them
            // again for the next test.
            Assert.False(Config.SERIALIZE_ENTITY);
            Assert.False(Config.ENTITY_SERIALIZE_COMPRESS_DATA);

            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry())
            {
                int tot;
                List<Invoice> found = ins.Retrieve<Invoice>(new AspectQuery().AddMatchAllClause(), out tot, 0, 0, x => x.InvoiceNumber);
                // Invoices 0 and 1 come back whole from the serialized entity, including items and
                // unmapped properties, whichever form they were stored in.
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(10d, found[i].items[1].Qty);
                    Assert.Equal("NOT IN ASPECT", found[i].NotInPrimaryAspect);
                    Assert.Equal("general notes for invoice dated 01/01/2013", ins.GetObject<Invoice>(i.ToString()).Notes);
                }
                // Invoice 2 was rebuilt from its stored mapped fields, so CustomerName is set but
                // Notes and items stay null.
                Invoice mapped = ins.GetObject<Invoice>("2");
                Assert.Equal("Customer 1", mapped.CustomerName);
                Assert.Null(mapped.Notes);
                Assert.Null(mapped.items);
            }
        }

        [Fact]
        public void StopwordsAreNotIndexedInTokenizedFields()
        {
            // The store is shut down and reopened with a stopwords file, so that "dated" and
            // "invoice" are dropped from tokenized fields.
            Store.ShutDown();
            // CreateDirectory makes sure the folder exists before the file is written into it, and
            // does nothing if the folder is already there.
            Directory.CreateDirectory(IdxPath);
            string stopwordsPath = Path.Combine(IdxPath, "stopwords.txt");
            File.WriteAllText(stopwordsPath, "dated\ninvoice\n");
            Store = new AspectsDataStore(IdxPath, stopwordsPath);
            Store.Store(NewInvoice("1", "Customer 1", 10));
            using (AspectsDataStore.AspectInquiry ins = new AspectsDataStore.AspectInquiry())
            {
                int tot;
                // "dated" appears in Notes but was dropped as a stopword, while "general" was
                // indexed and is found.
                ins.Count<Invoice>(new AspectQuery().AddClause<Invoice>(x => x.Notes, "dated", QueryClause.MUST), out tot);
                Assert.Equal(0, tot);
                ins.Count<Invoice>(new AspectQuery().AddClause<Invoice>(x => x.Notes, "general", QueryClause.MUST), out tot);
                Assert.Equal(1, tot);
            }
        }
    }
}
