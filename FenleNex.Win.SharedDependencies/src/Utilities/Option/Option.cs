using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Utilities.Option
{
    /// <summary>
    /// A value that may be missing, without null.
    /// </summary>
    public readonly struct Option<T>
    {
        private readonly T _value;

        public bool HasValue { get; }

        internal Option(T value)
        {
            _value = value;
            HasValue = true;
        }

        public T Value => HasValue ? _value : throw new InvalidOperationException("The option has no value");
    }

    public static class Option
    {
        /// <summary>
        /// An option with the value; a null value gives none.
        /// </summary>
        public static Option<T> Some<T>(T value) => value == null ? default : new Option<T>(value);

        public static Option<T> None<T>() => default;

        public static Option<TResult> Map<T, TResult>(this Option<T> option, Func<T, TResult> map) =>
            option.HasValue ? Some(map(option.Value)) : default;

        public static Option<TResult> MapOptional<T, TResult>(this Option<T> option, Func<T, Option<TResult>> map) =>
            option.HasValue ? map(option.Value) : default;

        /// <summary>
        /// The value, or the fallback when there is none.
        /// </summary>
        public static T Reduce<T>(this Option<T> option, T fallback) => option.HasValue ? option.Value : fallback;

        /// <summary>
        /// The values of the options that have one.
        /// </summary>
        public static IEnumerable<T> Choose<T>(this IEnumerable<Option<T>> options) =>
            options.Where(option => option.HasValue).Select(option => option.Value);
    }
}
