namespace ValteTor.Game;

/// <summary>
/// Hand-off between the thread that builds the world and the UI thread that draws the loading
/// bar: the builder reports its phase progress through <see cref="Set"/>, the loading loop reads
/// <see cref="Frac"/> and <see cref="Msg"/>.
/// </summary>
internal sealed class LoadProgress
{
    private readonly object _gate = new();
    private float _frac;
    private string _msg = "De wereld wordt gemaakt...";

    /// <summary>Fraction of the build reported so far, 0..1.</summary>
    public float Frac { get { lock (_gate) return _frac; } }

    /// <summary>The message of the phase being worked on.</summary>
    public string Msg { get { lock (_gate) return _msg; } }

    /// <summary>Progress callback of the world build (an <c>Action&lt;float, string&gt;</c>).</summary>
    public void Set(float frac, string msg)
    {
        lock (_gate)
        {
            _frac = frac;
            _msg = msg;
        }
    }
}
