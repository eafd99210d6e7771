/*
 * Builds character, creature and prop models from boxes: each register method calls B and the
 * shape helpers to fill the shared _boxes list, then calls Add with a name and a behavior. The
 * static constructor runs every registration step before it fills the world-figure name, id and
 * action tables. The shape helpers and ScaleCharacterFromFeet all work on whatever _boxes holds at
 * that moment, so a model's boxes must be complete, and any scaling done, before its Add call.
 */
using ValteTor;
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

/// <summary>Procedural character and creature meshes generated from compact box descriptions.</summary>
public static partial class Models
{
    /// <summary>All registered creatures.</summary>
    public static readonly List<Model> Creatures = [];

    public static readonly List<Model> Props = [];

    public static readonly string[] FeaturedAnimalNames =
        ["Bij", "Vos", "Hond", "Zombie", "Slijm", "Kikker", "Beer", "Tijger", "Panda", "Leeuw", "Wasbeer", "Paard", "Kip", "Koe", "Schaap", "Walrus", "Olifant", "Giraffe"];

    private static List<Model>? _buildableAnimals;
    private static HashSet<string>? _buildableAnimalNames;

    private static List<Model>? _wildlifeAnimals;
    /// <summary>
    /// Compared with OrdinalIgnoreCase, so a name excluded here still matches if it is written as
    /// "ostrich" or "FAIRY".
    /// </summary>
    private static readonly HashSet<string> NonWildlifeCreatureNames = new(StringComparer.OrdinalIgnoreCase) { "Ostrich", "Penguin", "Fairy", "Talking pony", "Clockwork bee", "Cherry fox", "Fairy frog" };

    private static List<Model>? _swimmers;

    /// <summary>
    /// Shared scratch list for the model being built; ScaleCharacterFromFeet rewrites whatever it
    /// holds, so only the current model's boxes may be in it when that helper runs.
    /// </summary>
    private static readonly List<ModelBox> _boxes = [];

    /// <summary>
    /// Every explicit duration passed to Action in the constructor (4.2 to 7) stays below this
    /// value.
    /// </summary>
    public const float MaximumFigureActionDuration = 9f;
    private static readonly IReadOnlyList<FigureActionDefinition>[] FigureActions;
    public static readonly string[] WorldFigureNames;
    public static readonly string[] WorldFigureIds;
    public const int WorldFigureCount = FigureCatalog.TotalCount;
    private static List<Model>? _worldFigures;
    private static readonly object _worldFigureLock = new();
    private static readonly Dictionary<string, Model> _figureSeriesModels = new();

    /// <summary>
    /// Registers every creature, person, popular character and prop, then fills the world-figure
    /// tables. Names, ids and actions are read by the same figure index as FigureCatalog's series:
    /// Disney 0..15 in RegisterPopularCharacters order, Nijntje 16..25 and Cars 26..37 in
    /// EnsureFigureSeriesModels order. Each figure offers three actions.
    /// </summary>
    static Models()
    {
        // Registration runs before the figure tables are assigned, so the models exist by the time
        // any world-figure lookup reads these arrays.
        RegisterAnimals();
        RegisterPeople();
        RegisterPopularCharacters();
        RegisterProps();
        WorldFigureNames =
        [
            "Woody", "Buzz Lightyear", "Mickey Mouse", "Minnie Mouse", "Elsa", "Pebble the Snowman", "Stitch", "Donald Duck",
            "Goofy", "Pluto", "Simba", "Ariel", "Rapunzel", "Vaiana", "Mike Wazowski", "Sulley",
            "Nijntje", "Nina", "Snuffie", "Boris", "Barbara", "Knorretje", "Vader Pluis", "Moeder Pluis", "Opa Pluis", "Oma Pluis",
            "Bliksem McQueen", "Takel", "Sally", "Doc Hudson", "Luigi", "Guido", "Fillmore", "Sarge", "Chick Hicks",
            "Cruz Ramirez", "Jackson Storm", "Mack"
        ];
        // Only lowercasing and replacing spaces with hyphens happen here, so "Buzz Lightyear"
        // becomes "buzz-lightyear" and "Pebble the Snowman" becomes "pebble-the-snowman". Other
        // characters are kept as they are.
        WorldFigureIds = Array.ConvertAll(WorldFigureNames, name => name.ToLowerInvariant().Replace(' ', '-'));
        // These shared definitions are reused in several rows below, so each row that lists wave
        // refers to the same instance.
        var wave = Action("Zwaaien", FigureActionMotion.Wave);
        var dance = Action("Dansen", FigureActionMotion.Dance);
        var jump = Action("Springen", FigureActionMotion.Jump);
        var hug = Action("Knuffelen", FigureActionMotion.Hug);
        // One list instance is placed in all twelve Cars rows at the end of FigureActions. Only
        // its spin action sets a longer duration (4.8).
        IReadOnlyList<FigureActionDefinition> car =
            [Action("Motor laten brullen", FigureActionMotion.CarRev), Action("Toeteren", FigureActionMotion.CarHorn), Action("Rondje draaien", FigureActionMotion.CarTurn, 4.8f)];
        // There are 38 rows: 16 Disney rows, 10 Nijntje rows, then the 12 car rows. This matches
        // the 38 entries of WorldFigureNames, so index i in either table refers to the same
        // figure. Each row holds exactly three actions.
        FigureActions =
        [
            [wave, Action("Lasso zwaaien", FigureActionMotion.Lasso, 4.4f), dance],
            [Action("Vliegen", FigureActionMotion.Fly, 7f), Action("Heldenpose", FigureActionMotion.HeroPose), Action("Salueren", FigureActionMotion.Salute)],
            [wave, Action("Oren wiebelen", FigureActionMotion.EarWiggle), dance],
            [wave, Action("Buigen", FigureActionMotion.Bow), dance],
            [Action("IJstoverij", FigureActionMotion.Magic, 4.8f), Action("Pirouette", FigureActionMotion.Spin), wave],
            [hug, Action("Waggelen", FigureActionMotion.Waddle), wave],
            [Action("Oren wiebelen", FigureActionMotion.EarWiggle), jump, Action("Rondtollen", FigureActionMotion.Spin)],
            [Action("Waggelen", FigureActionMotion.Waddle), Action("Fladderen", FigureActionMotion.Flap), wave],
            [dance, wave, jump],
            [Action("Blaffen", FigureActionMotion.Bark), Action("Kwispelen", FigureActionMotion.TailWag), jump],
            [Action("Brullen", FigureActionMotion.Roar), Action("Kwispelen", FigureActionMotion.TailWag), jump],
            [Action("Haar zwieren", FigureActionMotion.HairSway), wave, dance],
            [Action("Haar zwieren", FigureActionMotion.HairSway), Action("Gloeiend haar", FigureActionMotion.Magic, 4.8f), dance],
            [Action("Oceaanmagie", FigureActionMotion.Magic, 4.8f), Action("Haar zwieren", FigureActionMotion.HairSway), wave],
            [Action("Grapje vertellen", FigureActionMotion.Joke, 4.2f), wave, jump],
            [Action("Brullen", FigureActionMotion.Roar), hug, wave],
            [wave, Action("Oren wiebelen", FigureActionMotion.EarWiggle), jump],
            [Action("Touwtjespringen", FigureActionMotion.Jump, 4.2f), Action("Oren wiebelen", FigureActionMotion.EarWiggle), wave],
            [Action("Blaffen", FigureActionMotion.Bark), Action("Kwispelen", FigureActionMotion.TailWag), jump],
            [wave, dance, hug],
            [wave, dance, Action("Buigen", FigureActionMotion.Bow)],
            [wave, dance, jump],
            [wave, Action("Oren wiebelen", FigureActionMotion.EarWiggle), hug],
            [wave, hug, dance],
            [Action("Voorlezen", FigureActionMotion.Joke, 4.2f), wave, Action("Buigen", FigureActionMotion.Bow)],
            [Action("Bloemendans", FigureActionMotion.Dance, 4.2f), wave, hug],
            car, car, car, car, car, car, car, car, car, car, car, car
        ];
    }

    private static void RegisterPopularCharacters()
    {
        // The call order has to follow WorldFigureNames indexes 0..15. The sixth call,
        // RegisterOlaf, pairs with index 5, "Pebble the Snowman".
        RegisterWoody(); RegisterBuzzLightyear(); RegisterMickeyMouse(); RegisterMinnieMouse();
        RegisterElsa(); RegisterOlaf(); RegisterStitch(); RegisterDonaldDuck(); RegisterGoofy(); RegisterPluto();
        RegisterSimba(); RegisterAriel(); RegisterRapunzel(); RegisterVaiana(); RegisterMikeWazowski(); RegisterSulley();
    }
    /// <summary>
    /// Lays three boxes over each other on the same center, and each one keeps a single axis at
    /// full size. For width .32, the narrow size is .2496. The boxes overlap in a cross whose
    /// corners are cut back, which reads as a rounded block rather than a hard cube.
    /// </summary>
    private static void CharacterRound(float x, float y, float z, float width, float height, float depth, Tile tile, bool leg = false)
    { B(x, y, z, width * .78f, height, depth * .78f, tile, leg); B(x, y, z, width, height * .74f, depth * .78f, tile, leg); B(x, y, z, width * .78f, height * .74f, depth, tile, leg); }
    private static void CharacterEyes(float spread, float y, float z, Tile iris)
    {
        // Side -1 comes first, so for both eyes the four boxes are added in the same order.
        foreach (float side in new[] { -1f, 1f })
        {
            float cx = side * spread;
            // The layers step forward in z (0, .013, .025, .035), so the iris sits in front of the
            // white and the slate pupil in front of the iris. The highlight x offset is -.006 on
            // both sides, so both highlights shift the same way instead of mirroring.
            B(cx, y, z, .07f, .087f, .022f, Tile.WoolWhite); B(cx, y, z + .013f, .037f, .06f, .02f, iris); B(cx, y, z + .025f, .019f, .043f, .018f, Tile.Slate); B(cx - .006f, y + .015f, z + .035f, .009f, .014f, .01f, Tile.WoolWhite);
        }
    }
    private static void CharacterMouseEars(float y)
    { foreach (float side in new[] { -1f, 1f }) CharacterRound(side * .255f, y, -.015f, .32f, .32f, .14f, Tile.Slate); }
    private static void ScaleCharacterFromFeet(float scale)
    {
        // Every field is multiplied by the same factor around the origin, including MotionPivot
        // and JointPivot, so joints still rotate about the right points. A coordinate at y 0 stays
        // at 0 and one at 1.0 becomes 1.6 with scale 1.6, which keeps the feet at the ground line.
        for (int i = 0; i < _boxes.Count; i++)
        {
            var box = _boxes[i]; _boxes[i] = new(box.Min * scale, box.Max * scale, box.Tile, box.Leg, box.Primary, box.Motion, box.MotionPivot * scale, box.Joint, box.JointPivot * scale);
        }
    }
    private static void RegisterWoody()
    {
        // Boot, sole and buckle boxes pass leg: true, which groups them with the trouser box for
        // each side.
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * .115f, .47f, 0, .18f, .66f, .22f, Tile.WoolBlue, leg: true);
            B(side * .115f, .13f, .025f, .2f, .26f, .26f, Tile.Chocolate, leg: true);
            B(side * .115f, .055f, .13f, .21f, .11f, .26f, Tile.Chocolate, leg: true);
            B(side * .115f, .21f, .16f, .065f, .065f, .025f, Tile.Gold, leg: true);
        }
        B(0, 1.02f, 0, .4f, .47f, .26f, Tile.WoolYellow);
        for (int slat = 0; slat < 5; slat++)
            B(0, .84f + slat * .075f, .139f, .39f, .012f, .013f, Tile.WoolOrange);
        foreach (float gap in new[] { -.15f, -.05f, .05f, .15f })
            B(gap, 1.02f, .147f, .013f, .44f, .014f, Tile.WoolOrange);
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * .14f, 1.06f, .163f, .13f, .35f, .055f, Tile.WoolWhite);
            B(side * .16f, 1.15f, .194f, .072f, .063f, .018f, Tile.Slate); B(side * .12f, .99f, .195f, .048f, .074f, .018f, Tile.Slate);
            // Arm, cuff and hand boxes also pass leg: true, on the same flag as the legs.
            B(side * .285f, 1.01f, 0, .15f, .42f, .2f, Tile.WoolYellow, leg: true);
            B(side * .285f, .85f, .107f, .15f, .027f, .018f, Tile.WoolOrange, leg: true);
            B(side * .285f, .75f, .015f, .15f, .13f, .2f, Tile.Sand, leg: true);
        }
        B(0, .8f, 0, .43f, .075f, .285f, Tile.Chocolate);
        B(0, .8f, .154f, .095f, .072f, .023f, Tile.Gold);
        B(-.12f, 1.13f, .205f, .068f, .072f, .02f, Tile.Gold);
        B(0, 1.285f, .02f, .15f, .12f, .16f, Tile.Sand);
        B(0, 1.25f, .018f, .31f, .075f, .29f, Tile.WoolRed);
        B(.085f, 1.19f, .183f, .1f, .16f, .045f, Tile.WoolRed);
        // The head is a rounded block. The hair box, eyes, nose and mouth that follow are offset
        // from its center at y 1.49.
        CharacterRound(0, 1.49f, .005f, .32f, .37f, .31f, Tile.Sand);
        B(0, 1.63f, -.045f, .3f, .1f, .28f, Tile.Chocolate);
        CharacterEyes(.071f, 1.52f, .167f, Tile.WoolBlue);
        B(0, 1.45f, .182f, .065f, .065f, .074f, Tile.Sand);
        B(0, 1.395f, .167f, .105f, .022f, .02f, Tile.Slate);
        // Single broad brim, with only a hint of arched crown above it.
        B(0, 1.72f, 0, .75f, .07f, .59f, Tile.Chocolate);
        B(0, 1.81f, -.02f, .39f, .16f, .35f, Tile.Chocolate);
        B(0, 1.885f, -.02f, .31f, .075f, .29f, Tile.Chocolate);
        B(0, 1.765f, .175f, .39f, .045f, .032f, Tile.Slate);
        // Woody gets no scaling call, so his boxes reach Add at the sizes listed above.
        Add("Woody", [], Behavior.Walk);
    }

    private static void RegisterBuzzLightyear()
    {
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * .14f, .44f, 0, .22f, .62f, .25f, Tile.WoolWhite, leg: true);
            B(side * .14f, .4f, .14f, .23f, .11f, .045f, Tile.WoolPurple, leg: true);
            B(side * .14f, .19f, 0, .23f, .08f, .28f, Tile.WoolGreen, leg: true);
            B(side * .14f, .095f, .075f, .25f, .19f, .37f, Tile.WoolWhite, leg: true);
            B(side * .14f, .04f, .11f, .26f, .08f, .35f, Tile.WoolPurple, leg: true);
        }
        CharacterRound(0, 1.02f, -.015f, .51f, .56f, .35f, Tile.WoolWhite);
        B(0, .775f, .025f, .44f, .1f, .35f, Tile.WoolGreen);
        B(0, 1.2f, .186f, .46f, .17f, .065f, Tile.WoolPurple);
        B(-.11f, 1.075f, .198f, .19f, .08f, .041f, Tile.Gold);
        B(-.11f, 1.075f, .226f, .13f, .03f, .018f, Tile.WoolWhite);
        B(.1f, 1.095f, .218f, .055f, .09f, .035f, Tile.WoolRed);
        B(.166f, 1.095f, .218f, .045f, .09f, .035f, Tile.Gold);
        B(.223f, 1.095f, .218f, .036f, .09f, .035f, Tile.WoolBlue);
        B(0, .89f, .19f, .22f, .095f, .047f, Tile.WoolPurple);
        B(0, 1.12f, -.24f, .32f, .37f, .18f, Tile.WoolWhite);
        B(0, 1.15f, -.335f, .22f, .28f, .042f, Tile.WoolGreen);
        foreach (float side in new[] { -1f, 1f })
        {
            // Side -1 gets RightArm and side +1 gets LeftArm. Every box that passes this joint and
            // shoulderPivot forms one group that turns about the pivot.
            ModelJoint arm = side < 0 ? ModelJoint.RightArm : ModelJoint.LeftArm;
            Vector3 shoulderPivot = new(side * .24f, 1.3f, -.28f);
            B(side * .26f, .89f, -.28f, .15f, .82f, .1f, Tile.WoolWhite, joint: arm, jointPivot: shoulderPivot);
            B(side * .305f, .89f, -.34f, .06f, .82f, .027f, Tile.WoolPurple, joint: arm, jointPivot: shoulderPivot);
            B(side * .26f, .535f, -.28f, .17f, .11f, .13f, Tile.WoolRed, joint: arm, jointPivot: shoulderPivot);
            // Four red bands at evenly spaced heights, .15 apart, on the back panel of each joint
            // group.
            foreach (float y in new[] { .64f, .79f, .94f, 1.09f }) B(side * .26f, y, -.343f, .14f, .036f, .025f, Tile.WoolRed, joint: arm, jointPivot: shoulderPivot);
            // This hub box sits at the pivot point but has no joint, so it stays still while the
            // joint group turns around it.
            B(side * .24f, 1.3f, -.28f, .13f, .12f, .13f, Tile.WoolGreen);
            // The shoulder, upper arm, cuff and glove use leg: true rather than the joint, so they
            // stay separate from the jointed back panel.
            CharacterRound(side * .34f, 1.19f, 0, .24f, .22f, .27f, Tile.WoolGreen, leg: true);
            B(side * .345f, .96f, .02f, .21f, .29f, .25f, Tile.WoolWhite, leg: true);
            B(side * .345f, .86f, .03f, .22f, .07f, .26f, Tile.WoolGreen, leg: true);
            B(side * .345f, .745f, .05f, .2f, .16f, .23f, Tile.WoolWhite, leg: true);
        }
        B(0, 1.49f, -.04f, .4f, .39f, .34f, Tile.WoolGreen);
        CharacterRound(0, 1.515f, .084f, .32f, .34f, .2f, Tile.Sand);
        CharacterEyes(.074f, 1.555f, .195f, Tile.WoolBlue);
        B(0, 1.48f, .216f, .065f, .063f, .06f, Tile.Sand);
        B(0, 1.43f, .19f, .13f, .025f, .028f, Tile.Slate);
        B(0, 1.382f, .205f, .035f, .035f, .025f, Tile.Slate);
        B(0, 1.727f, -.015f, .4f, .09f, .34f, Tile.WoolWhite);
        B(0, 1.35f, .025f, .49f, .085f, .39f, Tile.WoolPurple);
        // Buzz's boxes are modelled at a smaller scale and enlarged 1.6 times from the feet. This
        // must run before Add, while _boxes still holds only Buzz's boxes.
        ScaleCharacterFromFeet(1.6f);
        Add("Buzz Lightyear", [], Behavior.Walk);
    }
}
