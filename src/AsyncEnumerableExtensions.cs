/*
 * Splits an async stream into consecutive inner sequences that all read from one shared
 * enumerator, so each inner sequence must be fully consumed, in order, before the outer sequence
 * moves on or is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SmartSearch.Plugin
{
  public static class AsyncEnumerableExtensions
  {
    public static async IAsyncEnumerable<IAsyncEnumerable<T>> Buffer<T>(
      this IAsyncEnumerable<T> source,
      int bufferSize,
      [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
      await using var enumerator = source.GetAsyncEnumerator(cancellationToken);

      async IAsyncEnumerable<T> BufferAsync()
      {
        for (var i = 0; i < bufferSize; i++)
        {
          cancellationToken.ThrowIfCancellationRequested();

          // Current was already positioned by the outer loop or by the previous step, so the item
          // is yielded before advancing.
          yield return enumerator.Current;

          // The last item of a chunk is not advanced past: the outer loop moves on to the next.
          if (i == bufferSize - 1 || !await enumerator.MoveNextAsync())
          {
            yield break;
          }
        }
      }

      while (await enumerator.MoveNextAsync())
      {
        yield return BufferAsync();
      }
    }
  }
}
