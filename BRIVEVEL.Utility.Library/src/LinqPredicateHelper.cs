/*
 * Builds predicate expression trees by joining two lambdas into one, so conditions can be added
 * step by step and a LINQ provider can still translate them. True and False are neutral starting
 * points for And and Or chains. Compose uses ParameterRebinder so the second lambda refers to the
 * first lambda's parameters.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace BRIVEVEL.Utility.Library
{
    public static class LinqPredicateHelper
    {
        public static Expression<Func<T, bool>> True<T>()
        {
            return f => true;
        }

        public static Expression<Func<T, bool>> False<T>()
        {
            return f => false;
        }

        public static Expression<T> Compose<T>(this Expression<T> first, Expression<T> second, Func<Expression, Expression, Expression> merge)
        {
            // Parameters are paired by position. The second lambda's parameter objects become the
            // keys and the first lambda's become the replacements.
            var map = first.Parameters.Select((f, i) => new { f, s = second.Parameters[i] }).ToDictionary(p => p.s, p => p.f);

            var secondBody = ParameterRebinder.ReplaceParameters(map, second.Body);

            return Expression.Lambda<T>(merge(first.Body, secondBody), first.Parameters);
        }
        /// <summary>
        /// 扩充bool 类型条件表达式
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            if (first == null)
                return second;
            // On bool operands, Expression.And evaluates both sides without short-circuiting.
            // Example: True<T>().And(x => x.A > 1) yields f => true And f.A > 1.
            return first.Compose(second, Expression.And);
        }

        /// <summary>
        /// 扩充bool 类型条件表达式
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            if (first == null)
                return second;
            return first.Compose(second, Expression.Or);
        }
    }
}
