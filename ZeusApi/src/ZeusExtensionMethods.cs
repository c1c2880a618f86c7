using System.Collections.Generic;

namespace ZeusApi
{
    /// <summary>
    /// Helper method to clean up client call for Zeus
    /// </summary>
    internal static class ZeusExtensionMethods
    {
        /// <summary>
        /// Null values are skipped so the key is left out; a duplicate name still throws from
        /// Dictionary.Add.
        /// </summary>
        internal static void AddParameter(this Dictionary<string, string> dictionary, string name, string value)
        {
            if (value != null)
                dictionary.Add(name, value);
        }
    }

}
