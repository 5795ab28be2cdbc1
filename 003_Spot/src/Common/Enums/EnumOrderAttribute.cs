/*
 * Attribute for enum fields that gives them a sort position, read by EnumExtenstions.GetWithOrder.
 */
using System;

namespace Spot.Common.Enums
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EnumOrderAttribute : Attribute
    {
        public EnumOrderAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }
}
