using System.Collections.Generic;

namespace ValteTor.Core;

/// <summary>An ordered, unit-cost-equivalent option set for a specialized gun family.</summary>
public sealed record BrickPartBuildGroup(
    string Id,
    string Name,
    IReadOnlyList<BrickPartDefinition> Parts);
