/*
 * Holds fixed placement data for the lake area, the living district, the town landmarks and the
 * town trails, and derives the resolved building layout from a published slot table.
 * BuildResolvedBuildings copies the published slots and applies the poses and road retirements
 * that AddLivingDistrictLayout lists. It first checks each listed entry against the published
 * model and the living-district slot ranges. It then passes both tables to the fire-station
 * parking and mountain helicopter pad corrections. A retired slot keeps its entry but gets an
 * empty model, which IsRetiredLayoutPlacement tests for. Each landmark takes its ground height
 * from the first matching region, and its access routes come from DistrictTrails using offsets
 * around the landmark's origin.
 */
namespace ValteTor.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Fixed lake-side placements, each given as model, x and z, some with a fourth constructor
    /// argument and an explicit Level; entries without a Level keep the Building default. The
    /// meer-bos-a1 to d4 entries form a 4 by 4 grid at level 44.404. Columns a to d sit at x 1070,
    /// 1110, 1150 and 1190 (steps of 40), and rows 1 to 4 sit at z 62.5, 107.5, 152.5 and 197.5
    /// (steps of 45).
    /// </summary>
    static Building[] LakeMore() =>
    [
        new("meer-haven-boulevard", 900, 44f) { Level = 40.604f },
        new("meer-haven-voortuinen", 900, 30f) { Level = 40.604f },
        new("meer-haven-plein", 870, -12) { Level = 40.604f },
        new("meer-haven-speeltuin", LakeX, -28) { Level = 39.204f },
        new("meer-haven-camping", 963, -14) { Level = 40.604f },
        new("meer-haven-kade", 925, 62) { Level = 27.604f },
        new("meer-strand", 856, 62) { Level = 33.704f },
        new("meer-eiland", LakeX, 136) { Level = 34.204f },
        new("meer-bos-a1", 1070, 62.5f) { Level = 44.404f },
        new("meer-bos-a2", 1070, 107.5f) { Level = 44.404f },
        new("meer-bos-a3", 1070, 152.5f) { Level = 44.404f },
        new("meer-bos-a4", 1070, 197.5f) { Level = 44.404f },
        new("meer-bos-b1", 1110, 62.5f) { Level = 44.404f },
        new("meer-bos-b2", 1110, 107.5f) { Level = 44.404f },
        new("meer-bos-b3", 1110, 152.5f) { Level = 44.404f },
        new("meer-bos-b4", 1110, 197.5f) { Level = 44.404f },
        new("meer-bos-c1", 1150, 62.5f) { Level = 44.404f },
        new("meer-bos-c2", 1150, 107.5f) { Level = 44.404f },
        new("meer-bos-c3", 1150, 152.5f) { Level = 44.404f },
        new("meer-bos-c4", 1150, 197.5f) { Level = 44.404f },
        new("meer-bos-d1", 1190, 62.5f) { Level = 44.404f },
        new("meer-bos-d2", 1190, 107.5f) { Level = 44.404f },
        new("meer-bos-d3", 1190, 152.5f) { Level = 44.404f },
        new("meer-bos-d4", 1190, 197.5f) { Level = 44.404f },
        new("meer-bos-vijver", 1079, 176.5f) { Level = 44.604f },
        new("meer-bos-kabouters", 1070, 110) { Level = 44.604f },
        new("meer-bos-houthakker", 1167, 202) { Level = 44.604f },
        new("meer-bos-picknick", 1135, 150f) { Level = 44.604f },
        new("meer-6402", 852, 41.5f),
        new("meer-6350", 870, 40.604f),
        new("meer-6370", 838, -34, 2),
        new("meer-6360", 858.5f, -35, 2),
        new("meer-31038", 878, -33, 2),
        new("meer-6349", 900, -31, 2),
        new("meer-6592", 830, -15, 1),
        new("meer-1472", 962, 8, 2),
        new("meer-6596", 963, -33, 1),
        new("meer-311", 886.5f, 90) { Level = 33.62f },
        new("meer-310", 895.5f, 78, 2) { Level = 33.77f },
        new("meer-31045", 929, 69, 1) { Level = 33.98f },
        new("meer-316", 961.5f, 80) { Level = 33.67f },
        new("6601", 874.5f, 49.6f, 2),
        new("meer-3178", 868, 92, 1) { Level = HarbourDockLevel },
        new("meer-6286", 982, 170f) { Level = 33 },
        new("meer-6245", 903.5f, 128) { Level = WaterY },
        new("meer-30472", 922, 161.5f) { Level = WaterY },
        new("meer-6552", 1152, 49.5f, 2) { Level = 44.604f },
        new("meer-60059", 1177, 211, 1) { Level = 44.604f },
        new("meer-6592", ToverLakeX, 191, 0) { Level = 44.604f },
        new("meer-3674", 1110.5f, 47.5f, 2) { Level = 44.604f },
        new("meer-3654", 1184.5f, 66, 2) { Level = 44.604f },
        new("meer-41072", 1082f, 132.5f) { Level = 44.604f },
        new("meer-41071", 1143.5f, 109, 3) { Level = 44.604f },
        new("meer-30259", 1117.5f, 139.5f) { Level = 44.604f },
        new("meer-30210", 1075, 93.5f) { Level = 44.604f },
        new("meer-cruiseschip", 975, 84) { Level = 27.604f },
        new("meer-bos-klimbos", 1203f, 195f) { Level = 44.604f },
    ];

    /// <summary>
    /// Builds the final building table from a clone of the published slots, so any slot that is not
    /// posed or retired keeps its published entry unchanged. If any listed entry disagrees with the
    /// published table, it throws InvalidOperationException instead of returning a partly changed
    /// layout.
    /// </summary>
    static Building[] BuildResolvedBuildings()
    {
        var published = _publishedBuildingSlots.Value;
        // Cloning leaves published untouched: every rewrite goes into layout, while the checks and
        // the with-copies still read the original entries from published.
        var layout = (Building[])published.Clone();
        var poses = new List<LayoutPose>();
        var retired = new List<LayoutRetirement>();
        // Fills both lists; poses are applied before retirements. Because both loops share the
        // used set below, a slot listed twice fails the check, whether it appears as two poses or
        // as a pose and a retirement.
        AddLivingDistrictLayout(poses, retired);

        var used = new HashSet<int>();
        void Check(int slot, string expected)
        {
            // The checks short-circuit in order. An out-of-range slot throws before
            // published[slot] is indexed. HashSet.Add returns false for a slot seen earlier, so
            // the second mention throws. The slot must then hold the expected model, lie in a
            // living-district range and not be a protected model.
            if (slot < 0 || slot >= published.Length || !used.Add(slot) ||
                published[slot].Model != expected || !IsLivingDistrictSlot(slot) ||
                IsProtectedToyStoryModel(expected))
                throw new InvalidOperationException(
                    $"Living district layout does not match published placement {slot} ({expected}).");
        }

        foreach (var pose in poses)
        {
            Check(pose.Slot, pose.ExpectedModel);
            // Coordinates and level must be finite, so NaN and infinities are rejected. The turn
            // count must be 0 to 3, so a value such as 4 or -1 throws instead of wrapping.
            if (!float.IsFinite(pose.X) || !float.IsFinite(pose.Z) ||
                !float.IsFinite(pose.Level) || pose.QuarterTurns is < 0 or > 3)
                throw new InvalidOperationException($"Invalid living district placement {pose.Slot}.");
            // The with-expression copies the published entry and overrides only position, turns
            // and level, so the model and every other property come from the published slot.
            layout[pose.Slot] = published[pose.Slot] with
            {
                X = pose.X, Z = pose.Z, QuarterTurns = pose.QuarterTurns, Level = pose.Level
            };
        }
        foreach (var retirement in retired)
        {
            Check(retirement.Slot, retirement.ExpectedModel);
            // Besides passing Check, a retirement must name one of these three road models; any
            // other model throws, even in a valid living-district slot.
            if (retirement.ExpectedModel is not "disneyset-boulevard-pad" and
                not "disneyhistory-trial-paths" and not "harryset-boulevard-pad")
                throw new InvalidOperationException(
                    "Only the three obsolete district roads may be retired: " + retirement.ExpectedModel + ".");
            // Retiring keeps the slot, and so every later index, in place but blanks its model;
            // IsRetiredLayoutPlacement recognises retired slots by this empty model.
            layout[retirement.Slot] = published[retirement.Slot] with { Model = "" };
        }
        // Checked after the loop, so a list with too few or too many retirements fails here, not
        // only a list with a wrong one.
        if (retired.Count != 3) throw new InvalidOperationException(
            "The living district layout must retire exactly three obsolete roads.");
        // Runs after all poses and retirements, so these corrections see the living-district
        // changes already written into layout.
        CorrectFireStationParking(published, layout);
        CorrectMountainHelicopterPad(published, layout);
        return layout;
    }

    /// <summary>
    /// Three half-open ranges. A range with first f and count n covers f through f + n - 1, so slot
    /// f + n already falls outside it.
    /// </summary>
    static bool IsLivingDistrictSlot(int slot) =>
        (slot >= _disneySetsFirst && slot < _disneySetsFirst + _disneySetsCount) ||
        (slot >= _disneyHistoryFirst && slot < _disneyHistoryFirst + _disneyHistoryCount) ||
        (slot >= _harryPotterExpansionFirst &&
         slot < _harryPotterExpansionFirst + _harryPotterExpansionCount);

    /// <summary>
    /// A model listed here can never be posed or retired: Check throws whenever the expected name
    /// is one of these five, even if slot and model otherwise match.
    /// </summary>
    static bool IsProtectedToyStoryModel(string model) => model
        is "disneyset-43264" or "disneyset-40860" or "disneyset-43301"
            or "disneyset-43306" or "disneyset-43307";

    public static bool IsLivingDistrictPlacement(int building)
    {
        // Reads Buildings and discards the result, so whatever setup its getter performs takes
        // place before _livingDistrictFirst and _livingDistrictCount are compared. The range below
        // is half-open.
        _ = Buildings;
        return building >= _livingDistrictFirst && building < _livingDistrictFirst + _livingDistrictCount;
    }

    /// <summary>
    /// The bounds test comes first, so an index of -1 or Buildings.Length returns false instead of
    /// throwing. An in-range slot counts as retired only when its model is the empty value that
    /// BuildResolvedBuildings writes.
    /// </summary>
    public static bool IsRetiredLayoutPlacement(int building) =>
        building >= 0 && building < Buildings.Length && Buildings[building].Model == "";

    /// <summary>
    /// Lists each living-district change as a slot number, the model that slot must hold in the
    /// published table, and the target pose. Slots left out, such as 1388, 1409 and 1410, are not
    /// touched and keep their published placement.
    /// </summary>
    static void AddLivingDistrictLayout(List<LayoutPose> poses, List<LayoutRetirement> retired)
    {
        // Level defaults to 40.404 when omitted; many entries pass 40.604 or GroundY explicitly
        // instead.
        void Pose(int slot, string model, float x, float z, int turns, float level = 40.404f) =>
            poses.Add(new(slot, model, x, z, turns, level));

        // Kid's play yard, Disney+ and red-carpet descent.
        Pose(1377, "disneyset-43302", 1680, -176, 0);
        Pose(1378, "disneyset-40478", 1695, -116, 2);
        Pose(1379, "disneyset-43263", 1800, -166, 1);
        Pose(1380, "disneyset-40708", 1948, -130, 3);
        Pose(1381, "disneyset-43297", 1871, -181, 0);
        Pose(1382, "disneyset-43295", 1947, -185, 3, 40.604f);
        Pose(1383, "disneyset-43289", 1814, -95, 2);
        Pose(1384, "disneyset-43283", 1778, -128, 1);
        Pose(1385, "disneyset-43285", 1846, -95, 3);
        Pose(1386, "disneyset-43303", 1916, -163, 3, 40.604f);
        Pose(1387, "disneyset-43291", 1844, -142, 2);
        Pose(1389, "disneyset-43294", 1833, -188, 0);
        Pose(1390, "disneyset-43267", 1887, -123, 3);
        // In this list each GroundY model is paired with a guide model at level 40.604 with the
        // same turns, placed 10 units away. Turns 2 puts the guide at x - 10 (1802 to 1792) and
        // turns 0 at x + 10. Turns 1 puts it at z + 10 and turns 3 at z - 10 (1468 at z -72, with
        // its guide at -82).
        Pose(1391, "disney-41595", 1802, -58, 2, GroundY);
        Pose(1392, "disneyset-guide-41595", 1792, -58, 2, 40.604f);
        Pose(1393, "disneyset-41596", 1817, -58, 2, GroundY);
        Pose(1394, "disneyset-guide-41596", 1807, -58, 2, 40.604f);

        // Cars, Disney Movies Anywhere and docked cruise platform.
        Pose(1395, "disneyset-43287", 2002, -110, 1, 40.604f);
        Pose(1396, "disneyset-43284", 2097, -96, 3, 40.604f);
        Pose(1397, "disneyset-43281", 2010, -170, 1);
        Pose(1398, "disneyset-43265", 2053, -110, 2);
        Pose(1399, "disneyset-43278", 2103, -166, 3);
        Pose(1400, "disneyset-10462", 2050, -178, 0, 40.604f);
        Pose(1401, "disney-41617", 2022, -64, 2, GroundY);
        Pose(1402, "disneyset-guide-41617", 2012, -64, 2, 40.604f);
        Pose(1403, "disney-41618", 2038, -64, 2, GroundY);
        Pose(1404, "disneyset-guide-41618", 2028, -64, 2, 40.604f);

        // Frozen palace and VR.
        Pose(1405, "disneyset-43292", 1715, -294, 3, 40.604f);
        Pose(1406, "disneyset-43272", 1640, -265, 2, 40.604f);
        Pose(1407, "disneyset-43293", 1733, -346, 1, 40.604f);
        Pose(1408, "disneyset-43282", 1722, -392, 1);
        Pose(1411, "disneyset-43260", 1660, -336, 1);
        Pose(1412, "disneyset-43268", 1780, -404, 1);
        Pose(1413, "disneyset-43296", 1795, -350, 2, 40.604f);
        Pose(1414, "disneyset-43257", 1850, -370, 3, 40.604f);
        Pose(1415, "disneyset-43280", 1847, -424, 3);
        Pose(1416, "disneyset-43249", 1774, -288, 1, 40.604f);
        Pose(1417, "disneyset-40922", 1833, -300, 2, 40.604f);
        Pose(1418, "disneyset-40674", 1856, -258, 3, 40.604f);
        Pose(1419, "disneyset-77255", 2002, -420, 3, 40.604f);
        Pose(1420, "disneyset-43279", 2001, -365, 1, 40.604f);
        Pose(1423, "disneyset-21357", 1925, -332, 2, 40.604f);
        Pose(1424, "disneyset-43304", 1911, -386, 1);
        Pose(1425, "disneyset-43217", 1962, -385, 1);
        Pose(1427, "disneyset-43290", 1992, -319, 3, 40.604f);
        Pose(1430, "disneyset-40752", 1906, -277, 1, 40.604f);
        Pose(1431, "disneyset-40861", 1960, -280, 2, 40.604f);
        Pose(1432, "disneyset-40749", 2023, -272, 3, 40.604f);
        Pose(1433, "disneyset-40619", 2040, -317, 3, 40.604f);
        Pose(1434, "disneyset-21303", 1906, -244, 2, GroundY);
        Pose(1435, "disneyset-guide-21303", 1896, -244, 2, 40.604f);
        Pose(1436, "disneyset-41613", 1960, -244, 0, GroundY);
        Pose(1437, "disneyset-guide-41613", 1970, -244, 0, 40.604f);
        Pose(1438, "disneyset-21351", 2109, -429, 1);
        Pose(1439, "disneyset-43300", 2183, -377, 3, 40.604f);
        Pose(1440, "disneyset-43269", 2230, -386, 3, 40.604f);
        Pose(1441, "disneyset-43277", 2079, -375, 1, 40.604f);
        Pose(1442, "disneyset-43286", 2082, -331, 1, 40.604f);
        Pose(1443, "disneyset-43271", 2125, -341, 2, 40.604f);
        Pose(1444, "disneyset-43305", 2169, -336, 0, 40.604f);
        Pose(1445, "disneyset-43288", 2220, -342, 3, 40.604f);
        Pose(1446, "disneyset-10941", 2196, -428, 0);
        Pose(1447, "disneyset-43262", 2084, -288, 1, 40.604f);
        Pose(1448, "disneyset-10465", 2141, -383, 0);
        Pose(1449, "disneyset-40925", 2126, -289, 2, 40.604f);
        Pose(1450, "disneyset-40797", 2170, -286, 0, 40.604f);
        Pose(1451, "disney-40377", 2118, -262, 2, GroundY);
        Pose(1452, "disneyset-guide-40377", 2108, -262, 2, 40.604f);
        Pose(1453, "disneyset-40378", 2140, -262, 2, GroundY);
        Pose(1454, "disneyset-guide-40378", 2130, -262, 2, 40.604f);
        Pose(1455, "disney-40456", 2162, -262, 2, GroundY);
        Pose(1456, "disneyset-guide-40456", 2152, -262, 2, 40.604f);
        Pose(1457, "disney-40457", 2184, -262, 2, GroundY);
        Pose(1458, "disneyset-guide-40457", 2174, -262, 2, 40.604f);
        Pose(1459, "disney-41624", 2130, -234, 0, GroundY);
        Pose(1460, "disneyset-guide-41624", 2140, -234, 0, 40.604f);
        Pose(1461, "disney-41625", 2152, -234, 0, GroundY);
        Pose(1462, "disneyset-guide-41625", 2162, -234, 0, 40.604f);
        Pose(1463, "disneyset-41630", 2174, -234, 0, GroundY);
        Pose(1464, "disneyset-guide-41630", 2184, -234, 0, 40.604f);
        Pose(1466, "disneyset-41593", 2167, -92, 1, GroundY);
        Pose(1467, "disneyset-guide-41593", 2167, -82, 1, 40.604f);
        Pose(1468, "disneyset-41594", 2211, -72, 3, GroundY);
        Pose(1469, "disneyset-guide-41594", 2211, -82, 3, 40.604f);

        // Disney history corridor.
        Pose(1475, "disneyset-history-43298-1", 2300, -272, 2, 40.604f);
        Pose(1476, "disneyset-history-30720-1", 2311, -366, 1, 40.604f);
        Pose(1477, "disneyset-history-6614223-1", 2284, -340, 2, 40.604f);
        Pose(1478, "disneyset-history-40774-1", 2355, -245, 2, 40.604f);
        Pose(1479, "disneyset-history-5009609-1", 2432, -391, 3, 40.604f);
        Pose(1480, "disneyset-history-43273-1", 2519, -344, 1, 40.604f);
        Pose(1481, "disneyset-history-10455-1", 2558, -385, 2, 40.604f);
        Pose(1482, "disneyset-history-10456-1", 2595, -326, 1, 40.604f);
        Pose(1483, "disneyset-history-43274-1", 2601, -264, 1, 40.604f);
        Pose(1484, "disneyset-history-10454-1", 2633, -305, 3, 40.604f);
        Pose(1485, "disneyset-history-10457-1", 2549, -274, 2, 40.604f);
        Pose(1486, "disneyset-history-43266-1", 2417, -277, 3, 40.604f);
        Pose(1487, "disneyset-history-40792-1", 2320, -229, 2, 40.604f);
        // This entry's z comes from the shared CableCarBottomZ constant rather than a literal, so
        // it moves whenever that constant changes.
        Pose(1488, "disneyset-history-40798-1", 2509, CableCarBottomZ, 3, 40.604f);
        Pose(1489, "disneyset-history-30695-1", 2354, -303, 1, 40.604f);
        Pose(1490, "disneyset-history-43256-1", 2605, -367, 3, 40.604f);
        Pose(1491, "disneyset-history-43259-1", 2358, -371, 2, 40.604f);
        Pose(1492, "disneyset-history-43261-1", 2445, -270, 2, 40.604f);
        Pose(1493, "disneyset-history-43275-1", 2401, -326, 2, 40.604f);
        Pose(1494, "disneyset-history-21352-1", 2300, -316, 2);

        // Harry Potter magical quarter at the former Mini-Mundo boulevard.
        Pose(1497, "harryset-75978", 1456, 430, 0, 44.604f);
        Pose(1498, "harryset-76417", 1528, 408, 3, 44.604f);
        Pose(1499, "harryset-76405", 1575, 555, 0, 44.604f);
        Pose(1500, "harryset-76457", 1620, 500, 2, 44.604f);
        Pose(1501, "harryset-75980", 1380, 350, 1, 44.604f);
        Pose(1502, "harryset-76453", 1620, 340, 2, 44.604f);
        Pose(1503, "harryset-76408", 1390, 452, 1, 44.604f);
        Pose(1504, "harryset-76391", 1648, 465, 0, 44.604f);
        Pose(1505, "harryset-76393", 1712, 465, 0, 44.604f);
        Pose(1507, "harryset-burrow-garden", 1403, 350, 1, 44.604f);

        // Retire the three obsolete district roads.
        retired.Add(new(1474, "disneyset-boulevard-pad"));
        // Each retirement must also pass Check, so these slots must lie in the living-district
        // ranges and hold exactly these models in the published table. BuildResolvedBuildings
        // requires exactly three entries here.
        retired.Add(new(1495, "disneyhistory-trial-paths"));
        retired.Add(new(1506, "harryset-boulevard-pad"));
    }

    /// <summary>
    /// Each landmark has an id, a kind, a whole-number x and z origin, and a final constructor
    /// value. TownLandmarkRoutes offsets its access routes from that origin, and LandmarkFloor
    /// takes the height from LandmarkGround at that origin.
    /// </summary>
    public static IReadOnlyList<BrickRealTownPlan.TownLandmark> TownLandmarks { get; } =
    [
        new("A", TownLandmarkKind.Dollhouse, 1800, -430, 0),
        new("B", TownLandmarkKind.WesternStreet, 1810, -414, 1),
        new("C", TownLandmarkKind.Cottages, 1760, -430, 2),
        new("D", TownLandmarkKind.Fort, 1730, -416, 3),
        new("E", TownLandmarkKind.HedgeMaze, 1870, -226, 0),
        new("F", TownLandmarkKind.Sandcastle, 2320, -150, 1),
        new("G", TownLandmarkKind.CircusTent, 2400, -520, 2),
        new("H", TownLandmarkKind.BlockStack, 1210, -300, 3),
        new("inst-alt-BallPit", TownLandmarkKind.BallPit, 1660, 240, 0),
        new("inst-alt-Carousel", TownLandmarkKind.Carousel, 2600, -260, 1),
        new("inst-alt-FerrisWheel", TownLandmarkKind.FerrisWheel, 2540, -140, 2),
        new("inst-alt-Rocket", TownLandmarkKind.Rocket, 1080, 250, 3),
        new("inst-alt-SpaceDomes", TownLandmarkKind.SpaceDomes, 1210, 470, 2),
        new("inst-alt-RainbowArch", TownLandmarkKind.RainbowArch, 1660, 390, 1),
    ];

    /// <summary>
    /// Returns a ground height for a point. Inside the chess garden it is 40. Otherwise it is the
    /// Ground of the first region whose bounds contain the point, skipping any region whose Id
    /// contains connection or aanloop; when nothing matches it is 44.
    /// </summary>
    public static int LandmarkGround(int x, int z)
    {
        // The garden is tested before the regions, so it wins even where a region also covers the
        // point.
        if (ChessVenuePlan.InGarden(x, z)) return 40;
        // Regions are tested in list order and the first match returns, so where regions overlap
        // the earlier one decides the height.
        foreach (var region in Regions)
            if (region.Bounds.Contains(x, z) && !region.Id.Contains("connection") &&
                !region.Id.Contains("aanloop")) return region.Ground;
        return 44;
    }

    /// <summary>
    /// The floor sits one above the ground: a landmark outside the garden and every counted region
    /// gets 44 + 1 = 45.
    /// </summary>
    public static float LandmarkFloor(BrickRealTownPlan.TownLandmark landmark) =>
        LandmarkGround(landmark.X, landmark.Z) + 1;

    /// <summary>
    /// Builds access routes for a landmark. Each case gives a start and an end as offsets from the
    /// landmark origin, and each such pair adds exactly one path. BlockStack, BallPit, Carousel,
    /// FerrisWheel and Rocket add none, so their result is empty.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<(float X, float Z)>> TownLandmarkRoutes(BrickRealTownPlan.TownLandmark l)
    {
        var routes = new List<IReadOnlyList<(float X, float Z)>>();
        void Route(double ax, double az, double bx, double bz)
        {
            // Two candidates are made per pair. close uses no existing routes and the .25, 2.75, 0
            // arguments, while city uses the routes gathered so far and 4, 5.5, 32. Later routes
            // of the same landmark are therefore computed with the earlier ones passed in.
            var close = DistrictTrails(l.X + ax, l.Z + az, l.X + bx, l.Z + bz, null,
                .25, 2.75, 0);
            var city = DistrictTrails(l.X + ax, l.Z + az, l.X + bx, l.Z + bz, routes, 4,
                5.5, 32);
            // The first city path is preferred; close[0] is used only when the city call returns
            // nothing.
            if (city.Count != 0) routes.Add(city[0]);
            else routes.Add(close[0]);
        }
        switch (l.Kind)
        {
            case TownLandmarkKind.Dollhouse: Route(l.Size / 2d, -3, l.Size / 2d, 3); break;
            case TownLandmarkKind.WesternStreet:
                // Four routes, spaced by Size plus a gap of 3, each running from z -2.5 to 3. With
                // Size 10 they start at x offsets 5, 18, 31 and 44.
                for (int i = 0; i < 4; i++) Route(i * (l.Size + 3) + l.Size / 2d, -2.5, i * (l.Size + 3) + l.Size / 2d, 3);
                break;
            case TownLandmarkKind.Cottages:
                // Integer arithmetic: (10 + i % 2 * 2) / 2 is 5 for even i and 6 for odd i, so the
                // first four x offsets are 5, 20, 33 and 48. One route is made per unit of Size,
                // each running from z -5 to 3.
                for (int i = 0; i < l.Size; i++)
                    Route(i * 14 + (10 + i % 2 * 2) / 2, -5, i * 14 + (10 + i % 2 * 2) / 2, 3);
                break;
            case TownLandmarkKind.Fort: Route(l.Size / 2d, -3, l.Size / 2d, l.Size / 2d - 3); break;
            case TownLandmarkKind.HedgeMaze: Route(l.Size / 2 * 4 + 2.5, -3, l.Size / 2 * 4 + 2.5, 2); break;
            case TownLandmarkKind.Sandcastle: Route(l.Size / 2d, -3, l.Size / 2d, 4); break;
            // Centred on the origin in x, the route runs along z from 3 outside to 4 inside the
            // edge at -Size / 2. With Size 20 that is z -13 to -6.
            case TownLandmarkKind.CircusTent: Route(0, -l.Size / 2d - 3, 0, -l.Size / 2d + 4); break;
            // Starts 3 beyond -Size and ends at the origin; with Size 8, that is z -11 to 0.
            case TownLandmarkKind.SpaceDomes: Route(0, -l.Size - 3, 0, 0); break;
            case TownLandmarkKind.RainbowArch: Route(0, -6, 0, 6); break;
            // These kinds fall through to break without calling Route.
            case TownLandmarkKind.BlockStack:
            case TownLandmarkKind.BallPit: case TownLandmarkKind.Carousel:
            case TownLandmarkKind.FerrisWheel: case TownLandmarkKind.Rocket: break;
        }
        // A kind not listed in the switch also reaches here and returns an empty list.
        return routes;
    }

    /// <summary>
    /// Each trail lists its waypoints in order, then its width in sixteenths of a block, its colour
    /// and the stall kinds it holds, with "-" for none; the two seasonal trails share the same path.
    /// </summary>
    public static IReadOnlyList<TownTrail> TownTrails { get; } =
    [
        new("Town gateway", [(2480, -80), (2278, -40), (2100, -60)], 96, "#EBA632", "BookshopCafe,LegoStore"),
        new("Battersea corridor", [(1980, -120), (1840, -300), (1720, -410), (1600, -500), (1380, -440), (1220, -300)],
            104, "#F3E3B2", "-"),
        new("Tayto promenade", [(2100, 120), (2280, 360), (2550, 620), (2700, 760)], 104, "#F3E3B2", "PancakeHouse"),
        new("Dragon Island", [(2580, 620), (2700, 640), (2830, 590)], 72, "#D9A441", "-"),
        new("Mountain range", [(1690, 260), (1340, 340), (1060, 190)], 80, "#F3E3B2", "-"),
        new("Carnival midway", [(880, 40), (1050, 120), (1290, 30), (1470, 140)], 88, "#C2252C", "LegoStore,Restaurant"),
        new("Harbour and volcano", [(780, 260), (820, 680), (1160, 520), (1290, 360)], 96, "#F3E3B2", "-"),
        new("Frozen Ice Palace", [(1450, 570), (1520, 660), (1390, 740)], 64, "#C6E2F5", "-"),
        new("Fire Station", [(1170, -128), (1470, -120)], 80, "#F3E3B2", "-"),
        new("Pirate adventure", [(1500, -820), (1340, -950), (1190, -890), (1120, -770)], 72, "#F3E3B2", "-"),
        new("Toverland gateway", [(1030, -800), (1050, -600), (1080, -280)], 64, "#F3E3B2", "-"),
        new("LEGO Castle", [(1700, -790), (2140, -710), (2530, -820)], 88, "#F3E3B2", "-"),
        new("Kinderzone", [(1520, -180), (1340, -270), (1020, -210), (1080, -500), (1300, -640)], 88, "#F3E3B2", "-"),
        new("Disney+", [(1885, -58), (1865, -140), (1715, -290), (1540, -410), (1300, -360)],
            88, "#D4C8F0", "-"),
        new("Cars", [(1450, -700), (1290, -650)], 72, "#F3E3B2", "-"),
        new("Disney Movies Anywhere", [(1860, -140), (2010, -110), (2130, -130), (2260, -410), (2310, -640)],
            88, "#D4C8F0", "-"),
        new("Harry Potter quarter", [(1560, -670), (1390, -350)], 72, "#AF6A43", "-"),
        new("Disney history", [(2190, -240), (2300, -210), (2440, -260), (2605, -230), (2710, -33), (2890, -150)],
            88, "#D4C8F0", "-"),
        new("Chess", [(1915, 152), (1915, 196), (1942, 218)], 80, "#F3E3B2", "-"),
        new("Seasonal Christmas shopping", [(800, 300), (800, -300),
            (1600, -300), (1600, 300)], 210, "#C83F48", "ChristmasStalls,HatStall,FoodStall"),
        new("Seasonal Halloween night market", [(800, 300), (800, -300),
            (1600, -300), (1600, 300)], 210, "#172238", "HalloweenStalls,SweetsStall,FoodStall"),
    ];
}
