/*
 * Builds a chess piece from catalogue bricks. Emit turns a signed piece code into a colour pair
 * and a list of brick placements. Each placement goes through the local Part helper, which looks
 * up the brick, resolves its tint and passes a placed BrickScenePart to the caller's emit
 * callback.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// Draws chess board pieces from the shared voxel brick catalogue.
/// </summary>
public static class ChessPieceTemplates
{
    public static void Emit(
        int piece,
        Matrix4x4 root,
        Action<BrickScenePart> emit)
    {
        // Positive codes take tints 1 and 24. Zero and negative codes take 26 and 21.
        int colour = piece > 0 ? 1 : 26;
        int accent = piece > 0 ? 24 : 21;
        // Only the magnitude picks the shape, so 3 and -3 build the same piece. Codes outside 1 to
        // 6, including 0, emit nothing.
        switch (Math.Abs(piece))
        {
            case 1: PawnBase(0f); Part("3062b", colour, 0f, 1.4f, 0f); break;
            case 4:
                Part("4032a", colour, 0f, 0f, 0f);
                // Stacks three bricks at y = .2, .8 and 1.4.
                for (int h = 0; h < 3; h++) Part("3941", colour, 0f, .2f + h * .6f, 0f);
                Part("11212", accent, 0f, 2f, 0f);
                // Places one brick at each corner, (±.5, 2.2, ±.5).
                foreach (int x in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 }) Part("3005", colour, x * .5f, 2.2f, z * .5f);
                break;
            case 2:
                Part("4032a", colour, 0f, 0f, 0f); Part("3941", colour, 0f, .2f, 0f); Part("3003", colour, 0f, .8f, 0f);
                Part("3002", colour, 0f, 1.4f, .25f, MathF.PI / 2f); Part("3039", colour, 0f, 2f, .5f, MathF.PI);
                Part("3004", colour, 0f, 2f, -.25f); Part("4589", accent, -.25f, 2.6f, -.25f); Part("4589", accent, .25f, 2.6f, -.25f);
                break;
            case 3: PawnBase(0f); Part("4032a", accent, 0f, 1.4f, 0f); Part("3942c", colour, 0f, 1.6f, 0f); Part("6141", accent, 0f, 2.8f, 0f); break;
            case 5:
                PawnBase(1f); Part("3941", colour, 0f, 2.2f, 0f);
                foreach (int x in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 }) Part("4589", accent, x * .25f, 2.8f, z * .25f);
                break;
            case 6:
                PawnBase(1f); Part("3941", colour, 0f, 2.2f, 0f); Part("3005", accent, 0f, 2.8f, 0f);
                Part("3005", accent, 0f, 3.4f, 0f); Part("3024", accent, -.5f, 3.5f, 0f); Part("3024", accent, .5f, 3.5f, 0f);
                break;
        }

        // A positive collar adds a second neck part and an accent disc at y = 2, which raises the
        // piece.
        void PawnBase(float collar)
        {
            Part("4032a", colour, 0f, 0f, 0f);
            Part("3942c", colour, 0f, .2f, 0f);
            if (collar > 0f) { Part("3062b", colour, 0f, 1.4f, 0f); Part("4032a", accent, 0f, 2f, 0f); }
        }

        void Part(string id, int tint, float x, float y, float z, float yaw = 0f)
        {
            BrickPartDefinition part = BrickPartCatalog.GetPart(id);
            emit(new BrickScenePart(id, BrickPalette.ResolveColour(part, tint),
                Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(x, y, z) * root));
        }
    }
}
