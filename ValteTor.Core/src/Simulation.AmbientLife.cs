using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private readonly partial record struct AmbientLifeRoute : IEquatable<AmbientLifeRoute>
    {
        /// <summary>
        /// Chains all nine fields in declaration order: each step multiplies the running hash by
        /// the constant and adds the next field's hash, so field order matters, and the arithmetic
        /// wraps on overflow in the default unchecked context. A null Key hashes to 0 through the
        /// default string comparer.
        /// </summary>
        public override int GetHashCode()
        {
            const int factor = -1521134295;
            int hash = EqualityComparer<string>.Default.GetHashCode(Key);
            hash = hash * factor + EqualityComparer<AmbientLifeKind>.Default.GetHashCode(Kind);
            hash = hash * factor + EqualityComparer<Vector3>.Default.GetHashCode(A);
            hash = hash * factor + EqualityComparer<Vector3>.Default.GetHashCode(B);
            hash = hash * factor + EqualityComparer<float>.Default.GetHashCode(Phase);
            hash = hash * factor + EqualityComparer<AmbientLifeActivity>.Default.GetHashCode(StopA);
            hash = hash * factor + EqualityComparer<AmbientLifeActivity>.Default.GetHashCode(StopB);
            hash = hash * factor + EqualityComparer<Tile>.Default.GetHashCode(Colour);
            hash = hash * factor + EqualityComparer<float>.Default.GetHashCode(FacingYaw);
            return hash;
        }

        /// <summary>
        /// Compares the same nine fields that GetHashCode mixes, using the same default comparers,
        /// and stops at the first mismatch. Any field added to or removed from one method must
        /// change in the other too, or equal routes could hash differently.
        /// </summary>
        public bool Equals(AmbientLifeRoute other)
        {
            return EqualityComparer<string>.Default.Equals(Key, other.Key)
                && EqualityComparer<AmbientLifeKind>.Default.Equals(Kind, other.Kind)
                && EqualityComparer<Vector3>.Default.Equals(A, other.A)
                && EqualityComparer<Vector3>.Default.Equals(B, other.B)
                && EqualityComparer<float>.Default.Equals(Phase, other.Phase)
                && EqualityComparer<AmbientLifeActivity>.Default.Equals(StopA, other.StopA)
                && EqualityComparer<AmbientLifeActivity>.Default.Equals(StopB, other.StopB)
                && EqualityComparer<Tile>.Default.Equals(Colour, other.Colour)
                && EqualityComparer<float>.Default.Equals(FacingYaw, other.FacingYaw);
        }

        /// <summary>
        /// Returns the fields in the same order used by Equals and GetHashCode, which allows
        /// positional deconstruction such as var (key, kind, a, b, phase, stopA, stopB, colour,
        /// yaw) = route.
        /// </summary>
        public void Deconstruct(out string Key, out AmbientLifeKind Kind, out Vector3 A, out Vector3 B, out float Phase, out AmbientLifeActivity StopA, out AmbientLifeActivity StopB, out Tile Colour, out float FacingYaw)
        {
            Key = this.Key;
            Kind = this.Kind;
            A = this.A;
            B = this.B;
            Phase = this.Phase;
            StopA = this.StopA;
            StopB = this.StopB;
            Colour = this.Colour;
            FacingYaw = this.FacingYaw;
        }
    }

    /// <summary>
    /// Mutable state for one shot. Fields are plain public fields, so every holder of the reference
    /// sees each change.
    /// </summary>
    private sealed class BrickShot
    {
        public int Id;
        public byte Kind;
        public byte Lane;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Age;
        public int Pins;
        /// <summary>
        /// Because this is a set, adding the same (X, Y) pin twice leaves one entry. The field is
        /// readonly, so the set is cleared or edited in place, never replaced.
        /// </summary>
        public readonly HashSet<(int X, int Y)> HitPins = new();
    }

    /// <summary>
    /// Plain mutable counters for one course; all fields start at false or zero.
    /// </summary>
    private sealed class BrickCourse
    {
        public bool Active;
        public int Gate;
        public int Laps;
        public float Elapsed;
        public float Best;
    }

    /// <summary>
    /// Record equality compares Parts as an array reference, not element by element, so two caches
    /// with equal contents but different arrays are unequal.
    /// </summary>
    private sealed record PrefabAimCache(
        string Id,
        int X,
        int Y,
        int Z,
        byte Sub,
        int Turn,
        BrickPartWorld World,
        long Revision,
        int TownRevision,
        int DoorRevision,
        BrickPartPlacement[] Parts,
        Vector3 Min,
        Vector3 Max,
        string Error);

    /// <summary>
    /// Record structs get value equality over their coordinates, so equal ports match as dictionary
    /// or set keys.
    /// </summary>
    private readonly record struct RailPort(int X, int Y, int Z);
    private readonly record struct RailLink(long Key, int Port);

    /// <summary>
    /// Scoped guard that sets the active build contest actor slot while it is alive.
    ///
    /// Dispose restores the previously active actor so nested scopes are
    /// safe.
    /// </summary>
    public readonly struct BuildContestEditScope : IDisposable
    {
        private readonly Simulation _simulation;
        private readonly int _previous;

        /// <summary>
        /// Saves the current slot before overwriting it, so Dispose can put it back.
        /// </summary>
        internal BuildContestEditScope(Simulation simulation, int local)
        {
            _simulation = simulation;
            _previous = simulation._buildContestActorLocalSlot;
            simulation._buildContestActorLocalSlot = local;
        }

        public void Dispose()
        {
            // A default-constructed scope has no simulation, so disposing it does nothing.
            // Disposing twice writes the same saved slot again. Nested scopes restore correctly
            // only when they are disposed in the reverse order of their creation.
            if (_simulation != null)
            {
                _simulation._buildContestActorLocalSlot = _previous;
            }
        }
    }

    /// <summary>Mutable live state for one CircuitDevice: the immutable view plus the state a plate, lever
    /// or gate needs to render and pulse correctly outside its own body.</summary>
    private sealed class DeviceRuntime
    {
        public CircuitDeviceView View;
        public bool LastPowered;
        public float Clock;
        public float Cooldown;
        public int Melody;
        /// <summary>
        /// previousPower defaults to false, so a device created without it starts as unpowered.
        /// </summary>
        public DeviceRuntime(CircuitDeviceView view, bool previousPower = false) { View = view; LastPowered = previousPower; }
    }

    private readonly record struct RemoteDeviceSupport(long Key, Vector3 Feet, string Name);

    /// <summary>Mutable editor state.</summary>
    public sealed class CityBuilderState
    {
        /// <summary>
        /// Fields without initializers start at default values: bools false, numbers zero, nullable
        /// and reference fields null. This means PropReason, RoadLandReason, Scatter, Stroke and
        /// FreeMap are null until set, while Message, Tool and the other string fields start
        /// non-null.
        /// </summary>
        public bool Open;
        public bool Engaged;
        public int Turns;
        public bool Hovering;
        public bool HasPointer;
        public float PointerX;
        public float PointerY;
        public Vector3? Pinned;
        public Vector3 GhostPoint;
        public CityGhost? Ghost;
        public CitySelection? Selection;
        public World.PlacedTownSet? Moving;
        public CityPropKind PropKind;
        public bool PropBrush;
        public CityProp? MovingProp;
        public CityProp? PropChecked;
        public long PropCheckedStamp;
        public string PropReason;
        public CityGround Ground;
        public bool BrushShown;
        public Vector3 BrushPoint;
        public int BrushHeight;
        public bool BrushSquare;
        public bool GoHere;
        public bool Stroking;
        public bool StrokeFirst;
        public float StrokeClock;
        public Vector3 StrokeLast;
        public int StrokeHeight;
        public CityLandscapeEdit Stroke;
        public CityFreeSearch FreeMap;
        public bool FreeShown;
        public bool FreeJumping;
        public bool PinHeld;
        public float PinX;
        public float PinY;
        public float StrokeLevel;
        public Random Scatter;
        public Vector3? RoadStart;
        public Vector3? RoadBend;
        public Vector3 RoadEnd;
        public bool RoadCurve;
        public bool RoadChained;
        public CityRoadKind? RoadKind;
        public bool RoadRing;
        public bool RoadEndsOnRoad;
        public bool LotPaving;
        public bool RoadGreen;
        public bool RoadDecor;
        public string RoadLandReason;
        public CityPlazaKind PlazaKind;
        public Vector3? PlazaStart;
        public Vector3 PlazaEnd;

        /// <summary>
        /// These readonly collections and helpers are created once per state object. Callers change
        /// their contents but can never swap the instances.
        /// </summary>
        public readonly CityCamera Camera = new();
        public readonly CityWaterMap FineWater = new(2);
        public readonly CityWaterMap CoarseWater = new(16);
        public readonly List<World.CityBoat> Boats = new();
        public string Tool = "select";
        public string Subtool = "";
        public string Model = "";
        public string Prefab = "";
        public int BrushRadius = 12;
        public int BrushStrength = 2;
        public int GridHalfMetres = 2;
        public bool RoadSnap = true;
        public float PointerAspect = 1f;
        public float PointerFov = 70f;
        public byte PropVariant = 1;
        public bool BrushValid = true;
        public readonly List<CityProp> StrokeAdded = new();
        public readonly List<CityProp> StrokeRemoved = new();
        public readonly List<(int X, int Z)> StrokeBare = new();
        public readonly Dictionary<(int X, int Z), float> TownRests = new();
        public readonly Dictionary<long, BrickPartPlacement> TownPlaced = new();
        public readonly List<BrickPartPlacement> TownRemoved = new();
        public string StreetStyle = "";
        public readonly List<Vector3> RoadPath = new();
        /// <summary>
        /// Starts at long.MinValue rather than zero.
        /// </summary>
        public long RoadLandKey = long.MinValue;
        /// <summary>
        /// Undo and Redo hold CityAction objects. Each action reports success through its bool
        /// result and explains a failure through its error text.
        /// </summary>
        public readonly List<CityAction> Undo = new();
        public readonly List<CityAction> Redo = new();
        public string Message = "";
    }

    /// <summary>One recorded edit.</summary>
    public abstract class CityAction
    {
        /// <summary>
        /// Defaults to an empty string, not null.
        /// </summary>
        public string Label = "";
        public abstract bool Undo(Simulation sim, out string error);
        public abstract bool Redo(Simulation sim, out string error);
        /// <summary>
        /// Subclasses that hold more data can override this size estimate; the base value is 64.
        /// </summary>
        public virtual long Bytes => 64;
    }

    private sealed class CityPlaceAction : CityAction
    {
        private World.PlacedTownSet _set;
        public CityPlaceAction(World.PlacedTownSet set) { _set = set; }
        public override bool Undo(Simulation sim, out string error)
        {
            // The error is set before the removal is tried. Callers should read it only when the
            // method returns false.
            error = "Dit gebouw staat er niet meer.";
            return sim.World.RemovePlacedTownSet(_set.Building);
        }
        public override bool Redo(Simulation sim, out string error)
        {
            // The blocking reason is taken before the restore runs, so it describes the spot as it
            // stands at that moment. If PlacedTownSetBlocked returns null, the fixed fallback
            // message is used instead.
            error = sim.World.PlacedTownSetBlocked(_set.Model, _set.Position, _set.QuarterTurns, true) ?? "Hier staat nu iets anders.";
            if (!sim.World.RestorePlacedTownSet(_set))
            {
                return false;
            }
            // Reloads the set by its Building from the world after the restore, so later undo
            // calls use the record the world now holds.
            sim.World.TryGetPlacedTownSet(_set.Building, out _set);
            return true;
        }
    }

    private sealed partial class CityRemoveAction : CityAction
    {
        /// <summary>
        /// The constructor keeps the caller's array reference without copying it. Later changes the
        /// caller makes to that array also change what this action holds.
        /// </summary>
        private long[] _removed;
        private World.PlacedTownSet _set;
        /// <summary>
        /// Public and unset by the constructor, so it starts false until a caller assigns it.
        /// </summary>
        public bool Starter;
        public CityRemoveAction(World.PlacedTownSet set, long[] removed) { _removed = removed; _set = set; }
    }
}
