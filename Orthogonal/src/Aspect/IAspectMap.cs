using System.Collections.Generic;
using System.Reflection;
using Orthogonal.Aspect.Enums;

namespace Orthogonal.Aspect
{
    public interface IAspectMap
    {
        List<AspectFieldMap> AspectFieldMaps { get; }
    }

    /// <summary>
    /// One mapped property; it is indexed under the property's bare name.
    /// </summary>
    public class AspectFieldMap
    {
        public PropertyInfo propertyInfo { get; set; }
        public FieldIndexHandling IndexHandling { get; set; }
        public FieldStoreHandling StoreHandling { get; set; }
        public FieldUseVector UseVector { get; set; }
    }
}
