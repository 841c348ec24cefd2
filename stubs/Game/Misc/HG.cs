// Stand-in for the game's HG utility library: only the read-only array view.
using System.Collections;
using System.Collections.Generic;

namespace HG
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] _src;
        public ReadOnlyArray(T[] src) { _src = src; }
        public int Length => _src?.Length ?? 0;
        public T this[int index] => _src[index];
        public static implicit operator ReadOnlyArray<T>(T[] src) => new ReadOnlyArray<T>(src);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_src ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
