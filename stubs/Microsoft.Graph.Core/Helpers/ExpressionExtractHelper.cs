// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>
    /// Turns <c>x =&gt; x.Subject</c> or <c>x =&gt; new { x.Subject, x.From }</c> into the JSON names
    /// for <c>\$select</c>/<c>\$expand</c> (<c>subject,from</c>).
    /// </summary>
    public static class ExpressionExtractHelper
    {
        public static string ExtractMembers<T>(Expression<Func<T, object>> expression, out string error)
        {
            error = null;
            if (expression == null)
            {
                error = "The expression is null.";
                return null;
            }

            var body = expression.Body;
            if (body is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
            {
                body = unary.Operand;
            }

            var names = new List<string>();
            switch (body)
            {
                case MemberExpression member when member.Expression == expression.Parameters[0]:
                    names.Add(JsonName(member.Member));
                    break;
                case NewExpression newExpression:
                    foreach (var argument in newExpression.Arguments)
                    {
                        var argumentBody = argument is UnaryExpression u ? u.Operand : argument;
                        if (argumentBody is MemberExpression m && m.Expression == expression.Parameters[0])
                        {
                            names.Add(JsonName(m.Member));
                        }
                        else
                        {
                            error = $"Anonymous type in lambda expression may only be initialized with direct members of type {typeof(T).Name}";
                            return null;
                        }
                    }

                    break;
                default:
                    error = $"Lambda expression must be a member of type {typeof(T).Name} or an anonymous type made of its members";
                    return null;
            }

            return string.Join(",", names);
        }

        private static string JsonName(MemberInfo member)
        {
            var name = member.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name;
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            return char.ToLowerInvariant(member.Name[0]) + member.Name.Substring(1);
        }
    }
}
