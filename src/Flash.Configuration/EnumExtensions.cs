/*
 * Turns an enum value into display text taken from its Description attribute.
 */
using System.ComponentModel;
using System.Reflection;

namespace Flash.Configuration.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's [Description], else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            // For a value that is undefined or combined, ToString gives no member name, GetField
            // finds nothing and the name is used as it is.
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
