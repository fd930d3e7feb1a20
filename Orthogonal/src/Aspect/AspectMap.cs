using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Orthogonal.Aspect.Enums;
using Orthogonal.Utils;

namespace Orthogonal.Aspect
{
    /// <summary>
    /// Maps the properties of T that are indexed beside an object; for an aspect, T is the aspect
    /// class itself.
    /// </summary>
    public abstract class AspectMap<T> : IAspectMap
    {
        private List<AspectFieldMap> _aspectFieldMaps = new List<AspectFieldMap>();

        public List<AspectFieldMap> AspectFieldMaps
        {
            get { return _aspectFieldMaps; }
        }

        public void AddAspectFieldMap(Expression<Func<T, object>> expression, FieldIndexHandling indexHandling, FieldStoreHandling storeHandling, FieldUseVector useVector)
        {
            _aspectFieldMaps.Add(new AspectFieldMap
            {
                propertyInfo = typeof(T).GetProperty(expression.GetMemberName()),
                IndexHandling = indexHandling,
                StoreHandling = storeHandling,
                UseVector = useVector
            });
        }
    }

    /// <summary>
    /// The map of the stored type T; its first Exact field is the primary key.
    /// </summary>
    public abstract class PrimaryAspectMap<T> : AspectMap<T>
    {
        public PropertyInfo PrimaryKeyFieldMap
        {
            get { return AspectFieldMaps.First(x => x.IndexHandling == FieldIndexHandling.Exact).propertyInfo; }
        }
    }
}
