namespace ValteTor.Core;

/// <summary>Every circuit device definition.</summary>
public static class CircuitDeviceCatalog
{
    /// <summary>
    /// Exposes the same list the device table holds, so both names always give the same
    /// definitions.
    /// </summary>
    public static IReadOnlyList<CircuitDeviceDefinition> All => CircuitDevices.Definitions;
}

/// <summary>Encodes and decodes a placed device's setting value.</summary>
public static class CircuitDeviceSettings
{
    /// <summary>
    /// Thin forwards to the device table, so encoding and decoding always share one layout.
    /// </summary>
    public static int Encode(CircuitDeviceKind kind, int rotation, int spanIndex) => CircuitDevices.Encode(kind, rotation, spanIndex);

    public static bool Decode(int value, out CircuitDeviceKind kind, out int rotation, out int spanIndex) =>
        CircuitDevices.Decode(value, out kind, out rotation, out spanIndex);
}
