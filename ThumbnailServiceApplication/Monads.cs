/*
 * Null-propagating extension methods for chaining calls on reference types. When the input is
 * null, each method returns null, returns a default or throws, without calling its delegate.
 * Otherwise it applies the delegate. If and Unless keep the input or turn it into null by a
 * predicate. Do runs a side effect and returns the input so the chain can continue.
 */
using System;

namespace ThumbnailServiceApplication
{
    internal static class Monads
    {
        public static TResult With<TInput, TResult>(this TInput o, Func<TInput, TResult> evaluator)
            where TInput : class
            where TResult : class
        {
            return (o == null) ? null : evaluator(o);
        }

        /// <summary>
        /// Unlike With, the result may be a value type, so the caller supplies the value for a null
        /// input.
        /// </summary>
        public static TResult Return<TInput, TResult>(this TInput o, Func<TInput, TResult> evaluator, TResult defaultValue) where TInput : class
        {
            return (o == null) ? defaultValue : evaluator(o);
        }

        public static TResult ReturnOrError<TInput, TResult, TError>(this TInput o, Func<TInput, TResult> evaluator, Func<TError> error)
            where TInput : class 
            where TError : Exception
        {
            if (o == null)
            {
                // The error factory runs only for a null input, so no exception is built
                // otherwise.
                throw error();
            }

            return evaluator(o);
        }

        public static TInput If<TInput>(this TInput o, Func<TInput, bool> evaluator) where TInput : class
        {
            return o == null ? null : (evaluator(o) ? o : null);
        }

        public static TInput Unless<TInput>(this TInput o, Func<TInput, bool> evaluator) where TInput : class
        {
            return (o == null) ? null : (evaluator(o) ? null : o);
        }

        public static TInput Do<TInput>(this TInput o, Action<TInput> action) where TInput : class
        {
            if (o == null)
            {
                return null;
            }

            action(o);
            return o;
        }
    }
}
