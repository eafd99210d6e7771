/*
 * Defines the building placements for the moon base, the castle, mountain, lake, harbour and
 * forest areas, and Ninjago city, each as an array of fixed coordinates and levels. Some groups
 * are written as offsets from a shared anchor constant, so moving the anchor moves the whole
 * group. A correction step overwrites the mountain helicopter slot in the resolved array, but only
 * after checking that the published and resolved arrays still hold the expected placement.
 * StoryRosterPlacement then reads that slot from Buildings and every other slot from
 * PublishedBuildingAt. Geometry helpers give the castle bridge deck height, the distance outside
 * the castle hill rectangle, and the distance to a polyline and position along it.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Every moon entry is placed relative to one centre point. The final entry puts MoonLifeModel
    /// at that same centre but at Level 36, well below the building levels of about 60.
    /// </summary>
    private static Building[] MoonBase()
    {
        // These two constants anchor all twelve moon placements, so changing either one shifts the
        // whole base together.
        const float balCx = 7466f, balCz = 7936f;
        // For example, maan-926 resolves to x 7466 - 35.5 = 7430.5 and z 7936 + 12 = 7948. The
        // outer ring at +41 sits on Level 60.2, slightly above the 60.1 of the inner ring.
        return
        [
            // Hoofdgebouw
            new Building("maan-basis", balCx, balCz, 0) { Level = 59.604f },
            new Building("maan-6970", balCx, balCz + 12f, 0) { Level = 60.1f },
            new Building("maan-926", balCx - 35.5f, balCz + 12f, 1) { Level = 60.1f },
            new Building("maan-6980", balCx + 36f, balCz + 12f, 3) { Level = 60.1f },
            new Building("maan-920", balCx - 30f, balCz - 30f, 1) { Level = 60.1f },
            new Building("maan-928", balCx + 30f, balCz - 30f, 3) { Level = 60.1f },
            new Building("maan-6929", balCx - 22f, balCz + 41f, 0) { Level = 60.2f },
            new Building("maan-6890", balCx - 8f, balCz + 40f, 0) { Level = 60.2f },
            new Building("maan-6950", balCx + 14f, balCz + 41f, 0) { Level = 60.2f },
            new Building("maan-6901", balCx + 28f, balCz + 40.5f, 0) { Level = 60.2f },
            new Building("maan-6927", balCx + 40f, balCz + 41f, 0) { Level = 60.2f },
            new Building(MoonLifeModel, balCx, balCz, 0) { Level = 36f },
        ];
    }

    /// <summary>Favor the higher brick story before growing a decorative pad around it.</summary>
    private static void CorrectMountainHelicopterPad(Building[] published, Building[] resolved)
    {
        // This is the exact placement the correction expects to find in the helicopter slot, in
        // both the published and the resolved arrays.
        Building helicopterOnMountainPad = new("7903", 230.9f, -425.599f, 0) { Level = 101.2f };
        // The guard checks the slot index against the published array and compares each array's
        // entry with the expected placement. If either entry differs, the correction is not
        // applied.
        if(MountainHelicopterSlot >= published.Length
            || published[MountainHelicopterSlot] != helicopterOnMountainPad
            || resolved[MountainHelicopterSlot] != helicopterOnMountainPad)
        {
            // Throwing here stops the shifted coordinates from being written over whatever
            // building now occupies that slot.
            throw new InvalidOperationException(
                "The published helicopter slot no longer matches the mountain pad correction.");
        }

        // Only Z and Level change, with id, x and rotation kept. Z moves from -425.599 to
        // -426.099, half a unit, and Level rises from 101.2 to 101.304.
        resolved[MountainHelicopterSlot] = helicopterOnMountainPad with { Z = -426.099f, Level = 101.304f };
    }

    /// <summary>Full placement a search group targets, including intentional map corrections.</summary>
    internal static Building StoryRosterPlacement(int building)
    {
        // The helicopter slot is read from Buildings so callers get the corrected placement. Every
        // other index comes from the published placement unchanged.
        return building == MountainHelicopterSlot
            ? Buildings[MountainHelicopterSlot]
            : PublishedBuildingAt(building);
    }

    /// <summary>
    /// The castle and lake buildings stand at offsets from CastleBridgeX and LakeX, so moving
    /// either constant moves them too.
    /// </summary>
    private static Building[] NewAreas()
    {
        // Castle drawbridge.
        return
        [
            new Building("area-castle-bridge", CastleBridgeX, 301f, 0) { Level = 31.604f },

            // Castle hill decorative landscape.
            new Building("6035", CastleBridgeX - 10.4f, 340f, 0){Level=53}, new Building("21325", CastleBridgeX - 36.4f, 360f, 2){Level=53}, new Building("6067", CastleBridgeX - 68.4f, 364f, 2){Level=53},
            new Building("6040", CastleBridgeX - 94.4f, 368f, 2){Level=53}, new Building("6041", CastleBridgeX - 112.4f, 380f, 2){Level=53}, new Building("10176", CastleBridgeX - 51.4f, 432f, 0){Level=53},
            new Building("6080", CastleBridgeX + 13.6f, 438f, 0){Level=53}, new Building("6085", CastleBridgeX - 114.4f, 420f, 1){Level=53}, new Building("6073", CastleBridgeX + 31.6f, 400f, 3){Level=53},
            new Building("6061", CastleBridgeX - 80.4f, 404f, 0){Level=53}, new Building("6021", CastleBridgeX - 18.4f, 404f, 0){Level=53}, new Building("6022", CastleBridgeX + 15.6f, 381f, 1){Level=53},
            new Building("6030", CastleBridgeX - 96.4f, 436f, 1){Level=53},
            // The castle village.
            new Building("area-castle-village", CastleBridgeX - 46.4f, 395f, 0) { Level = 52.604f },

            // Cathayan district: the public cable car.
            new Building("area-cablecar", CableCarX, -298f, 0) { Level = 40.604f },

            // Mountain avenue and its decorative pads.
            new Building("31025",125,-395,1){Level=101}, new Building("349",150f,-380,3){Level=101}, new Building("561412",171,-386,0){Level=101},
            new Building("30027",178,-394,0){Level=101}, new Building("60083",196,-361,1){Level=101},

            // Mountain village and ski run.
            new Building("area-mountain-village", 170, -392, 0) { Level = 100.604f },
            new Building("area-ski-run",90,-300,0){Level=41.604f},

            // Around the lake.
            new Building("6279", 934f, 140f, 0){Level=36},
            new Building("6235", LakeX - 14, 124f, 0){Level=36},
            new Building("1713", LakeX + 16, 120f, 3){Level=36},
            new Building("6232", LakeX - 14, 160f, 1){Level=36},
            new Building("6285", LakeX - 36, 118f, 0){Level=33},

            // Pirate lake & its island (Barracuda Bay)
            new Building("area-pirate-island", LakeX, 128f, 0) { Level = 26.604f },

            // Harbour roads
            new Building("area-harbour-road-1", 420f, 74f, 0) { Level = 40.604f },
            new Building("area-harbour-road-2", 640f, 74f, 0) { Level = 40.604f },
            new Building("area-harbour-road-3", 880f, 32f, 0) { Level = 40.604f },

            new Building("364",LakeX,-2,2), new Building("31048",1000-35,-18,3), new Building("3660",1000-132,12f,2), new Building("6365",1000-108,10f,2), new Building("5766",1000-158,6,2),

            // Haven
            new Building("area-harbour", LakeX, 60f, 0) { Level = 27.604f },

            new Building("30023",LakeX+18,93,0){Level=36.2f},
            new Building("4641",LakeX-13,78,1){Level=34.6f},
            new Building("7218",LakeX-22,84,0){Level=34.6f},
            new Building("1632",LakeX+14,80,0){Level=34.6f},
            new Building("4010",LakeX+24,84,0){Level=34.2f},

            // Bosrand
            new Building("area-forest-trail", 1014f, 36f, 0) { Level = 33.604f },

            // Toy Story: on the stone field.
            new Building("41075", 1108f, 128f, 0) { Level = 44.604f },
            new Building("6071", 1172f, 82f, 0) { Level = 44.604f },
            new Building("6066", 1182f, 176f, 0) { Level = 44.604f },
            new Building("6054", 1090f, 198f, 0) { Level = 44.604f },

            // Forest
            new Building("area-forest", 1130f, 137f, 0) { Level = 44.604f },
        ];
    }

    /// <summary>
    /// Elevation where the castle drawbridge carries the stone avenue:
    /// the play deck beside it, rising gently over its last 60 units.
    /// </summary>
    public static float CastleBridgeDeck(float z) =>
        PlayFloorY + BoulevardEase * Math.Clamp((z - CastleBridgeZ0) / 60f, 0f, 1f);

    /// <summary>
    /// Distance outside the castle hill footprint (x from -60 to 120, z from 330 to 460).
    /// 0 inside the hill footprint.
    /// </summary>
    public static float CastleHillDistance(float x, float z)
    {
        // dx is -60 - x left of the hill, x - 120 right of it, and 0 between. For example, x = -70
        // gives dx = 10.
        float dx = MathF.Max(MathF.Max(-60 - x, 0), x - 120);
        // dz follows the same rule for the 330 to 460 band. For example, z = 470 gives dz = 10.
        float dz = MathF.Max(MathF.Max(330 - z, 0), z - 460);
        // This is the Euclidean distance to the nearest point of the rectangle. For the example
        // point (-70, 470) it is √200 ≈ 14.14, and it is 0 whenever both offsets are 0.
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Distance from a world point to a horizontal polyline (pairs of x/z).</summary>
    public static float PolylineDistance((float X, float Z)[] line, float x, float z, out float along)
    {
        // best holds the squared distance so the square root is taken only once, and acc is the
        // length of the segments already passed. With fewer than two points the loop never runs,
        // so along stays 0 and the result is √float.MaxValue.
        float best = float.MaxValue; float acc = 0f; along = 0f;
        // Each pass handles the segment from point i to point i + 1.
        for(int i = 0; i + 1 < line.Length; i++)
        {
            // (ax, az) is the segment start and (dx, dz) runs from the start to the segment end.
            float ax = line[i].X, az = line[i].Z, dx = line[i + 1].X - ax, dz = line[i + 1].Z - az;
            // The squared length is used to normalise the projection, and the plain length is used
            // to advance along.
            float len2 = dx * dx + dz * dz;
            float len = MathF.Sqrt(len2);
            // t is the projection of the point onto the segment, clamped to 0–1 so it lands on the
            // segment itself. A zero-length segment uses its start point. For example, with
            // segment (0,0)–(10,0) and point (4,3), t is 0.4.
            float t = len2 > 0 ? Math.Clamp(((x - ax) * dx + (z - az) * dz) / len2, 0f, 1f) : 0f;
            // This is the offset from the nearest point on the segment to the query point. In the
            // example it is (0, -3).
            float ex = ax + dx * t - x, ez = az + dz * t - z;
            // In the example d2 is 9.
            float d2 = ex * ex + ez * ez;
            // The strict comparison keeps the earlier segment on ties. along becomes the arc
            // length to the nearest point, which in the example is acc + 4.
            if(d2 < best) { best = d2; along = acc + t * len; }
            // acc is advanced only after the test, so along is always measured from the polyline's
            // first point.
            acc += len;
        }
        // In the example this returns 3.
        return MathF.Sqrt(best);
    }

    /// <summary>Total length of a polyline (same units as PolylineDistance's along).</summary>
    public static float PolylineLength((float X, float Z)[] line)
    {
        // An empty or one-point polyline returns 0.
        float total = 0f;
        // Each segment's length is summed with the same formula PolylineDistance uses, so its
        // along value falls between 0 and this total. For example, (0,0), (3,4), (3,10) gives 5 +
        // 6 = 11.
        for(int i = 0; i + 1 < line.Length; i++)
            total += MathF.Sqrt((line[i + 1].X - line[i].X) * (line[i + 1].X - line[i].X) + (line[i + 1].Z - line[i].Z) * (line[i + 1].Z - line[i].Z));
        return total;
    }

    /// <summary>Ninjago city: a real town, not loose blocks.</summary>
    private static Building[] NinjagoCity() =>
    [
        new Building("ninjago-poort", 268.5f, 486f, 0) { Level = 37.604f },
        new Building("ninjago-markten", 315f, 508f, 0) { Level = 37.604f },
        new Building("ninjago-noedelbar", 378f, 508f, 0) { Level = 37.604f },
        new Building("ninjago-theehuis", 302f, 564f, 0) { Level = 37.604f },
        new Building("ninjago-plein", NinjagoGongX, NinjagoGongZ, 0) { Level = 37.404f },

        new Building("ninjago-markttoren", 439f, 507f, 0) { Level = 37.604f },

        new Building("ninjago-winkels", 481f, 508f, 0) { Level = 37.604f },
        new Building("ninjago-dojo", 460f, 567f, 0) { Level = 37.404f },

        new Building("ninjago-stad", 300f, 632f, 0) { Level = 37.604f },
        new Building("ninjago-tuinen", 363f, 640f, 0) { Level = 37.604f },
        new Building("ninjago-woontorens", 256f, 601f, 0) { Level = 37.604f },
        new Building("ninjago-tempel", 361f, 711f, 0) { Level = 37.604f },
        new Building("ninjago-pakhuis", 435f, 634f, 0) { Level = 37.604f },

        // Haven
        new Building("ninjago-haven", 460f, 668f, 0) { Level = 34.004f },
        new Building("ninjago-bounty", 452f, 700f, 0) { Level = 33.604f },

        new Building("ninjago-bruggen", 380f, 600f, 0){Level=37.604f},
        new Building("ninjago-grachten",380,600f,0){Level=34.004f},

        new Building("ninjago-groen",380,610,0){Level=37.604f},

        new Building("ninjago-41488",350,582, 0){Level=39.4f},
        new Building("ninjago-41487",382,582, 0){Level=39.4f},

        new Building("ninjago-40354",338,NinjagoGongZ,3){Level=39.4f},
        new Building("ninjago-40466",321,553,3){Level=TerraceY},
        new Building("ninjago-10315",297,706,0){Level=TerraceY},

        new Building("4641",318,602,1){Level=34.6f},
        new Building("7218",446,602,1){Level=34.6f},
        new Building("1632",409,548,0){Level=34.6f},

        new Building(NinjagoLifeModel, NinjagoGongX, NinjagoGongZ, 0){Level=14f},
    ];
}
