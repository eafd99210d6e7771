/*
 * Builds the named models from small parts. Each model's part calls come directly before the call
 * that names it (Animal, Add, AddWorker or Prop), so every part belongs to the first name that
 * follows it, and moving a line across a name moves the part to another model. Animal covers the
 * common four-legged case by handing its sizes to Quad, Face and Add. The giraffe, the upright
 * figures, the fliers and the water life make those closing calls themselves. Mirrored pairs come
 * from looping a sign over -1 and 1.
 */
using System.Numerics;

namespace ValteTor.Core;

public static partial class Models
{
    /// <summary>
    /// A four-legged creature: Quad's legs, body, head and tail with a Face on the front of the
    /// head. Boxes queued before the call (ears, horns, spots) become part of the same creature.
    /// </summary>
    static void Animal(string name, float length, float width, float height, float legHeight, Tile fur, Tile nose, Tile[] variants,
        Behavior b = Behavior.Walk, float headFwd = 0.34f, float headSize = 0.30f)
    {
        // Quad gets the same length, width, height and leg height that Face below uses to find the
        // head. The two stay lined up only because they share these arguments, so change them here
        // and not in the callers.
        Quad(length, width, height, legHeight, fur, headFwd, headSize);
        // The head centre sits at legHeight plus 90% of the body height, forward by headFwd, and
        // the face is 90% of headSize. For Hond this gives 0.30 + 0.30 × 0.9 = 0.57 high, 0.38
        // forward, and a size of 0.28 × 0.9 = 0.252.
        Face(0, legHeight + height * 0.9f, headFwd, headSize * 0.9f, nose);
        // Add comes last, so the parts Quad and Face lay down, and any laid down before Animal was
        // called, are all taken in under this name.
        Add(name, variants, b);
    }

    /// <summary>
    /// The creatures the simulation looks up by name: land animals, fliers and water life. The
    /// front of every creature faces +z and its feet stand at y 0.
    /// </summary>
    static void RegisterAnimals()
    {
        // Each loop over -1 and 1 mirrors a pair across x 0: here s * 0.09 gives -0.09 and 0.09.
        // This pair sits before Animal("Hond") and so belongs to Hond; moving it below that call
        // would hand it to Kat.
        foreach (var s in new[] { -1f, 1f }) B(s * 0.09f, 0.70f, 0.36f, 0.08f, 0.12f, 0.06f, Tile.Chocolate, primary: true);
        // Hond, Kat, Konijn and Paard pass a list of variant tiles. The creatures given [] pass
        // none.
        Animal("Hond", 0.70f, 0.32f, 0.30f, 0.30f, Tile.Chocolate, Tile.Slate, V(Tile.Chocolate, Tile.Sand, Tile.WoolWhite, Tile.Slate), headFwd: 0.38f, headSize: 0.28f);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.07f, 0.60f, 0.32f, 0.06f, 0.08f, 0.04f, Tile.WoolOrange, primary: true);
        Animal("Kat", 0.56f, 0.26f, 0.24f, 0.24f, Tile.WoolOrange, Tile.WoolPink, V(Tile.WoolOrange, Tile.Slate, Tile.WoolWhite, Tile.Sand), headFwd: 0.32f, headSize: 0.24f);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.06f, 0.56f, 0.22f, 0.06f, 0.20f, 0.04f, Tile.WoolWhite, primary: true);
        // After Behavior.Hop, the two positional numbers fill headFwd and then headSize in
        // Animal's parameter order, so both are 0.24 here.
        Animal("Konijn", 0.42f, 0.28f, 0.26f, 0.12f, Tile.WoolWhite, Tile.WoolPink, V(Tile.WoolWhite, Tile.Sand, Tile.Chocolate), Behavior.Hop, 0.24f, 0.24f);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.08f, 0.66f, 0.34f, 0.07f, 0.09f, 0.04f, Tile.WoolOrange);
        // Besides the mirrored pair, Vos gets two parts on the centre line: one ahead of the body
        // at z 0.52 and one behind it at z -0.48.
        B(0, 0.46f, 0.52f, 0.10f, 0.08f, 0.10f, Tile.WoolOrange); B(0, 0.42f, -0.48f, 0.09f, 0.09f, 0.08f, Tile.WoolWhite);
        Animal("Vos", 0.66f, 0.26f, 0.26f, 0.26f, Tile.WoolOrange, Tile.Slate, [], headFwd: 0.36f, headSize: 0.26f);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.10f, 0.92f, 0.46f, 0.08f, 0.10f, 0.05f, Tile.Stone);
        Animal("Wolf", 0.90f, 0.36f, 0.36f, 0.40f, Tile.Stone, Tile.Slate, [], headFwd: 0.48f, headSize: 0.32f);
        // Nothing is laid down between Wolf and Schaap, so Schaap is only what Quad and Face make.
        Animal("Schaap", 0.80f, 0.46f, 0.42f, 0.30f, Tile.WoolWhite, Tile.Slate, [], headFwd: 0.44f, headSize: 0.28f);
        // Each pass of this loop adds two parts on one side, so Koe gets four extra parts in all.
        foreach (var s in new[] { -1f, 1f })
        {
            B(s * 0.301f, 0.85f, 0.10f, 0.02f, 0.25f, 0.30f, Tile.Slate);
            B(s * 0.16f, 1.28f, 0.62f, 0.06f, 0.10f, 0.06f, Tile.Sand);
        }
        Animal("Koe", 1.20f, 0.60f, 0.55f, 0.55f, Tile.WoolWhite, Tile.WoolPink, [], headFwd: 0.66f, headSize: 0.40f);
        // Paard, Eenhoorn and RegenboogEenhoorn give Animal identical numbers and share this first
        // part at (0, 1.40, 0.52). They differ only in tiles, in the Gold part the two unicorns
        // add, and in the Rainbow part at z -0.80 that only RegenboogEenhoorn has.
        B(0, 1.40f, 0.52f, 0.08f, 0.24f, 0.30f, Tile.Slate);
        Animal("Paard", 1.30f, 0.45f, 0.55f, 0.75f, Tile.Chocolate, Tile.Slate, V(Tile.Chocolate, Tile.Sand, Tile.WoolWhite, Tile.Slate), headFwd: 0.70f, headSize: 0.36f);
        B(0, 1.40f, 0.52f, 0.08f, 0.24f, 0.30f, Tile.WoolPink); B(0, 1.54f, 0.74f, 0.06f, 0.24f, 0.06f, Tile.Gold);
        Animal("Eenhoorn", 1.30f, 0.45f, 0.55f, 0.75f, Tile.WoolWhite, Tile.WoolPink, [], headFwd: 0.70f, headSize: 0.36f);
        B(0, 1.40f, 0.52f, 0.08f, 0.24f, 0.30f, Tile.Rainbow); B(0, 1.54f, 0.74f, 0.06f, 0.24f, 0.06f, Tile.Gold);
        B(0, 0.90f, -0.80f, 0.12f, 0.40f, 0.12f, Tile.Rainbow);
        Animal("RegenboogEenhoorn", 1.30f, 0.45f, 0.55f, 0.75f, Tile.WoolWhite, Tile.WoolPink, [], headFwd: 0.70f, headSize: 0.36f);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.08f, 0.97f, 0.40f, 0.05f, 0.14f, 0.05f, Tile.Stone);
        B(0, 0.60f, 0.54f, 0.06f, 0.10f, 0.04f, Tile.WoolWhite);
        Animal("Geit", 0.80f, 0.34f, 0.36f, 0.45f, Tile.WoolWhite, Tile.Slate, [], headFwd: 0.44f, headSize: 0.28f);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.15f, 1.24f, 0.60f, 0.10f, 0.10f, 0.06f, Tile.Chocolate, primary: true);
        Animal("Beer", 1.10f, 0.60f, 0.60f, 0.45f, Tile.Chocolate, Tile.Slate, [], headFwd: 0.62f, headSize: 0.42f);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.15f, 1.13f, 0.54f, 0.10f, 0.10f, 0.06f, Tile.Slate);
        B(0, 0.675f, 0.15f, 0.62f, 0.57f, 0.20f, Tile.Slate);
        Animal("Panda", 1.00f, 0.60f, 0.55f, 0.40f, Tile.WoolWhite, Tile.Slate, [], headFwd: 0.56f, headSize: 0.42f);
        // z = -0.30 + i × 0.20 gives -0.30, -0.10, 0.10 and 0.30, which makes four evenly spaced
        // parts from back to front.
        for (int i = 0; i < 4; i++) B(0, 0.675f, -0.30f + i * 0.20f, 0.47f, 0.46f, 0.05f, Tile.Slate);
        Animal("Tijger", 1.20f, 0.45f, 0.45f, 0.45f, Tile.WoolOrange, Tile.WoolPink, [], headFwd: 0.66f, headSize: 0.36f);
        B(0, 0.855f, 0.60f, 0.54f, 0.54f, 0.14f, Tile.Chocolate);
        Animal("Leeuw", 1.20f, 0.45f, 0.45f, 0.45f, Tile.Sand, Tile.Chocolate, [], headFwd: 0.66f, headSize: 0.36f);
        B(0, 0.40f, -0.45f, 0.10f, 0.10f, 0.08f, Tile.Slate);
        Animal("Wasbeer", 0.70f, 0.34f, 0.30f, 0.22f, Tile.Stone, Tile.Slate, [], headFwd: 0.40f, headSize: 0.28f);
        B(0, 1.30f, 1.32f, 0.16f, 0.80f, 0.16f, Tile.Stone);
        foreach (var s in new[] { -1f, 1f })
        {
            B(s * 0.42f, 1.85f, 0.90f, 0.08f, 0.55f, 0.45f, Tile.Stone);
            B(s * 0.14f, 1.45f, 1.30f, 0.06f, 0.06f, 0.25f, Tile.WoolWhite);
        }
        Animal("Olifant", 1.80f, 1.00f, 1.00f, 0.90f, Tile.Stone, Tile.Stone, [], headFwd: 1.00f, headSize: 0.70f);
        // The giraffe's head sits on a long neck instead of at the front of the body, so it is
        // built from Legs rather than Quad.
        Legs(0.20f, 0.43f, 1.30f, Tile.WoolYellow);
        // The giraffe's parts start after Olifant's Animal call and run up to Add("Giraffe").
        // Because there is no Quad, the head height and reach are written out as numbers.
        B(0, 1.60f, 0, 0.50f, 0.60f, 1.20f, Tile.WoolYellow, primary: true);
        B(0, 2.35f, 0.50f, 0.22f, 1.10f, 0.22f, Tile.WoolYellow, primary: true);
        B(0, 2.95f, 0.62f, 0.26f, 0.24f, 0.40f, Tile.WoolYellow, primary: true);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.07f, 3.13f, 0.56f, 0.04f, 0.12f, 0.04f, Tile.Chocolate);
        // Three patches at the same height of 1.91, placed at z -0.35, 0.05 and 0.40 along the
        // body.
        foreach (var z in new[] { -0.35f, 0.05f, 0.40f }) B(0, 1.91f, z, 0.20f, 0.02f, 0.20f, Tile.Chocolate);
        B(0, 1.50f, -0.66f, 0.06f, 0.40f, 0.06f, Tile.WoolYellow);
        // Face is centred on the same point (0, 2.95, 0.62) as the head part above, and its size
        // 0.40 equals that part's last number. A change to one must be copied to the other.
        Face(0, 2.95f, 0.62f, 0.40f, Tile.Chocolate, 0.09f);
        Add("Giraffe", [], Behavior.Walk);
        B(0, 0.30f, -0.02f, 0.34f, 0.10f, 0.38f, Tile.Slate);
        Animal("Egel", 0.40f, 0.30f, 0.22f, 0.08f, Tile.Chocolate, Tile.Slate, [], headFwd: 0.22f, headSize: 0.16f);
        B(0, 0.46f, -0.26f, 0.12f, 0.34f, 0.12f, Tile.WoolOrange);
        Animal("Eekhoorn", 0.36f, 0.20f, 0.20f, 0.14f, Tile.WoolOrange, Tile.Slate, [], Behavior.Climb, 0.20f, 0.18f);
        B(0, 0.30f, 0, 0.54f, 0.20f, 0.58f, Tile.Chocolate);
        Animal("Schildpad", 0.60f, 0.50f, 0.22f, 0.12f, Tile.WoolGreen, Tile.Slate, [], headFwd: 0.34f, headSize: 0.16f);
        B(0, 0.32f, 1.20f, 0.24f, 0.12f, 0.50f, Tile.WoolGreen);
        Animal("Krokodil", 1.60f, 0.45f, 0.25f, 0.15f, Tile.WoolGreen, Tile.Slate, [], headFwd: 0.90f, headSize: 0.26f);
        // Kikker has no parts laid down before it, so like Schaap it is only Quad and Face.
        Animal("Kikker", 0.36f, 0.30f, 0.18f, 0.08f, Tile.WoolGreen, Tile.WoolGreen, [], Behavior.Hop, 0.18f, 0.22f);

        // Upright birds and the rest stand on two feet or none.
        foreach (var s in new[] { -1f, 1f })
        {
            // The Pinguin's parts begin here, straight after Kikker's Animal call. Each pass adds
            // one of each part on one side.
            B(s * 0.08f, 0.03f, 0.06f, 0.10f, 0.06f, 0.16f, Tile.WoolOrange, true);
            B(s * 0.19f, 0.42f, 0, 0.04f, 0.30f, 0.14f, Tile.Slate, true);
        }
        B(0, 0.36f, 0, 0.34f, 0.60f, 0.30f, Tile.Slate); B(0, 0.34f, 0.14f, 0.24f, 0.46f, 0.04f, Tile.WoolWhite);
        B(0, 0.78f, 0, 0.26f, 0.24f, 0.24f, Tile.Slate);
        // The face shares its centre (0, 0.78, 0) with the head part just above.
        Face(0, 0.78f, 0, 0.24f, Tile.WoolOrange, 0.06f);
        Add("Pinguin", [], Behavior.Walk);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.06f, 0.08f, 0, 0.04f, 0.16f, 0.04f, Tile.WoolOrange, true);
        B(0, 0.28f, 0, 0.24f, 0.22f, 0.32f, Tile.WoolWhite, primary: true); B(0, 0.46f, 0.14f, 0.14f, 0.16f, 0.14f, Tile.WoolWhite, primary: true);
        B(0, 0.56f, 0.14f, 0.04f, 0.06f, 0.08f, Tile.WoolRed); B(0, 0.36f, -0.18f, 0.16f, 0.14f, 0.06f, Tile.WoolWhite, primary: true);
        Face(0, 0.48f, 0.14f, 0.14f, Tile.WoolOrange, 0.04f);
        Add("Kip", V(Tile.WoolWhite, Tile.Chocolate, Tile.Sand), Behavior.Walk);
        // Zombie starts from the Humanoid figure with noHat set and adds one green part at y 1.18
        // before it is named.
        Humanoid(Tile.WoolBlue, Tile.Moss, noHat: true);
        B(0, 1.18f, 0, 0.31f, 0.31f, 0.31f, Tile.WoolGreen);
        Add("Zombie", [], Behavior.Walk);
        B(0, 0.25f, 0, 0.50f, 0.50f, 0.50f, Tile.WoolGreen, primary: true);
        Face(0, 0.28f, 0, 0.50f, Tile.WoolGreen);
        // Slijm is a single cube with a face at almost the same centre, and it moves with
        // Behavior.Hop.
        Add("Slijm", V(Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPink), Behavior.Hop);

        // Fliers: the wings are leg boxes, so they swing like legs while the creature moves.
        B(0, 0.10f, 0, 0.04f, 0.04f, 0.22f, Tile.Slate);
        // The body part above sits on the centre line; this loop adds the two mirrored wings at x
        // ±0.11.
        foreach (var s in new[] { -1f, 1f }) B(s * 0.11f, 0.12f, 0.02f, 0.20f, 0.02f, 0.18f, Tile.WoolPink, true, true);
        Add("Vlinder", V(Tile.WoolPink, Tile.WoolYellow, Tile.WoolBlue, Tile.WoolPurple, Tile.WoolOrange), Behavior.Fly);
        B(0, 0.12f, 0, 0.12f, 0.12f, 0.20f, Tile.WoolYellow); B(0, 0.12f, -0.02f, 0.13f, 0.13f, 0.04f, Tile.Slate);
        B(0, 0.12f, -0.12f, 0.03f, 0.03f, 0.04f, Tile.Slate);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.10f, 0.20f, 0, 0.14f, 0.02f, 0.08f, Tile.WoolWhite, true);
        Face(0, 0.12f, 0, 0.20f, Tile.Slate, 0.03f, 0.02f);
        Add("Bij", [], Behavior.Fly);
        B(0, 0.15f, 0, 0.16f, 0.16f, 0.28f, Tile.WoolBlue, primary: true); B(0, 0.24f, 0.14f, 0.12f, 0.12f, 0.12f, Tile.WoolBlue, primary: true);
        B(0, 0.22f, 0.22f, 0.04f, 0.04f, 0.06f, Tile.WoolOrange); B(0, 0.17f, -0.18f, 0.10f, 0.03f, 0.10f, Tile.WoolBlue, primary: true);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.15f, 0.18f, 0, 0.16f, 0.02f, 0.14f, Tile.WoolBlue, true, true);
        Add("Vogel", V(Tile.WoolBlue, Tile.WoolRed, Tile.WoolYellow, Tile.Slate), Behavior.Fly);
        // Each pass adds one lantern on the x axis and one on the z axis, both at ±0.50, so the
        // UFO gets four lanterns spaced evenly around it.
        B(0, 0.20f, 0, 1.20f, 0.16f, 1.20f, Tile.Marble); B(0, 0.36f, 0, 0.50f, 0.24f, 0.50f, Tile.Glass);
        foreach (var s in new[] { -1f, 1f })
        {
            B(s * 0.50f, 0.12f, 0, 0.08f, 0.06f, 0.08f, Tile.Lantern);
            B(0, 0.12f, s * 0.50f, 0.08f, 0.06f, 0.08f, Tile.Lantern);
        }
        Add("UFO", [], Behavior.Fly);

        // Water life: the tails, flippers and tentacles move about their pivots while swimming.
        B(0, 0.12f, 0, 0.12f, 0.22f, 0.36f, Tile.WoolOrange, primary: true);
        // The tail's pivot is 0.08 ahead of the tail's own z of -0.26, between the tail and the
        // body at z 0.
        B(0, 0.12f, -0.26f, 0.04f, 0.20f, 0.14f, Tile.WoolOrange, primary: true, motion: ModelMotion.SwimTailSideways, motionPivot: new Vector3(0, 0.12f, -0.18f));
        Face(0, 0.15f, 0, 0.36f, Tile.WoolOrange, 0.04f);
        Add("Vis", V(Tile.WoolOrange, Tile.WoolYellow, Tile.WoolBlue, Tile.WoolRed), Behavior.Swim);
        B(0, 0.25f, 0, 0.40f, 0.40f, 1.20f, Tile.Stone); B(0, 0.20f, 0.70f, 0.14f, 0.12f, 0.24f, Tile.Stone);
        B(0, 0.52f, -0.05f, 0.06f, 0.20f, 0.24f, Tile.Stone);
        // Dolfijn's tail uses the vertical swim motion, with its pivot at z -0.60, 0.12 ahead of
        // the tail at z -0.72.
        B(0, 0.25f, -0.72f, 0.50f, 0.06f, 0.20f, Tile.Stone, motion: ModelMotion.SwimTailVertical, motionPivot: new Vector3(0, 0.25f, -0.60f));
        Face(0, 0.30f, 0, 1.20f, Tile.Stone, 0.12f);
        Add("Dolfijn", [], Behavior.Swim);
        B(0, 0.30f, 0, 0.50f, 0.50f, 1.60f, Tile.Stone); B(0, 0.16f, 0.05f, 0.46f, 0.20f, 1.40f, Tile.WoolWhite);
        B(0, 0.70f, 0, 0.06f, 0.35f, 0.30f, Tile.Stone);
        B(0, 0.35f, -0.95f, 0.06f, 0.60f, 0.30f, Tile.Stone, motion: ModelMotion.SwimTailSideways, motionPivot: new Vector3(0, 0.30f, -0.80f));
        Face(0, 0.35f, 0, 1.60f, Tile.Slate, 0.16f);
        Add("Haai", [], Behavior.Swim);
        B(0, 0.25f, 0, 0.12f, 0.36f, 0.14f, Tile.WoolYellow); B(0, 0.48f, 0.05f, 0.12f, 0.12f, 0.20f, Tile.WoolYellow);
        // The pivot at y 0.10 lies above this low part at y 0.06.
        B(0, 0.06f, -0.04f, 0.06f, 0.10f, 0.08f, Tile.WoolYellow, motion: ModelMotion.SwimTailSideways, motionPivot: new Vector3(0, 0.10f, 0));
        Face(0, 0.50f, 0.05f, 0.20f, Tile.WoolYellow, 0.04f);
        Add("Zeepaardje", [], Behavior.Swim);
        B(0, 0.12f, 0, 0.26f, 0.22f, 0.70f, Tile.Chocolate); B(0, 0.20f, 0.42f, 0.22f, 0.20f, 0.20f, Tile.Chocolate);
        B(0, 0.10f, -0.50f, 0.10f, 0.06f, 0.34f, Tile.Chocolate, motion: ModelMotion.SwimTailVertical, motionPivot: new Vector3(0, 0.10f, -0.35f));
        Face(0, 0.20f, 0.42f, 0.20f, Tile.Slate, 0.06f);
        Add("Otter", [], Behavior.Swim);
        B(0, 0.14f, 0, 0.28f, 0.22f, 0.40f, Tile.WoolWhite, primary: true); B(0, 0.32f, 0.16f, 0.16f, 0.18f, 0.16f, Tile.WoolGreen);
        B(0, 0.30f, 0.27f, 0.08f, 0.04f, 0.08f, Tile.WoolOrange); B(0, 0.20f, -0.22f, 0.12f, 0.08f, 0.06f, Tile.WoolWhite, primary: true);
        Face(0, 0.34f, 0.16f, 0.16f, Tile.WoolOrange, 0.05f);
        Add("Eend", V(Tile.WoolWhite, Tile.Sand), Behavior.Swim);
        B(0, 0.48f, 0, 0.36f, 0.44f, 0.36f, Tile.WoolPurple);
        // The four pairs are the corners (±0.1, ±0.1). Each tentacle pivots at its own x and z but
        // at y 0.28, above its own y of 0.16.
        foreach (var (x, z) in new[] { (-0.1f, -0.1f), (0.1f, -0.1f), (-0.1f, 0.1f), (0.1f, 0.1f) })
            B(x, 0.16f, z, 0.06f, 0.30f, 0.06f, Tile.WoolPurple, motion: ModelMotion.SwimTentacle, motionPivot: new Vector3(x, 0.28f, z));
        Face(0, 0.48f, 0, 0.36f, Tile.WoolPurple, 0.08f);
        Add("Inktvis", [], Behavior.Swim);
        B(0, 0.24f, 0, 0.36f, 0.36f, 0.36f, Tile.WoolYellow);
        B(0, 0.24f, 0, 0.44f, 0.04f, 0.04f, Tile.Sand); B(0, 0.24f, 0, 0.04f, 0.44f, 0.04f, Tile.Sand); B(0, 0.24f, 0, 0.04f, 0.04f, 0.44f, Tile.Sand);
        B(0, 0.24f, -0.24f, 0.04f, 0.14f, 0.10f, Tile.WoolYellow, motion: ModelMotion.SwimTailSideways, motionPivot: new Vector3(0, 0.24f, -0.18f));
        Face(0, 0.26f, 0, 0.36f, Tile.WoolOrange, 0.07f);
        Add("Pufferfish", [], Behavior.Swim);
        B(0, 0.20f, 0, 0.70f, 0.20f, 0.80f, Tile.WoolGreen); B(0, 0.32f, 0, 0.56f, 0.08f, 0.64f, Tile.Chocolate);
        B(0, 0.20f, 0.50f, 0.18f, 0.14f, 0.20f, Tile.WoolGreen);
        // MathF.Sign(x) × 0.32 gives ±0.32, so the front flipper at x -0.42 and the back one at
        // -0.38 share the pivot x -0.32, and the same holds on the + side.
        foreach (var (x, z) in new[] { (-0.42f, 0.24f), (0.42f, 0.24f), (-0.38f, -0.30f), (0.38f, -0.30f) })
            B(x, 0.18f, z, 0.24f, 0.04f, 0.14f, Tile.WoolGreen, motion: ModelMotion.SwimFlipper, motionPivot: new Vector3(MathF.Sign(x) * 0.32f, 0.18f, z));
        Face(0, 0.22f, 0.50f, 0.20f, Tile.WoolGreen, 0.05f);
        Add("Zeeschildpad", [], Behavior.Swim);
        B(0, 0.30f, 0, 0.70f, 0.50f, 1.20f, Tile.Chocolate); B(0, 0.45f, 0.65f, 0.45f, 0.40f, 0.35f, Tile.Chocolate);
        foreach (var s in new[] { -1f, 1f })
        {
            B(s * 0.10f, 0.15f, 0.84f, 0.05f, 0.30f, 0.05f, Tile.WoolWhite);
            // Each flipper pivots at x ±0.35, inward of its own x of ±0.42.
            B(s * 0.42f, 0.12f, 0.30f, 0.16f, 0.04f, 0.24f, Tile.Chocolate, motion: ModelMotion.SwimFlipper, motionPivot: new Vector3(s * 0.35f, 0.12f, 0.30f));
        }
        Face(0, 0.48f, 0.65f, 0.35f, Tile.Slate, 0.10f);
        Add("Walrus", [], Behavior.Swim);
    }

    /// <summary>
    /// The child and the workers placed around the start town; workers vary their shirt and show
    /// their work icon while working.
    /// </summary>
    static void RegisterPeople()
    {
        // Each Humanoid call comes directly before the call that names it. Kind is named with Add
        // and the workers with AddWorker.
        Humanoid(Tile.WoolBlue, Tile.WoolRed, noHat: true);
        Add("Kind", V(Tile.WoolRed, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolPink, Tile.WoolOrange));
        // Boer and Tuinman leave out Humanoid's third number; the others pass a value between 0.08
        // and 0.16.
        Humanoid(Tile.WoolBlue, Tile.WoolYellow, 0.12f);
        AddWorker("Bouwer", V(Tile.WoolOrange, Tile.WoolYellow), Tile.Bricks);
        Humanoid(Tile.WoolBlue, Tile.HayTop);
        AddWorker("Boer", V(Tile.WoolRed, Tile.WoolGreen, Tile.Chocolate), Tile.HayTop);
        Humanoid(Tile.Stone, Tile.WoolWhite, 0.16f);
        AddWorker("Bakker", V(Tile.WoolWhite), Tile.Cookie);
        Humanoid(Tile.Chocolate, Tile.WoolGreen);
        AddWorker("Tuinman", V(Tile.WoolGreen, Tile.Moss), Tile.FlowerRed);
        Humanoid(Tile.WoolPink, Tile.Gold, 0.08f);
        AddWorker("Prinses", V(Tile.WoolPink, Tile.WoolPurple), Tile.Star);
        Humanoid(Tile.Stone, Tile.Stone, 0.14f);
        AddWorker("Ridder", V(Tile.Stone, Tile.Marble), Tile.StoneBricks);
    }

    /// <summary>
    /// The standing props that may take a wildlife spawn's place.
    /// </summary>
    static void RegisterProps()
    {
        // Each Prop call closes the parts laid down since the previous Prop, starting from the top
        // of this method.
        B(0, 0.20f, 0, 0.14f, 0.40f, 0.14f, Tile.WoolWhite); B(0, 0.45f, 0, 0.50f, 0.14f, 0.50f, Tile.WoolRed);
        B(0, 0.53f, 0, 0.10f, 0.02f, 0.10f, Tile.WoolWhite);
        Prop("Paddenstoel");
        B(0, 0.22f, 0, 0.50f, 0.44f, 0.50f, Tile.PumpkinSide); B(0, 0.50f, 0, 0.06f, 0.12f, 0.06f, Tile.WoolGreen);
        Prop("Pompoen");
        B(0, 0.25f, 0, 0.50f, 0.50f, 0.50f, Tile.GiftBox);
        // Two thin red parts cross over the gift box, one thin along z and the other thin along x.
        B(0, 0.26f, 0, 0.52f, 0.50f, 0.08f, Tile.WoolRed); B(0, 0.26f, 0, 0.08f, 0.50f, 0.52f, Tile.WoolRed);
        Prop("Cadeau");
        B(0, 0.60f, 0, 0.10f, 1.20f, 0.10f, Tile.CandyCane); B(0, 1.20f, 0.12f, 0.10f, 0.10f, 0.30f, Tile.CandyCane);
        Prop("Zuurstok");
        B(0, 0.22f, 0, 0.36f, 0.44f, 0.30f, Tile.Chocolate); B(0, 0.58f, 0, 0.30f, 0.28f, 0.28f, Tile.Chocolate);
        foreach (var s in new[] { -1f, 1f }) B(s * 0.12f, 0.74f, 0, 0.08f, 0.08f, 0.06f, Tile.Chocolate);
        Face(0, 0.58f, 0, 0.28f, Tile.Slate, 0.06f);
        Prop("Teddybeer");
        B(0, 0.28f, 0, 0.56f, 0.56f, 0.56f, Tile.WoolWhite); B(0, 0.74f, 0, 0.40f, 0.40f, 0.40f, Tile.WoolWhite);
        B(0, 0.72f, 0.26f, 0.06f, 0.06f, 0.14f, Tile.WoolOrange);
        Prop("Sneeuwpop");
    }
}
