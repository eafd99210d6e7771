/*
 * Builds cached lists of creature models and defines the box helpers used to register those
 * models. Each list fills from Creatures on its first read and is reused after that, so any
 * creature added later is missing from it. Registration goes through the shared _boxes queue: B
 * appends one axis-aligned box, helpers such as Humanoid, Legs, Quad and Face call B many times,
 * and Add, AddWorker and Prop call Take to drain the queue into a new Model. Each register method
 * therefore queues all of its boxes and then ends with exactly one Add call, because any boxes
 * left over would become part of the next model.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public static partial class Models
{
    /// <summary>
    /// On first read, the list is filled in FeaturedAnimalNames order and each name takes its first
    /// exact match from Creatures. Names with no match are skipped, so the list can be shorter than
    /// FeaturedAnimalNames.
    /// </summary>
    public static IReadOnlyList<Model> BuildableAnimals
    {
        get
        {
            if (_buildableAnimals == null)
            {
                _buildableAnimals = new List<Model>(FeaturedAnimalNames.Length);
                // The name set holds every featured name, including names that matched no model,
                // and IsBuildableAnimal checks against it.
                _buildableAnimalNames = new HashSet<string>(FeaturedAnimalNames);
                foreach (var name in FeaturedAnimalNames)
                {
                    var model = Creatures.Find(candidate => candidate.Name == name);
                    if (model != null) _buildableAnimals.Add(model);
                }
            }

            return _buildableAnimals;
        }
    }

    /// <summary>
    /// On first read, this list copies Creatures in order but leaves out workers, names listed in
    /// NonWildlifeCreatureNames, and models for which IsWorldFigure returns true.
    /// </summary>
    public static IReadOnlyList<Model> WildlifeAnimals
    {
        get
        {
            if (_wildlifeAnimals == null)
            {
                _wildlifeAnimals = new List<Model>();
                foreach (var model in Creatures)
                {
                    if (model.Worker || NonWildlifeCreatureNames.Contains(model.Name) || IsWorldFigure(model)) continue;
                    _wildlifeAnimals.Add(model);
                }
            }

            return _wildlifeAnimals;
        }
    }

    public static bool IsBuildableAnimal(Model model)
    {
        if (model == null) return false;
        // This discarded read runs the lazy getter, which is the only place _buildableAnimalNames
        // is assigned. Without it, Contains could run on null if no list had been read yet. The
        // match is case-sensitive.
        _ = BuildableAnimals;
        return _buildableAnimalNames.Contains(model.Name);
    }

    public static Model FindBuildableAnimal(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Unlike IsBuildableAnimal, this comparison ignores case, so "wolf" would find a model
        // named "Wolf". Only models that were actually found are searched, and the first one in
        // featured order wins.
        foreach (var model in BuildableAnimals)
            if (string.Equals(model.Name, name, StringComparison.OrdinalIgnoreCase)) return model;
        return null;
    }

    public static AnimalHabitat HabitatOf(Model model)
    {
        // A null model gives a null Behavior, so it falls through to Land. Any behaviour other
        // than Swim or Fly also counts as Land.
        if (model?.Behavior == Behavior.Swim) return AnimalHabitat.Water;
        if (model?.Behavior == Behavior.Fly) return AnimalHabitat.Air;
        return AnimalHabitat.Land;
    }

    /// <summary>
    /// This list is cached on first read like the others, and every caller gets the same List
    /// instance.
    /// </summary>
    public static List<Model> Swimmers
    {
        get
        {
            if (_swimmers == null)
            {
                _swimmers = new List<Model>();
                foreach (var m in Creatures) if (m.Behavior == Behavior.Swim) _swimmers.Add(m);
            }
            return _swimmers;
        }
    }

    /// <summary>
    /// Boxes are given by centre and full size; for example centre y 0.25 with size y 0.50 spans
    /// from 0 to 0.50. Each box is queued in _boxes until Take collects it.
    /// </summary>
    static void B(float cx, float cy, float cz, float sx, float sy, float sz, Tile t, bool leg = false, bool primary = false, ModelMotion motion = ModelMotion.None, Vector3 motionPivot = default, ModelJoint joint = ModelJoint.Automatic, Vector3 jointPivot = default)
    {
        // These are the half extents, so the box runs from c - h to c + h on each axis.
        var h = new Vector3(sx, sy, sz) * 0.5f;
        var c = new Vector3(cx, cy, cz);
        _boxes.Add(new ModelBox(c - h, c + h, t, leg, primary, motion, motionPivot, joint, jointPivot));
    }

    static ModelBox[] Take()
    {
        // The queue is copied before it is cleared, so the returned array keeps the boxes while
        // the queue starts empty for the next model.
        var arr = _boxes.ToArray();
        _boxes.Clear();
        return arr;
    }

    /// <summary>
    /// Passing Take() here means this call must come after the last B call for the creature. The
    /// worker flag is false and the tile is GrassTop.
    /// </summary>
    static void Add(string name, Tile[] variants, Behavior b = Behavior.Walk)
    => Creatures.Add(new Model(name, Take(), true, variants, b, false, Tile.GrassTop));

    /// <summary>
    /// Same as Add, except that the worker flag is true and workIcon is passed in place of
    /// GrassTop.
    /// </summary>
    static void AddWorker(string name, Tile[] shirts, Tile workIcon)
        => Creatures.Add(new Model(name, Take(), true, shirts, Behavior.Walk, true, workIcon));

    /// <summary>
    /// Props go into a separate list with null variants, and the third argument is false where
    /// creatures pass true.
    /// </summary>
    static void Prop(string name)
        => Props.Add(new Model(name, Take(), false, null, Behavior.Walk, false, Tile.GrassTop));

    /// <summary>
    /// Vertical layout: the legs span 0 to 0.50, the body 0.55 to 1.05 and the head 1.03 to 1.33.
    /// The arms are flagged as both leg and primary, while the body is primary only.
    /// </summary>
    static void Humanoid(Tile pants, Tile hatTile, float hatThickness = 0.10f, bool noHat = false)
    {
        // legs (pants)
        B(0.10f, 0.25f, 0, 0.18f, 0.50f, 0.18f, pants, true);
        B(-0.10f, 0.25f, 0, 0.18f, 0.50f, 0.18f, pants, true);
        // boots (stone/grey)
        B(0.10f, 0.04f, 0.02f, 0.20f, 0.06f, 0.22f, Tile.Stone);
        B(-0.10f, 0.04f, 0.02f, 0.20f, 0.06f, 0.22f, Tile.Stone);
        // body (blue shirt) + arms
        B(0, 0.80f, 0, 0.36f, 0.50f, 0.22f, Tile.WoolBlue, false, true);
        B(0.24f, 0.78f, 0, 0.12f, 0.46f, 0.18f, Tile.WoolBlue, true, true);
        B(-0.24f, 0.78f, 0, 0.12f, 0.46f, 0.18f, Tile.WoolBlue, true, true);
        // hands
        B(0.24f, 0.52f, 0, 0.13f, 0.10f, 0.20f, Tile.Sand);
        B(-0.24f, 0.52f, 0, 0.13f, 0.10f, 0.20f, Tile.Sand);
        // head (skin) with face
        B(0, 1.18f, 0, 0.30f, 0.30f, 0.30f, Tile.Sand);
        // The eyes are centred at z 0.16 with depth 0.04, so they span 0.14 to 0.18 and stick out
        // past the head front at 0.15.
        B(-0.07f, 1.21f, 0.16f, 0.05f, 0.05f, 0.04f, Tile.Stone); // eyes
        B(0.07f, 1.21f, 0.16f, 0.05f, 0.05f, 0.04f, Tile.Stone);
        B(0, 1.12f, 0.16f, 0.12f, 0.04f, 0.02f, Tile.WoolRed); // mouth
        // hat
        if (!noHat) B(0, 1.36f, 0, 0.34f, hatThickness, 0.34f, hatTile);
    }

    // four legs
    static void Legs(float lx, float lz, float h, Tile t, bool primary = true)
    {
        // Centring at h/2 makes each leg span 0 to h, so it stands on y = 0. The four sign pairs
        // place one leg at each corner.
        B(lx, h / 2, lz, 0.13f, h, 0.13f, t, true, primary);
        B(-lx, h / 2, lz, 0.13f, h, 0.13f, t, true, primary);
        B(lx, h / 2, -lz, 0.13f, h, 0.13f, t, true, primary);
        B(-lx, h / 2, -lz, 0.13f, h, 0.13f, t, true, primary);
    }

    // Body + head on top of 4 legs
    static void Quad(float bodyLen, float bodyW, float bodyH, float legH, Tile prim, float headFwd = 0.34f, float headSize = 0.30f)
    {
        // For example, bodyW 0.5 and bodyLen 1.0 put the legs at x ±0.2 and z ±0.36, inside the
        // body's ±0.25 by ±0.5 footprint. The tail sits at z -0.55 × bodyLen, just past the back
        // face at -0.5 × bodyLen.
        var lw = bodyW * 0.4f;
        var lz = bodyLen * 0.36f;
        Legs(lw, lz, legH, prim, true);
        // Centring at legH + bodyH/2 rests the body's bottom face on the tops of the legs.
        B(0, legH + bodyH / 2, 0, bodyW, bodyH, bodyLen, prim, primary: true);
        // The head is centred at 90% of the body height and moved forward by headFwd. Its depth is
        // 0.9 × headSize.
        B(0, legH + bodyH * 0.9f, headFwd, headSize, headSize, headSize * 0.9f, prim, primary: true);
        // tail
        B(0, legH + bodyH * 0.6f, -bodyLen * 0.55f, bodyW * 0.4f, bodyH * 0.4f, bodyW * 0.6f, prim, primary: true);
    }

    /// <summary>
    /// Returns the params array itself, as shorthand for writing variant tile lists.
    /// </summary>
    static Tile[] V(params Tile[] t) => t;

    // Simple bright eyes + nose + mouth.
    static void Face(float hx, float hy, float hz, float headD, Tile noseTile, float eyeSpread = 0.08f, float eyeY = 0.03f)
    {
        // fz is the front face of the head. The eye whites span fz - 0.02 to fz and the pupils
        // span fz to fz + 0.02, so the pupils sit in front of the whites. The nose spans fz - 0.01
        // to fz + 0.02.
        var fz = hz + headD * 0.5f;
        B(hx - eyeSpread, hy + eyeY, fz - 0.01f, 0.07f, 0.07f, 0.02f, Tile.WoolWhite);
        B(hx + eyeSpread, hy + eyeY, fz - 0.01f, 0.07f, 0.07f, 0.02f, Tile.WoolWhite);
        B(hx - eyeSpread, hy + eyeY, fz + 0.01f, 0.035f, 0.035f, 0.02f, Tile.Stone);
        B(hx + eyeSpread, hy + eyeY, fz + 0.01f, 0.035f, 0.035f, 0.02f, Tile.Stone);
        // The nose is 0.05 below hy and the mouth is 0.10 below it, both centred on hx.
        B(hx, hy - 0.05f, fz + 0.005f, 0.05f, 0.04f, 0.03f, noseTile);
        B(hx, hy - 0.10f, fz + 0.005f, 0.07f, 0.02f, 0.02f, Tile.Stone);
    }

    // ---------------- Vaiana (Moana) ----------------
    static void RegisterVaiana()
    {
        // s = -1 and s = 1 mirror each pair of limb boxes across x = 0.
        foreach (var s in new[] { -1, 1 })
        {
            B(s * 0.105f, 0.24f, 0, 0.14f, 0.38f, 0.17f, Tile.Sand, true);
            B(s * 0.12f, 0.05f, 0.055f, 0.19f, 0.10f, 0.29f, Tile.Sand, true);
            B(s * 0.25f, 1.05f, 0, 0.12f, 0.37f, 0.16f, Tile.Sand, true);
            B(s * 0.25f, 0.823f, 0.025f, 0.13f, 0.115f, 0.18f, Tile.Sand, true);
        }
        B(0, 0.39f, 0, 0.54f, 0.32f, 0.35f, Tile.Sand);
        B(0, 0.66f, 0, 0.45f, 0.24f, 0.31f, Tile.Sand);
        B(0, 0.84f, 0, 0.35f, 0.16f, 0.28f, Tile.Sand);
        foreach (var x in new[] { -0.21f, -0.105f, 0f, 0.105f, 0.21f })
        {
            // The middle box (x == 0) is placed 0.025 lower and the other four 0.015 higher. The
            // exact float comparison works because 0f appears literally in the array.
            B(x, 0.254f + (x == 0 ? -0.025f : 0.015f), 0.016f, 0.081f, 0.13f, 0.335f, Tile.Sand);
            B(x, 0.46f, 0.185f, 0.041f, 0.10f, 0.025f, Tile.Chocolate);
            B(x, 0.46f, 0.199f, 0.059f, 0.024f, 0.017f, Tile.WoolWhite);
        }

        // dress
        B(0, 0.79f, 0, 0.40f, 0.073f, 0.31f, Tile.WoolRed);
        B(0.143f, 0.625f, 0.178f, 0.095f, 0.32f, 0.046f, Tile.WoolRed);
        // top
        B(0, 1.077f, 0, 0.35f, 0.29f, 0.26f, Tile.WoolRed);
        B(0, 1.006f, 0.144f, 0.35f, 0.022f, 0.021f, Tile.WoolWhite);
        foreach (var x in new[] { -0.11f, 0.0f, 0.11f })
        {
            B(x, 1.103f, 0.144f, 0.070f, 0.022f, 0.021f, Tile.Sand);
            B(x, 1.103f, 0.147f, 0.023f, 0.071f, 0.021f, Tile.Sand);
        }
        // head, face and hair
        B(0, 1.283f, 0, 0.13f, 0.15f, 0.16f, Tile.Sand);
        B(0, 1.219f, 0.152f, 0.13f, 0.022f, 0.029f, Tile.Chocolate);
        CharacterRound(0, 1.175f, 0.160f, 0.065f, 0.087f, 0.037f, Tile.Diamond, false);
        CharacterRound(0f, 1.50f, 0.010f, 0.32f, 0.340f, 0.30f, Tile.Sand, false);
        CharacterRound(0f, 1.66f, -0.035f, 0.40f, 0.160f, 0.34f, Tile.Chocolate, false);
        foreach (var side in new[] { -1f, 1f })
        {
            CharacterRound(side * 0.18f, 1.40f, -0.085f, 0.150f, 0.500f, 0.320f, Tile.Chocolate, false);
        }
        B(0f, 1.310f, -0.19f, 0.37f, 0.66f, 0.11f, Tile.Chocolate);
        CharacterEyes(0.067f, 1.532f, 0.176f, Tile.Chocolate);
        B(0f, 1.424f, 0.182f, 0.077f, 0.024f, 0.022f, Tile.WoolRed);
        // The variant array is empty. Take collects every box queued since the previous
        // registration.
        Add("Vaiana", new Tile[] { }, Behavior.Walk);
    }

    // ---------------- Mike Wazowski ----------------
    static void RegisterMikeWazowski()
    {
        // legs, feet, arms and hands
        foreach (var s in new[] { -1, 1 })
        {
            // The limb boxes pass leg = true, while the body and face pieces below pass false.
            B(s * 0.160f, 0.230f, -0.015f, 0.075f, 0.360f, 0.100f, Tile.WoolGreen, true);
            CharacterRound(s * 0.170f, 0.055f, 0.055f, 0.21f, 0.11f, 0.24f, Tile.WoolGreen, true);
            B(s * 0.370f, 0.610f, 0f, 0.074f, 0.330f, 0.100f, Tile.WoolGreen, true);
            CharacterRound(s * 0.38f, 0.397f, 0.025f, 0.13f, 0.12f, 0.14f, Tile.WoolGreen, true);
            // Each hand gets two digits at ±0.035 around its x position, mirrored by s.
            foreach (var x in new[] { -0.035f, 0.035f })
                B(s * 0.38f + x, 0.341f, 0.04f, 0.028f, 0.055f, 0.075f, Tile.WoolGreen, true);
        }
        // body and googly eyes
        CharacterRound(0, 0.77f, -0.015f, 0.67f, 0.77f, 0.50f, Tile.WoolGreen, false);
        CharacterRound(0, 0.884f, 0.257f, 0.40f, 0.37f, 0.087f, Tile.WoolWhite, false);
        CharacterRound(0, 0.884f, 0.310f, 0.205f, 0.220f, 0.045f, Tile.WoolBlue, false);
        CharacterRound(0, 0.884f, 0.340f, 0.115f, 0.143f, 0.028f, Tile.Slate, false);
        B(-0.035f, 0.928f, 0.36f, 0.047f, 0.05f, 0.017f, Tile.WoolWhite);
        // smile and teeth
        B(0, 0.580f, 0.252f, 0.31f, 0.068f, 0.041f, Tile.Slate);
        foreach (var x in new[] { -0.105f, -0.035f, 0.035f, 0.105f })
            B(x, 0.597f, 0.280f, 0.047f, 0.032f, 0.024f, Tile.WoolWhite);
        // short horns on top
        foreach (var s in new[] { -1, 1 })
        {
            B(s * 0.24f, 1.159f, -0.005f, 0.085f, 0.12f, 0.09f, Tile.Sand);
            B(s * 0.275f, 1.231f, -0.005f, 0.052f, 0.06f, 0.06f, Tile.Sand);
        }
        // Called after the last box is queued and before Add, so it runs while the boxes are still
        // in the queue and before Take empties it.
        ScaleCharacterFromFeet(1.25f);
        Add("Mike Wazowski", new Tile[] { }, Behavior.Walk);
    }

    // ---------------- Sulley ----------------
    static void RegisterSulley()
    {
        // Everything in this loop is mirrored across x = 0, and each limb box passes leg = true.
        foreach (var s in new[] { -1, 1 })
        {
            // legs, feet and claws
            B(s * 0.20f, 0.32f, -0.015f, 0.25f, 0.49f, 0.290f, Tile.WoolBlue, true);
            CharacterRound(s * 0.23f, 0.090f, 0.070f, 0.35f, 0.18f, 0.41f, Tile.WoolBlue, true);
            // Three claws per foot, at x offsets -0.085, 0 and 0.085 from the foot's centre.
            foreach (var x in new[] { -0.085f, 0f, 0.085f })
                B(s * 0.23f + x, 0.055f, 0.285f, 0.045f, 0.044f, 0.067f, Tile.Sand, true);
            // arms, paws, claws and spots
            CharacterRound(s * 0.45f, 1.200f, -0.025f, 0.29f, 0.39f, 0.34f, Tile.WoolBlue, true);
            B(s * 0.48f, 0.865f, 0.025f, 0.23f, 0.36f, 0.28f, Tile.WoolBlue, true);
            CharacterRound(s * 0.48f, 0.625f, 0.075f, 0.27f, 0.22f, 0.30f, Tile.WoolBlue, true);
            B(s * 0.48f, 0.548f, 0.222f, 0.18f, 0.039f, 0.065f, Tile.Sand, true);
            B(s * 0.48f, 1.205f, 0.150f, 0.14f, 0.13f, 0.036f, Tile.WoolPurple, true);
            B(s * 0.49f, 0.86f, 0.180f, 0.10f, 0.095f, 0.035f, Tile.WoolPurple, true);
        }
        // body, tummy and spots
        CharacterRound(0, 1.00f, -0.035f, 0.75f, 0.91f, 0.53f, Tile.WoolBlue, false);
        CharacterRound(0, 0.875f, 0.242f, 0.48f, 0.55f, 0.058f, Tile.Ice, false);
        foreach (var s in new[] { -1, 1 })
        {
            B(s * 0.255f, 1.25f, 0.253f, 0.14f, 0.12f, 0.031f, Tile.WoolPurple);
            B(s * 0.290f, 0.93f, 0.260f, 0.11f, 0.14f, 0.031f, Tile.WoolPurple);
            B(s * 0.230f, 0.64f, 0.281f, 0.115f, 0.09f, 0.031f, Tile.WoolPurple);
            B(s * 0.384f, 1.095f, -0.030f, 0.029f, 0.17f, 0.14f, Tile.WoolPurple);
        }
        // These two back spots sit outside the mirror loop, so they differ in x and size, as
        // placed on the back.
        B(0.140f, 1.22f, -0.31f, 0.15f, 0.13f, 0.025f, Tile.WoolPurple);
        B(-0.150f, 0.87f, -0.31f, 0.13f, 0.16f, 0.025f, Tile.WoolPurple);
        // head
        CharacterRound(0, 1.586f, 0.025f, 0.51f, 0.43f, 0.43f, Tile.WoolBlue, false);
        B(0, 1.445f, 0.228f, 0.36f, 0.135f, 0.125f, Tile.Ice);
        CharacterRound(0, 1.500f, 0.300f, 0.19f, 0.088f, 0.082f, Tile.Slate, false);
        CharacterEyes(0.105f, 1.653f, 0.250f, Tile.WoolBlue);
        B(-0.106f, 1.729f, 0.245f, 0.13f, 0.03f, 0.028f, Tile.WoolBlue);
        B(0.106f, 1.729f, 0.245f, 0.13f, 0.03f, 0.028f, Tile.WoolBlue);
        B(0, 1.408f, 0.301f, 0.23f, 0.025f, 0.025f, Tile.Slate);
        B(-0.080f, 1.403f, 0.322f, 0.044f, 0.043f, 0.020f, Tile.WoolWhite);
        B(0.080f, 1.403f, 0.322f, 0.044f, 0.043f, 0.020f, Tile.WoolWhite);
        // two big upward horns and a tail
        foreach (var s in new[] { -1, 1 })
        {
            B(s * 0.23f, 1.814f, -0.015f, 0.120f, 0.17f, 0.13f, Tile.Sand);
            B(s * 0.28f, 1.917f, -0.020f, 0.07f, 0.07f, 0.08f, Tile.Sand);
        }
        // The tail pieces sit at negative z, behind the body, which spans roughly -0.3 to 0.23.
        B(0, 0.710f, -0.445f, 0.14f, 0.14f, 0.38f, Tile.WoolBlue);
        B(0, 0.800f, -0.648f, 0.13f, 0.22f, 0.095f, Tile.WoolBlue);
        B(0, 0.880f, -0.650f, 0.14f, 0.07f, 0.11f, Tile.WoolPurple);
        Add("Sulley", new Tile[] { }, Behavior.Walk);
    }

}
