using System.Numerics;

namespace ValteTor.Core {
    /// <summary>Where one building goes: which model, where it stands, how far it is turned and what district it
    /// belongs to.</summary>
    ///
    /// <param name="Model">The building model to place.</param>
    /// <param name="Position">Where it will stand.</param>
    /// <param name="Turns">How far it is to be turned.</param>
    /// <param name="District">What district it belongs to.</param>
    public readonly record struct CityStarterSite(string Model, Vector3 Position, int Turns, CityStarterDistrict District);

    /// <summary>What <see cref="CityStarter"/> decides a place to be.</summary>
    /// <param name="Kind">What it is.</param>
    /// <param name="At">Ground-plane position.</param>
    /// <param name="Radius">How far about it the spot reaches.</param>
    public readonly record struct CityStarterSpot(CityStarterSpotKind Kind, Vector2 At, float Radius);

    /// <summary>A tree set along a carriageway, and the road it is along.</summary>
    public readonly record struct CityStarterStreetTree(CityProp Prop, CityRoad Road);
}
