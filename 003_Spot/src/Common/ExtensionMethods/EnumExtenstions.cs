/*
 * Returns an enum's members as raw underlying-type values, sorted by their EnumOrderAttribute.
 */
using Spot.Common.Enums;
using System;
using System.Linq;
using System.Reflection;

namespace Spot.Common.ExtensionMethods
{
    public static class EnumExtenstions
    {
        public static Array GetWithOrder(this Enum enumVal)
        {
            return enumVal.GetType().GetWithOrder();
        }

        public static Array GetWithOrder(this Type type)
        {
            if (!type.IsEnum)
            {
                throw new ArgumentException("Type must be an enum");
            }

            // GetFields also returns the enum's non-static backing field, and the IsStatic filter
            // drops it. Each value is converted to the underlying type, so the array holds
            // numbers, not enum values. A field without the attribute sorts as 0, and OrderBy is
            // stable, so ties keep GetFields order. Example: A[EnumOrder(2)], B (no attribute),
            // C[EnumOrder(1)] gives B, C, A.
            return type
                .GetFields()
                .Where(field => field.IsStatic)
                .Select(field => new { field, attribute = field.GetCustomAttribute<EnumOrderAttribute>() })
                .Select(fieldInfo => new
                {
                    enumItem = Convert.ChangeType(fieldInfo.field.GetValue(null), Enum.GetUnderlyingType(type)),
                    order = fieldInfo.attribute == null ? 0 : fieldInfo.attribute.Order
                })
                .OrderBy(field => field.order)
                .Select(field => field.enumItem)
                .ToArray();
        }
    }
}
