/*
 * Turns an enum value into display text, using the text of a DescriptionAttribute on its member
 * when one is present and the value's name otherwise.
 */
namespace SolraVio.Downloader.UI.Settings
{
    using System;
    using System.ComponentModel;
    using System.Reflection;

    public static class EnumDescriptionExtension
    {
        public static string GetDescription(this Enum enumerable)
        {
            MemberInfo[] memInfo = enumerable.GetType().GetMember(enumerable.ToString());
            if (memInfo.Length > 0)
            {
                object[] attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0)
                    return ((DescriptionAttribute)attributes[0]).Description;
            }

            // Combined flag values and undefined numbers have no member of that name, so they also
            // end up here.
            return enumerable.ToString();
        }
    }
}
