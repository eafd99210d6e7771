/*
 * Builds and looks up the world figures: a list resolved once by name, either from Creatures or
 * from series models assembled here piece by piece. Reading WorldFigures under _worldFigureLock
 * fills _figureSeriesModels through EnsureFigureSeriesModels, then maps each entry of
 * WorldFigureNames to a model, so list positions follow WorldFigureNames. FindWorldFigure relies
 * on that order to turn a matched name or id index into a model. Each Register method issues its
 * shape calls and ends with FinishSeriesFigure, which wraps Take() into a walking Model. The car
 * helpers compose wheels, faces, smiles, a sports body and mirrored race numbers from the same
 * shape calls.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

public static partial class Models
{
    /// <summary>
    /// Shorthand for building an action entry; callers that omit the duration get 3.6.
    /// </summary>
    private static FigureActionDefinition Action(string label, FigureActionMotion motion, float duration = 3.6f)
        => new(label, motion, duration);

    /// <summary>
    /// Any index outside FigureActions, including negatives, yields an empty list rather than
    /// throwing.
    /// </summary>
    public static IReadOnlyList<FigureActionDefinition> GetWorldFigureActions(int index)
        => index >= 0 && index < FigureActions.Length ? FigureActions[index] : [];

    public static IReadOnlyList<Model> WorldFigures
    {
        get
        {
            // The lock makes the one-time build and the later reads go through the same gate, so
            // concurrent first readers do not both fill the lists.
            lock (_worldFigureLock)
            {
                if (_worldFigures is null)
                {
                    // Must run before the lookup loop, because names not found in Creatures are
                    // resolved only from _figureSeriesModels.
                    EnsureFigureSeriesModels();
                    _worldFigures = new List<Model>(WorldFigureNames.Length);
                    foreach (string name in WorldFigureNames)
                    {
                        // Creatures takes priority: a series model is consulted only when no
                        // creature has exactly the same name.
                        Model? figure = Creatures.Find(candidate => candidate.Name == name)
                            ?? (_figureSeriesModels.TryGetValue(name, out Model? series) ? series : null);
                        if (figure is null)
                        {
                            // A name with no model in either source stops the build with this
                            // exception instead of leaving a null entry.
                            throw new InvalidOperationException($"Missing world figure model: {name}");
                        }

                        _worldFigures.Add(figure);
                    }
                }

                return _worldFigures;
            }
        }
    }

    /// <summary>
    /// Matching here is an exact, case-sensitive name comparison, unlike FindWorldFigure; a null
    /// model returns false.
    /// </summary>
    public static bool IsWorldFigure(Model model) => model is not null && Array.IndexOf(WorldFigureNames, model.Name) >= 0;

    /// <summary>
    /// Accepts either a display name or an id, ignoring case, and returns null when neither array
    /// matches.
    /// </summary>
    public static Model? FindWorldFigure(string nameOrId)
    {
        for (int index = 0; index < WorldFigureNames.Length; index++)
        {
            // WorldFigureIds is read at the same index as WorldFigureNames, so the two arrays must
            // stay in step and Ids must be at least as long.
            if (string.Equals(WorldFigureNames[index], nameOrId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(WorldFigureIds[index], nameOrId, StringComparison.OrdinalIgnoreCase))
            {
                // The index is valid for WorldFigures because that list is built by walking
                // WorldFigureNames in order.
                return WorldFigures[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Each series figure gets Behavior.Walk and Tile.GrassTop; the name is both the model name and
    /// the dictionary key.
    /// </summary>
    private static void FinishSeriesFigure(string name)
        => _figureSeriesModels.Add(name, new Model(name, Take(), true, null, Behavior.Walk, false, Tile.GrassTop));

    private static void EnsureFigureSeriesModels()
    {
        // A non-empty dictionary means registration already ran, so the Register calls below
        // execute only while it is empty.
        if (_figureSeriesModels.Count != 0) return;

        // Each call completes one figure before the next starts, since every Register method ends
        // by calling FinishSeriesFigure.
        RegisterPluisRabbit("Nijntje", Tile.WoolWhite, Tile.WoolOrange);
        RegisterPluisRabbit("Nina", Tile.Chocolate, Tile.WoolYellow);
        RegisterSnuffie();
        RegisterBrunaBear("Boris", Tile.WoolYellow, false);
        RegisterBrunaBear("Barbara", Tile.WoolRed, true);
        RegisterKnorretje();
        RegisterPluisRabbit("Vader Pluis", Tile.WoolWhite, Tile.WoolBlue, 1.18f, father: true);
        RegisterPluisRabbit("Moeder Pluis", Tile.WoolWhite, Tile.WoolYellow, 1.12f, apron: true);
        RegisterPluisRabbit("Opa Pluis", Tile.WoolWhite, Tile.WoolBlue, 1.15f, grandfather: true);
        RegisterPluisRabbit("Oma Pluis", Tile.WoolWhite, Tile.WoolRed, 1.10f, apron: true, flowers: true);
        RegisterMcQueen();
        RegisterTakel();
        RegisterSally();
        RegisterDocHudson();
        RegisterLuigi();
        RegisterGuido();
        RegisterFillmore();
        RegisterSarge();
        RegisterChickHicks();
        RegisterCruzRamirez();
        RegisterJacksonStorm();
        RegisterMack();
    }

    /// <summary>
    /// Draws a shared face at height y and depth z: two mirrored pieces at x = ±0.125, then either
    /// a cross mouth or a solid mouth group.
    /// </summary>
    private static void BrunaFace(float y, float z, bool crossMouth = true)
    {
        B(-0.125f, y + 0.04f, z, 0.036f, 0.052f, 0.022f, Tile.Slate);
        B(0.125f, y + 0.04f, z, 0.036f, 0.052f, 0.022f, Tile.Slate);
        if (crossMouth)
        {
            // Steps −2 to 2 lay one diagonal; the second diagonal flips the y offset. At step −2,
            // x is −0.024 and the two pieces sit at y − 0.071 and y − 0.119.
            for (int step = -2; step <= 2; step++)
            {
                B(step * 0.012f, y - 0.095f + step * 0.012f, z + 0.006f, 0.017f, 0.017f, 0.023f, Tile.Slate);
                // Step 0 gives the same position on both diagonals, so it is skipped; the mouth
                // uses nine calls, not ten.
                if (step != 0) B(step * 0.012f, y - 0.095f - step * 0.012f, z + 0.006f, 0.017f, 0.017f, 0.023f, Tile.Slate);
            }
        }
        else
        {
            B(0f, y - 0.035f, z + 0.020f, 0.060f, 0.046f, 0.030f, Tile.Slate);
            B(0f, y - 0.090f, z + 0.008f, 0.015f, 0.060f, 0.022f, Tile.Slate);
            B(-0.025f, y - 0.118f, z + 0.008f, 0.055f, 0.013f, 0.022f, Tile.Slate);
            B(0.025f, y - 0.118f, z + 0.008f, 0.055f, 0.013f, 0.022f, Tile.Slate);
        }
    }

    /// <summary>
    /// The optional flags add independent extras, so several can combine, as the last registration
    /// does with apron and flowers; scale is applied once all parts are placed.
    /// </summary>
    private static void RegisterPluisRabbit(string name, Tile fur, Tile clothes, float scale = 1f, bool father = false, bool apron = false, bool grandfather = false, bool flowers = false)
    {
        // Each side value mirrors the first coordinate, giving matching left and right pieces from
        // one set of numbers.
        foreach (float side in new[] { -1f, 1f })
        {
            CharacterRound(side * 0.14f, 0.085f, 0.055f, 0.245f, 0.17f, 0.32f, fur);
            B(side * 0.13f, 0.22f, 0f, 0.14f, 0.22f, 0.19f, fur, leg: true);
            CharacterRound(side * 0.34f, 0.650f, 0f, 0.160f, 0.31f, 0.20f, clothes);
            CharacterRound(side * 0.36f, 0.455f, 0.035f, 0.155f, 0.14f, 0.17f, fur);
        }
        CharacterRound(0f, 0.540f, 0f, 0.55f, 0.66f, 0.39f, clothes, leg: false);
        B(0f, 0.310f, 0f, 0.63f, 0.17f, 0.43f, clothes, leg: false);
        CharacterRound(0f, 1.125f, 0.035f, 0.64f, 0.57f, 0.42f, fur, leg: false);
        foreach (float side in new[] { -1f, 1f })
        {
            CharacterRound(side * 0.155f, 1.550f, 0.012f, 0.19f, 0.53f, 0.19f, fur, leg: false);
            CharacterRound(side * 0.155f, 1.770f, 0.012f, 0.16f, 0.130f, 0.170f, fur, leg: false);
        }
        // Face depth 0.257 is tuned to the head piece placed just above at z 0.035.
        BrunaFace(1.135f, 0.257f, crossMouth: true);
        CharacterRound(0f, 0.44f, -0.245f, 0.16f, 0.16f, 0.15f, fur, leg: false);

        if (father)
        {
            B(0f, 0.88f, 0.214f, 0.27f, 0.065f, 0.036f, Tile.WoolWhite, leg: false);
            B(0f, 0.69f, 0.222f, 0.07f, 0.30f, 0.030f, Tile.WoolRed, leg: false);
            B(0f, 0.515f, 0.222f, 0.095f, 0.062f, 0.030f, Tile.WoolRed, leg: false);
            B(0f, 0.300f, 0.229f, 0.56f, 0.04f, 0.028f, Tile.Slate, leg: false);
        }
        if (apron)
        {
            B(0f, 0.54f, 0.226f, 0.34f, 0.50f, 0.035f, Tile.WoolWhite, leg: false);
            B(0f, 0.72f, 0.248f, 0.52f, 0.035f, 0.022f, Tile.WoolWhite, leg: false);
            if (flowers)
            {
                // Each flower is two crossed calls with swapped width and height plus a centre
                // piece set 0.015 further forward.
                foreach (Vector2 flower in new[] { new Vector2(-0.09f, 0.40f), new Vector2(0.08f, 0.55f), new Vector2(-0.06f, 0.68f) })
                {
                    B(flower.X, flower.Y, 0.257f, 0.082f, 0.025f, 0.024f, Tile.WoolOrange);
                    B(flower.X, flower.Y, 0.257f, 0.025f, 0.082f, 0.024f, Tile.WoolOrange);
                    B(flower.X, flower.Y, 0.272f, 0.026f, 0.026f, 0.017f, Tile.WoolYellow);
                }
            }
        }
        if (grandfather)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                // For side 1, x is 0.125: bars at heights 1.225 and 1.125 and uprights at 0.06 and
                // 0.19 form a rectangle, and the centre call after the loop bridges both sides.
                float x = side * 0.125f;
                B(x, 1.225f, 0.280f, 0.145f, 0.019f, 0.025f, Tile.Slate);
                B(x, 1.125f, 0.280f, 0.145f, 0.019f, 0.025f, Tile.Slate);
                B(x - 0.065f, 1.175f, 0.280f, 0.018f, 0.105f, 0.025f, Tile.Slate);
                B(x + 0.065f, 1.175f, 0.280f, 0.018f, 0.105f, 0.025f, Tile.Slate);
            }
            B(0f, 1.175f, 0.280f, 0.11f, 0.019f, 0.025f, Tile.Slate);
            // These two calls use a fixed positive x, so they appear on one side only.
            B(0.43f, 0.28f, 0.16f, 0.055f, 0.56f, 0.060f, Tile.Chocolate);
            B(0.405f, 0.565f, 0.16f, 0.12f, 0.06f, 0.06f, Tile.Chocolate);
            B(0f, 0.830f, 0.219f, 0.14f, 0.055f, 0.027f, Tile.WoolRed, leg: false);
        }
        // Runs after every part so the extras scale with the body; the default 1 leaves sizes as
        // given.
        ScaleCharacterFromFeet(scale);
        FinishSeriesFigure(name);
    }

    /// <summary>
    /// freckles also switches the leg tile to orange and swaps the lower body piece for a wider one
    /// in the clothes tile.
    /// </summary>
    private static void RegisterBrunaBear(string name, Tile clothes, bool freckles)
    {
        foreach (float side in new[] { -1f, 1f })
        {
            CharacterRound(side * 0.15f, 0.080f, 0.060f, 0.24f, 0.16f, 0.31f, Tile.Chocolate);
            B(side * 0.135f, 0.255f, 0f, 0.20f, 0.28f, 0.21f, freckles ? Tile.WoolOrange : Tile.Chocolate, leg: true);
            CharacterRound(side * 0.34f, 0.625f, 0f, 0.19f, 0.37f, 0.22f, clothes);
            CharacterRound(side * 0.35f, 0.390f, 0.020f, 0.18f, 0.15f, 0.20f, Tile.Chocolate);
        }
        CharacterRound(0f, 0.640f, 0, 0.57f, 0.60f, 0.43f, clothes, leg: false);
        if (!freckles)
        {
            B(0f, 0.35f, 0f, 0.51f, 0.19f, 0.41f, Tile.WoolBlue, leg: false);
        }
        else
        {
            B(0f, 0.33f, 0f, 0.66f, 0.17f, 0.45f, clothes, leg: false);
        }
        CharacterRound(0f, 1.13f, 0.022f, 0.64f, 0.55f, 0.43f, Tile.Chocolate, leg: false);
        foreach (float ear in new[] { -1f, 1f })
        {
            CharacterRound(ear * 0.235f, 1.405f, -0.005f, 0.21f, 0.23f, 0.17f, Tile.Chocolate, leg: false);
        }
        CharacterRound(0f, 1.030f, 0.226f, 0.29f, 0.22f, 0.10f, Tile.Terracotta, leg: false);
        BrunaFace(1.150f, 0.273f, crossMouth: false);
        // Seven spots are placed: three on the left, four on the right.
        if (freckles)
        {
            foreach (Vector2 spot in new[]
            {
                new Vector2(-0.235f, 1.065f), new Vector2(-0.180f, 1.055f), new Vector2(-0.210f, 1.000f),
                new Vector2(0.180f, 1.055f), new Vector2(0.235f, 1.065f), new Vector2(0.210f, 1.000f),
                new Vector2(0.260f, 1.015f)
            })
            {
                B(spot.X, spot.Y, 0.277f, 0.022f, 0.022f, 0.019f, Tile.Slate, leg: false);
            }
        }
        FinishSeriesFigure(name);
    }

    private static void RegisterSnuffie()
    {
        // The nested loops give four legs: two sides times a front and back z of ±0.25.
        foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { -0.25f, 0.25f })
            {
                B(side * 0.17f, 0.180f, z, 0.13f, 0.26f, 0.14f, Tile.Chocolate, leg: true);
                CharacterRound(side * 0.18f, 0.075f, z + 0.06f, 0.17f, 0.15f, 0.23f, Tile.Chocolate);
            }
        CharacterRound(0f, 0.400f, -0.07f, 0.50f, 0.42f, 0.79f, Tile.Chocolate, leg: false);
        CharacterRound(0f, 0.720f, 0.330f, 0.49f, 0.49f, 0.40f, Tile.Chocolate, leg: false);
        CharacterRound(0f, 0.640f, 0.550f, 0.30f, 0.24f, 0.27f, Tile.Terracotta, leg: false);
        CharacterRound(0f, 0.680f, 0.710f, 0.11f, 0.095f, 0.085f, Tile.Slate, leg: false);
        B(-0.115f, 0.815f, 0.532f, 0.037f, 0.057f, 0.026f, Tile.Slate, leg: false);
        B(0.115f, 0.815f, 0.532f, 0.037f, 0.057f, 0.026f, Tile.Slate, leg: false);
        B(0f, 0.560f, 0.671f, 0.145f, 0.022f, 0.025f, Tile.Slate, leg: false);
        foreach (float side in new[] { -1f, 1f })
        {
            CharacterRound(side * 0.26f, 0.635f, 0.230f, 0.13f, 0.45f, 0.25f, Tile.Chocolate, leg: false);
        }
        // These last two calls sit behind the body at negative z and pass leg: true.
        B(0, 0.49f, -0.560f, 0.105f, 0.14f, 0.34f, Tile.Chocolate, leg: true);
        B(0, 0.61f, -0.700f, 0.105f, 0.22f, 0.12f, Tile.Chocolate, leg: true);
        FinishSeriesFigure("Snuffie");
    }

    private static void RegisterKnorretje()
    {
        foreach (float side in new[] { -1f, 1f })
        {
            CharacterRound(side * 0.13f, 0.085f, 0.040f, 0.23f, 0.17f, 0.28f, Tile.WoolPink);
            B(side * 0.125f, 0.24f, 0f, 0.14f, 0.20f, 0.17f, Tile.WoolPink, true);
            CharacterRound(side * 0.33f, 0.590f, 0, 0.16f, 0.31f, 0.19f, Tile.WoolBlue);
            CharacterRound(side * 0.34f, 0.390f, 0.025f, 0.15f, 0.14f, 0.17f, Tile.WoolPink);
        }
        CharacterRound(0f, 0.560f, 0f, 0.55f, 0.56f, 0.39f, Tile.WoolBlue, leg: false);
        B(0, 0.31f, 0f, 0.62f, 0.18f, 0.42f, Tile.WoolBlue, leg: false);
        CharacterRound(0f, 1.045f, 0.025f, 0.60f, 0.54f, 0.42f, Tile.WoolPink, leg: false);
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * 0.21f, 1.355f, -0.010f, 0.17f, 0.19f, 0.15f, Tile.WoolPink);
            B(side * 0.21f, 1.460f, -0.010f, 0.085f, 0.075f, 0.12f, Tile.WoolPink);
            B(side * 0.125f, 1.12f, 0.25f, 0.035f, 0.052f, 0.025f, Tile.Slate);
        }
        CharacterRound(0f, 1.010f, 0.293f, 0.22f, 0.135f, 0.11f, Tile.WoolPink, leg: false);
        B(-0.045f, 1.025f, 0.355f, 0.026f, 0.040f, 0.016f, Tile.Slate);
        B(0.045f, 1.025f, 0.355f, 0.026f, 0.040f, 0.016f, Tile.Slate);
        B(0f, 0.900f, 0.252f, 0.085f, 0.016f, 0.022f, Tile.Slate);
        // A compact pixel tail.
        B(0, 0.480f, -0.25f, 0.075f, 0.075f, 0.16f, Tile.WoolPink);
        B(0.060f, 0.530f, -0.300f, 0.12f, 0.055f, 0.055f, Tile.WoolPink);
        FinishSeriesFigure("Knorretje");
    }

    /// <summary>
    /// Draws one wheel centred at height radius, so it rests at y 0; the pair of crossed calls
    /// swaps the y and z sizes (2× and 1.55× radius).
    /// </summary>
    private static void CarWheel(float x, float z, float radius = 0.270f, bool whiteWall = false, Tile hub = Tile.Marble)
    {
        B(x, radius, z, 0.22f, radius * 2f, radius * 1.55f, Tile.Slate);
        B(x, radius, z, 0.22f, radius * 1.55f, radius * 2f, Tile.Slate);
        // CopySign pushes trim outward on whichever side x lies. For x = 0.61: outerX is 0.729,
        // hub 0.746, spin centre 0.769, cap 0.783; x = −0.61 mirrors each.
        float outerX = x + MathF.CopySign(0.119f, x);
        if (whiteWall)
        {
            B(outerX, radius, z, 0.022f, radius * 1.65f, radius * 1.27f, Tile.WoolWhite);
            B(outerX, radius, z, 0.022f, radius * 1.27f, radius * 1.65f, Tile.WoolWhite);
        }
        B(outerX + MathF.CopySign(0.017f, x), radius, z, 0.028f, radius * 1.07f, radius * 1.07f, hub);
        Vector3 hubCenter = new(outerX + MathF.CopySign(0.040f, x), radius, z);
        // The spinning pieces both pivot on hubCenter, so they turn about the wheel axis rather
        // than their own origin.
        B(hubCenter.X, hubCenter.Y, hubCenter.Z, 0.022f, radius * 0.20f, radius * 0.92f, Tile.Slate, motion: ModelMotion.WheelSpin, motionPivot: hubCenter);
        B(hubCenter.X, hubCenter.Y, hubCenter.Z, 0.022f, radius * 0.92f, radius * 0.20f, Tile.Slate, motion: ModelMotion.WheelSpin, motionPivot: hubCenter);
        B(hubCenter.X + MathF.CopySign(0.014f, x), radius, z, 0.026f, 0.080f, 0.080f, hub);
    }

    /// <summary>
    /// Places four wheels at x = ±halfWidth and z = ±axle.
    /// </summary>
    private static void CarFourWheels(float halfWidth, float axle, float radius = 0.27f, bool whiteWall = false, Tile hub = Tile.Marble)
    {
        foreach (float side in new[] { -1f, 1f })
            foreach (float az in new[] { -axle, axle })
                CarWheel(side * halfWidth, az, radius, whiteWall, hub);
    }

    /// <summary>
    /// Eyes are centred at ±0.43 of halfWidth; with halfWidth 0.47 that is ±0.2021, over a backing
    /// 0.8366 wide.
    /// </summary>
    private static void CarFace(float halfWidth, float y, float z, Tile iris = Tile.WoolBlue)
    {
        B(0f, y, z, halfWidth * 1.78f, 0.32f, 0.035f, Tile.WoolWhite);
        foreach (float sign in new[] { -1f, 1f })
        {
            float x = sign * halfWidth * 0.43f;
            // The iris, pupil and highlight step forward by 0.022, 0.042 and 0.057, and the
            // highlight is offset 0.02 left and 0.05 up.
            B(x, y, z + 0.022f, 0.14f, 0.19f, 0.029f, iris);
            B(x, y, z + 0.042f, 0.067f, 0.12f, 0.023f, Tile.Slate);
            B(x - 0.020f, y + 0.050f, z + 0.057f, 0.030f, 0.042f, 0.012f, Tile.WoolWhite);
        }
    }

    /// <summary>
    /// The corners sit at ±0.49 of the width and 0.03 higher, so narrowing the width moves them
    /// inward.
    /// </summary>
    private static void CarSmile(float y, float front, float width = 0.62f)
    {
        B(0, y, front, width, 0.025f, 0.026f, Tile.Slate);
        B(-width * 0.49f, y + 0.03f, front, 0.028f, 0.075f, 0.028f, Tile.Slate);
        B(width * 0.49f, y + 0.03f, front, 0.028f, 0.075f, 0.028f, Tile.Slate);
    }

    /// <summary>
    /// roof sets the height of the top piece only; bigSpoiler adds two uprights at x = ±0.42 and a
    /// wide bar above them.
    /// </summary>
    private static void SportCarBase(Tile paint, Tile iris, bool bigSpoiler = true, float roof = 0.97f)
    {
        B(0, 0.36f, 0, 1.15f, 0.26f, 2.25f, paint); // low body relief
        B(0, 0.51f, 0.015f, 1.27f, 0.24f, 1.96f, paint); // top body
        B(0, 0.66f, 0.69f, 1.17f, 0.13f, 0.73f, paint); // raked hood
        B(0, 0.67f, -0.76f, 1.16f, 0.15f, 0.59f, paint); // rear
        B(0, 0.74f, -0.05f, 0.93f, 0.24f, 0.82f, paint); // windscreen block
        B(0, roof, -0.11f, 0.87f, 0.10f, 0.69f, paint);
        B(0,0.82f,0.370f,0.95f,0.30f,0.17f,paint);
        // The face depth of 0.473 must sit just ahead of the piece placed before it, which spans
        // roughly z 0.285 to 0.455.
        CarFace(0.47f, 0.835f, 0.473f, iris);
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * 0.479f, 0.82f, -0.12f, 0.034f, 0.22f, 0.65f, Tile.Slate);
            B(side * 0.486f, 0.840f, -0.100f, 0.020f, 0.12f, 0.380f, Tile.Klei); // side stripe
            B(side*0.69f,0.7f,0.300f,0.16f,0.12f,0.16f,paint);
            B(side * 0.39f, 0.55f, 1.085f, 0.3f, 0.12f, 0.031f, Tile.WoolWhite);
            B(side * 0.400f, 0.55f, -1.130f, 0.28f, 0.09f, 0.025f, Tile.WoolRed);
        }
        CarSmile(0.41f,1.143f,0.62f);
        if (bigSpoiler)
        {
            B(-0.42f, 0.82f, -0.96f, 0.075f, 0.26f, 0.12f, paint);
            B(0.42f, 0.82f, -0.96f, 0.075f, 0.26f, 0.12f, paint);
            B(0, 0.99f, -0.990f, 1.33f, 0.080f, 0.240f, paint);
        }
        // Wheels go at x = ±0.61 and z = ±0.74 with radius 0.27, so their bottoms reach y 0 like
        // the body's lowest piece at 0.23.
        CarFourWheels(0.61f, 0.74f,0.27f);
    }

    /// <summary>
    /// The lookup table is rebuilt on every call; any character without an entry makes the indexer
    /// throw KeyNotFoundException.
    /// </summary>
    private static void CarNumber(string number, Tile color, float x = 0.646f, float y = 0.58f, float z = 0.10f, float size = 0.059f)
    {
        // A narrow three-by-five pixel font, mirrored on both sides of the car.
        var digits = new Dictionary<char, string>
        {
            ['0'] = "111101101101111", ['1'] = "010110010010111", ['2'] = "111001111100111", ['3'] = "111001111001111", ['4'] = "101101111001001",
            ['5'] = "111100111001111", ['6'] = "111100111101111", ['7'] = "111001010010010", ['8'] = "111101111101111", ['9'] = "111101111001111"
        };
        for (int i = 0; i < number.Length; i++)
        {
            // Each glyph string holds 15 characters read as five rows of three, indexed row * 3 +
            // column.
            string glyph = digits[number[i]];
            // Height is y + (2 − row) * size, so row 0 is 2 sizes above y and row 4 is 2 sizes
            // below. Depth is (2·Length − 1 − 4i − column) * size + z: for two digits, the first
            // spans 3 to 1 sizes and the second −1 to −3, centred on z with a one-column gap. With
            // size 0.059 and z 0.10, the first column lands at 0.277.
            for (int row = 0; row < 5; row++)
                for (int column = 0; column < 3; column++)
                    if (glyph[row * 3 + column] == '1')
                        foreach (float side in new[] { -1f, 1f })
                            B(side*x, y + (2 - row) * size, (number.Length * 2f - 1f - i * 4 - column) * size + z, 0.024f, size * .88f, size * .88f, color);
        }
    }
}
