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
    private sealed partial class gz
    {
        bool IEnumerator.MoveNext()
        {
            try
            {
                var session = cbj;
                switch (cbf)
                {
                    case 0:
                        cbf = -1;
                        if (!WorldEditions.IsValid(edition)) throw new ArgumentOutOfRangeException(nameof(edition));
                        session._firstFrame = null;
                        session._height = Math.Clamp(height, 64, 256);
                        session._renderRadius = Math.Clamp(viewRadius, 3, 28);
                        session.DisplayFor(1).ViewDistance = session._renderRadius;
                        cbp = session._engine is not null;
                        if (cbp)
                        {
                            session.ReleaseReplacedWorldCaches();
                            cbg = NewWorldNotice;
                            cbf = 1;
                            return true;
                        }
                        break;
                    case 1:
                        cbf = -1;
                        break;
                    case 2:
                        cbf = -3;
                        return NextStep();
                    case 3:
                        cbf = -1;
                        GC.Collect();
                        return false;
                    default:
                        return false;
                }
                cbq = Simulation.BeginConstruction(
                    seed, session._height, session._renderRadius, edition, partsLayoutVersion,
                    out var steps, landscape);
                cbr = steps.GetEnumerator();
                cbf = -3;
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
            if (cbr.MoveNext())
            {
                cbg = cbr.Current;
                cbf = 2;
                return true;
            }
            cbs();
            cbr = null;
            var session = cbj;
            if (session._engine is null || session._engine.Edition != edition) session.ResetEditionDisplayAssets(edition);
            Configure(cbq, true);
            session._engine = cbq;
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
            if (cbp && OperatingSystem.IsBrowser())
            {
                cbg = TidyNotice;
                cbf = 3;
                return true;
            }
            return false;
        }
        private void cbs()
        {
            cbf = -1;
            cbr?.Dispose();
        }
        string IEnumerator<string>.Current
        {
            [DebuggerHidden]
            get
            {
                return cbg;
            }
        }
        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return cbg;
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
            gz obj;
            if (cbf == -2 && cbh == Environment.CurrentManagedThreadId)
            {
                cbf = 0;
                obj = this;
            }
            else
            {
                obj = new gz(0)
                {
                    cbj = cbj
                };
            }
            obj.seed = cbm;
            obj.height = cbk;
            obj.viewRadius = cbl;
            obj.edition = cbi;
            obj.partsLayoutVersion = cbn;
            obj.landscape = cbo;
            return obj;
        }
        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }
    }
}
