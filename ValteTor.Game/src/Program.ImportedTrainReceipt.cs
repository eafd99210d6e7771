/*
 * Holds an output directory, JSON options, a completion flag, and lists of failure strings,
 * subjects and evidence.
 */
using System.Text.Json;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ImportedTrainReceipt
    {
        public string directory;
        public JsonSerializerOptions json;
        public bool complete;
        public List<string> failures;
        public List<object> subjects;
        public List<object> evidence;
    }
}
