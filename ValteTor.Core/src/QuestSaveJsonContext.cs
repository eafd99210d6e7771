namespace ValteTor.Core
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ValteTor.Core.Simulation.ActiveQuestSave))]
    internal partial class QuestSaveJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
