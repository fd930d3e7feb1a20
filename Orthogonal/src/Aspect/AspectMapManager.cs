/*
 * Keeps process-wide registries of maps and binders in static collections, so every store and
 * query helper in the process sees the same registrations. Primary maps are keyed by the type they
 * store, other aspect maps by their own class, and binders are kept in registration order and
 * filtered by subject type. ClearMaps empties all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Orthogonal.Aspect
{
    /// <summary>
    /// The static registry of maps and binders, shared by every store.
    /// </summary>
    public static class AspectMapManager
    {
        private static Dictionary<Type, IAspectMap> _primaryMaps = new Dictionary<Type, IAspectMap>();
        private static Dictionary<Type, IAspectMap> _aspectMaps = new Dictionary<Type, IAspectMap>();
        private static List<IAspectBinder> _binders = new List<IAspectBinder>();

        /// <summary>
        /// A PrimaryAspectMap is registered for its stored type, any other map for its own type.
        /// </summary>
        public static void RegisterAspectMap(IAspectMap map)
        {
            // Walks up the base-type chain, so a map that derives from PrimaryAspectMap<X> through
            // an intermediate class is still keyed by X.
            for (Type type = map.GetType(); type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(PrimaryAspectMap<>))
                {
                    // The indexer assigns rather than adds, so registering a second map for the
                    // same key replaces the first instead of throwing.
                    _primaryMaps[type.GetGenericArguments()[0]] = map;
                    return;
                }
            }
            _aspectMaps[map.GetType()] = map;
        }

        public static void RegisterAspectBinder(IAspectBinder binder)
        {
            // Binders are not deduplicated: one registered twice runs twice for each document
            // ObjectToDoc builds.
            _binders.Add(binder);
        }

        public static void ClearMaps()
        {
            _primaryMaps.Clear();
            _aspectMaps.Clear();
            _binders.Clear();
        }

        public static IAspectMap GetPrimaryAspectForType<T>()
        {
            return GetPrimaryAspectForType(typeof(T));
        }

        public static IAspectMap GetPrimaryAspectForType(Type type)
        {
            IAspectMap map;
            // TryGetValue leaves map null on a miss, so an unregistered type gives null rather
            // than an exception.
            _primaryMaps.TryGetValue(type, out map);
            return map;
        }

        public static IAspectMap GetAspectMap<T>()
        {
            return GetAspectMap(typeof(T));
        }

        internal static IAspectMap GetAspectMap(Type type)
        {
            IAspectMap map;
            _aspectMaps.TryGetValue(type, out map);
            return map;
        }

        internal static IEnumerable<IAspectBinder> GetAspectBinders(Type subjectType)
        {
            return _binders.Where(x => x.SubjectType == subjectType);
        }
    }
}
