/*
 * Turns a stored subject into a derived aspect object. A subclass sets bindmap, and Bind creates a
 * fresh TAspect, lets bindmap fill it from the subject and returns it as object.
 */
using System;

namespace Orthogonal.Aspect
{
    public interface IAspectBinder
    {
        Type SubjectType { get; }
        object Bind(object subject);
    }

    /// <summary>
    /// Derives a new TAspect from each stored TSubject; bindmap fills it.
    /// </summary>
    public abstract class AspectMapBinder<TSubject, TAspect> : IAspectBinder where TAspect : new()
    {
        protected Action<TSubject, TAspect> bindmap;

        public Type SubjectType
        {
            get { return typeof(TSubject); }
        }

        public object Bind(object subject)
        {
            TAspect aspect = new TAspect();
            bindmap((TSubject)subject, aspect);
            return aspect;
        }
    }
}
