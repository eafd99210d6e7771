using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

/// <summary>
/// An action requested by the browser page for the game.
/// </summary>
public sealed record BrowserAction
{
    public BrowserCommand Command { get; init; }
    /// <summary>
    /// -1 is the default when the page sends no id.
    /// </summary>
    public int Id { get; init; } = -1;
    public int Value { get; init; }
    public int Secondary { get; init; }
    public string Text { get; init; } = "";
}
