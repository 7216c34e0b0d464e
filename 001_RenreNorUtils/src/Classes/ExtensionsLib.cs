using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreNor.Utils.Classes
{
    public static class ExtensionsLib
    {
        /// <summary>
        /// Walks a tree depth first: each item, then (recursively) its children.
        /// </summary>
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
        {
            return source.SelectMany(s => new[] { s }.Concat((children(s) ?? Enumerable.Empty<T>()).Flatten(children)));
        }
    }
}
