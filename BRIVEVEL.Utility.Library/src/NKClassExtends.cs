/*
 * Adds reflection-based helpers: copying an object property by property into a fresh instance, and
 * ordering an IQueryable by a property named at runtime.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

namespace BRIVEVEL.Utility.Library
{
    public static class NKClassExtends
    {
        public static T DeepCloneObject<T>(this T t) where T : class
        {
            // T needs a public parameterless constructor. Only public properties are copied, not
            // fields. A property whose read, conversion or assignment throws keeps the value the
            // new instance started with.
            T tmod = Activator.CreateInstance<T>();
            System.Type realT = tmod.GetType();
            PropertyInfo[] pyinfos = realT.GetProperties();
            foreach (var pro in pyinfos)
            {
                try
                {
                    if (pro.PropertyType.IsGenericType && pro.PropertyType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                    {
                        // Convert.ChangeType cannot target Nullable<> itself, so the value is
                        // converted to the underlying type before it is assigned.
                        NullableConverter nullableConverter = new NullableConverter(pro.PropertyType);
                        pro.SetValue(tmod, Convert.ChangeType(pro.GetValue(t, null), nullableConverter.UnderlyingType), null);
                    }
                    else
                    {
                        pro.SetValue(tmod, Convert.ChangeType(pro.GetValue(t, null), pro.PropertyType), null);
                    }

                }
                catch (Exception)
                {
                }
            }
            return tmod;
        }

        public static IQueryable<TSource> MyOrderBy<TSource>(this IQueryable<TSource> source, string property, bool descending = false) where TSource : class
        {
            var parameter = Expression.Parameter(typeof(TSource), "c");
            var propertyInfo = typeof(TSource).GetProperty(property);
            // Builds c => c.Property and hands it, quoted, to Queryable.OrderBy or
            // OrderByDescending. For example, source.MyOrderBy("Name", true) acts as
            // source.OrderByDescending(c => c.Name). The name is matched case-sensitively, and an
            // unknown name leaves propertyInfo null and fails here.
            var orderByExp = Expression.Lambda(Expression.MakeMemberAccess(parameter, propertyInfo), parameter);
            var methodName = descending ? "OrderByDescending" : "OrderBy";
            var resultExp = Expression.Call(typeof(Queryable), methodName, new Type[] { typeof(TSource), propertyInfo.PropertyType },
                 source.Expression, Expression.Quote(orderByExp));
            return source.Provider.CreateQuery<TSource>(resultExp);
        }

    }
}
