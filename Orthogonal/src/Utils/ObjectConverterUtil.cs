/*
 * Converts between objects and Lucene documents using the registered aspect maps. ObjectToDoc
 * writes a key field, the assembly-qualified type name, the fields of the primary map and of every
 * aspect a binder derives for that type, and optionally the serialized object. DocumentToObject
 * reverses this: it prefers the serialized object and otherwise rebuilds the object from stored
 * field values. GetDocumentType reads the type name back for untyped reads, and
 * GetSortPropertyType chooses the Lucene sort type for a property.
 */
using System;
using System.Globalization;
using Lucene.Net.Documents;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Orthogonal.Aspect;
using Orthogonal.Aspect.Enums;
using Orthogonal.Infrastructure;
using Orthogonal.Serializer;

namespace Orthogonal.Utils
{
    /// <summary>
    /// Turns objects into index documents and back, as their aspect maps say.
    /// </summary>
    public static class ObjectConverterUtil
    {
        /// <summary>
        /// These are the names of the reserved fields for the type name and the serialized object;
        /// a mapped property with either name would share that field.
        /// </summary>
        private const string TYPE_TERM_NAME = "_type";
        private const string ENTITY_TERM_NAME = "_entity";

        public static string DocumentObjectKeyPrefix<T>()
        {
            // The type's full name keeps keys of different types apart: an Invoice numbered "1"
            // and an Article with Id 1 get different keys.
            return typeof(T).FullName + ":";
        }

        public static string BuildObjectKey<T>(T item, PrimaryAspectMap<T> map)
        {
            // The key value is the first Exact property of the primary map, turned into text by
            // concatenation; Article Id 1 gives "Orthogonal.Tests.Article:1".
            return DocumentObjectKeyPrefix<T>() + map.PrimaryKeyFieldMap.GetValue(item, null);
        }

        /// <summary>
        /// The document holds the key, the object's type, the fields of its primary map, the
        /// fields of each aspect that a binder derives from it, and, with SERIALIZE_ENTITY, the
        /// whole object.
        /// </summary>
        public static Document ObjectToDoc<T>(T item, IAspectMap map)
        {
            Document doc = new Document();
            // The map is cast with as, so a map that is not a PrimaryAspectMap<T> arrives as null.
            // The key goes into a StringField, which indexes it as one stored term, so the whole
            // key can be looked up with a single term.
            doc.Add(new StringField(Config.ENTITY_KEY_TERM_NAME, BuildObjectKey<T>(item, map as PrimaryAspectMap<T>), Field.Store.YES));
            doc.Add(new StoredField(TYPE_TERM_NAME, typeof(T).AssemblyQualifiedName));
            AddFields(doc, item, map);
            // Only binders registered for exactly typeof(T) are used; a binder registered for a
            // base type is not picked up. Each derived aspect's fields go into the same document,
            // so queries on aspect fields match the stored object.
            foreach (IAspectBinder binder in AspectMapManager.GetAspectBinders(typeof(T)))
            {
                object aspect = binder.Bind(item);
                // The aspect's map is looked up by the aspect's runtime class among the
                // non-primary maps.
                AddFields(doc, aspect, AspectMapManager.GetAspectMap(aspect.GetType()));
            }
            // Compression applies only when SERIALIZE_ENTITY is also on. The compressed form is a
            // binary stored field and the plain form a string stored field, which lets
            // DocumentToObject tell them apart.
            if (Config.SERIALIZE_ENTITY && Config.ENTITY_SERIALIZE_COMPRESS_DATA)
                doc.Add(new StoredField(ENTITY_TERM_NAME, EntitySerializer.SerializeCompressed(item)));
            else if (Config.SERIALIZE_ENTITY)
                doc.Add(new StoredField(ENTITY_TERM_NAME, EntitySerializer.Serialize(item)));
            return doc;
        }

        private static void AddFields(Document doc, object item, IAspectMap map)
        {
            foreach (AspectFieldMap fieldMap in map.AspectFieldMaps)
            {
                object value = fieldMap.propertyInfo.GetValue(item, null);
                // A null property adds no field, so on reading it keeps the new object's default.
                if (value == null)
                    continue;
                string name = fieldMap.propertyInfo.Name;
                bool stored = fieldMap.StoreHandling == FieldStoreHandling.YES;
                // Numeric values get a numeric field for range queries and numeric sorting; they
                // skip the text path, so term vectors are never stored for them.
                if (fieldMap.IndexHandling == FieldIndexHandling.Indexable)
                {
                    doc.Add(NumericField(name, value, stored ? Field.Store.YES : Field.Store.NO));
                    continue;
                }
                // The stored value is kept as given, apart from the indexed one.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (stored)
                    doc.Add(new StoredField(name, text));
                // Exact is indexed untokenized and without norms, Keyword untokenized but
                // lowercased below, and Tokenized goes through the analyzer. StoreTermVectors
                // keeps a term vector that can be read back for the field.
                FieldType fieldType = new FieldType
                {
                    IsIndexed = true,
                    IsTokenized = fieldMap.IndexHandling == FieldIndexHandling.Tokenized,
                    OmitNorms = fieldMap.IndexHandling == FieldIndexHandling.Exact,
                    StoreTermVectors = fieldMap.UseVector == FieldUseVector.YES
                };
                // A Keyword value "Customer 1" is indexed as the single term "customer 1", while
                // an Exact "Customer 1" keeps its case.
                doc.Add(new Field(name, fieldMap.IndexHandling == FieldIndexHandling.Keyword ? text.ToLowerInvariant() : text, fieldType));
            }
        }

        private static Field NumericField(string name, object value, Field.Store store)
        {
            // This checks the boxed runtime type. Other numeric types, such as short or decimal,
            // are converted to a double field.
            if (value is int)
                return new Int32Field(name, (int)value, store);
            if (value is long)
                return new Int64Field(name, (long)value, store);
            if (value is float)
                return new SingleField(name, (float)value, store);
            return new DoubleField(name, Convert.ToDouble(value, CultureInfo.InvariantCulture), store);
        }

        public static T DocumentToObject<T>(Document doc, IAspectMap map)
        {
            return (T)DocumentToObject(typeof(T), doc, map);
        }

        /// <summary>
        /// Gives the stored entity where the document holds one, else a new object with the
        /// stored mapped properties set.
        /// </summary>
        public static object DocumentToObject(Type type, Document doc, IAspectMap map)
        {
            if (doc == null)
                return null;
            // A binary value under the entity field means compressed JSON, a string value means
            // plain JSON, and neither means the object is rebuilt from its mapped fields.
            BytesRef compressed = doc.GetBinaryValue(ENTITY_TERM_NAME);
            if (compressed != null)
                return EntitySerializer.DeserializeCompressed(compressed.Bytes, compressed.Offset, compressed.Length, type);
            string entity = doc.Get(ENTITY_TERM_NAME);
            if (entity != null)
                return EntitySerializer.Deserialize(entity, type);
            // Rebuilding needs a parameterless constructor. Only stored mapped properties come
            // back; unstored and unmapped ones stay at their defaults.
            object item = Activator.CreateInstance(type);
            foreach (AspectFieldMap fieldMap in map.AspectFieldMaps)
            {
                // Numeric stored values are formatted with the invariant culture, which matches
                // the culture ChangeType uses to parse them back.
                string value = doc.Get(fieldMap.propertyInfo.Name, CultureInfo.InvariantCulture);
                if (value != null)
                    fieldMap.propertyInfo.SetValue(item, Convert.ChangeType(value, fieldMap.propertyInfo.PropertyType, CultureInfo.InvariantCulture), null);
            }
            return item;
        }

        public static Type GetDocumentType(Document doc)
        {
            // Resolves the assembly-qualified name that ObjectToDoc stored in the type field.
            return Type.GetType(doc.Get(TYPE_TERM_NAME));
        }

        public static SortFieldType GetSortPropertyType(Type propertyType)
        {
            // Only these four exact numeric types sort as numbers; any other type, including
            // nullable ones, sorts as a string.
            if (propertyType == typeof(int))
                return SortFieldType.INT32;
            if (propertyType == typeof(long))
                return SortFieldType.INT64;
            if (propertyType == typeof(float))
                return SortFieldType.SINGLE;
            if (propertyType == typeof(double))
                return SortFieldType.DOUBLE;
            return SortFieldType.STRING;
        }
    }
}
