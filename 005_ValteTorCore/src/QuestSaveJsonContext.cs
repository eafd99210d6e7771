namespace ValteTor.Core
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Simulation.ActiveQuestSave))]
    internal partial class QuestSaveJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
