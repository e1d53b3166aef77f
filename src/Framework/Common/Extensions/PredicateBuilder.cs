/*
 * Combines expression-tree predicates into one lambda that query providers such as Entity
 * Framework Core can translate. True and False are neutral starting points for And chains and Or
 * chains.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

namespace GALREVAN.Framework.Common.Extensions
{
    public static class PredicateBuilder
    {
        public static Expression<Func<T, bool>> True<T>()
        {
            return x => true;
        }

        public static Expression<Func<T, bool>> False<T>()
        {
            return x => false;
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            return Join(left, right, Expression.AndAlso);
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            return Join(left, right, Expression.OrElse);
        }

        private static Expression<Func<T, bool>> Join<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right, Func<Expression, Expression, BinaryExpression> join)
        {
            // Rewrites the right lambda's parameter to the left one's, so the merged body has a
            // single bound parameter; x => x.A and y => y.B become x => x.A && x.B.
            var body = ReplacingExpressionVisitor.Replace(right.Parameters[0], left.Parameters[0], right.Body);
            return Expression.Lambda<Func<T, bool>>(join(left.Body, body), left.Parameters);
        }
    }
}
