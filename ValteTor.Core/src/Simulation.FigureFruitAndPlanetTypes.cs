/*
 * Holds private helper types nested in Simulation: state for figure cars, figure visitors, fruit
 * sites, fruits and bakeries, cake carrying, network pilots, the shape of a saved active quest,
 * and records for planet build undo. Rollback writes back each recorded cell's earlier block.
 * FruitHallPlan and PlanetaryStructurePlan implement IBlockSink by storing each Set call in a
 * dictionary instead of changing the world, so a builder can write into a plan and the caller can
 * read the collected cells afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private sealed partial class PlacementTransaction : IBlockSink
    {
        public void Rollback()
        {
            // Walking backwards means that if a cell was recorded more than once, the last write
            // in the loop comes from its earliest entry, so the cell ends with the block it had
            // before any of the recorded changes.
            for (int i = _ordered.Count - 1; i >= 0; i--)
            {
                var cell = _ordered[i];
                _world.Set(cell.X, cell.Y, cell.Z, cell.Before);
            }
        }
    }

    private FigureCarModelBounds? _figureCarModelBounds;
    private readonly record struct FigureCarHull(Vector2 Centre, Vector2 Half, Vector2 Right, Vector2 Forward);

    private sealed class FigureCarModelBounds
    {
        public readonly Vector3 Middle;

        public readonly Vector3 Half;

        public FigureCarModelBounds(Model model)
        {
            // With no boxes, minimum and maximum stay zero, so both Middle and Half are zero.
            Vector3 minimum = Vector3.Zero;
            Vector3 maximum = Vector3.Zero;
            if (model.Boxes.Length != 0)
            {
                // Seeding from the first box rather than from zero keeps the origin out of the
                // bounds when every box lies away from it. For example, boxes (1,0,0)-(3,2,2) and
                // (2,1,1)-(5,2,4) give minimum (1,0,0) and maximum (5,2,4), so Middle is (3,1,2)
                // and Half is (2,1,2).
                minimum = model.Boxes[0].Min;
                maximum = model.Boxes[0].Max;
                // The loop visits box 0 again, which leaves the result unchanged.
                foreach (ModelBox box in model.Boxes)
                {
                    minimum = Vector3.Min(minimum, box.Min);
                    maximum = Vector3.Max(maximum, box.Max);
                }
            }
            Middle = (minimum + maximum) * 0.5f;
            Half = (maximum - minimum) * 0.5f;
        }
    }

    private sealed class FigureCarPilot
    {
        public int Peer;

        public int Local;

        public int Index;

        public float Speed;

        public float InputAge;

        public NetFigureCarInput Input;

        public float WedgeSeconds;

        public Vector3 WedgeAnchor;

        public Player? Actor;
    }
    private sealed class FigureVisitorProgress
    {
        /// <summary>
        /// One counter per catalog entry, sized by FigureCatalog.TotalCount.
        /// </summary>
        public readonly int[] Counts = new int[FigureCatalog.TotalCount];

        public ulong Mask;

        public int Sequence;

        public int LastIndex = -1;

        public int LastWorldSequence;
    }

    private sealed class FigureEncounterVisit
    {
        public float FarSeconds;

        public bool Armed;

        public bool HasVisitAnchor;

        public Vector3 VisitAnchor;

        public Vector3 FarAnchor;
    }
    private readonly record struct FlyingHull(float HalfWidth, float MinZ, float MaxZ, float MinY, float MaxY);

    private sealed class FruitHallPlan : IBlockSink
    {
        /// <summary>
        /// The key is the coordinate, so repeated Set calls on one cell keep only the last block.
        /// </summary>
        public readonly Dictionary<(int X, int Y, int Z), BlockType> Cells = new();

        public void Set(int x, int y, int z, BlockType block)
        {
            Cells[(x, y, z)] = block;
        }
    }

    private sealed class FruitSiteState
    {
        public int X;

        public int Y;

        public int Z;

        public BlockType Block;

        /// <summary>
        /// X and Z are moved to the middle of the block while Y stays at its lower face. Compare
        /// the bakery Center, which offsets all three axes.
        /// </summary>
        public Vector3 Center => new(X + 0.5f, Y, Z + 0.5f);
    }

    private sealed class FruitState
    {
        public int Id;

        public int Item;

        public int Slot;

        public long Site;

        public Vector3 Pos;

        public float Age;

        public float Velocity;

        public bool Falling;

        public bool Grounded;
    }

    private sealed class FruitBakeryState
    {
        public int X;

        public int Y;

        public int Z;

        public float Elapsed;

        public bool Running;

        public bool Blocked;

        /// <summary>
        /// A fixed array of four ingredient counters.
        /// </summary>
        public readonly int[] Ingredients = new int[4];

        public Vector3 Center => new(X + 0.5f, Y + 0.5f, Z + 0.5f);
    }

    private readonly record struct NearbyFruitTarget(
        NearbyFruitKind Kind,
        int FruitId = 0,
        FruitBakeryState? Bakery = null);

    private sealed class CakeCarryVisitor
    {
        /// <summary>
        /// A fixed array of five cake slots.
        /// </summary>
        public readonly BlockType[] Cakes = new BlockType[5];

        public string Message = "";

        public int Sequence;
    }

    private sealed record CakeUndoProof(
        BlockType Cake,
        BlockType Replacement,
        LinkedListNode<(int Column, long Key)> Node);

    private sealed class NetworkPilot
    {
        public int Peer;

        public int Local;

        public int LastAction;

        public float InputAge;

        public NetVehicleInput Input;

        public Player Player = new();
    }

    public sealed partial class ActiveQuestSave
    {
        public int StoryCompleted { get; set; }

        /// <summary>
        /// Defaults of an empty string and empty arrays mean a new instance has no null string or
        /// array values.
        /// </summary>
        public string Focused { get; set; } = "";

        public float[][] Trail { get; set; } = [];

        public int TrailNext { get; set; }

        public int TrailComplete { get; set; }

        public float[] Cave { get; set; } = [];

        public int CavePetId { get; set; }

        public int CaveComplete { get; set; }

        public float[] Rainbow { get; set; } = [];

        public int RainbowFound { get; set; }

        public float[] Chest { get; set; } = [];

        public int ChestFound { get; set; }

        public float[] Sleep { get; set; } = [];

        public float[] Fishing { get; set; } = [];

        public int SaplingBase { get; set; }

        public float TowerBase { get; set; }

        public int TowerHeight { get; set; }
    }

    private readonly record struct PlanetBuildUndo(
        PlanetCell Cell,
        BlockType Before,
        BlockType After);

    private readonly record struct PlanetBuildAction(
        string Label,
        PlanetBuildUndo[] Cells,
        long Order);

    private sealed class PlanetaryStructurePlan(
        PlanetCell origin,
        PlanetaryCellFrame frame) : IBlockSink
    {
        public readonly Dictionary<PlanetCell, BlockType> Cells = new();

        public void Set(int x, int y, int z, BlockType block)
        {
            // The frame turns the local offset into a world direction. The (int) casts below
            // truncate toward zero, so a component of 0.99 adds nothing.
            var world = frame.ToWorldDirection(new Vector3(x, y, z));
            // The checked additions throw OverflowException instead of wrapping when a coordinate
            // passes the int range.
            var cell = origin with
            {
                X = checked(origin.X + (int)world.X),
                Y = checked(origin.Y + (int)world.Y),
                Z = checked(origin.Z + (int)world.Z)
            };
            // The limit applies only to new cells. Once 8388608 distinct cells are stored,
            // overwriting an existing cell still works, but adding another one throws
            // InvalidOperationException.
            if (!Cells.ContainsKey(cell) && Cells.Count >= 8388608)
                throw new InvalidOperationException(
                    "Het bouwwerk is te groot voor de planeetopslag.");
            Cells[cell] = block;
        }
    }
}
