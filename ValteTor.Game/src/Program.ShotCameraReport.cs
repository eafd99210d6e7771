/*
 * Running state of a camera shot run: output folder, shot records, check and failure counts, and
 * report text.
 */
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ShotCameraReport
    {
        public string directory;
        /// <summary>
        /// Each record is one shot, with its name and file as strings, draw calls and chunks as
        /// int, indices as long, and hand, ghost and SHA-256 as strings.
        /// </summary>
        public List<ProofShotRecord<string, string, int, int, long, string, string, string>> shots;
        public int checks;
        public int failures;
        public StringBuilder report;
    }
}
