/*
 * Extension that returns an enum value's DescriptionAttribute text and falls back to the value's
 * name.
 */
using System;
using System.Reflection;


namespace MelriVik.GoCurrent.Common.Helpers
{
    public static class EnumHelper
    {
        public static string GetDescription<T>(this T enumValue)
    where T : struct, IConvertible
        {
            // T may be any struct implementing IConvertible, such as int, and non-enum types yield
            // null.
            if (!typeof(T).IsEnum)
                return null;

            var description = enumValue.ToString();

            // Combined or undefined values such as "A, B" or "7" name no field, so their ToString
            // text is returned.
            FieldInfo fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
            if (fieldInfo != null)
            {
                var attrs = fieldInfo.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);

                if (attrs != null && attrs.Length > 0)
                {
                    description = ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
                }
            }

            return description;
        }
    }
}
