/*
 * Defines the small data types the game keeps between UI updates: a row record for a vehicle list,
 * value equality and deconstruction for an album return selection, and mutable state classes that
 * hold panel pages, selections and flags. The classes are bare fields with no behavior, so
 * whichever code holds an instance reads and writes them directly. Several defaults are
 * deliberately not zero or null, such as -1 indexes and placeholder strings.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Vortice.Direct3D11;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Parameters after Occupied have defaults, so a row can be built from index, name, position
    /// and the two flags alone. Equality compares all ten properties by value.
    /// </summary>
    private readonly record struct VehicleFinderRow(int VehicleIndex, string Name, Vector3 Position, bool Riding, bool Occupied, string Detail = "", float BoatYaw = 0f, int BoatKind = 0, int SourceOrder = 0, bool AlternateVehicle = false)
    {
        public int VehicleIndex { get; init; } = VehicleIndex;
        public string Name { get; init; } = Name;
        public Vector3 Position { get; init; } = Position;
        public bool Riding { get; init; } = Riding;
        public bool Occupied { get; init; } = Occupied;
        public string Detail { get; init; } = Detail;
        public float BoatYaw { get; init; } = BoatYaw;
        public int BoatKind { get; init; } = BoatKind;
        public int SourceOrder { get; init; } = SourceOrder;
        public bool AlternateVehicle { get; init; } = AlternateVehicle;
    }


    private readonly partial record struct AlbumReturnSelection : IEquatable<AlbumReturnSelection>
    {
        /// <summary>
        /// Only these five members take part in equality. Series goes through the default comparer,
        /// so FigureSeries' own Equals decides that member, while the rest use ==.
        /// </summary>
        public bool Equals(AlbumReturnSelection other) =>
            Figures == other.Figures &&
            Treasure == other.Treasure &&
            Figure == other.Figure &&
            EqualityComparer<FigureSeries>.Default.Equals(Series, other.Series) &&
            SeriesPage == other.SeriesPage;

        /// <summary>
        /// Yields the same five values in the same order that Equals compares, so a selection can
        /// be split with a positional pattern or tuple assignment.
        /// </summary>
        public void Deconstruct(
            out bool Figures,
            out int Treasure,
            out int Figure,
            out FigureSeries Series,
            out int SeriesPage)
        {
            Figures = this.Figures;
            Treasure = this.Treasure;
            Figure = this.Figure;
            Series = this.Series;
            SeriesPage = this.SeriesPage;
        }
    }

    private sealed class AdventurePanelState
    {
        public int Page;
    }

    private sealed class PanelState
    {
        public int AppearancePart;
        public bool ExtraColors;
        public int ActionsPage;
        public int AlbumSelection;
        public bool FigureAlbum;
        public int FigureSelection;
        public int FigureSeriesPage;
        /// <summary>
        /// The field is readonly, so the dictionary itself cannot be replaced, but entries can
        /// still be added or changed; each FigureSeries key holds its own int.
        /// </summary>
        public readonly Dictionary<FigureSeries, int> FigureSelections = new();
        /// <summary>
        /// There are exactly four slots, and an index outside 0 to 3 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public readonly int[] SettingsSections = new int[4];
        public int StatsTab;
        public int StatsPage;
        public int QuestPage;
        public int AchievementFilter;
        public int AchievementPage;
        public int CraftPage;
        public int ChestPage;
        public int PartBookCategory;
        public int PartBookPage;
        public bool PartBookPlaces;
        public bool PartBookDistricts;
        public int PartBookDistrictPage;
        public int PartBookPlacePage;
        public int PartBookPlaceGroup;
    }

    private sealed class AnimalBuilderFeedback
    {
        /// <summary>
        /// Starts at -1 rather than the zero default.
        /// </summary>
        public int Index = -1;
        public string Message;
        public bool NetworkPending;
    }
    private sealed class RecipePanelState
    {
        public int Filter;
        public int Group;
        public int Selected = -1;
        /// <summary>
        /// Starts empty, and adding a hint number that is already present leaves the set unchanged.
        /// </summary>
        public readonly HashSet<int> RevealedHints = [];
    }
    private sealed class UpdatesPageState
    {
        public FunCraftUpdateSnapshot LastSeen;
        public bool RestartRequested;
        /// <summary>
        /// Stays null until code assigns it.
        /// </summary>
        public Task HelperStart;
        public string RestartError = "";
    }

    private sealed class WorldBackupsPageState
    {
        public int Page;
        public int LastCountdown = -1;
    }
    private sealed class ArtifactInfo
    {
        public bool Exists;
        /// <summary>
        /// These fields start with readable placeholder text instead of null, and Freshness starts
        /// as "STALE" while Exists is false.
        /// </summary>
        public string Path = "none";
        public string Sha256 = "none";
        public string AgeMinutes = "unknown";
        public string Freshness = "STALE";
        public string NextStep = "";
    }
}
