/*
 * A hand-written iterator that is both the IEnumerable<string> and the IEnumerator<string> for
 * stepped world construction, so a caller can yield to the browser between steps and show each
 * returned string. Its state lives in the phase field: 0 validates arguments and prepares the
 * session, 1 resumes after the replacement notice, 2 resumes inside the construction steps, and 3
 * resumes after the tidy notice. NextStep advances the steps enumerator, and once it is exhausted
 * it installs the new Simulation as the session's engine and resets the session's per-world state.
 * GetEnumerator copies the stored arguments into the working fields, so every enumeration starts
 * from the same inputs.
 */
using System.Collections;
using System.Diagnostics;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Stepped construction of a new world (the sequence of InitializeCoreSteps): state 1 follows
    /// the notice that the old world is replaced, state 2 sits inside the construction steps and
    /// state 3 follows the tidy notice, after which the replaced world's memory is collected.
    /// </summary>
    private sealed partial class InitializeCoreStepsIterator
    {
        bool IEnumerator.MoveNext()
        {
            try
            {
                var session = gameSession;
                switch (phase)
                {
                    case 0:
                        phase = -1;
                        // The edition is checked before any session field is touched, so an
                        // invalid edition throws without changing the session.
                        if (!WorldEditions.IsValid(edition)) throw new ArgumentOutOfRangeException(nameof(edition));
                        session._firstFrame = null;
                        // Out-of-range inputs are pulled to the nearest bound: a height of 300
                        // becomes 256, and a view radius of 1 becomes 3.
                        session._height = Math.Clamp(height, 64, 256);
                        session._renderRadius = Math.Clamp(viewRadius, 3, 28);
                        session.DisplayFor(1).ViewDistance = session._renderRadius;
                        // This is recorded before _engine is swapped in NextStep, because it later
                        // decides whether the tidy notice is yielded.
                        replacingWorld = session._engine is not null;
                        if (replacingWorld)
                        {
                            session.ReleaseReplacedWorldCaches();
                            current = NewWorldNotice;
                            phase = 1;
                            return true;
                        }
                        break;
                    // The caller has shown the notice, so control falls through to start
                    // construction below.
                    case 1:
                        phase = -1;
                        break;
                    case 2:
                        // Marks a construction step as running; NextStep sets the phase back to 2
                        // when another step follows.
                        phase = -3;
                        return NextStep();
                    case 3:
                        phase = -1;
                        GC.Collect();
                        return false;
                    default:
                        return false;
                }
                // BeginConstruction returns the new simulation at once and hands back the
                // remaining work as steps, which are consumed one per MoveNext.
                next = Simulation.BeginConstruction(
                    seed, session._height, session._renderRadius, edition, partsLayoutVersion,
                    out var steps, landscape);
                constructionSteps = steps.GetEnumerator();
                phase = -3;
                return NextStep();
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }
        private bool NextStep()
        {
            if (constructionSteps.MoveNext())
            {
                current = constructionSteps.Current;
                phase = 2;
                return true;
            }
            // Sets phase to -1 and disposes the steps enumerator before the reference is dropped.
            FinishSteps();
            constructionSteps = null;
            var session = gameSession;
            // Display assets are reset only on the first world or when the edition changes, so
            // they are kept across worlds of the same edition.
            if (session._engine is null || session._engine.Edition != edition) session.ResetEditionDisplayAssets(edition);
            // The new simulation is configured before it becomes _engine, so the session never
            // exposes an unconfigured engine.
            Configure(next, true);
            session._engine = next;
            session._paused = false;
            session._lastLoadSucceeded = false;
            session.ResetRenderState();
            session._useContinuousPlanets = false;
            session._planetaryCaptures.Clear();
            session._browserMenu = "";
            session._localMenus.Clear();
            session._localSentChunks.Clear();
            session._backups.Clear();
            session._backupClock = 0;
            session.InvalidateBrowserUi();
            if (session.SharedRoom) session._engine.SetLanRaceRole(true, false, 1, 0L);
            // The tidy notice and the collection step only happen when an old world was replaced
            // in the browser; otherwise enumeration ends here.
            if (replacingWorld && OperatingSystem.IsBrowser())
            {
                current = TidyNotice;
                phase = 3;
                return true;
            }
            return false;
        }
        private void FinishSteps()
        {
            phase = -1;
            constructionSteps?.Dispose();
        }
        string IEnumerator<string>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }
        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }
        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
        [DebuggerHidden]
        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            InitializeCoreStepsIterator obj;
            // The object reuses itself only when it has never been enumerated and is on the
            // creating thread; any other call gets a fresh instance, so parallel enumerations do
            // not share state.
            if (phase == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                phase = 0;
                obj = this;
            }
            else
            {
                obj = new InitializeCoreStepsIterator(0)
                {
                    gameSession = gameSession
                };
            }
            obj.seed = seedArgument;
            obj.height = heightArgument;
            obj.viewRadius = viewRadiusArgument;
            obj.edition = editionArgument;
            obj.partsLayoutVersion = partsLayoutVersionArgument;
            obj.landscape = landscapeArgument;
            return obj;
        }
        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }
}
