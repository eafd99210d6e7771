using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The transport vehicles: the city bus, the fire engine and the moon rover.
/// Each is one coloured box per model and walks.
/// </summary>
public static class CityTransportCatalog
{
    // The catalogue indices of the three vehicles, after all other figures.
    public const int BusIndex = 38;
    public const int FireEngineIndex = 39;
    public const int RoverIndex = 40;
    /// <summary>
    /// At most fifteen cars.
    /// </summary>
    public const int MaximumCars = 15;
    /// <summary>The vehicles' model names.</summary>
    public const string BusName = "LEGO-stadsbus";
    public const string FireEngineName = "LEGO-brandweerauto";
    public const string RoverName = "LEGO-maanrover";

    /// <summary>The bus, in yellow.</summary>
    public static readonly Model BusModel = new(
        BusName,
        new[] { new ModelBox(new(-1f, 0f, -3f), new(1f, 2.5f, 3f), Tile.WoolYellow) },
        false, behavior: Behavior.Walk);

    /// <summary>The fire engine, in red.</summary>
    public static readonly Model FireEngineModel = new(
        FireEngineName,
        new[] { new ModelBox(new(-1f, 0f, -2f), new(1f, 2.5f, 2f), Tile.WoolRed) },
        false, behavior: Behavior.Walk);

    /// <summary>The moon rover, in white.</summary>
    public static readonly Model RoverModel = new(
        RoverName,
        new[] { new ModelBox(new(-1f, 0f, -1.5f), new(1f, 2.1f, 1.5f), Tile.WoolWhite) },
        false, behavior: Behavior.Walk);

    /// <summary>
    /// Identity, not name: only the shared bus instance counts. A separate model with the same name
    /// does not.
    /// </summary>
    public static bool IsBus(Model? model) => ReferenceEquals(model, BusModel);

    /// <summary>True for any of the transport vehicles.</summary>
    public static bool IsTransport(Model? model) => IndexOf(model) >= BusIndex;

    /// <summary>True when <paramref name="index"/> is one of the three vehicles.</summary>
    public static bool IsTransportIndex(int index) => index >= BusIndex && index <= RoverIndex;

    /// <summary>The vehicle's catalogue index, or -1 for a non-vehicle.</summary>
    public static int IndexOf(Model? model)
    {
        // Matched by reference to the static instances, so a copy or a rebuilt model gives -1.
        if (IsBus(model)) return BusIndex;
        if (ReferenceEquals(model, FireEngineModel)) return FireEngineIndex;
        return ReferenceEquals(model, RoverModel) ? RoverIndex : -1;
    }

    /// <summary>
    /// True for a driveable figure or one of the vehicles.
    /// </summary>
    public static bool IsDriveable(int index) => FigureCatalog.IsDriveable(index) || IsTransportIndex(index);

    /// <summary>The vehicle at a catalogue index, or null for anything else.</summary>
    public static Model? ModelFor(int index) => index switch
    {
        BusIndex => BusModel,
        FireEngineIndex => FireEngineModel,
        RoverIndex => RoverModel,
        _ => null
    };

    /// <summary>The vehicle with the given model name, or null.</summary>
    public static Model? Find(string name) => name switch
    {
        BusName => BusModel,
        FireEngineName => FireEngineModel,
        RoverName => RoverModel,
        _ => null
    };

}
