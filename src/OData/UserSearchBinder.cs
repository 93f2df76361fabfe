/*
 * Turns a parsed OData $search expression into a LINQ predicate over the entity type being
 * queried. Operator nodes are bound recursively, so a search such as alice AND NOT bob becomes x
 * => match(alice) && !match(bob). Each plain term becomes a type-specific lambda that tests
 * several text fields with Contains. Types other than the three listed, and node kinds other than
 * operators and terms, end in NotImplementedException.
 */
using Administration.Data.Models.Structure.Listing;
using Microsoft.AspNetCore.OData.Query.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.OData.UriParser;
using System.Linq.Expressions;

namespace Administration.Data.OData
{
    public class UserSearchBinder : ISearchBinder
    {
        public Expression BindSearch(SearchClause searchClause, QueryBinderContext context)
        {
            // AND, OR and NOT join the lambdas bound for their operands, over the left one's parameter.
            switch (searchClause.Expression)
            {
                case BinaryOperatorNode binary:
                    var left = (LambdaExpression)BindSearch(new SearchClause(binary.Left), context);
                    var right = (LambdaExpression)BindSearch(new SearchClause(binary.Right), context);
                    // Each operand lambda has its own parameter. Rewriting the right body to use
                    // the left parameter lets both bodies sit in one lambda, which would otherwise
                    // refer to an unbound parameter.
                    var rightBody = ReplacingExpressionVisitor.Replace(right.Parameters[0], left.Parameters[0], right.Body);
                    // Any binary operator kind other than And is built as OrElse.
                    return Expression.Lambda(binary.OperatorKind == BinaryOperatorKind.And ? Expression.AndAlso(left.Body, rightBody) : Expression.OrElse(left.Body, rightBody), left.Parameters);
                case UnaryOperatorNode unary:
                    var operand = (LambdaExpression)BindSearch(new SearchClause(unary.Operand), context);
                    // Every unary node is bound as the negation of its operand, whatever its
                    // operator kind.
                    return Expression.Lambda(Expression.Not(operand.Body), operand.Parameters);
            }
            if (searchClause.Expression is SearchTermNode searchTermNode)
            {
                // The match is on the CLR type's simple name, not on the type itself.
                switch (context.ElementClrType.Name)
                {
                    case nameof(ListUser):
                        // First and last names are joined with a space, so a term like "Ann Lee"
                        // can match across both fields. The nullable fields are null-checked
                        // before Contains, and a user also matches when any custom property value
                        // contains the term.
                        return (Expression<Func<ListUser, bool>>)(p => (p.FirstName + " " + p.LastName).Contains(searchTermNode.Text) || p.Reference != null && p.Reference.Contains(searchTermNode.Text) || p.Email != null && p.Email.Contains(searchTermNode.Text) || p.DisplayName != null && p.DisplayName.Contains(searchTermNode.Text) || p.CustomProperties.Any(c => c.PropertyValue != null && c.PropertyValue.Contains(searchTermNode.Text)));
                    case nameof(ListOrganisation):
                        return (Expression<Func<ListOrganisation, bool>>)(p => p.Name.Contains(searchTermNode.Text) || p.Reference != null && p.Reference.Contains(searchTermNode.Text) || p.CustomProperties.Any(c => c.PropertyValue != null && c.PropertyValue.Contains(searchTermNode.Text)));
                    case nameof(ListGroup):
                        return (Expression<Func<ListGroup, bool>>)(p => p.Name.Contains(searchTermNode.Text) || p.Reference != null && p.Reference.Contains(searchTermNode.Text) || p.CustomProperties.Any(c => c.PropertyValue != null && c.PropertyValue.Contains(searchTermNode.Text)));
                    default:
                        break;
                }
            }
            throw new NotImplementedException();
        }
    }
}
