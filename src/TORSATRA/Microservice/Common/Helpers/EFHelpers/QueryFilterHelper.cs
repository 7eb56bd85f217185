/*
 * Adds a query filter to an entity while keeping any filter already set, joining the two with AND,
 * because a plain HasQueryFilter call replaces the existing filter.
 */
namespace TORSATRA.Microservice.Common.Helpers.EFHelpers
{
    using System.Linq.Expressions;
    
    using Microsoft.EntityFrameworkCore.Metadata.Builders;
    using Microsoft.EntityFrameworkCore.Query;

    public static class QueryFilterHelper
    {
        public static void AddQueryFilter<T>(this EntityTypeBuilder<T> entityTypeBuilder, Expression<Func<T, bool>> expression) where T : class, new()
        {
            ParameterExpression parameterType = Expression.Parameter(entityTypeBuilder.Metadata.ClrType);
            // Both bodies are rebound to one new parameter, so the combined body refers only to
            // the parameter that the final lambda declares.
            Expression expressionFilter = ReplacingExpressionVisitor.Replace(expression.Parameters.Single(), parameterType, expression.Body);

            LambdaExpression? currentFilter = entityTypeBuilder.Metadata.GetQueryFilter();

            if (currentFilter != null)
            {
                Expression currentExpressionFilter = ReplacingExpressionVisitor.Replace(currentFilter.Parameters.Single(), parameterType, currentFilter.Body);
                
                // The existing filter comes first, e.g. x => x.IsActive then x => !x.Deleted gives
                // x => x.IsActive && !x.Deleted.
                expressionFilter = Expression.AndAlso(currentExpressionFilter, expressionFilter);
            }

            LambdaExpression lambdaExpression = Expression.Lambda(expressionFilter, parameterType);

            entityTypeBuilder.HasQueryFilter(lambdaExpression);
        }
    }
}
