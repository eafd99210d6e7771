/*
 * Declares the nested data types that Simulation uses for saved quest progress, town life, rides,
 * seats and story missions. The save classes expose public get/set properties with default values,
 * so System.Text.Json can write and read them. Positions in saves are stored as float arrays.
 * StoryMissionBook holds a fixed table of ten missions and builds matching catalog entries from
 * it. AttractionShape collects blocks into a dictionary and widens its bounding box on each write.
 */
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public sealed partial class ActiveQuestSave
    {
        /// <summary>
        /// If a loaded JSON object lacks this property, the initializer value 1 stays.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<StoryMissionSave> Stories { get; set; } = [];
        public List<QuestProgressSave> Quests { get; set; } = [];
        /// <summary>
        /// The int keys are written by System.Text.Json as JSON property names.
        /// </summary>
        public Dictionary<int, float[]> Flowers { get; set; } = [];
        public Dictionary<int, float[]> Gems { get; set; } = [];
        public List<float[]> SaplingSpots { get; set; } = [];
    }
    public sealed class QuestProgressSave
    {
        public string? Title { get; set; }
        public int Progress { get; set; }
        public bool Done { get; set; }
    }
    private readonly record struct TownSign(string Emoji, string Name, string Verb, string Kind, string Thing);
    private sealed class TownLifePeople
    {
        public int Count;
        /// <summary>
        /// Count is kept apart from List, so the array's length of 8 is not the number of people in
        /// it.
        /// </summary>
        public World.TownLifePerson[] List = new World.TownLifePerson[8];
        /// <summary>
        /// Readonly fixes the five-element array itself, but its elements can still be written.
        /// </summary>
        public readonly Vector3[] Last = new Vector3[5];
    }
    private readonly record struct TownStory(string Doing, string? Why = null, string? Next = null);
    private readonly record struct MoonMissionStep(string Place, string Ask, string Done);
    private sealed class RideOrbitHull
    {
        public int Pose, Building, Train, Car;
        public Vector3 Min, Max, Centre, Forward;
    }
    private sealed class SeatOccupant
    {
        public NetSeatState State;
        public Vector3 ReturnPosition;
        public float InputAge;
    }
    private sealed record StoryMissionDefinition(int Id, string Title, string Description, int Target, int Reward, string Venue, int Anchors);
    private static class StoryMissionBook
    {
        /// <summary>
        /// Each Id equals the entry's index in this array (0 to 9), so indexing by Id finds the
        /// same mission. For example, mission 1 has Target 5, Reward 15 and 7 anchors.
        /// </summary>
        internal static readonly StoryMissionDefinition[] All =
        [
            new(0, "De verdwenen studiopizza", "Lees het bezorgbriefje, vind de pizza en draag hem naar de balie van de echte tv-studio. Neem daar het ontvangstbewijs mee.", 4, 12, "cultuur-tvstudio", 3),
            new(1, "Het fossiel met drie ontbrekende stukken", "Zoek drie fossielfragmenten bij het Nationaal Museum. Draag ieder stuk naar zijn eigen montagesokkel en meld het complete skelet aan.", 5, 15, "wijk-nationaal-museum", 7),
            new(2, "Drie koffers, drie bestemmingen", "Lees de bagagelabels op de luchthaven. Draag iedere koffer naar de band met hetzelfde aantal merktekens. Een verkeerde band neemt hem niet aan.", 5, 12, "10159", 7),
            new(3, "Stroom voor het pleinconcert", "Haal de kabel, sluit hem op de versterker aan en luister tot de bestaande muzikant echt begint te spelen. Haal daarna je bedankkaart op.", 5, 12, "town-life-folk", 3),
            new(4, "Lichtjes voor de winteravond", "Haal bij het winterstation drie batterijen en zet ze één voor één in de lantaarns. Bekijk hoe ze aan gaan en meld je terug.", 5, 12, "winter-station", 5),
            new(5, "De grote blusoefening", "Pak de oefenslang, zet druk op de pomp en richt de echte waterstraal op het brandende oefendoel. Ruim de slang op en haal je diploma.", 6, 15, "10197", 4),
            new(6, "De dorstige stadstuin", "Pak de gieter, vul hem bij het watervat en geef drie plantbedden echt water. Zet de gieter terug en meld je bij het tuinbord.", 8, 12, "library-3798-1", 6),
            new(7, "Het raadsel van de canyonkist", "Lees twee kaartaanwijzingen bij de canyonweg. Druk de drie runen in de gevonden volgorde, open de kist en breng de gouden steen terug.", 8, 16, "town-canyon-sign", 7),
            new(8, "De speelgoedraket kan weer vliegen", "Zoek drie tandwielen bij Toy Story en monteer ze in de juiste houders. Start de miniraket, bekijk zijn echte vlucht en meld de geslaagde test.", 7, 16, "toystory-set-7591", 9),
            new(9, "Fotosafari door Steentjesstad", "Lees de fotokaart en maak echte foto's van drie verschillende LEGO-stadsgezichten. Richt op het doel; muren en een verkeerde kijkrichting tellen niet.", 5, 12, "10224", 4),
        ];
        /// <summary>
        /// Static field initializers run in textual order, so All is already filled when this runs.
        /// Entries[i] copies the title, target and reward of All[i].
        /// </summary>
        internal static readonly QuestCatalogEntry[] Entries = All.Select(d => new QuestCatalogEntry(d.Title, d.Target, d.Reward)).ToArray();
    }
    private sealed class StoryMissionState
    {
        public StoryMissionDefinition Definition = null!;
        /// <summary>
        /// Anchors and Keys start as null! and must be assigned before they are used.
        /// </summary>
        public Vector3[] Anchors = null!;
        public int[] Buildings = [];
        /// <summary>
        /// Held and FlowTarget start at -1, while the other ints start at 0.
        /// </summary>
        public int Stage, Progress, Mask, Held = -1, Sequence;
        public float Fluid, Heat = 1, Flight, Lid;
        /// <summary>
        /// Water has three slots, the same length as StoryMissionSave.Water's default.
        /// </summary>
        public readonly float[] Water = new float[3];
        public bool Spraying, Launched;
        public int FlowTarget = -1;
        public string[] Keys = null!;
    }
    /// <summary>
    /// Mirrors StoryMissionState, but it stores the mission as Id instead of Definition and has no
    /// Spraying, FlowTarget or Keys. Held = -1 and Heat = 1 match the state defaults, so a property
    /// missing from JSON loads as a fresh state's value.
    /// </summary>
    public sealed class StoryMissionSave
    {
        public int Id { get; set; }
        public int Stage { get; set; }
        public int Progress { get; set; }
        public int Mask { get; set; }
        public int Held { get; set; } = -1;
        public int Sequence { get; set; }
        public float Fluid { get; set; }
        public float Heat { get; set; } = 1;
        public float Flight { get; set; }
        public float Lid { get; set; }
        public float[] Water { get; set; } = new float[3];
        public bool Launched { get; set; }
        public float[][]? Anchors { get; set; }
        public int[]? Buildings { get; set; }
    }
    private sealed class AttractionShape : IBlockSink
    {
        /// <summary>
        /// Cells defaults to the shared AttractionShapeWork dictionary, not a new one. Every
        /// AttractionShape that keeps this default writes into the same dictionary object.
        /// </summary>
        public Dictionary<(int x, int y, int z), BlockType> Cells = AttractionShapeWork;
        /// <summary>
        /// Each Min starts at int.MaxValue and each Max at int.MinValue, so the first Set replaces
        /// both. Until then Min &gt; Max marks an empty shape. For example, Set(3, 0, -2) gives
        /// MinX = MaxX = 3.
        /// </summary>
        public int MinX = int.MaxValue, MaxX = int.MinValue;
        public int MinY = int.MaxValue, MaxY = int.MinValue;
        public int MinZ = int.MaxValue, MaxZ = int.MinValue;

        public void Set(int x, int y, int z, BlockType block)
        {
            // The indexer overwrites an existing cell instead of throwing. A repeated coordinate
            // keeps the last block and leaves the bounds unchanged.
            Cells[(x, y, z)] = block;
            MinX = Math.Min(MinX, x);
            MaxX = Math.Max(MaxX, x);
            MinY = Math.Min(MinY, y);
            MaxY = Math.Max(MaxY, y);
            MinZ = Math.Min(MinZ, z);
            MaxZ = Math.Max(MaxZ, z);
        }
    }
}
