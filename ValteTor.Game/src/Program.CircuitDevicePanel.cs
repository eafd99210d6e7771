/*
 * Builds the Dutch text and the settings panel for circuit devices: build hints for the selected
 * placeable, a status line per device, a short action text, and explanations of what OFF does and
 * what to do when blocked. DrawCircuitDeviceSettings draws either a catalogue grid or the controls
 * for one device. Which of the two it draws depends on the tab and page that CircuitDevicePanel
 * keeps for each Simulation. Button actions are lambdas given to DrawButton that act on a
 * Simulation passed in later. All device changes go through the Simulation's TrySet methods, and
 * SelectCircuitCatalogDevice keeps the old rotation and span when it swaps the kind.
 */
using System.Drawing;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Tests run in a fixed order and the first match returns, so a placeable that matches several
    /// tests gets the earliest hint. The compact flag picks the short form. The player number only
    /// changes the key names taken from SplitControls.
    /// </summary>
    private static string CircuitSelectedDeviceBuildHint(Placeable selected, bool compact = false, int player = 1)
    {
        // The factory hall test runs before the block and device tests, so a hall always gets the
        // hall text even if a later test would also match.
        if (IsFruitFactoryHall(selected))
            return compact
                ? SplitControls.PlaceKeyFor(player) + ": hal bouwen · loop binnen"
                : SplitControls.PlaceKeyFor(player) + ": hal bouwen · Loop binnen naar de oven · Bouw eigen spoor bij de losplaats";
        if (selected.IsBlock && selected.Block == BlockType.FruitBakkerij)
            return compact
                ? SplitControls.PlaceKeyFor(player) + ": oven bouwen · 3 fruit = taart"
                : SplitControls.PlaceKeyFor(player) + ": compacte oven bouwen · Kijk naar de oven: opslag · 3 fruit = taart";
        if (selected.IsBlock
            && (CakeEating.IsCake(selected.Block) || selected.Block == BlockType.GiftBox))
            return compact
                ? SplitControls.PlaceKeyFor(player) + ": plaatsen / taart eten"
                : SplitControls.PlaceKeyFor(player) + ": plaatsen · Kijk naar een taart: hapje eten";
        // Among transport kinds only FreightTrain gets train text, and every other transport kind
        // gets the rail text. The compact rail text names no key, so it reads the same for every
        // player.
        if (selected.IsDevice && CircuitDevices.IsTransport(selected.DeviceKind))
            return selected.DeviceKind == CircuitDeviceKind.FreightTrain
                ? compact
                    ? SplitControls.PlaceKeyFor(player) + ": bouwen · " + SplitControls.InteractKeyFor(player) + ": rijden"
                    : SplitControls.PlaceKeyFor(player) + ": trein met kist bouwen · Verbind eigen rails · " + SplitControls.InteractKeyFor(player) + ": rijden"
                : compact
                    ? "Rails 4 vakken apart · Shift+klik: draaien"
                    : SplitControls.PlaceKeyFor(player) + ": rail bouwen · Ankers 4 vakken apart, gelijke hoogte · Shift+rechtsklik: draaien";
        // Factory kinds are caught here, ahead of the general device branch below, so they get the
        // green-in and yellow-out wording.
        if (selected.IsDevice && CircuitDevices.IsFactory(selected.DeviceKind))
            return compact
                ? "Groen in · geel uit · Shift+klik: instellen"
                : "Rechtsklik: bouwen · Groen: in · Geel: uit · Schakelaar in bereik · Shift+rechtsklik: hulp";
        if (selected.IsDevice)
            return compact
                ? "Plaats + schakelaar · Shift+rechtsklik: instellen"
                : "Rechtsklik: plaatsen · Schakelaar in bereik · Shift+rechtsklik: bediening / hulp";
        // Anything that is neither one of the special blocks nor a device, such as a plain block,
        // yields null, so callers must handle a missing hint.
        return null;
    }

    /// <summary>
    /// Checks run in priority order. Transport kinds get fixed text whatever their power or blocked
    /// state. A blocked device then overrides any phase text, followed by launcher phases, factory
    /// phases and finally plain on or off.
    /// </summary>
    private static string CircuitDeviceStatus(CircuitDeviceView device)
    {
        if (CircuitDevices.IsTransport(device.Kind))
            return device.Kind switch
            {
                CircuitDeviceKind.RailCorner => "Rijspoor · achter en rechts verbonden",
                CircuitDeviceKind.FreightTrain => "Eigen trein · X om in te stappen",
                _ => "Rijspoor · achter en voor verbonden"
            };
        if (device.Blocked)
        {
            // The prefix shows power and the suffix picks a reason by kind, with the factory test
            // placed after the named kinds. For example, a powered, blocked magnet reads "AAN ·
            // opvangvak vol".
            string route = device.Powered ? "AAN · " : "UIT · ";
            string reason = device.Kind == CircuitDeviceKind.BubbleLift ? "water nodig"
                : device.Kind == CircuitDeviceKind.WaterPump ? "uitlaat vol of geblokkeerd"
                : device.Kind == CircuitDeviceKind.Drain ? "geen water of route geblokkeerd"
                : device.Kind == CircuitDeviceKind.Magnet ? "opvangvak vol"
                : CircuitDevices.IsFactory(device.Kind) ? "uitvoer vol of geblokkeerd"
                : "route geblokkeerd";
            return route + reason;
        }
        // In phase 1 the seconds left are ceil((1 − Progress) × 2), never below 1. Progress 0.3
        // gives ceil(1.4) = 2 s, and progress 0.9 or 1.0 gives 1 s. Any phase other than 1 to 4
        // falls to the idle text, which tells a still-powered launcher apart from one that is
        // ready.
        if (device.Kind is CircuitDeviceKind.BombLauncher or CircuitDeviceKind.RocketPad or CircuitDeviceKind.FireworkLauncher)
            return device.Phase switch
            {
                1 => "Aftellen · " + Math.Max(1, (int)MathF.Ceiling((1f - device.Progress) * 2f)) + " s",
                2 => device.Kind == CircuitDeviceKind.BombLauncher ? "Bom onderweg"
                    : device.Kind == CircuitDeviceKind.FireworkLauncher ? "Vuurwerk omhoog" : "Stijgt op",
                3 => "Keert terug",
                4 => "Herlaadt",
                _ => device.Powered ? "AAN · wacht op nieuw signaal" : "UIT · klaar voor vertrek"
            };
        if (CircuitDevices.IsFactory(device.Kind))
        {
            // An unpowered factory returns here before its phase is read. Phase 3 or any unlisted
            // phase shows the ready text.
            if (!device.Powered) return "UIT · fruit blijft bewaard";
            return device.Phase switch
            {
                1 => "AAN · aan het werk",
                2 => "AAN · wacht op fruit of een stilstaande trein",
                4 => "AAN · uitvoer vol of geblokkeerd",
                _ => "AAN · klaar voor fruit"
            };
        }
        // All remaining devices show only their power state.
        return device.Powered ? "AAN" : "UIT";
    }

    /// <summary>
    /// Gives one line per kind saying what the switch does. The panel shows this line for devices
    /// with a fixed size. Any kind not listed falls back to a plain on/off text.
    /// </summary>
    private static string CircuitDeviceShortAction(CircuitDeviceKind kind)
        => kind switch
        {
            CircuitDeviceKind.Door or CircuitDeviceKind.Portcullis or CircuitDeviceKind.FloorHatch or CircuitDeviceKind.SecretBookshelf
                => "Schakelaar: openen / sluiten",
            CircuitDeviceKind.Drawbridge => "Schakelaar: brug omlaag / omhoog",
            CircuitDeviceKind.RetractableBridge => "Schakelaar: brug uit / in",
            CircuitDeviceKind.Elevator => "Schakelaar: lift omhoog / omlaag",
            CircuitDeviceKind.MovingPlatform => "Schakelaar: platform laten bewegen",
            CircuitDeviceKind.RotatingPlatform => "Schakelaar: platform laten draaien",
            CircuitDeviceKind.TrapFloor => "Schakelaar: vloer openen / sluiten",
            CircuitDeviceKind.Conveyor => "Schakelaar: rollen / stoppen",
            CircuitDeviceKind.BombLauncher => "UIT → AAN: één bom afvuren",
            CircuitDeviceKind.RocketPad => "UIT → AAN: raketshow starten",
            CircuitDeviceKind.FireworkLauncher => "UIT → AAN: vuurwerk afvuren",
            CircuitDeviceKind.Teleporter => "AAN: stap op een gekoppelde plaat",
            CircuitDeviceKind.WaterPump => "Schakelaar: water pompen",
            CircuitDeviceKind.Drain => "Schakelaar: water afvoeren",
            CircuitDeviceKind.BubbleLift => "Schakelaar: omhoog in het water",
            CircuitDeviceKind.Magnet => "Schakelaar: koper / goud aantrekken",
            CircuitDeviceKind.Alarm => "Schakelaar: alarm aan / uit",
            CircuitDeviceKind.Beacon => "Schakelaar: baken aan / uit",
            CircuitDeviceKind.MusicBox => "Schakelaar: muziek aan / uit",
            CircuitDeviceKind.ConfettiCannon => "Schakelaar: confetti aan / uit",
            CircuitDeviceKind.Piston => "Schakelaar: duwen / stoppen",
            CircuitDeviceKind.Fan or CircuitDeviceKind.WindTunnel => "Schakelaar: blazen / stoppen",
            CircuitDeviceKind.Springboard => "Schakelaar: springen aan / uit",
            CircuitDeviceKind.FruitCollector => "Schakelaar: gevallen fruit verzamelen",
            CircuitDeviceKind.FruitFeeder => "Schakelaar: fruit uit kist invoeren",
            CircuitDeviceKind.FruitSorter => "Schakelaar: watermeloenen apart sorteren",
            CircuitDeviceKind.FruitLift => "Schakelaar: fruit omhoog vervoeren",
            CircuitDeviceKind.FruitMixer => "Schakelaar: mengen en taart bakken",
            CircuitDeviceKind.FruitPress => "Schakelaar: persen en doorvoeren",
            CircuitDeviceKind.FruitPacker => "Schakelaar: fruit in kist verpakken",
            CircuitDeviceKind.TrainLoader => "Schakelaar: treinkist laden / lossen",
            CircuitDeviceKind.RailStraight
                => "Verbind railankers op 4 vakken afstand",
            CircuitDeviceKind.RailCorner => "Bocht: achter → rechts · Shift+rechtsklik: draaien",
            CircuitDeviceKind.FreightTrain => "X: instappen · W/S: rijden · rechtsklik: treinkist",
            _ => "Schakelaar: aan / uit"
        };

    /// <summary>
    /// The first matching group wins. Rails and the train are handled first, and factory kinds only
    /// reach the IsFactory test if no named group took them. The last text, about direction and
    /// length, covers every other kind.
    /// </summary>
    private static string CircuitDeviceOffExplanation(CircuitDeviceKind kind)
    {
        if (kind is CircuitDeviceKind.RailStraight or CircuitDeviceKind.RailCorner)
            return "Leg de volgende rail op het aangegeven ankervak, op dezelfde hoogte. Bouw een vlakke ondergrond en laat ruimte naast en boven het spoor.";
        if (kind == CircuitDeviceKind.FreightTrain)
            return "Stap met X in en rijd met W/S. Een open spoor stopt bij het eindpunt; S rijdt terug. Je treinkist en lading rijden mee. Er kan één eigen vrachttrein actief zijn.";
        if (kind is CircuitDeviceKind.BombLauncher or CircuitDeviceKind.RocketPad or CircuitDeviceKind.FireworkLauncher)
            return "Elke keer opnieuw: zet eerst UIT en daarna AAN. Het apparaat wacht na gebruik even voor het weer klaar is.";
        if (kind is CircuitDeviceKind.Door or CircuitDeviceKind.Portcullis or CircuitDeviceKind.FloorHatch or CircuitDeviceKind.SecretBookshelf or CircuitDeviceKind.TrapFloor)
            return "UIT sluit de doorgang. Zit een speler of blok in de weg? Dan wacht de machine tot de route vrij is.";
        if (kind is CircuitDeviceKind.Drawbridge or CircuitDeviceKind.RetractableBridge)
            return "UIT wacht zolang iemand op het dek staat. Zodra iedereen eraf is, gaat de brug vanzelf terug naar zijn beginstand.";
        if (kind is CircuitDeviceKind.Elevator or CircuitDeviceKind.MovingPlatform)
            return "UIT brengt de machine terug naar zijn beginstand. Een geblokkeerde route wordt niet doorgeduwd.";
        if (kind == CircuitDeviceKind.Teleporter)
            return "Bouw twee teleportplaten en zet beide AAN. Stap op een plaat om te reizen. UIT maakt de plaat inactief.";
        if (kind == CircuitDeviceKind.RotatingPlatform)
            return "UIT stopt het draaien. Spelers op het dek draaien mee wanneer de schijf AAN staat.";
        if (kind == CircuitDeviceKind.Piston)
            return "UIT trekt de kop terug. Een muur of een speler zonder uitweg stopt de beweging.";
        if (CircuitDevices.IsFactory(kind))
            return "UIT stopt de machine. Fruit blijft op de band of in de opslag. Met AAN gaat de lijn verder. Een volle uitvoer wacht vanzelf.";
        return "UIT stopt het effect. Richting en lengte kun je in dit scherm aanpassen.";
    }

    /// <summary>
    /// The guarded IsFactory arm is only reached by kinds that no named arm matched. The final arm
    /// gives the general route-clearing advice.
    /// </summary>
    private static string CircuitDeviceBlockedExplanation(CircuitDeviceKind kind)
        => kind switch
        {
            CircuitDeviceKind.RailStraight or CircuitDeviceKind.RailCorner or CircuitDeviceKind.FreightTrain
                => "Verbind de aansluitvakken van je rails op dezelfde hoogte. Houd het spoor en de ruimte voor de trein vrij en bouw een vlakke ondergrond.",
            CircuitDeviceKind.BubbleLift
                => "Deze lift heeft water boven zijn voet nodig. Plaats hem onder water om zwemmers omhoog te tillen.",
            CircuitDeviceKind.WaterPump
                => "De strook voor de uitlaat is vol of afgesloten. Maak een leeg vak vrij of kies een andere richting.",
            CircuitDeviceKind.Drain
                => "Er is geen bereikbaar water om af te voeren. Kies een strook met water en maak de route vrij.",
            CircuitDeviceKind.Magnet
                => "Maak het opvangvak boven de magneet leeg. Dan kan hij weer koper of goud aantrekken.",
            CircuitDeviceKind.RocketPad
                => "De raket wacht bij een blokkade. Maak zijn route vrij; daarna vliegt of landt hij verder.",
            CircuitDeviceKind.Drawbridge or CircuitDeviceKind.RetractableBridge
                => "Staat iemand op het dek? De brug wacht tot iedereen eraf is. Maak ook de bewegingsroute vrij van spelers en blokken.",
            _ when CircuitDevices.IsFactory(kind)
                => "Controleer de gele uitvoer. Maak de route vrij of leeg de kist. Zet een kist of fruitfabriek op het aangegeven vak om fruit op te slaan.",
            _ => "Maak de bewegingsroute vrij: er staat een speler, grond of blok in de weg."
        };

    /// <summary>The remembered tab and catalogue page of the device settings panel for this world.</summary>
    private static CircuitDevicePanelState CircuitDevicePanel(Simulation sim) => CircuitDevicePanels.GetOrCreateValue(sim);

    /// <summary>
    /// A catalogue card: turns the configured device into the chosen kind, keeping its direction and
    /// length, and goes back to the controls tab when that succeeds.
    /// </summary>
    private static void SelectCircuitCatalogDevice(Simulation sim, CircuitDeviceDefinition choice)
    {
        // The panel works on the device at the coordinates stored in the Simulation's circuit
        // settings. If no device is there, it returns without marking the settings dirty.
        if (!sim.TryGetCircuitDevice(sim.CircuitSettingsX, sim.CircuitSettingsY, sim.CircuitSettingsZ, out var device)) return;
        // TrySetCircuitDeviceSettings takes an index into CircuitDevices.Spans rather than a
        // length. A span missing from that table gives IndexOf −1, which is raised to 0, the first
        // entry.
        int span = Math.Max(0, Array.IndexOf(CircuitDevices.Spans, device.Span));
        if (sim.TrySetCircuitDeviceSettings(choice.Kind, device.Rotation, span))
        {
            // Only a successful change switches back to the controls tab and sets the confirmation
            // in LastCraft.
            CircuitDevicePanel(sim).Catalog = false;
            sim.LastCraft = choice.Name + " gekozen.";
        }
        // The dirty flag is set whether or not the change succeeded, as long as a device was
        // found.
        sim.CircuitSettingsDirty = true;
    }

    /// <summary>A panel button whose action needs only the simulation.</summary>
    private static void Btn(Graphics g, string label, int x, int y, int w, int h, float fontPt, bool selected, Action<Simulation> action) =>
        DrawButton(g, x, y, w, h, label, selected, (s, _) => action(s), fontPt);

    /// <summary>Kinds whose reach, height or length is read from the device span, so the panel offers the length buttons.</summary>
    private static bool CircuitDeviceHasAdjustableSpan(CircuitDeviceKind kind) => kind is CircuitDeviceKind.Drawbridge
        or CircuitDeviceKind.Conveyor or CircuitDeviceKind.BombLauncher or CircuitDeviceKind.RocketPad or CircuitDeviceKind.Elevator
        or CircuitDeviceKind.MovingPlatform or CircuitDeviceKind.RetractableBridge or CircuitDeviceKind.Piston or CircuitDeviceKind.Fan
        or CircuitDeviceKind.WaterPump or CircuitDeviceKind.Drain or CircuitDeviceKind.BubbleLift or CircuitDeviceKind.WindTunnel
        or CircuitDeviceKind.Magnet or CircuitDeviceKind.FireworkLauncher or CircuitDeviceKind.FruitCollector or CircuitDeviceKind.FruitLift;

    /// <summary>The block a point lies in, as "(x, y, z)".</summary>
    private static string FormatGridPosition(Vector3 p) =>
        $"({(int)MathF.Floor(p.X)}, {(int)MathF.Floor(p.Y)}, {(int)MathF.Floor(p.Z)})";

    /// <summary>A point to one decimal, as "(x, y, z)".</summary>
    private static string FormatPosition(Vector3 p) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"({p.X:0.0}, {p.Y:0.0}, {p.Z:0.0})");

    /// <summary>
    /// Draws the icon, the name and three top buttons. The catalogue tab then returns early, and
    /// the controls tab adds status, direction buttons, length buttons or fixed text, port
    /// positions and explanations. Positions are fixed pixel values, with widths derived from w.
    /// </summary>
    private static void DrawCircuitDeviceSettings(Graphics g, Simulation sim, CircuitDeviceView device, int w, int h)
    {
        // Definitions is indexed by the kind's byte value, so the entry at each index must
        // describe the kind with that value.
        var definition = CircuitDevices.Definitions[(byte)device.Kind];
        var state = CircuitDevicePanel(sim);
        var placeable = Placeable.FromDevice(device.Kind);
        BuildBookIcon(g, placeable.Icon, 34, 107, 42);
        PanelText(g, definition.Name, 92, 104, w - 124, 22, true, false, 44, true);
        // The two tab buttons only flip the Catalog flag, and each is drawn as selected when its
        // tab is the one showing.
        Btn(g, "Bediening", 32, 162, 260, 52, 18, !state.Catalog, sim => CircuitDevicePanel(sim).Catalog = false);
        Btn(g, "Apparaat kiezen · " + CircuitDevices.Definitions.Count, 304, 162, 332, 52, 18,
            state.Catalog, s => CircuitDevicePanel(s).Catalog = true);
        // Closes the device settings and opens the block book with filter 7, so the player leaves
        // this panel entirely.
        Btn(g, "Fabriek bouwen", 648, 162, w - 680, 52, 18, false, s =>
        {
            s.CircuitSettingsOpen = false;
            s.BlockBookOpen = true;
            s.SetBlockBookFilter(7);
        });

        if (state.Catalog)
        {
            // Shows nine cards per page in a 3 × 3 grid. The page count uses ceiling division, so
            // 40 definitions give (40 + 8) / 9 = 5 pages. The clamp needs at least one definition
            // to have a valid upper bound.
            const int perPage = 9;
            int pageCount = (CircuitDevices.Definitions.Count + perPage - 1) / perPage;
            // The previous and next buttons change Page without bounds, and this clamp pulls an
            // out-of-range page back on the next draw.
            state.Page = Math.Clamp(state.Page, 0, pageCount - 1);
            PanelText(g, "Kies wat deze machine moet worden", 34, 232, w - 68, 21, true, false, 42, false);
            // Three columns share the width minus the margins and the 12-pixel gaps. The slot
            // index maps to column i % 3 and row i / 3, with rows 96 pixels apart.
            int cardWidth = (w - 88) / 3;
            int firstOnPage = state.Page * perPage;
            // Math.Min stops the loop at the end of the list, so the last page can hold fewer than
            // nine cards.
            for (int index = firstOnPage; index < Math.Min(firstOnPage + perPage, CircuitDevices.Definitions.Count); index++)
            {
                var choice = CircuitDevices.Definitions[index];
                int i = index - firstOnPage;
                // choice is declared inside the loop body, so each card's lambda captures its own
                // definition. The card for the current kind is drawn as selected.
                Btn(g, choice.Name, 32 + (i % 3) * (cardWidth + 12), 282 + (i / 3) * 96, cardWidth, 82,
                    17, choice.Kind == device.Kind, s => SelectCircuitCatalogDevice(s, choice));
            }
            Btn(g, "← Vorige", 32, 594, 230, 54, 18, false, s => CircuitDevicePanel(s).Page--);
            // The last entry of _infoButtons gets a page step of −1, and the next button likewise
            // gets +1 below.
            _infoButtons[^1].PageDelta = -1;
            Btn(g, "Volgende →", w - 262, 594, 230, 54, 18, false, s => CircuitDevicePanel(s).Page++);
            _infoButtons[^1].PageDelta = 1;
            PanelText(g, $"Blad {state.Page + 1} van {pageCount} · {CircuitDevices.Definitions.Count} apparaten",
                288, 606, w - 576, 17, false, false, 40, true);
            PanelText(g, "Je keuze vervangt dit onderdeel. Machines hebben een schakelaar nodig; rails en de trein niet.",
                34, 664, w - 68, 17, false, true, 44, false);
            // Returning here means the catalogue tab draws none of the status, direction or length
            // controls.
            return;
        }

        bool transport = CircuitDevices.IsTransport(device.Kind);
        // The freight train takes its status from the Simulation's transport check instead of from
        // CircuitDeviceStatus.
        string status = device.Kind == CircuitDeviceKind.FreightTrain ? sim.BuildableTransportStatus() : CircuitDeviceStatus(device);
        // The no-source note is added only for non-transport devices that are off and have no
        // controller in range of their position.
        if (!transport && !device.Powered && !sim.CircuitDeviceHasController(device.X, device.Y, device.Z))
            status += " · geen bron in bereik";
        // While the rocket pad is in any phase other than 0, its progress is shown as a rounded
        // percentage clamped to 0–100. For example, Progress 0.456 shows "46%".
        if (device.Kind == CircuitDeviceKind.RocketPad && device.Phase != 0)
            status += " · " + Math.Clamp((int)MathF.Round(device.Progress * 100), 0, 100) + "%";
        PanelText(g, status, 34, 232, w - 68, 22, true, false, 44, true);
        // When the device is blocked, the blocked advice replaces the normal description.
        PanelText(g, device.Blocked ? CircuitDeviceBlockedExplanation(device.Kind) : definition.Description,
            34, 280, w - 68, 18, false, false, 68);
        PanelText(g, "Richting", 34, 350, w - 68, 17, true, false, 34);
        int width = (w - 100) / 4;
        // Each button copies i into chosen, because a for-loop variable is shared by all
        // iterations and the lambdas run after the loop has ended. The button matching the current
        // rotation is drawn as selected.
        for (int i = 0; i < 4; i++)
        {
            int chosen = i;
            Btn(g, CircuitDeviceDirections[i], 32 + i * (width + 12), 386, width, 48, 17,
                device.Rotation == i, s =>
                {
                    // The Simulation's message is shown only when the rotation change succeeds.
                    if (s.TrySetDeviceRotation(chosen, out string message)) s.ShowMessage(message);
                });
        }

        // Transport kinds and factory kinds get production-line text instead of length buttons.
        // FruitCollector and FruitLift are excluded so that they keep their adjustable span.
        bool bridgeOrPlatform = transport || (CircuitDevices.IsFactory(device.Kind) && device.Kind is not (CircuitDeviceKind.FruitCollector or CircuitDeviceKind.FruitLift));
        // A device has a fixed size when it is neither in the group above nor in the
        // adjustable-span list, and it then shows its short action text.
        bool fixedSpan = !bridgeOrPlatform && !CircuitDeviceHasAdjustableSpan(device.Kind);
        // The first matching kind picks the heading. The group flags are only tested after the
        // named kinds, and the general length label is the last fallback.
        string lengthLabel = device.Kind == CircuitDeviceKind.Elevator || device.Kind == CircuitDeviceKind.FruitLift ? "Lifthoogte"
            : device.Kind == CircuitDeviceKind.RocketPad ? "Vlieghoogte boven het platform"
            : device.Kind == CircuitDeviceKind.FireworkLauncher ? "Vuurwerkhoogte boven het kanon"
            : device.Kind == CircuitDeviceKind.BombLauncher ? "Afstand van het schot"
            : device.Kind == CircuitDeviceKind.Fan ? "Hoogte van de luchtstroom"
            : device.Kind == CircuitDeviceKind.BubbleLift ? "Hoogte van de bellenstroom"
            : device.Kind == CircuitDeviceKind.FruitCollector ? "Zoekbereik voor gevallen fruit"
            : transport ? "Je eigen spoor verbinden"
            : bridgeOrPlatform ? "De productielijn bedienen"
            : fixedSpan ? "Bediening" : "Lengte / afstand";
        PanelText(g, lengthLabel, 34, 438, w - 68, 17, true, false, 34);
        int numberWidth = (w - 88) / 3;
        if (transport)
        {
            PanelText(g, "Railankers staan 4 vakken uit elkaar op dezelfde hoogte. Geen schakelaar nodig.",
                34, 474, w - 68, 16, false, false, 50);
        }
        else if (bridgeOrPlatform)
        {
            PanelText(g, "Schakelaar: AAN/UIT · Groen in, geel uit · Aansluitpunten: 2 vakken van het midden.",
                34, 474, w - 68, 16, false, false, 50, true);
        }
        else if (fixedSpan)
        {
            PanelText(g, "Vaste maat · " + CircuitDeviceShortAction(device.Kind), 34, 474, w - 68, 16, false, false, 50, true);
        }
        else
        {
            // Button i sets the span by index and is drawn as selected when device.Span equals
            // CircuitDeviceLengths[i]. The label converts the stored value: the rocket pad shows
            // ×4 and the bomb and firework launchers show ×2 + 4. A stored 3 therefore reads 12
            // meters on a rocket pad and 10 on a launcher.
            for (int i = 0; i < CircuitDeviceLengths.Length; i++)
            {
                int chosen = i;
                int length = device.Kind == CircuitDeviceKind.RocketPad ? CircuitDeviceLengths[i] * 4
                    : device.Kind is CircuitDeviceKind.BombLauncher or CircuitDeviceKind.FireworkLauncher ? CircuitDeviceLengths[i] * 2 + 4
                    : CircuitDeviceLengths[i];
                Btn(g, length + " meter", 32 + i * (numberWidth + 12), 474, numberWidth, 48, 18,
                    device.Span == CircuitDeviceLengths[i], s =>
                    {
                        if (s.TrySetDeviceSpan(chosen, out string message)) s.ShowMessage(message);
                    });
            }
        }

        if (transport)
        {
            // Rail ports lie 2 blocks behind the origin and 2 blocks ahead. For a corner, the
            // second port instead lies 2 blocks along the rotated X axis. The next anchors lie 4
            // blocks out. With forward (0,0,1) and origin (10,5,10), a straight rail connects at
            // (10,5,8) and (10,5,12), with anchors at (10,5,6) or (10,5,14).
            var origin = CircuitDevices.Origin(device);
            var back = -CircuitDevices.Forward(device);
            var right = device.Kind == CircuitDeviceKind.RailCorner
                ? CircuitDevices.Rotate(Vector3.UnitX, device.Rotation)
                : CircuitDevices.Forward(device);
            string turn = device.Kind == CircuitDeviceKind.RailCorner ? "rechts" : "voor";
            PanelText(g, $"Aansluiting achter {FormatGridPosition(origin + back * 2)} · {turn} {FormatGridPosition(origin + right * 2)}\n" +
                $"Volgende railankers: {FormatGridPosition(origin + back * 4)} of {FormatGridPosition(origin + right * 4)}.",
                34, 526, w - 68, 16, true, false, 62);
        }
        else if (CircuitDevices.IsFactory(device.Kind))
        {
            // The input and output points are printed to one decimal. The sorter gets a second
            // output line, from FactoryOutput with 21, for its melon exit, and every other factory
            // gets placement advice instead.
            var input = CircuitDevices.FactoryInput(device);
            var output = CircuitDevices.FactoryOutput(device, 20);
            string ports = "Groen achter: invoer " + FormatPosition(input) + " · Geel voor: uitvoer " + FormatPosition(output);
            if (device.Kind == CircuitDeviceKind.FruitSorter)
                ports += "\nWatermeloenen: uitgang rechts " + FormatPosition(CircuitDevices.FactoryOutput(device, 21)) + ".";
            else
                ports += "\nPlaats hier een kist, fruitfabriek of de aansluiting van de volgende machine.";
            PanelText(g, ports, 34, 526, w - 68, 16, true, false, 62);
        }
        else
        {
            // Switch-driven devices get the three setup steps, because they only turn on from a
            // switch or sensor in range.
            PanelText(g, "1. Schakelaar of sensor in bereik.  2. Kies daar het bereik.  3. Zet AAN.\nZonder bron is deze machine UIT. Draad leggen is niet nodig.",
                34, 526, w - 68, 16, true, false, 62);
        }
        // The bottom lines always show what OFF does for this kind and the definition's own hint,
        // whatever the device's state.
        PanelText(g, CircuitDeviceOffExplanation(device.Kind), 34, 590, w - 68, 16, false, false, 62);
        PanelText(g, definition.Hint, 34, 656, w - 68, 14, false, true, 54);
    }
}
