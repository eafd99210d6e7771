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
        private readonly int fav;
        private readonly string faw;
        private readonly string fax;
        private readonly Vector3 fay;
        private readonly Vector3 faz;

        public TownSpot(int Building, string Kind, string Text, Vector3 At, Vector3 Facing)
        {
            fav = Building;
            faw = Kind;
            fax = Text;
            fay = At;
            faz = Facing;
        }

        public int Building => fav;
        public string Kind => faw;
        public string Text => fax;
        public Vector3 At => fay;
        public Vector3 Facing => faz;

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder("TownSpot { ");
            if (PrintMembers(builder)) builder.Append(' ');
            return builder.Append('}').ToString();
        }
    }
}
