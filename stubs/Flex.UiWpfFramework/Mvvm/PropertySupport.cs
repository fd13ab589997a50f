// Stands in for Flex.UiWpfFramework's PropertySupport: the property name from a () => Property expression.
using System;
using System.Linq.Expressions;

namespace Flex.UiWpfFramework.Mvvm
{
    public static class PropertySupport
    {
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression?.Body is MemberExpression member)
                return member.Member.Name;
            throw new ArgumentException("The expression is not a property access", nameof(propertyExpression));
        }
    }
}
