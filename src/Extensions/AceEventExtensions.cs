/*
 * Looks up a value on an AceEvent by key. The key "sndr" yields the sender; any other key tries
 * Items first and then OptionalItems in order. A stored value of exactly "!" comes back as null.
 */
using Ixdalin.Ace.Services.Framework.Events;

namespace Ixdalin.Ace.Api.Extensions
{
    public static class AceEventExtensions
    {
        public static string GetKeyValue(this AceEvent aceEvent, string key)
        {
            if (aceEvent == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            if (key == "sndr")
            {
                return aceEvent.Sender;
            }

            if (aceEvent.Items.TryGetValue(key, out string value))
            {
                return ConvertValue(value);
            }

            foreach (var item in aceEvent.OptionalItems)
            {
                // For "devices.devicegroups", the first optional item whose key is either
                // "devicegroups.displaytext" or the key itself wins, whichever comes first in
                // iteration.
                if (key == "devices.devicegroups" && item.Key == "devicegroups.displaytext")
                {
                    return ConvertValue(item.Value);
                }

                if (item.Key == key)
                {
                    return ConvertValue(item.Value);
                }
            }

            return null;
        }

        private static string ConvertValue(string value)
        {
            return value?.StartsWith("!") == true && value.Length == 1 ? null : value;
        }
    }
}
