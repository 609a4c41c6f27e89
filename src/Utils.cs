/*
 * Returns the text of an enum member's DescriptionAttribute, or the member's name when it has
 * none.
 */
using System;
using System.ComponentModel;

namespace FileAccessNativeMessaging
{
    internal static class Utils
    {
        internal static string GetEnumDescription(Enum en)
        {
            Type type = en.GetType();

            var memInfo = type.GetMember(en.ToString());

            // Values that match no single member, such as combined flags, find no member and
            // return their ToString text.
            if (memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs.Length > 0)
                {
                    return ((DescriptionAttribute)attrs[0]).Description;
                }
            }

            return en.ToString();
        }
    }
}
