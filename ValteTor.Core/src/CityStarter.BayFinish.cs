/*
 * Declares Finish, a byte-backed enum of four surface choices nested inside BayComposer.
 */
using System.Numerics;

namespace ValteTor.Core {
    public static partial class CityStarter {
        private sealed partial class BayComposer {
            private readonly partial record struct Piece;

            private enum Finish : byte {
                /// <summary>
                /// Zero, so a defaulted Finish reads as None.
                /// </summary>
                None = 0,
                Paved = 1,
                Park = 2,
                Garden = 3,
            }
        }
    }
}
