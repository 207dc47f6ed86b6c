// Replacement for the maker's OTH.Common.O2: OfName gives the name of the property picked by a lambda,
// used as the column name of the matching table field.
using System;
using System.Linq.Expressions;

namespace OTH.Common
{
    public static class O2
    {
        /// <summary>Example: thuchi.OfName(x => x.solanin) gives "solanin".</summary>
        public static string OfName<T>(this T obj, Expression<Func<T, object>> member)
        {
            Expression body = member.Body;
            if (body is UnaryExpression) body = ((UnaryExpression)body).Operand;
            MemberExpression me = body as MemberExpression;
            if (me == null) throw new ArgumentException("OfName needs a property or field access, such as x => x.Name.");
            return me.Member.Name;
        }
    }
}
