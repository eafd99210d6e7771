/*
 * Holds the avatar appearance slot numbers, a native window-message record, and UiButton, a plain
 * data holder pairing a screen rectangle and label with an optional callback given the simulation
 * and settings.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Channels;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using NAudio.Wave;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>The avatar appearance slots a player can customise.</summary>
    private enum AppearancePart
    {
        /// <summary>
        /// Explicit values 0 to 8 keep each slot's number fixed even if members are reordered.
        /// </summary>
        Shirt = 0,
        Skin = 1,
        Hair = 2,
        Eyes = 3,
        Hat = 4,
        Glasses = 5,
        Cape = 6,
        Extra = 7,
        Looks = 8,
    }

    /// <summary>Native window message record.</summary>
    private struct NativeMsg
    {
        /// <summary>
        /// Structs default to sequential layout, so field order and widths decide how a native
        /// message maps here.
        /// </summary>
        public nint Hwnd;
        public uint Msg;
        public nint W;
        public nint L;
        public uint Time;
        public int X;
        public int Y;
    }
}

/// <summary>A push-button: screen rect, label, and a callback into the client.</summary>
public sealed class UiButton
{
    public System.Drawing.Rectangle Rect;
    public string Label = "";
    /// <summary>
    /// May be null, so a button can carry no action and must be checked before invoking.
    /// </summary>
    public Action<Core.Simulation, Core.Settings>? OnClick;
    public int PageDelta = 0;
    public bool DefaultFocus;
    public float LabelFontPt;
    public string? Tooltip;                                 // hover help
}
