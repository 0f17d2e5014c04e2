using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Forward.Toolkit.Extensions
{
    public static class Extensions
    {
        #region Delegates

        /// <summary>
        /// Invokes a delegate of any type; a null delegate (an event with no subscribers) does nothing.
        /// </summary>
        public static void InvokeSafe(this Delegate handler, params object[] args) => handler?.DynamicInvoke(args);

        public static void InvokeSafe(this Action action) => action?.Invoke();

        public static void InvokeSafe(this EventHandler handler, object sender) => handler?.Invoke(sender, EventArgs.Empty);

        public static void InvokeSafe(this EventHandler handler, object sender, EventArgs e) => handler?.Invoke(sender, e);

        #endregion

        #region Null-safe access

        /// <summary>
        /// Returns <paramref name="evaluator"/> of the object, or <paramref name="failureValue"/> when the object is null.
        /// </summary>
        public static TResult Return<TInput, TResult>(this TInput o, Func<TInput, TResult> evaluator, TResult failureValue)
            where TInput : class
            => o == null ? failureValue : evaluator(o);

        /// <summary>
        /// Runs <paramref name="action"/> on the object unless it is null, and returns the object.
        /// </summary>
        public static TInput Do<TInput>(this TInput o, Action<TInput> action)
            where TInput : class
        {
            if (o != null)
            {
                action(o);
            }

            return o;
        }

        #endregion

        #region Collections and strings

        /// <summary>
        /// Adds the item unless the collection already holds it; true when it was added.
        /// </summary>
        public static bool AddIfUnique<T>(this ICollection<T> collection, T item)
        {
            if (collection.Contains(item))
            {
                return false;
            }

            collection.Add(item);
            return true;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;

        public static string ReplaceAll(this string text, IEnumerable<char> oldChars, char newChar)
            => oldChars.Aggregate(text, (current, oldChar) => current.Replace(oldChar, newChar));

        public static byte[] GetBytes(this string text) => Encoding.UTF8.GetBytes(text);

        #endregion
    }
}
