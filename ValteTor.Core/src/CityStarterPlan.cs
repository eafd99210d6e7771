using System.Collections.Generic;

namespace ValteTor.Core {
    /// <summary>What <see cref="CityStarter"/> decided for one part of a city.</summary>
    public sealed class CityStarterPlan {
        /// <summary>How the land lies under it.</summary>
        public CityLandscape Ground;

        /// <summary>Where buildings go, and which way each is to face.</summary>
        public readonly List<CityStarterSite> Sites = new List<CityStarterSite>();

        /// <summary>Street furniture.</summary>
        public readonly List<CityProp> Props = new List<CityProp>();

        /// <summary>Where trees stand along the carriageways, each with the road it is along.</summary>
        public readonly List<CityStarterStreetTree> StreetTrees = new List<CityStarterStreetTree>();

        /// <summary>Streets to lay.</summary>
        public readonly List<CityRoad> Roads = new List<CityRoad>();

        /// <summary>Plazas to lay.</summary>
        public readonly List<CityPlaza> Plazas = new List<CityPlaza>();

        /// <summary>The raw spots decided.</summary>
        public readonly List<CityStarterSpot> Spots = new List<CityStarterSpot>();

        /// <summary>What was refused, reported rather than failed.</summary>
        public readonly List<string> Refused = new List<string>();
    }
}
