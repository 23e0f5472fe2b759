/*
 * Rewrites an expression tree so that chosen parameter objects are replaced by others, which
 * LinqPredicateHelper.Compose needs when it merges two lambdas.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace BRIVEVEL.Utility.Library
{
    public class ParameterRebinder : ExpressionVisitor
    {
        readonly Dictionary<ParameterExpression, ParameterExpression> map;
        public ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map)
        {
            this.map = map ?? new Dictionary<ParameterExpression, ParameterExpression>();
        }
        public static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression exp)
        {
            return new ParameterRebinder(map).Visit(exp);
        }
        protected override Expression VisitParameter(ParameterExpression p)
        {
            ParameterExpression replacement;
            // The lookup is by reference. A parameter not in the map is left as it is, and with a
            // null map every parameter is.
            if (map.TryGetValue(p, out replacement))
                p = replacement;
            return base.VisitParameter(p);
        }
    }
}
