/*
 * Stores objects in a Lucene index and queries them back. Objects become documents, and documents
 * become objects, through the aspect maps registered with AspectMapManager. Every instance shares
 * one static analyzer, IndexWriter and directory, opened by the first constructor call. Store,
 * Update, Delete and Reindex only buffer changes in that writer. Flush or ShutDown commits them,
 * and ShutDown also closes the index. The nested AspectInquiry class searches through either a
 * near-real-time reader taken from the writer or a reader of the last commit. It limits results to
 * one type by matching the type prefix that starts each document's key term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Configuration;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Store;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Lucene.Net.Analysis;
using System.IO;
using Orthogonal.Utils;
using Orthogonal.Aspect;
using Lucene.Net.Documents;
using Orthogonal.Infrastructure;
using Newtonsoft.Json;
using Orthogonal.Serializer;
using Orthogonal.Query;
using Lucene.Net.Search;
using System.Linq.Expressions;

namespace Orthogonal
{
    public class AspectsDataStore
    {
        /// <summary>
        /// Static, so these three fields belong to the process rather than to an instance; ShutDown
        /// on any instance closes the writer for all of them.
        /// </summary>
        private static Analyzer analyzer;
        private static IndexWriter _idxWriter;
        private static Lucene.Net.Store.Directory _directory;



        public AspectsDataStore(string IdxPath):this(IdxPath,null)
        {
        }

        /// <summary>
        /// Only the first construction while _directory is null opens the index; later
        /// constructions reuse the open writer and their path arguments have no effect.
        /// </summary>
        public AspectsDataStore(string IdxPath,string stopwordsPath) 
        {
            if (_directory == null)
            {
                // With no stopwords path the analyzer keeps StandardAnalyzer's default stopword
                // set; otherwise the words are read from the given file.
                if (String.IsNullOrEmpty(stopwordsPath))
                     analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
                else
                   analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48, new StreamReader(stopwordsPath));
  
                _directory = FSDirectory.Open(new DirectoryInfo(IdxPath));
                // No field length cap: every token of long fields is kept instead of truncated.
                _idxWriter = new IndexWriter(_directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer));
            }
        }


        /// <summary>
        /// Copies the optional storeEntity and compressData settings from the "Orthogonal" config
        /// section into the global Config flags; any error while reading the section, or a missing
        /// section, leaves both flags unchanged.
        /// </summary>
        public static void LoadConfig()
        {
            NameValueCollection config = null;
            try
            {
                config = ConfigurationManager.GetSection("Orthogonal") as NameValueCollection;
            }
            catch (Exception){}
            if (config == null)
                return;
            // Boolean.Parse accepts only "true" or "false" in any casing, so a value such as "1"
            // throws here.
            if (config["storeEntity"] != null)
                Infrastructure.Config.SERIALIZE_ENTITY = Boolean.Parse(config["storeEntity"]);
            if (config["compressData"] != null)
                Infrastructure.Config.ENTITY_SERIALIZE_COMPRESS_DATA = Boolean.Parse(config["compressData"]);
        }
        /// <summary>
        /// The deletion is buffered and becomes durable only on Flush or ShutDown.
        /// </summary>
        public virtual void ClearIndex()
        {
            _idxWriter.DeleteDocuments(new Lucene.Net.Search.MatchAllDocsQuery());
        }
        /// <summary>
        /// Indexes each object under the primary aspect of T. With AddOnlyDocument false this is an
        /// upsert by key, like Store; with true no prior document is removed, so an object already
        /// indexed gets a second document with the same key. Nothing is committed here.
        /// </summary>
        public void Reindex<T>(bool AddOnlyDocument, List<T> objectList) where T : class
        {
            IAspectMap indexProp = AspectMapManager.GetPrimaryAspectForType<T>();
            IndexReader idxreader = DirectoryReader.Open(_idxWriter, true);
            string key="";
            foreach (T match in objectList)
            {
                key = ObjectConverterUtil.BuildObjectKey<T>(match, indexProp as PrimaryAspectMap<T>);
                // The delete must come before AddDocument: a buffered delete by term also removes
                // matching documents added earlier in the same writer session, which would include
                // the new one.
                if (!AddOnlyDocument)
                {
                    _idxWriter.DeleteDocuments(new Term(Infrastructure.Config.ENTITY_KEY_TERM_NAME, key));
                }
                _idxWriter.AddDocument(ObjectConverterUtil.ObjectToDoc<T>(match, indexProp));
            }
            idxreader.Dispose();
        }

        public void RegisterMap(IAspectMap indexDefinition)
        {
            AspectMapManager.RegisterAspectMap(indexDefinition);
        }
        public void RegisterBinder(IAspectBinder indexDefinition)
        {
            AspectMapManager.RegisterAspectBinder(indexDefinition);
        }
        public void ClearMaps()
        {
            AspectMapManager.ClearMaps();
        }
        /// <summary>
        /// Near-real-time reader that sees buffered, uncommitted adds and deletes, with deletes
        /// applied; the caller owns it and must dispose it.
        /// </summary>
        public IndexReader GetSyncStorageReader()
        {
            return DirectoryReader.Open(_idxWriter, true);
        }
        public IndexSearcher GetSearcher()
        {
            // Read-only searcher over the committed index only; the caller must dispose its reader.
            return new IndexSearcher(DirectoryReader.Open(_directory));
        }

        /// <summary>
        /// Commits every buffered change so that readers opened on the directory, such as
        /// GetSearcher or AspectInquiry(false), can see it.
        /// </summary>
        public void Flush()
        {
            _idxWriter.Commit();
        }
        /// <summary>
        /// Upsert: the document carrying the same key term is deleted and the new document is
        /// added, in that order so the delete cannot hit the new document.
        /// </summary>
        public void Store<T>(T TItem) where T : class
        {
            IAspectMap primaryAspect = AspectMapManager.GetPrimaryAspectForType<T>();
            Document doc = ObjectConverterUtil.ObjectToDoc<T>(TItem, primaryAspect);
            string key = ObjectConverterUtil.BuildObjectKey<T>(TItem, primaryAspect as PrimaryAspectMap<T>);


            _idxWriter.DeleteDocuments(new Term(Infrastructure.Config.ENTITY_KEY_TERM_NAME, key));
            _idxWriter.AddDocument(doc);

            // Commits automatically once more documents than MAX_FLUSH_COUNT are buffered in RAM.
            // For example, with a limit of 1000 the 1001st buffered document triggers a commit.
            if (_idxWriter.NumRamDocs() > Config.MAX_FLUSH_COUNT)
                _idxWriter.Commit();
        }

        public void Update<T>(T TItem) where T : class
        {
            Store<T>(TItem);            
        }



        /// <summary>
        /// Removes the document whose key term matches the object's key, built from T's primary
        /// aspect; the removal is buffered until Flush or ShutDown.
        /// </summary>
        public void Delete<T>(T item) where T : class
        {
            string key = ObjectConverterUtil.BuildObjectKey<T>(item, AspectMapManager.GetPrimaryAspectForType<T>() as PrimaryAspectMap<T>);
            _idxWriter.DeleteDocuments(new Term(Infrastructure.Config.ENTITY_KEY_TERM_NAME, key));
        }
        /// <summary>
        /// ForceMerge(1) merges all segments before closing, which can be slow on a large index.
        /// Clearing the static fields lets the next construction reopen the index.
        /// </summary>
        public void ShutDown()
        {
            if (_idxWriter != null)
            {
                _idxWriter.ForceMerge(1);
                _idxWriter.Dispose();
            }
            _idxWriter = null;

            if (_directory != null)
            {
                _directory.Dispose();
            }
            _directory = null;
        }

        /// <summary>
        /// The outer class does not declare IDisposable, so this must be called explicitly; it
        /// behaves exactly like ShutDown.
        /// </summary>
        public void Dispose()
        {
            ShutDown();
        }



        /// <summary>
        /// Read-side session over the store's static writer or directory, so the store must have
        /// been constructed first. The reader is fixed when the inquiry is created, so later writes
        /// stay invisible until a new inquiry is made.
        /// </summary>
        public class AspectInquiry : IDisposable
        {
            private IndexReader _idxreader;
            private IndexSearcher _idxSearcher;

            #region Constructor


            public AspectInquiry(bool sync=true)
            {
                // sync true reads through the writer and sees uncommitted changes; false opens the
                // last commit on the directory only.
                _idxreader = (sync) ? DirectoryReader.Open(AspectsDataStore._idxWriter, true) : DirectoryReader.Open(AspectsDataStore._directory);
                _idxSearcher = new IndexSearcher(_idxreader);
            }
            #endregion
            #region Get
            /// <summary>
            /// Looks up the document by T's key prefix plus key.ToString() and converts it through
            /// T's primary aspect.
            /// </summary>
            public T GetObject<T>(object key) where T : class
            {
                IAspectMap primaryAspect = AspectMapManager.GetPrimaryAspectForType<T>();
                return ObjectConverterUtil.DocumentToObject<T>(GetDocument<T>(key), primaryAspect);
            }


            /// <summary>
            /// Returns the indexed terms of one property of the object with the given key. It
            /// returns null when no document has that key or when the field has no stored term
            /// vector.
            /// </summary>
            public string[] GetObjectTerms<T>(object key,Expression<Func<T, object>> expression) where T : class
            {
                string expressionName = StaticReflection.GetMemberName<T>(expression);
                ScoreDoc doc = GetScoreDoc<T>( key);
                if (doc == null)
                    return null;
                Terms mt = _idxreader.GetTermVector(doc.Doc, expressionName);
                if (mt == null)
                    return null;
                return mt.GetTerms();
            }
            #endregion


            #region Retrieve

            /// <summary>
            /// A Take of 0 means Config.MAX_RETURNED. The sort expression is reduced to its member
            /// name before the search.
            /// </summary>
            public List<T> Retrieve<T>(IAspectQuery whereClause, out int totalResults, Int32 Skip = 0, Int32 Take = 0, Expression<Func<T, object>> sortProperty = null, SortOrder direction = SortOrder.ASC) where T : class
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;
                return Retrieve<T>(whereClause, out totalResults, Skip, Take, sortProperty == null ? null : StaticReflection.GetMemberName<T>(sortProperty), direction);
            }
            /// <summary>
            /// Runs the type-filtered search, then loads each hit's stored document and converts it
            /// back to T with the primary aspect.
            /// </summary>
            private List<T> Retrieve<T>(IAspectQuery whereClause, out int totalResults, Int32 Skip = 0, Int32 Take = 0, string sortProperty = null, SortOrder direction = SortOrder.ASC) where T : class
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;
                IAspectMap primaryIndexMap = AspectMapManager.GetPrimaryAspectForType<T>();
                IEnumerable<ScoreDoc> scoreDocs = RetrieveScoreDocs<T>(whereClause, out totalResults, Skip, Take, sortProperty, direction);

                List<T> retlist = new List<T>();
                Document doc;
                foreach (ScoreDoc scoreDoc in scoreDocs)
                {
                    doc = _idxSearcher.Doc(scoreDoc.Doc);
                    retlist.Add(ObjectConverterUtil.DocumentToObject<T>(doc, primaryIndexMap));
                }
               

                return retlist;
            }

            /// <summary>
            /// Has no type filter, so hits can be of any indexed type. Each document's type is read
            /// from the document itself, and that type's primary aspect converts it. Results use
            /// relevance order.
            /// </summary>
            public List<object> Retrieve(IAspectQuery whereClause, out int totalResults, Int32 Skip = 0, Int32 Take = 0)
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;
                IEnumerable<ScoreDoc> scoreDocs = RetrieveScoreDocs(whereClause, out totalResults, Skip, Take, null, SortFieldType.STRING);
                List<Object> retlist = new List<object>();
                Document doc;
                Type outputType;
                IAspectMap outputPrimAspect;
                foreach (ScoreDoc scoreDoc in scoreDocs)
                {
                    doc = _idxSearcher.Doc(scoreDoc.Doc);
                    outputType = ObjectConverterUtil.GetDocumentType(doc);
                    outputPrimAspect = AspectMapManager.GetPrimaryAspectForType(outputType);
                    retlist.Add(ObjectConverterUtil.DocumentToObject(outputType,doc, outputPrimAspect));
                }
                return retlist;
            }

            /// <summary>
            /// Returns only the count. The search still collects up to MAX_RETURNED hits, because a
            /// Take of 0 is replaced downstream, but TotalHits reports every match.
            /// </summary>
            public void Count(IAspectQuery whereClause, out int totalResults)
            {
                RetrieveScoreDocs(whereClause, out totalResults, 0, 0, null, SortFieldType.STRING);
            }

            /// <summary>
            /// Same as Count but limited to documents whose key starts with T's prefix.
            /// </summary>
            public void Count<T>(IAspectQuery whereClause, out int totalResults) where T : class
            {
                RetrieveScoreDocs<T>(whereClause, out totalResults, 0, 0, null);
               
            }

            public List<T> RetrieveSimilar<T>(T queryObject, Expression<Func<T, object>> Property, out int totalResults, Int32 Skip = 0, Int32 Take = 0, Expression<Func<T, object>> sortProperty = null) where T : class
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;
                return RetrieveSimilar<T>(queryObject, StaticReflection.GetMemberName<T>(Property), out totalResults, Skip, Take, StaticReflection.GetMemberName<T>(sortProperty));
               
            }

            /// <summary>
            /// Finds objects that share terms with queryObject's indexed property. It first locates
            /// queryObject's own document by key and throws if the key matches more than one
            /// document.
            /// </summary>
            private List<T> RetrieveSimilar<T>(T queryObject, string comparingProperty, out int totalResults, Int32 Skip = 0, Int32 Take = 0, string sortProperty = null) where T : class
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;
                IAspectMap primaryIndexMap = AspectMapManager.GetPrimaryAspectForType<T>();

                string key = ObjectConverterUtil.BuildObjectKey<T>(queryObject, primaryIndexMap as PrimaryAspectMap<T>);

                Lucene.Net.Search.TopDocs queryObjectDoc = _idxSearcher.Search(new TermQuery(new Term(Infrastructure.Config.ENTITY_KEY_TERM_NAME, key)), 1);
                if (queryObjectDoc.TotalHits > 1)
                    throw new ApplicationException("Duplicate object are present for Object " + typeof(T).FullName + " Key " + Infrastructure.Config.ENTITY_KEY_TERM_NAME + ":" + key);

                ScoreDoc scoreDoc = queryObjectDoc.ScoreDocs[0];
                Terms termFreqV = _idxreader.GetTermVector(scoreDoc.Doc, comparingProperty);

                AspectQuery aspectQry = new AspectQuery();
                // Each term in the property's term vector becomes a lowercased optional clause.
                // For example, terms "Red" and "Car" yield should-clauses for "red" and "car", so
                // documents matching more terms score higher.
                for (int i = 0; i < termFreqV.Count; i++)
                {
                    aspectQry.AddClause<T>(comparingProperty, termFreqV.GetTerms()[i].ToLower(), QueryClause.SHOULDBEEQUAL);
                }

                // Excludes queryObject itself by its primary key value, so it never appears among
                // its own similar results.
                System.Reflection.PropertyInfo primKey = (primaryIndexMap as PrimaryAspectMap<T>).PrimaryKeyFieldMap;
                string primKeyName = primKey.Name;
                object primKeyValue = primKey.GetValue(queryObject, null);
                aspectQry.AddClause<T>(primKeyName, primKeyValue, QueryClause.EXCLUDEEQUAL);

                IEnumerable<ScoreDoc> scoreDocs = RetrieveScoreDocs<T>(aspectQry, out totalResults, Skip, Take, sortProperty);
                List<T> retlist = new List<T>();
                Document doc;
                foreach (ScoreDoc scDoc in scoreDocs)
                {
                    doc = _idxSearcher.Doc(scDoc.Doc);
                    retlist.Add(ObjectConverterUtil.DocumentToObject<T>(doc, primaryIndexMap));
                }
                return retlist;
            }
            #endregion


            #region Mutiple
            /// <summary>
            /// Returns the key term of each hit instead of materialising objects, using the first
            /// stored value of the key field.
            /// </summary>
            public List<string> RetrieveKeys<T>(IAspectQuery whereClause, out int totalResult, Int32 Skip = 0, Int32 Take = 0, Expression<Func<T, object>> sortProperty = null, SortOrder direction = SortOrder.ASC) where T : class
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;

                IEnumerable<ScoreDoc> scoreDocs = RetrieveScoreDocs<T>(whereClause, out totalResult, Skip, Take, sortProperty == null ? null : StaticReflection.GetMemberName<T>(sortProperty), direction);

                List<string> retlist = new List<string>();
                Document doc;
                foreach (ScoreDoc scoreDoc in scoreDocs)
                {
                    doc = _idxSearcher.Doc(scoreDoc.Doc);
                    retlist.Add(doc.GetValues(Infrastructure.Config.ENTITY_KEY_TERM_NAME)[0]);
                }
                return retlist;
            }

            #endregion

            private Document GetDocument<T>(object key) where T : class
            {
                ScoreDoc sdoc = GetScoreDoc<T>(key);
                if (sdoc == null)
                    return null;
                return _idxSearcher.Doc(sdoc.Doc);
            }
            /// <summary>
            /// The key term is T's document key prefix followed by key.ToString(). For example, key
            /// 42 becomes the prefix plus "42". The method returns the single best hit, or null
            /// when nothing matches.
            /// </summary>
            private ScoreDoc GetScoreDoc<T>(object key) where T : class
            {
                string ki= ObjectConverterUtil.DocumentObjectKeyPrefix<T>()  + key.ToString();
                TopDocs docs= _idxSearcher.Search(new TermQuery(new Term(Infrastructure.Config.ENTITY_KEY_TERM_NAME,ki)),1);
                if (docs.ScoreDocs.Length == 0)
                    return null;
                return docs.ScoreDocs[0];
            }

            /// <summary>
            /// Builds a filter from a wildcard on T's key prefix so that only documents of type T
            /// match. It resolves the sort field type from the CLR type of the named property of T.
            /// </summary>
            private IEnumerable<ScoreDoc> RetrieveScoreDocs<T>(IAspectQuery whereClause, out int totalResult, Int32 Skip = 0, Int32 Take = 0, string sortProperty = null, SortOrder direction= SortOrder.ASC) where T : class
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;
                Lucene.Net.Search.Filter FilterTypeQry = new Lucene.Net.Search.QueryWrapperFilter(new Lucene.Net.Search.WildcardQuery(new Lucene.Net.Index.Term(Infrastructure.Config.ENTITY_KEY_TERM_NAME, ObjectConverterUtil.DocumentObjectKeyPrefix<T>() + "*")));

                SortFieldType sortPropertyType = SortFieldType.STRING;
                if (sortProperty != null)
                    sortPropertyType = ObjectConverterUtil.GetSortPropertyType(typeof(T).GetProperty(sortProperty).PropertyType);
                return RetrieveScoreDocs(whereClause, out totalResult, Skip, Take,sortProperty,sortPropertyType,direction,FilterTypeQry);
            
            }

            /// <summary>
            /// Lucene has no offset, so the top Skip+Take hits are collected and the first Skip are
            /// dropped in memory. For example, Skip 20 and Take 10 fetch 30 hits and return hits
            /// 21–30. The default Sort() orders by relevance, and DESC reverses the sort field.
            /// </summary>
            private IEnumerable<ScoreDoc> RetrieveScoreDocs(IAspectQuery whereClause, out int totalResult, Int32 Skip = 0, Int32 Take = 0, string sortProperty = null, SortFieldType sortPropertyType = SortFieldType.STRING, SortOrder direction = SortOrder.ASC, Lucene.Net.Search.Filter FilterTypeQry=null)
            {
                if (Take == 0)
                    Take = Config.MAX_RETURNED;

                Lucene.Net.Search.Sort srt = new Sort();
                if (sortProperty != null)
                {
                    SortField sf = new SortField(sortProperty, sortPropertyType, direction == SortOrder.DESC);
                    srt = new Sort(sf);
                }

                TopDocs mDocs = _idxSearcher.Search(whereClause.GetQuery(), FilterTypeQry, Skip > 0 ? Skip + Take : Take, srt);

                // TotalHits counts every match of the query and filter, regardless of Skip and
                // Take.
                totalResult = mDocs.TotalHits;
                IEnumerable<Lucene.Net.Search.ScoreDoc> scoreDocs = mDocs.ScoreDocs.Skip(Skip).Take(Take);

                return scoreDocs;
            }

            /// <summary>
            /// Disposes only the reader this inquiry opened; the shared writer and directory stay
            /// open.
            /// </summary>
            public void Dispose()
            {
                _idxreader.Dispose();
            }
        }
    }
}
