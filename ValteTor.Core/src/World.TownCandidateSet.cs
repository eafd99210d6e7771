namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// The box indices a town query found, walked with foreach. A pooled list goes back to the
    /// thread's pool once the walk ends; a bin's own list is only read.
    /// </summary>
    private readonly struct TownCandidateSet
    {
        private readonly List<int>? _indices;
        private readonly bool _pooled;

        public TownCandidateSet(List<int>? indices, bool pooled)
        {
            _indices = indices;
            _pooled = pooled;
        }

        public Enumerator GetEnumerator() => new(_indices, _pooled);

        public struct Enumerator : IDisposable
        {
            private List<int>? _indices;
            private readonly bool _pooled;
            private int _index;

            internal Enumerator(List<int>? indices, bool pooled)
            {
                _indices = indices;
                _pooled = pooled;
                _index = -1;
            }

            public int Current => _indices![_index];

            public bool MoveNext() => _indices is not null && ++_index < _indices.Count;

            public void Dispose()
            {
                if (!_pooled || _indices is null) return;
                _indices.Clear();
                (_townCandidateLists ??= new()).Push(_indices);
                _indices = null;
            }
        }
    }
}
