/*
 * Declares the game entry class's shared constants, process-wide static state and Windows imports.
 * Input is polled by virtual-key code through GetAsyncKeyState, and pending window messages are
 * checked without blocking through PeekMessage. The static fields hold image sizes, page sizes,
 * HUD widget presets and updater state that the class's methods share for the life of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using NAudio.Wave;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using ValteTor.Core;
using ValteTor.Ui;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Windows treats mouse buttons as virtual keys, so mouse and keyboard state can be read
    /// through the same GetAsyncKeyState call.
    /// </summary>
    private const int VK_LB = 0x01, VK_RB = 0x02, VK_MB = 0x04, VK_SHIFT = 0x10, VK_CTRL = 0x11, VK_ESC = 0x1B, VK_SPACE = 0x20;
    private const int VK_PGUP = 0x21, VK_PGDN = 0x22, VK_HOME = 0x24;
    /// <summary>
    /// Letter keys use their uppercase ASCII codes as virtual-key codes, so A through Z run from
    /// 0x41 to 0x5A.
    /// </summary>
    private const int A = 0x41, B = 0x42, C = 0x43, D = 0x44, E = 0x45, F = 0x46, G = 0x47, H = 0x48, I = 0x49, J = 0x4A, K = 0x4B, L = 0x4C,
        M = 0x4D, N = 0x4E, O = 0x4F, P = 0x50, Q = 0x51, R = 0x52, S = 0x53, T = 0x54, U = 0x55, V = 0x56, W = 0x57, X = 0x58, Y = 0x59, Z = 0x5A;
    /// <summary>
    /// VK_RSHIFT and VK_RCTRL name the right-hand modifier keys alone, while VK_SHIFT and VK_CTRL
    /// match either side.
    /// </summary>
    private const int VK_F1 = 0x70, VK_F2 = 0x71, VK_F3 = 0x72, VK_F4 = 0x73, VK_F5 = 0x74, VK_F6 = 0x75, VK_F7 = 0x76, VK_F8 = 0x77, VK_F9 = 0x78,
        VK_F10 = 0x79, VK_F11 = 0x7A, VK_F12 = 0x7B, VK_INSERT = 0x2D, VK_OEM_1 = 0xBA, VK_OEM_3 = 0xC0, VK_TAB = 0x09,
        VK_OEM_4 = 0xDB, VK_OEM_6 = 0xDD, VK_OEM_7 = 0xDE, VK_OEM_5 = 0xDC, VK_OEM_2 = 0xBF, VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28,
        VK_NUMPAD0 = 0x60, VK_NUMPAD1 = 0x61, VK_NUMPAD2 = 0x62, VK_NUMPAD3 = 0x63, VK_NUMPAD4 = 0x64, VK_NUMPAD5 = 0x65,
        VK_NUMPAD6 = 0x66, VK_NUMPAD7 = 0x67, VK_NUMPAD8 = 0x68, VK_NUMPAD9 = 0x69, VK_DECIMAL = 0x6E, VK_NUMPAD_PLUS = 0x6B, VK_NUMPAD_MINUS = 0x6D,
        VK_RSHIFT = 0xA1, VK_RCTRL = 0xA3;
    /// <summary>
    /// The variable is read once, when the type is initialized, so changing it later has no effect.
    /// Only the exact text "1" turns this on; an unset variable gives null and leaves it false.
    /// </summary>
    private static bool perfTitle = Environment.GetEnvironmentVariable("FUNCRAFT_TITLE_PERF") == "1";
    private static double perfSimMs, perfRenderMs;
    private static int perfFrames;
    private static long perfSince;
    private static int _settingsImgW, _settingsImgH, _pauseImgW, _pauseImgH, _helpImgW, _helpImgH;
    private const int HelpPageCount = 3;
    private static int _welcomeImgW, _welcomeImgH, _craftPickerImgW, _craftPickerImgH, _chestImgW, _chestImgH;
    private static int _charEdImgW, _charEdImgH;
    private static List<UiButton> _knopDoel;
    public const string FunCraftVersion = "2026.11.6.15";
    private static int _infoImgW, _infoImgH;
    private static string _buildStamp;
    private const int WelkomPaginas = 4;
    private const int HudRadius = 16;
    private const string EmojiFontFamily = "Segoe UI Emoji";
    private const string GamesScreenTitleText = "Spelletjes & doelen";
    private const string GamesScreenInstructionText = "Kies een doel of lees de spelregels. Volg de pijl naar de speelplek en druk daar op X om te spelen.";
    private const int GamesCatalogPageSize = 6;
    private const string VisualCheckReportFile = "beeldcontrole-laatste-run.txt";
    /// <summary>
    /// The 1.0 keeps the division in floating point and gives about 0.0667 s, or 15 snapshots per
    /// second; 1 / 15 in integers would be 0.
    /// </summary>
    private const double LanSnapshotIntervalSeconds = 1.0 / 15.0;
    private const string QuickHelpReportFile = "snelle-hulp-laatste-run.md";
    private const string VisualGuardContactSheetSummaryLabelsExpected = "VISUALGUARD OK|BOOT 7/7 2M|ZWERM 5/5 12M|VIEWPORT 3/3";
    /// <summary>
    /// The widget lists are comma-separated with no spaces, and no name appears in both the keep
    /// and hide list of a pair. All three presets keep crosshair, hotbar and waypoint-arrow;
    /// Compact also keeps quest-tracker and score-badge, which the other two hide.
    /// </summary>
    private const string WidgetEssentialKeepsCsv = "crosshair,hotbar,waypoint-arrow";
    private const string WidgetEssentialHidesCsv = "inventory,minimap,quest-tracker,score-badge,controls-hints,minigame-arrow,vehicle-arrows,treasure-arrow,quest-arrow";
    private const string WidgetQuietHudKeepsCsv = "crosshair,hotbar,waypoint-arrow";
    private const string WidgetQuietHudHidesCsv = "inventory,minimap,quest-tracker,score-badge,controls-hints,minigame-arrow,extra-arrows";
    private const string WidgetCompactKeepsCsv = "crosshair,hotbar,waypoint-arrow,quest-tracker,score-badge";
    private const string WidgetCompactHidesCsv = "inventory,minimap,controls-hints,minigame-arrow";
    private static ValteTor.Core.TextureAtlas _bookIconAtlas;
    private const int RocketDestinationGridHeight = 104;
    private const int BuildBookCardsPerPage = 12;
    private const int BuildBookMaterialsPerPage = 20;
    private const int CircuitSettingsWidth = 1000, CircuitSettingsHeight = 760;
    private const string FigureEncounterReturnHint = "Nog eens ontmoeten? Ga eerst 40 m weg, blijf 3 s weg en kom daarna terug.";
    private const string FigureAlbumHeaderHint = "Jouw kaart telt jouw ontmoetingen. In multiplayer zoekt iedereen zelf.";
    private const int HelpWidth = 1000;
    private const int InventoryWidth = 1100;
    private const int CraftMaterialsPerPage = 12;
    private const int ChestItemsPerPage = 6;
    private static int _kitSettingsPage;
    /// <summary>
    /// Null means no earlier quality tuple is stored; HasValue tells that case apart from a stored
    /// one.
    /// </summary>
    private static (int GpuBufferMb, int PlantVram, int DrawFactor, bool VolmaxObjects)? _kitPreviousQuality;
    private static UiLayoutResult _kitBarLayout, _kitQualityLayout;
    private const int LanLobbyWidth = 1100;
    private const int PhotosPerPage = 6;
    private const int DiaryEntriesPerPage = 6;
    private const int AdventureBookWidth = 1100;
    private const int AdventureCardsPerPage = 6;
    private const int SettingsWidth = 1100;
    private const int CharacterEditorWidth = 600;
    private static bool _uiHighContrast;
    private static FunCraftUpdater _inAppUpdater;
    private static CancellationTokenSource _updateCancellation;
    private static FunCraftUpdateSnapshot _updateUiProbeSnapshot;
    private static bool _updateReadySignalled;
    private const int WorldBackupRowsPerPage = 6;
    private static ValteTor.Core.TextureAtlas _partBookAtlas;
    /// <summary>
    /// The rectangle spans 2712 - (-1740) = 4452 units in X and 1136 - (-880) = 2016 in Z, which at
    /// WebMapCell = 4 is 1113 by 504 cells. As public constants these values are compiled into any
    /// code that uses them, so such code must be rebuilt after a change.
    /// </summary>
    public const float WebMapX0 = -1740f, WebMapZ0 = -880f, WebMapX1 = 2712f, WebMapZ1 = 1136f;
    private const int WebMapCell = 4, WebMapWaterCell = 8;
    private const int PauseWidth = 1100;
    private const int BestiaryWidth = 1100;
    private const int BestiaryCardsPerPage = 6;
    private const int ProgressWidth = 1100, ProgressHeight = 760;
    private const int RecipeCardsPerPage = 8;

    // ---------------- native helpers ----------------
    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint uMode);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern int WerSetFlags(uint dwFlags);
    /// <summary>
    /// Each TimeBeginPeriod call must be matched by a TimeEndPeriod call with the same period, or
    /// the finer timer resolution stays in effect.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", ExactSpelling = true)] private static extern uint TimeBeginPeriod(uint uPeriod);
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", ExactSpelling = true)] private static extern uint TimeEndPeriod(uint uPeriod);
    /// <summary>
    /// A negative result, meaning the high bit is set, shows the key is down at the moment of the
    /// call.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// With a zero window handle it looks at messages for any window of the calling thread. The
    /// last three arguments are the low and high message filter and the remove flags. It returns at
    /// once, and its result is false when no message is waiting.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool PeekMessage(out NativeMsg m, nint h, uint a, uint b, uint c);
}
