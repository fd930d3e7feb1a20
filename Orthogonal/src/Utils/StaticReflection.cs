using System;
using System.Linq.Expressions;

namespace Orthogonal.Utils
{
    public static class StaticReflection
    {
        /// <summary>
        /// The name of the member in x => x.Member; a value-type member comes boxed in a Convert.
        /// A null expression gives null.
        /// </summary>
        public static string GetMemberName<T>(this Expression<Func<T, object>> expression)
        {
            if (expression == null)
                return null;
            Expression body = expression.Body;
            if (body is UnaryExpression)
                body = ((UnaryExpression)body).Operand;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
