/*
 * Helpers that read one key from a Newtonsoft JObject, mapping an absent key to null for dates or
 * 0 for integers.
 */
namespace AlmeZo.MileTia.RestfulServiceUtility
{
    using Newtonsoft.Json.Linq;
    using System;

    public class JObjetTransformer
    {
        public static DateTime? parseDate(JObject obj, string key)
        {
            DateTime? nullable = null;
            string s = (string) obj[key];
            if (s != null)
            {
                // DateTime.Parse reads the text using the current culture's formats.
                nullable = new DateTime?(DateTime.Parse(s));
            }
            return nullable;
        }

        public static int parseInt(JObject obj, string key)
        {
            int num = 0;
            // An absent key and a stored zero therefore both return 0.
            if (obj[key] != null)
            {
                num = (int) obj[key];
            }
            return num;
        }
    }
}
