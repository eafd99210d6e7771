using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// One scenery spot of the installed town in world space: the building it belongs to, its
    /// kind (bench, seat, sign, fountain, bounce, lift), its text, its point and its facing.
    /// </summary>
    public readonly partial struct TownSpot
    {
        private readonly int _building;
        private readonly string _kind;
        private readonly string _text;
        private readonly Vector3 _at;
        private readonly Vector3 _facing;

        public TownSpot(int Building, string Kind, string Text, Vector3 At, Vector3 Facing)
        {
            _building = Building;
            _kind = Kind;
            _text = Text;
            _at = At;
            _facing = Facing;
        }

        public int Building => _building;
        public string Kind => _kind;
        public string Text => _text;
        public Vector3 At => _at;
        public Vector3 Facing => _facing;

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder("TownSpot { ");
            if (PrintMembers(builder)) builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }
}
