/*
 * Property bags for a saved planetary session, read and written as JSON with System.Text.Json. A
 * top-level state holds a seed and an origin, one set of rocket fields, an optional fleet array of
 * rocket records and an optional array of actor records. None of the types has logic, and every
 * array and string property is nullable.
 */
using System.Text.Json.Serialization;

namespace ValteTor.Core;

internal sealed class PlanetarySaveState
{
    public int Version { get; set; }
    public int Seed { get; set; }
    public int EarthOriginX { get; set; }
    public int EarthOriginZ { get; set; }
    public int Pilot { get; set; }
    public int? ActiveMask { get; set; }
    public PlanetaryRocketSave[]? Fleet { get; set; }
    public double[]? RocketPosition { get; set; }
    public double[]? RocketVelocity { get; set; }
    public float[]? RocketOrientation { get; set; }
    public bool RocketLanded { get; set; }
    public int RocketBody { get; set; }
    public double RocketTime { get; set; }
    public PlanetaryActorSave[]? Actors { get; set; }
    public string? EditData { get; set; }
}

internal sealed class PlanetaryActorSave
{
    public int Slot { get; set; }
    public double[]? Feet { get; set; }
    public double[]? Velocity { get; set; }
    /// <summary>
    /// Left out of the written JSON when it is null, so saved actors may lack this field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[]? Up { get; set; }
    public bool Flying { get; set; }
    public bool Swimming { get; set; }
    public bool Grounded { get; set; }
    public bool Mounted { get; set; }
    public bool Cockpit { get; set; }
    public int Destination { get; set; }
    public float[]? View { get; set; }
    public float[]? Head { get; set; }
    /// <summary>
    /// A record read from JSON without this field keeps -1, because the deserializer keeps the
    /// initializer's value.
    /// </summary>
    public int RocketIndex { get; set; } = -1;
}

internal sealed class PlanetaryRocketSave
{
    public double[]? Position { get; set; }
    public double[]? Velocity { get; set; }
    public float[]? Orientation { get; set; }
    public bool Landed { get; set; }
    public int Body { get; set; }
    public double Time { get; set; }
    public int Pilot { get; set; }
}
