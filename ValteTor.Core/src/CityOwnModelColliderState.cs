using System.Text.Json;
namespace ValteTor.Core;
/// <summary>Result of loading the city-owned model collider layout.</summary>
public sealed record CityOwnModelColliderState(bool Ok,bool Changed,string Message,string WorldToken,string Revision,string Instances,CityOwnModelColliderDefinition[] Models);
