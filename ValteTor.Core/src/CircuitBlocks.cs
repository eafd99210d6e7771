/*
 * Classifies block types as lights, switches, receivers or circuit parts, and converts each light
 * between its lit and unlit block variants. LightModel folds an unlit variant onto its lit
 * counterpart, which lets TrySetLightState choose the target with one switch. TryGetLightState is
 * the single light test that IsLight and IsLightOn reuse.
 */
namespace ValteTor.Core;

/// <summary>Geeft elk zichtbaar lampmodel dezelfde schakelstatus.</summary>
public static class CircuitBlocks {
    /// <summary>
    /// Lamp and LampAan are not folded here, so TrySetLightState gives them their own arm.
    /// </summary>
    public static BlockType LightModel(BlockType b) => b switch {
        BlockType.GloeiblokUit => BlockType.Gloeiblok,
        BlockType.LanternUit => BlockType.Lantern,
        BlockType.KroonluchterUit => BlockType.Kroonluchter,
        BlockType.VloerlampUit => BlockType.Vloerlamp,
        BlockType.NachtlampjeUit => BlockType.Nachtlampje,
        BlockType.KaarsenstandaardUit => BlockType.Kaarsenstandaard,
        BlockType.FeestlampionUit => BlockType.Feestlampion,
        _ => b
    };

    public static bool TryGetLightState(BlockType b, out bool lit) {
        // Only lit variants set lit; unlit ones fall through to the return check.
        lit = b is BlockType.Lantern or BlockType.LampAan or BlockType.Gloeiblok or
            BlockType.Feestlampion or BlockType.Kroonluchter or BlockType.Vloerlamp or
            BlockType.Nachtlampje or BlockType.Kaarsenstandaard;
        // The range test counts every enum value between GloeiblokUit and FeestlampionUit, so the
        // unlit variants must stay declared together there.
        return lit || b == BlockType.Lamp || b is >= BlockType.GloeiblokUit and <= BlockType.FeestlampionUit;
    }

    public static bool TrySetLightState(BlockType b, bool lit, out BlockType result) {
        // For example, LanternUit with lit true folds to Lantern and yields Lantern; a non-light
        // hits the default arm and keeps b.
        result = LightModel(b) switch {
            BlockType.Lamp or BlockType.LampAan => lit ? BlockType.LampAan : BlockType.Lamp,
            BlockType.Gloeiblok => lit ? BlockType.Gloeiblok : BlockType.GloeiblokUit,
            BlockType.Lantern => lit ? BlockType.Lantern : BlockType.LanternUit,
            BlockType.Kroonluchter => lit ? BlockType.Kroonluchter : BlockType.KroonluchterUit,
            BlockType.Vloerlamp => lit ? BlockType.Vloerlamp : BlockType.VloerlampUit,
            BlockType.Nachtlampje => lit ? BlockType.Nachtlampje : BlockType.NachtlampjeUit,
            BlockType.Kaarsenstandaard => lit ? BlockType.Kaarsenstandaard : BlockType.KaarsenstandaardUit,
            BlockType.Feestlampion => lit ? BlockType.Feestlampion : BlockType.FeestlampionUit,
            _ => b
        };
        // The return value reports whether b was a light at all, so a false result means result is
        // unchanged.
        return IsLight(b);
    }

    public static bool IsLight(BlockType b) => TryGetLightState(b, out _);
    public static bool IsLightOn(BlockType b) => TryGetLightState(b, out var lit) && lit;
    public static bool IsAlwaysOnLight(BlockType b) => LightModel(b) is BlockType.Lantern or BlockType.Gloeiblok or BlockType.Feestlampion;
    public static bool IsSwitch(BlockType b) => b is BlockType.Schakelaar or BlockType.SchakelaarAan;
    public static bool IsReceiver(BlockType b) => IsLight(b) || b is BlockType.BandNoord or BlockType.BandOost or BlockType.BandZuid or BlockType.BandWest or
        BlockType.Deur or BlockType.DeurOpen or BlockType.Bouwer or BlockType.Sloper or BlockType.CircuitDevice;
    public static bool IsCircuit(BlockType b) => Simulation.HasAdjustableRange(b) || IsReceiver(b) || b == BlockType.Vertrager;
}
