/*
 * Registers a series of named figures, each built by one method as a fixed run of helper calls
 * with literal numbers and Tile values, and defines the ModelBox and Model data types. Inside each
 * method the calls run top to bottom. Loops over the side values -1 and 1 repeat a call with its
 * first argument negated, so those calls come in pairs of opposite sign. Every register method
 * ends by passing a display name to FinishSeriesFigure after all its other calls. ModelBox is an
 * immutable record of two corner vectors, a tile and joint and motion settings, and Model groups
 * an array of such boxes with a name, tile variants and behavior flags.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;


public static partial class Models
{
    /// <summary>
    /// Starts from SportCarBase with red and blue tiles and default remaining arguments, then adds
    /// yellow pieces and the number "95" before naming the figure.
    /// </summary>
    private static void RegisterMcQueen()
    {
        SportCarBase(Tile.WoolRed, Tile.WoolBlue);
        foreach (var side in new[] { -1f, 1f })
        {
            // The loop makes five calls per side: the second argument alternates .42, .50, .42,
            // .50, .42 through t % 2, while the third steps down by .11 from -.37 to -.81.
            for (var t = 0; t < 5; ++t)
                B(side * .657f, .42f + t % 2 * .08f, -.37f - t * .11f,
                    .022f, .080f, .19f, Tile.WoolYellow);
            B(side * .42f, .705f, .66f, .12f, .016f, .30f, Tile.WoolYellow);
        }
        B(0, .739f, .72f, .35f, .025f, .25f, Tile.WoolYellow);
        B(0, .758f, .72f, .26f, .019f, .17f, Tile.WoolRed);
        CarNumber("95", Tile.WoolYellow, .646f, .58f, .10f, .059f);
        FinishSeriesFigure("Bliksem McQueen");
    }

    /// <summary>
    /// Built without SportCarBase: the base shapes are given directly, and CarFourWheels gets false
    /// and a Marble tile, the same extra arguments Guido and Sarge pass.
    /// </summary>
    private static void RegisterTakel()
    {
        B(0, .41f, 0, 1.13f, .30f, 2.06f, Tile.Chocolate);
        B(0, .67f, .44f, 1.03f, .32f, .90f, Tile.Terracotta);
        B(0, 1.045f, .13f, .98f, .48f, .75f, Tile.Chocolate);
        B(0, 1.32f, .12f, 1.06f, .08f, .86f, Tile.Terracotta);
        CarFace(.46f, 1.06f, .52f, Tile.WoolGreen);
        B(0, .66f, .915f, .76f, .24f, .06f, Tile.Slate);
        foreach (var side in new[] { -1f, 1f })
        {
            // Unlike the other paired calls here, the tile depends on side, so the negative side
            // gets WoolGreen and the positive side gets Ice.
            CharacterRound(side * .41f, .765f, .957f, .210f, .200f, .065f,
                side < 0 ? Tile.WoolGreen : Tile.Ice);
            B(side * .095f, .64f, .98f, .145f, .15f, .05f, Tile.WoolWhite);
            B(side * .56f, .80f, -.63f, .10f, .60f, .76f, Tile.Chocolate);
            B(side * .26f, 1.15f, -.53f, .10f, .87f, .12f, Tile.Slate);
            B(side * .26f, 1.61f, -.72f, .10f, .13f, .44f, Tile.Slate);
            B(side * .69f, 1.11f, .13f, .13f, .18f, .11f, Tile.Terracotta);
        }
        B(0, 1.64f, -.90f, .57f, .11f, .14f, Tile.Slate);
        B(0, 1.11f, -1.035f, .046f, .99f, .05f, Tile.Slate);
        B(.085f, .65f, -1.035f, .18f, .07f, .06f, Tile.Marble);
        B(.16f, .74f, -1.035f, .06f, .18f, .06f, Tile.Marble);
        B(-.38f, .6f, .12f, .08f, .15f, .31f, Tile.WoolGreen);
        CarFourWheels(.58f, .72f, .30f, false, Tile.Marble);
        FinishSeriesFigure("Takel");
    }

    private static void RegisterSally()
    {
        // Passes false as the third argument to SportCarBase, where McQueen, Chick Hicks and Cruz
        // Ramirez leave it at its default.
        SportCarBase(Tile.Ice, Tile.WoolGreen, false);
        foreach (var side in new[] { -1f, 1f })
        {
            CharacterRound(side * .38f, .575f, 1.106f, .260f, .23f, .055f,
                Tile.WoolWhite, false);
        }
        B(0, .26f, 1.155f, .85f, .045f, .042f, Tile.Marble);
        B(0, .33f, -1.148f, .30f, .075f, .027f, Tile.WoolWhite);
        FinishSeriesFigure("Sally");
    }

    private static void RegisterDocHudson()
    {
        B(0, .42f, 0, 1.23f, .28f, 2.37f, Tile.WoolBlue);
        B(0, .66f, .64f, 1.22f, .22f, 1.14f, Tile.WoolBlue);
        CharacterRound(0, .87f, -.17f, 1.04f, .48f, 1.15f, Tile.WoolBlue, false);
        CarFace(.49f, .945f, .437f, Tile.WoolBlue);
        foreach (var side in new[] { -1f, 1f })
        {
            CharacterRound(side * .47f, .65f, 1.235f, .22f, .22f, .07f,
                Tile.WoolWhite);
            B(side * .527f, .93f, -.22f, .03f, .20f, .58f, Tile.Klei);
            B(side * .645f, .49f, 0, .025f, .032f, 1.58f, Tile.Marble);
        }
        B(0, .465f, 1.239f, .74f, .23f, .045f, Tile.Marble);
        // Seven calls with first argument -.30 + i * .10, running -.30, -.20 through .30, so the
        // row is symmetric around zero.
        for (var i = 0; i < 7; ++i)
            B(-.30f + i * .10f, .47f, 1.27f, .035f, .20f, .025f, Tile.Slate);
        B(0, .295f, 1.245f, 1.19f, .065f, .07f, Tile.Marble);
        CarSmile(.42f, 1.285f, .50f);
        CarFourWheels(.62f, .79f, .28f);
        CarNumber("51", Tile.WoolYellow, .657f, .68f, -.15f, .059f);
        FinishSeriesFigure("Doc Hudson");
    }

    private static void RegisterLuigi()
    {
        CharacterRound(0, .47f, 0, .94f, .46f, 1.52f, Tile.WoolYellow);
        // This second CharacterRound call passes an extra false argument that the first call
        // leaves out.
        CharacterRound(0, .83f, -.075f, .85f, .63f, .96f, Tile.WoolYellow,
            false);
        B(0, 1.16f, -.12f, .73f, .04f, .75f, Tile.Slate);
        CarFace(.395f, .91f, .444f, Tile.Terracotta);
        foreach (var side in new[] { -1f, 1f })
        {
            CharacterRound(side * .285f, .62f, .801f, .21f, .2f, .05f, Tile.WoolWhite);
            B(side * .43f, .88f, -.11f, .03f, .26f, .56f, Tile.Slate);
            B(side * .447f, .88f, -.11f, .024f, .19f, .47f, Tile.Klei);
        }
        B(0, .31f, .797f, .84f, .065f, .07f, Tile.Marble);
        CarSmile(.445f, .81f, .430f);
        CarFourWheels(.47f, .49f, .225f);
        FinishSeriesFigure("Luigi");
    }

    private static void RegisterGuido()
    {
        // Like Takel, the body is built from direct calls rather than SportCarBase, and CarSmile
        // runs before the paired loop instead of after it.
        B(0, .29f, 0, .76f, .28f, .96f, Tile.WoolBlue);
        B(0, .54f, -.16f, .73f, .33f, .64f, Tile.WoolBlue);
        B(0, .84f, -.15f, .65f, .12f, .53f, Tile.WoolBlue);
        CarFace(.30f, .76f, .16f, Tile.Terracotta);
        CarSmile(.47f, .325f, .31f);
        foreach (var side in new[] { -1f, 1f })
        {
            B(side * .28f, .66f, .38f, .085f, 1.04f, .08f, Tile.Slate);
            B(side * .25f, .15f, .78f, .10f, .08f, .91f, Tile.Marble);
            B(side * .27f, .35f, .48f, .10f, .40f, .07f, Tile.Marble);
            B(side * .40f, .47f, -.23f, .075f, .10f, .23f, Tile.WoolOrange);
        }
        B(0, 1.18f, .38f, .66f, .08f, .10f, Tile.Slate);
        CarFourWheels(.395f, .29f, .18f, false, Tile.Marble);
        FinishSeriesFigure("Guido");
    }

    private static void RegisterFillmore()
    {
        B(0, .5f, 0, 1.13f, .5f, 2.06f, Tile.WoolGreen);
        CharacterRound(0, 1.04f, -.05f, 1.10f, .73f, 1.99f, Tile.WoolGreen, false);
        B(0, 1.43f, -.04f, 1.04f, .11f, 1.85f, Tile.WoolWhite);
        CarFace(.48f, 1.20f, 1.004f, Tile.Terracotta);
        B(0, .94f, 1.035f, .77f, .085f, .028f, Tile.WoolWhite);
        CarSmile(.51f, 1.061f, .600f);
        foreach (var side in new[] { -1f, 1f })
        {
            CharacterRound(side * .42f, .735f, 1.05f, .20f, .19f, .046f, Tile.WoolWhite);
            // Three calls per side whose third argument steps by -.49: .45, -.04 and -.53.
            for (var i = 0; i < 3; ++i)
                B(side * .565f, 1.12f, .45f - i * .49f, .026f, .34f, .34f,
                    Tile.Klei);
            // Each Vector2 supplies one position, with p.X passed as the third argument and p.Y as
            // the second, so the first point puts .66 second and -.52 third.
            foreach (var p in new[] {
                new Vector2(-.52f, .66f), new Vector2(.13f, .56f) })
            {
                // These two calls share a position and swap the fifth and sixth arguments (.06 and
                // .27), and the next call uses side factor .600 instead of .581 with a smaller
                // tile.
                B(side * .581f, p.Y, p.X, .030f, .06f, .27f, Tile.WoolPink);
                B(side * .581f, p.Y, p.X, .030f, .27f, .06f, Tile.WoolPink);
                B(side * .600f, p.Y, p.X, .018f, .085f, .085f, Tile.WoolYellow);
            }
        }
        B(0, .75f, 1.058f, .025f, .24f, .023f, Tile.WoolYellow);
        // Eight calls spaced by Tau / 8 around the point (0, .75) with radius .12: i = 0 gives
        // first argument .12 and second .75, i = 2 gives 0 and .87, and i = 4 gives -.12 and .75.
        for (var i = 0; i < 8; ++i)
        {
            var a = i * MathF.Tau / 8f;
            B(MathF.Cos(a) * .12f, .75f + MathF.Sin(a) * .12f, 1.058f,
                .05f, .05f, .024f, Tile.WoolYellow);
        }
        B(-.045f, .71f, 1.058f, .09f, .035f, .024f, Tile.WoolYellow);
        B(.045f, .71f, 1.058f, .09f, .035f, .024f, Tile.WoolYellow);
        CarFourWheels(.57f, .67f, .25f);
        FinishSeriesFigure("Fillmore");
    }

    private static void RegisterSarge()
    {
        B(0, .36f, 0, 1.08f, .25f, 1.83f, Tile.Moss);
        B(0, .60f, .43f, 1f, .25f, .93f, Tile.WoolGreen);
        B(0, .81f, -.38f, .96f, .50f, 1.03f, Tile.WoolGreen);
        B(0, 1.13f, -.29f, 1.06f, .15f, 1f, Tile.Moss);
        CarFace(.43f, .995f, .297f, Tile.Terracotta);
        foreach (var side in new[] { -1f, 1f })
        {
            B(side * .37f, .65f, .94f, .20f, .18f, .045f, Tile.WoolWhite);
            B(side * .505f, .885f, -.35f, .034f, .300f, .66f, Tile.Slate);
            B(side * .515f, .50f, .45f, .055f, .035f, .43f, Tile.Marble);
        }
        B(0, .58f, .944f, .44f, .360f, .03f, Tile.Slate);
        // Five calls with first argument -.18 + i * .09, running from -.18 to .18 in equal steps.
        for (var i = 0; i < 5; ++i)
            B(-.18f + i * .09f, .58f, .968f, .035f, .300f, .023f, Tile.Marble);
        B(0, .31f, .98f, 1.14f, .08f, .10f, Tile.Marble);
        CarSmile(.41f, .993f, .480f);
        // Same position as the next call, with the fourth and sixth arguments swapped (.21 and
        // .065).
        B(0, .765f, .51f, .21f, .018f, .065f, Tile.WoolWhite);
        B(0, .765f, .51f, .065f, .018f, .21f, Tile.WoolWhite);
        B(0, .77f, -1f, .45f, .45f, .16f, Tile.Slate);
        B(0, .77f, -1.09f, .17f, .17f, .028f, Tile.Marble);
        CarFourWheels(.55f, .63f, .27f, false, Tile.Marble);
        FinishSeriesFigure("Sarge");
    }

    private static void RegisterChickHicks()
    {
        SportCarBase(Tile.WoolGreen, Tile.Terracotta);
        // CarNumber runs before the paired loop here, where McQueen and Cruz Ramirez call it after
        // theirs; all three pass the same values after the tile.
        CarNumber("86", Tile.WoolYellow, .646f, .58f, .10f, .059f);
        foreach (var side in new[] { -1f, 1f })
        {
            for (var row = 0; row < 2; ++row)
            {
                // The tile index (t + row) % 5 shifts the list by one per row: row 0 runs White,
                // Red, Blue, Orange, Yellow and row 1 runs Red, Blue, Orange, Yellow, White; the
                // third argument steps -.83, -.65, -.47, -.29, -.11 and the second is .36 or .46.
                for (var t = 0; t < 5; ++t)
                    B(side * .657f, .36f + row * .10f, -.83f + t * .18f,
                        .022f, .067f, .12f, new[] { Tile.WoolWhite, Tile.WoolRed,
                            Tile.WoolBlue, Tile.WoolOrange, Tile.WoolYellow }[(t + row) % 5]);
            }
            B(side * .22f, .45f, 1.165f, .21f, .065f, .025f, Tile.Slate);
        }
        B(0, .745f, .76f, .45f, .030f, .28f, Tile.WoolYellow);
        FinishSeriesFigure("Chick Hicks");
    }

    private static void RegisterCruzRamirez()
    {
        SportCarBase(Tile.WoolYellow, Tile.Terracotta);
        foreach (var side in new[] { -1f, 1f })
        {
            B(side * .650f, .375f, -.09f, .023f, .065f, 1.53f, Tile.WoolBlue);
            B(side * .18f, .745f, .76f, .095f, .022f, .52f, Tile.WoolBlue);
        }
        // The number "51" is also used by Doc Hudson, with a yellow tile and different placement
        // values there.
        CarNumber("51", Tile.WoolBlue, .646f, .58f, .10f, .059f);
        FinishSeriesFigure("Cruz Ramirez");
    }

    private static void RegisterJacksonStorm()
    {
        // The only call shown that passes a fourth argument, .92, to SportCarBase.
        SportCarBase(Tile.Slate, Tile.WoolBlue, true, .92f);
        B(0, 1.05f, -1.02f, 1.47f, .085f, .26f, Tile.Slate);
        foreach (var side in new[] { -1f, 1f })
        {
            B(side * .65f, .35f, -.08f, .025f, .065f, 1.67f, Tile.WoolBlue);
            B(side * .60f, .57f, -.67f, .13f, .23f, .42f, Tile.WoolBlue);
            B(side * .2f, .739f, .74f, .075f, .022f, .59f, Tile.WoolBlue);
        }
        CarNumber("20", Tile.WoolBlue, .646f, .58f, .10f, .059f);
        FinishSeriesFigure("Jackson Storm");
    }

    private static void RegisterMack()
    {
        // Uses the largest literal values among these figures and adds its wheels one call at a
        // time through CarWheel instead of CarFourWheels.
        B(0, .46f, -.28f, 1.48f, .30f, 2.95f, Tile.Slate);
        B(0, .94f, .8f, 1.42f, .65f, 1.12f, Tile.WoolRed);
        B(0, 1.51f, .17f, 1.43f, 1.03f, .99f, Tile.WoolRed);
        CarFace(.66f, 1.685f, .705f, Tile.WoolBlue);
        B(0, 2.1f, .13f, 1.48f, .14f, 1.07f, Tile.WoolRed);
        B(0, 2.13f, .73f, 1.4f, .065f, .35f, Tile.WoolRed);
        B(0, 2.11f, .928f, .32f, .025f, .027f, Tile.WoolYellow);
        B(0, .82f, 1.38f, .84f, .57f, .055f, Tile.Marble);
        // Eight calls with first argument -.35 + i * .1, running from -.35 to .35.
        for (var i = 0; i < 8; ++i)
            B(-.35f + i * .1f, .84f, 1.419f, .033f, .47f, .025f, Tile.Slate);
        CarSmile(.56f, 1.447f, .66f);
        B(0, .40f, 1.45f, 1.61f, .13f, .12f, Tile.Marble);
        B(0, .9f, -1.22f, 1.37f, .27f, .85f, Tile.WoolRed);
        B(0, 1.08f, -1.22f, .65f, .08f, .56f, Tile.Slate);
        foreach (var side in new[] { -1f, 1f })
        {
            B(side * .75f, 1.76f, -.39f, .09f, 1.2f, .12f, Tile.Marble);
            B(side * .91f, 1.61f, .27f, .2f, .24f, .1f, Tile.Marble);
            B(side * .73f, .62f, -.26f, .16f, .22f, .66f, Tile.Marble);
            B(side * .53f, 1.02f, 1.38f, .27f, .16f, .06f, Tile.WoolWhite);
            // Three z values on each of two sides give six CarWheel calls, all with .37, false and
            // Marble.
            foreach (var z in new[] { 1.0f, -.76f, -1.40f })
                CarWheel(side * .765f, z, .37f, false, Tile.Marble);
        }
        FinishSeriesFigure("Mack");
    }

}
/// <summary>
/// Immutable value type: every field is readonly and set once in the constructor, so changing a box
/// means building a new ModelBox.
/// </summary>
public readonly struct ModelBox
{
    /// <summary>
    /// Min and Max are stored exactly as passed; the constructor neither compares nor reorders
    /// them.
    /// </summary>
    public readonly Vector3 Min, Max;
    public readonly Tile Tile;
    public readonly bool Leg;
    public readonly bool Primary;
    public readonly ModelMotion Motion;
    public readonly Vector3 MotionPivot;
    public readonly ModelJoint Joint;
    public readonly Vector3 JointPivot;

    /// <summary>
    /// Leg and primary default to false, motion to None and joint to Automatic; the pivots default
    /// to the zero vector when left out.
    /// </summary>
    public ModelBox(Vector3 min, Vector3 max, Tile tile, bool leg = false, bool primary = false,
        ModelMotion motion = ModelMotion.None, Vector3 motionPivot = default,
        ModelJoint joint = ModelJoint.Automatic, Vector3 jointPivot = default)
    {
        Min = min; Max = max; Tile = tile; Leg = leg; Primary = primary;
        Motion = motion; MotionPivot = motionPivot; Joint = joint;
        JointPivot = jointPivot;
    }
}
/// <summary>
/// Boxes keeps the array reference the caller passed, since the constructor only assigns it, so
/// later writes through the caller's reference show through Boxes.
/// </summary>
public sealed class Model
{
    public readonly string Name;
    public readonly ModelBox[] Boxes;
    public readonly bool Animated;
    public readonly Tile[] Variants;
    public readonly Behavior Behavior;
    public readonly bool Worker;
    public readonly Tile WorkIcon;
    /// <summary>
    /// By default the model has Walk behavior, is not a worker and uses GrassTop as its work icon.
    /// </summary>
    public Model(string name, ModelBox[] boxes, bool animated,
        Tile[]? variants = null, Behavior behavior = Behavior.Walk,
        bool worker = false, Tile workIcon = Tile.GrassTop)
    {
        Name = name; Boxes = boxes; Animated = animated;
        // A null variants argument becomes an empty array, so Variants is never null and can be
        // iterated without a check.
        Variants = variants ?? Array.Empty<Tile>();
        Behavior = behavior; Worker = worker; WorkIcon = workIcon;
    }
}
