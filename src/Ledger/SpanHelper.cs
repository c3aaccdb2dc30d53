/*
 * Reinterprets the memory of a value as elements of another type, either as a read-only span or as
 * a reference to one element, without copying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ledger
{
    internal sealed class SpanHelper
    {
        /// <summary>
        /// The span starts at the address of buffer, and length counts TElement items; nothing
        /// checks it against the size of TSource.
        /// </summary>
        internal static unsafe ReadOnlySpan<TElement> ViewAsReadOnlySpan<TSource, TElement>(
            in TSource                              buffer,
            int                                     length)
        {
            return new ReadOnlySpan<TElement>(
                Unsafe.AsPointer(ref Unsafe.As<TSource, TElement>(ref Unsafe.AsRef(in buffer))),
                length);
        }

        /// <summary>
        /// The result is a ref into source itself, so writes through it change source.
        /// </summary>
        internal static ref TElement ElementRefAt<TSource, TElement>(
            ref TSource   source,
            int           index)
        {
            return ref Unsafe.Add(
                ref Unsafe.As<TSource, TElement>(ref source),
                index);
        }
    }
}
