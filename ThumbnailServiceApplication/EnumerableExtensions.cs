using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ThumbnailServiceApplication
{
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 bytes of the text.
        /// </summary>
        public static string MD5Hash(this string text)
        {
            using (var md5 = MD5.Create())
            {
                var result = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    result.Append(b.ToString("x2"));
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Runs the action on every item.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Nothing runs until the returned action is invoked; it then runs the action on every item.
        /// </summary>
        public static Action ForEachAction<T>(this IEnumerable<T> items, Action<T> action)
        {
            return () => items.ForEach(action);
        }
    }
}
