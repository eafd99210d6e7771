/*
 * Builds the data and dialogs behind the game's menus: a mini-game list that changes with the
 * number of players, a short progress line for each entry, two modal Windows Forms prompts for a
 * LAN join address and a player name, a profile copy into a fresh LAN simulation, and helpers for
 * the block book. The progress text is found by matching substrings of the display names that
 * SpelLijst produces, so the two methods must agree on that text. Tile icons are cut from one
 * lazily built texture atlas and kept in a shared cache across calls. BitmapToRgba turns a drawn
 * bitmap back into RGBA bytes.
 */
using ValteTor.Core;
namespace ValteTor.Game { internal static partial class Program {
    /// <summary>Menu met mini-games: het spel volgt de gekozen pijl naar de speelplek; de samen-spellen hebben minstens twee spelers nodig.</summary>
    static System.Collections.Generic.List<(string Naam,string Uitleg,System.Action<Simulation> Start,bool SamenNodig)> SpelLijst(Simulation sim)
    {
        // A second player counts if there are at least two local players or at least one remote
        // player; a null remote list counts as none. For example, one local player and an empty
        // remote list gives false.
        bool samen=sim.LocalPlayers>=2||(sim.RemotePlayers!=null&&sim.RemotePlayers.Count>0);
        // Every Start action only tells the simulation to follow a venue id. SamenNodig is true
        // only for the together games while no second player is present, and those entries then
        // carry a "(2 spelers)" suffix.
        var spellen=new System.Collections.Generic.List<(string Naam,string Uitleg,System.Action<Simulation> Start,bool SamenNodig)>{
            ("🏁  Parcours-race","Ren langs alle vlaggetjes. Wie het snelst rond is, wint.",s=>s.FollowGameVenue("parcours"),false),
            ("🧗  Naar de top","Bouw of vlieg omhoog naar het gouden baken.",s=>s.FollowGameVenue("top"),false),
            ("💎  Verzamelrace","Pak de meeste edelsteentjes voordat de tijd om is.",s=>s.FollowGameVenue("collect"),false),
            ("👑  Koning van de berg","Blijf het langst in de gouden cirkel staan.",s=>s.FollowGameVenue("king"),false),
            ("⭐  Sterren-sprint","Verzamel alle sterretjes zo snel als je kunt.",s=>s.FollowGameVenue("sprint"),false),
            ("🍂  Blaadjes vangen","Vang de dwarrelende blaadjes voor ze de grond raken.",s=>s.FollowGameVenue("leaf"),false),
            ("🎈  Ballonnen-pop","Tik de opstijgende ballonnen aan voordat ze wegzweven.",s=>s.FollowGameVenue("balloon"),false),
            ("🦶  Hinkelpad","Stap in de goede volgorde over het gloeiende pad.",s=>s.FollowGameVenue("hop"),false),
            ("✨  Glimwormpjes","Vang alle lichtjes die om je heen door de lucht vliegen.",s=>s.FollowGameVenue("firefly"),false),
            ("🗺\uFE0F  Schatzoektocht","Zoek de verstopte schat met warmer- en kouder-hints.",s=>s.FollowGameVenue("treasure"),false),
            ("🎵  Doe-me-na","Luister naar het deuntje en stap het na op drie muziekstenen.",s=>s.FollowGameVenue("simon"),false),
            ("🤝  Samen edelstenen","Geen wedstrijd: samen alles verzamelen voor de tijd op is.",s=>s.FollowGameVenue("coop"),false),
            // Samen-spellen: alleen te spelen als er echt een tweede speler is.
            (samen?"🏎\uFE0F  Race":"🏎\uFE0F  Race (2 spelers)",samen?"Wie is het eerst bij de finish-vlag?":"Met z'n tweeën of meer: wie is het eerst bij de finish?",s=>s.FollowGameVenue("race"),!samen),
            (samen?"🙈  Verstoppertje":"🙈  Verstoppertje (2 spelers)",samen?"Zoek de anderen: houd iemand 3 seconden in beeld.":"Met z'n tweeën of meer. Zoek elkaar in de wereld.",s=>s.FollowGameVenue("hide"),!samen),
            (samen?"🏗\uFE0F  Bouwwedstrijd":"🏗\uFE0F  Bouwwedstrijd (2 spelers)",samen?"Plaats de meeste blokken voordat de tijd om is.":"Met splitscreen of LAN: wie plaatst de meeste blokken?",s=>s.FollowGameVenue("build"),!samen),
            (samen?"🏃  Tikkertje":"🏃  Tikkertje (2 spelers)","Geef de tik door. Wie het langst vrij blijft, wint.",s=>s.FollowGameVenue("tag"),!samen),
            (samen?"🤝  Samen schakelen":"🤝  Samen schakelen (2 spelers)","Ieder een tegel: houd samen vast en bereik samen de finish.",s=>s.FollowGameVenue("switches"),!samen),
            // 3D-spellen, solo buiten LAN.
            ("⭐ Sterrenrunner · 3D","Drie banen, sterren, hindernissen en drie harten · 60 seconden · solo buiten LAN.",s=>s.FollowGameVenue("lane-runner"),false),
            ("🏎\uFE0F Karttijdrit · 3D","Stuur een kart door acht poorten · drie ronden · solo buiten LAN.",s=>s.FollowGameVenue("kart-time-trial"),false),
            // Bordspellen tegen de computer.
            ("⚪ Dammen","Twintig stenen, meerslag en lange dammen · tegen de computer aan een echte tafel in de LEGO-stad.",s=>s.FollowGameVenue("draughts"),false),
            ("🔴 Vier op een rij","Laat schijven in zeven kolommen vallen en maak als eerste vier op een rij · tegen de computer.",s=>s.FollowGameVenue("four-in-row"),false),
            ("♟\uFE0F Levensgroot schaken","Loop over een groot bord in de schaaktuin en verzet de stukken zelf · tegen de computer, of samen met wie er meeloopt.",s=>s.FollowGameVenue("chess"),false),
        };
        // Spellen uit de speeltuin.
        foreach(var tuin in GardenVenuePlan.All)
            spellen.Add(($"{tuin.Icon} {tuin.Name}",tuin.Summary,s=>s.FollowGameVenue(tuin.Id),false));
        // The garden venues have been appended after the fixed entries in GardenVenuePlan order.
        // Because C# gives each foreach iteration a fresh variable, each lambda keeps its own
        // tuin.Id.
        return spellen;
    }
    /// <summary>Korte regel die aan een mini-game werd bijgehouden: beste tijd/score (persoonlijk record bij solo spelen), hoe vaak gehaald, en in de samen-gevallen hoe vaak samen gehaald.</summary>
    static string SpelVoortgang(Simulation sim,string naam,bool samenNodig)
    {
        // This check comes first, so an unplayable together game always shows the invitation line,
        // whatever its name.
        if(samenNodig) return "Neem je medespeler mee naar de startplek";
        // The first substring match wins. "Sterren-sprint" has a hyphen, so it does not catch the
        // "Sterrenrunner · 3D" entry, which falls through to the default.
        if(naam.Contains("Sterren-sprint")) return $"record {sim.SprintBest} · {sim.SprintCompletions} rondes klaar";
        if(naam.Contains("Blaadjes")) return $"record {sim.LeafBest} · {sim.LeafCompletions} rondes klaar";
        if(naam.Contains("Ballonnen")) return $"record {sim.BalloonPopBest} · {sim.BalloonPopCompletions} rondes klaar";
        if(naam.Contains("Hinkelpad")) return $"beste {sim.HopBest} tegels · {sim.HopCompletions} rondes klaar";
        if(naam.Contains("Glimwormpjes")) return $"record {sim.FireflyBest} · {sim.FireflyCompletions} rondes klaar";
        if(naam.Contains("Schatzoektocht")) return $"deze speelsessie {sim.TreasureHuntFinds} schatten gevonden";
        if(naam.Contains("Doe-me-na")) return $"totaal {sim.SimonRoundsWon} deuntjes onthouden";
        if(naam.Contains("Verzamelrace")) return $"jouw record: {sim.CollectRaceBest} edelstenen";
        // The "0" format rounds to whole seconds, so a best time of 12.6 shows as "13".
        if(naam.Contains("Koning")) return $"jouw record: {sim.KingBestTime:0} seconden boven";
        // This matches only the co-op gem entry. "Samen schakelen", once playable, reaches the
        // default line.
        if(naam.Contains("Samen edelstenen")) return $"samen totaal {sim.CoopCompletions} rondes gehaald";
        // The default line covers every entry not matched above, including the race and board
        // games and the garden venues.
        return "Volg de pijl · X start op de speelplek";
    }
    /// <summary>
    /// Any kind not listed here, including values added to the enum later, is labelled "Actie".
    /// </summary>
    static string KindLabel(Simulation.PoiKind kind)=>kind switch{Simulation.PoiKind.Home=>"Thuis",Simulation.PoiKind.Vehicle=>"Voertuig",Simulation.PoiKind.MiniGame=>"Mini-game",Simulation.PoiKind.Quest=>"Opdracht",Simulation.PoiKind.Treasure=>"Schat",Simulation.PoiKind.Plane=>"Vliegtuig",Simulation.PoiKind.Goal=>"Doel",Simulation.PoiKind.Coop=>"Samen",Simulation.PoiKind.Discover=>"Ontdekken",_=>"Actie"};
    /// <summary>Vaste hoogte van de spelletjes-lijst.</summary>
    static int GamesHeight()=>760;
    /// <summary>Kleine dialoog in de stijl van het spel: de speler typt de joincode van het host-laptopscherm in.</summary>
    static bool PromptForLanEndpoint(Simulation sim,out string host,out int port)
    {
        // The out values are set before the dialog opens, so a cancel returns an empty host and
        // the default port.
        host="";
        // Without a simulation, the fixed fallback port is used.
        port=sim?.EffectiveLanPort?? 7757;
        // The OK handler writes these locals, and they reach the out parameters only after the
        // dialog returns OK.
        string selectedHost="";
        int selectedPort=port;
        using var dialog=new System.Windows.Forms.Form{
            Text="FunCraft - verbinden met host",
            FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog,
            StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen,
            ClientSize=new System.Drawing.Size(520,214),
            MaximizeBox=false,
            MinimizeBox=false,
            ShowInTaskbar=false,
            BackColor=System.Drawing.Color.FromArgb(28,43,55),
            ForeColor=System.Drawing.Color.White,
            Font=new System.Drawing.Font("Segoe UI",10.5f)
        };
        using var title=new System.Windows.Forms.Label{
            Text="Joincode van de host-laptop",
            AutoSize=true,
            Font=new System.Drawing.Font("Segoe UI",14,System.Drawing.FontStyle.Bold),
            ForeColor=System.Drawing.Color.FromArgb(255,226,115),
            Location=new System.Drawing.Point(24,20)
        };
        using var hint=new System.Windows.Forms.Label{
            Text="Bijvoorbeeld 192.168.1.25:7757",
            AutoSize=true,
            ForeColor=System.Drawing.Color.FromArgb(190,220,210),
            Location=new System.Drawing.Point(26,58)
        };
        // The box is filled with the last join address if there is one, and otherwise with the
        // example host plus the current port.
        using var address=new System.Windows.Forms.TextBox{
            Text= string.IsNullOrWhiteSpace(sim?.LanLastJoinAddress)? "192.168.1.25:"+port : sim.LanLastJoinAddress,
            Location=new System.Drawing.Point(28,88),
            Size=new System.Drawing.Size(462,30),
            Font=new System.Drawing.Font("Consolas",13)
        };
        // This label stays empty until a parse fails. Its fixed size keeps the layout from moving
        // when the message appears.
        using var error=new System.Windows.Forms.Label{
            Text="",
            AutoSize=false,
            Location=new System.Drawing.Point(28,122),
            Size=new System.Drawing.Size(462,24),
            ForeColor=System.Drawing.Color.FromArgb(255,150,130)
        };
        // Because this button has its own DialogResult, clicking it closes the dialog with Cancel
        // without any handler.
        using var cancel=new System.Windows.Forms.Button{
            Text="Annuleren",
            DialogResult=System.Windows.Forms.DialogResult.Cancel,
            Location=new System.Drawing.Point(280,158),
            Size=new System.Drawing.Size(100,38)
        };
        // This button has no DialogResult, so the Click handler decides whether the dialog closes,
        // and bad input keeps it open.
        using var ok=new System.Windows.Forms.Button{
            Text="Verbinden",
            Location=new System.Drawing.Point(390,158),
            Size=new System.Drawing.Size(100,38),
            BackColor=System.Drawing.Color.FromArgb(70,142,94),
            ForeColor=System.Drawing.Color.White,
            FlatStyle=System.Windows.Forms.FlatStyle.Flat
        };
        ok.Click+=(_,_)=>{
            // The parser gets the raw text plus the default port. On success, its host and port
            // become the pending result.
            if(Simulation.TryParseLanEndpoint(address.Text,sim?.EffectiveLanPort??7757,out var parsedHost,out var parsedPort))
            {
                selectedHost=parsedHost;
                selectedPort=parsedPort;
                // DialogResult is set before Close so that ShowDialog returns OK and not Cancel.
                dialog.DialogResult=System.Windows.Forms.DialogResult.OK;
                dialog.Close();
            }
            else
            {
                // The dialog stays open. Focusing and selecting the text lets the player type over
                // the bad input at once.
                error.Text="Gebruik een IP of computernaam, eventueel gevolgd door :poort.";
                address.Focus();
                address.SelectAll();
            }
        };
        // With these set, Enter runs the OK click, so validation still applies, and Escape acts as
        // Cancel.
        dialog.AcceptButton=ok;
        dialog.CancelButton=cancel;
        dialog.Controls.AddRange(new System.Windows.Forms.Control[]{title,hint,address,error,cancel,ok});
        // Focus is set in Shown because the controls only accept focus once the form is visible.
        // Selecting all makes the first keystroke replace the prefilled address.
        dialog.Shown+=(_,_)=>{address.Focus();address.SelectAll();};
        // ShowDialog blocks until the form closes. The using declarations dispose the form and
        // controls when the method returns.
        bool accepted=dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK;
        if(accepted){host=selectedHost;port=selectedPort;}
        return accepted;
    }

    /// <summary>Vraagt om een eigen samen-speelnaam.</summary>
    static bool PromptForPlayerName(string currentName,out string playerName)
    {
        // The starting name uses the fallback "Telvatec", so playerName is never empty, even on
        // cancel.
        playerName=NetworkPlayerName.Normalize(currentName,"Telvatec");
        // The name is kept separate so that a cancelled dialog leaves playerName at the normalized
        // starting value.
        string selectedName=playerName;
        using var dialog=new System.Windows.Forms.Form{
            Text="FunCraft - jouw samen-speelnaam",
            FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog,
            StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen,
            ClientSize=new System.Drawing.Size(480,194),
            MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,
            BackColor=System.Drawing.Color.FromArgb(28,43,55),ForeColor=System.Drawing.Color.White,
            Font=new System.Drawing.Font("Segoe UI",10.5f)
        };
        using var title=new System.Windows.Forms.Label{
            Text="Hoe mogen andere spelers jou noemen?",AutoSize=true,
            Font=new System.Drawing.Font("Segoe UI",14,System.Drawing.FontStyle.Bold),
            ForeColor=System.Drawing.Color.FromArgb(255,226,115),Location=new System.Drawing.Point(24,20)
        };
        using var hint=new System.Windows.Forms.Label{
            Text="Maximaal 24 tekens; deze naam staat in Spelletjes & doelen.",AutoSize=true,
            ForeColor=System.Drawing.Color.FromArgb(190,220,210),Location=new System.Drawing.Point(26,56)
        };
        // MaxLength stops typing at 24 characters. Normalize runs again on OK, so the stored name
        // may differ from the typed text.
        using var input=new System.Windows.Forms.TextBox{
            Text=playerName,MaxLength=24,Location=new System.Drawing.Point(28,84),
            Size=new System.Drawing.Size(424,30),Font=new System.Drawing.Font("Segoe UI",13)
        };
        using var error=new System.Windows.Forms.Label{
            AutoSize=false,Location=new System.Drawing.Point(28,116),Size=new System.Drawing.Size(240,24),
            ForeColor=System.Drawing.Color.FromArgb(255,150,130)
        };
        using var cancel=new System.Windows.Forms.Button{
            Text="Annuleren",DialogResult=System.Windows.Forms.DialogResult.Cancel,
            Location=new System.Drawing.Point(240,140),Size=new System.Drawing.Size(100,38)
        };
        using var ok=new System.Windows.Forms.Button{
            Text="Naam opslaan",Location=new System.Drawing.Point(350,140),Size=new System.Drawing.Size(102,38),
            BackColor=System.Drawing.Color.FromArgb(70,142,94),ForeColor=System.Drawing.Color.White,
            FlatStyle=System.Windows.Forms.FlatStyle.Flat
        };
        ok.Click+=(_,_)=>{
            // Here the fallback is empty, so blank input normalizes to length 0 and is rejected
            // instead of being replaced by a default.
            selectedName=NetworkPlayerName.Normalize(input.Text,"");
            // Returning without setting DialogResult keeps the dialog open after the error is
            // shown.
            if(selectedName.Length==0){error.Text="Vul eerst een naam in.";input.Focus();return;}
            dialog.DialogResult=System.Windows.Forms.DialogResult.OK;dialog.Close();
        };
        dialog.AcceptButton=ok;dialog.CancelButton=cancel;
        dialog.Controls.AddRange(new System.Windows.Forms.Control[]{title,hint,input,error,cancel,ok});
        dialog.Shown+=(_,_)=>{input.Focus();input.SelectAll();};
        bool accepted=dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK;
        // Only an accepted dialog replaces the starting name.
        if(accepted)playerName=selectedName;
        return accepted;
    }

    /// <summary>Kopieert het spelersprofiel (uiterlijk, spullen, voortgang en tellers) naar een nieuwe LAN-simulatie.</summary>
    static void CopyLanPlayerProfile(Simulation source,Simulation target)
    {
        // If either simulation is null, nothing is copied.
        if(source==null||target==null)return;
        target.PlayerName=source.PlayerName;
        target.FigureVisitorIdentity=source.FigureVisitorIdentity;
        target.PlayerColor=source.PlayerColor;
        target.PlayerHat=source.PlayerHat;
        target.PlayerSkin=source.PlayerSkin;
        target.PlayerHair=source.PlayerHair;
        target.PlayerEyes=source.PlayerEyes;
        target.PlayerAccessory=source.PlayerAccessory;
        target.PlayerCape=source.PlayerCape;
        target.HotbarIndex=source.HotbarIndex;
        target.Stars=source.Stars;
        // The inventory is replaced as a whole: target entries are cleared first, then every
        // source key and count is copied.
        target.Inventory.Clear();foreach(var item in source.Inventory)target.Inventory[item.Key]=item.Value;
        // Recent is replaced too and keeps the source order.
        target.Recent.Clear();target.Recent.AddRange(source.Recent);
        // The four sets are merged, not replaced. Entries the target already had stay, and the
        // source entries are added.
        target.Discovered.UnionWith(source.Discovered);
        target.Achieved.UnionWith(source.Achieved);
        target.Encountered.UnionWith(source.Encountered);
        target.TreasuresCollected.UnionWith(source.TreasuresCollected);
        // Counters are overwritten with the source values, not added together.
        target.CraftCount=source.CraftCount;target.PlaceCount=source.PlaceCount;target.BreakCount=source.BreakCount;
        target.HousesBuilt=source.HousesBuilt;target.DistanceWalked=source.DistanceWalked;target.SnowballsThrown=source.SnowballsThrown;
        target.FishCaught=source.FishCaught;target.PaintStrokes=source.PaintStrokes;target.PhotosTaken=source.PhotosTaken;
        target.QuestsCompleted=source.QuestsCompleted;
    }

    static System.Drawing.Bitmap BlockBookTileIcon(Tile t){
        // A cache hit returns at once, including a cached null for a tile that is out of range.
        if(_bookIconCache.TryGetValue(t,out var cached))return cached;
        // The atlas is built once on first use and shared by all later icon requests.
        _bookIconAtlas??=new TextureAtlas(1,WorldEdition.Classic);
        // Indexes outside 0 to 249 are cached as null, so repeated requests skip the bounds check
        // and the drawing.
        int idx=(int)t;if(idx<0||idx>=250){_bookIconCache[t]=null;return null;}
        const int ts=16;
        // Tiles sit row by row in 16-pixel cells. With 16 columns, tile 35 is at column 3 and row
        // 2, so rx is 48 and ry is 32.
        int rx=(idx%_bookIconAtlas.Cols)*ts, ry=(idx/_bookIconAtlas.Cols)*ts;
        var bmp=new System.Drawing.Bitmap(ts,ts,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        byte[] px=_bookIconAtlas.Pixels;int aw=_bookIconAtlas.Width;
        for(int y=0;y<ts;y++)for(int x=0;x<ts;x++){
            // Each atlas pixel is 4 bytes, and each row is the full atlas width, aw.
            int o=((ry+y)*aw+(rx+x))*4;
            // The atlas bytes are read as R, G, B, A, while Color.FromArgb takes alpha first, so
            // the order is rearranged here.
            bmp.SetPixel(x,y,System.Drawing.Color.FromArgb(px[o+3],px[o],px[o+1],px[o+2]));
        }
        // The cache keeps this instance, so every caller for the same tile gets the same bitmap
        // object.
        _bookIconCache[t]=bmp;return bmp;
    }

    /// <summary>
    /// The description is chosen by exact display name, and several names can share one text
    /// through or-patterns. Unknown names fall back on the placeable's flags in the order
    /// furniture, interactive, animal and structure, so an item that is both furniture and
    /// interactive gets the furniture text.
    /// </summary>
    static string BlokUitleg(Placeable p)=>p.Name switch{
        "Schakelaar"=>"aan/uit-knop: stuurt stroom naar de buren",
        "Drukknop"=>"even indrukken: geeft één kort signaal",
        "Drukplaat"=>"gaat aan als je erop stapt",
        "Bewegingsmelder"=>"gaat aan als er iets langs loopt",
        "Nacht-sensor"=>"gaat 's nachts automatisch aan",
        "Regensensor"=>"gaat aan als het regent",
        "Knipper-timer"=>"knippert steeds aan en uit, als een hartslag",
        "Vertrager (machine)"=>"wacht even voor het signaal doorgaat",
        "Signaalblok (draad)"=>"geeft stroom door aan de buren",
        "Lamp"=>"gaat aan bij stroom — zet een schakelaar ernaast",
        "Gloeiblok"or"Gloeiblok (altijd aan)"=>"geeft altijd licht, ook zonder stroom",
        "Slimme-deur"or"Deur"=>"gaat open als je erop klikt of stroom krijgt",
        "Luik"=>"een deur in de vloer of het plafond",
        "Lift"=>"brengt je omhoog als je erin stapt",
        "Springpad"=>"stuitert je hoog de lucht in",
        "Ventilator"=>"blaast je weg — leuk in een parcours",
        "Bouwer (machine)"or"Bouwer"=>"zet bij stroom zelf een blok neer",
        "Sloper (machine)"=>"haalt bij stroom zelf een blok weg",
        "Bom"=>"blaast een gat — zet 'm neer en ren weg!",
        "Werkbank"=>"hier combineer je dingen (C)",
        "Kist"=>"berg je spullen op — klik om te openen",
        "Oven"=>"bak er dingen in",
        "Muziekdoos"=>"maakt muziek als je erop klikt",
        "Muziek-trampoline"=>"stuiter erop — elke sprong een noot",
        "Note Sol (G)"or"Note Do (C)"or"Note Mi (E)"=>"één muzieknoot — bouw er een liedje van",
        "Lopende band (N)"or"Lopende band (O)"or"Lopende band (Z)"or"Lopende band (W)"=>"duwt jou de kant op waar de pijl wijst",
        "Bank"or"Stoel"=>"X: zitten — X, springen of lopen: opstaan",
        "Bed"=>"ga liggen om de nacht over te slaan",
        "Opbergkast"or"Boekenkast-wand"or"Kast"=>"meubel voor je huisje",
        "Muziekhoek"or"Knusse-kamer"or"Keuken"=>"een hele kamer in één keer",
        _=>p.IsFurniture?"meubel — zet 'm in je huisje":p.IsInteractive?"hier kun je iets mee doen":p.IsAnimal?"bewegend dier — plaats het op een passende plek":p.IsStructure?"heel bouwwerk in één klik":"los blok om mee te bouwen",
    };

    /// <summary>
    /// This is a fixed pixel height for the block book, like GamesHeight.
    /// </summary>
    static int BlockBookHeight()=>840;
    /// <summary>Bitmap (BGRA, Format32bppArgb) → RGBA-bytes voor een texture.</summary>
    static byte[] BitmapToRgba(System.Drawing.Bitmap bmp,int w,int h){
        var rect=new System.Drawing.Rectangle(0,0,w,h);
        // LockBits exposes the pixels as 32-bit ARGB. On little-endian memory that is B, G, R, A
        // per pixel.
        var data=bmp.LockBits(rect,System.Drawing.Imaging.ImageLockMode.ReadOnly,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // A single copy of w*h*4 bytes works because a 32-bit row is always w*4 bytes, a multiple
        // of four, with no padding.
        int byteCount=w*h*4;var raw=new byte[byteCount];
        // The finally block unlocks the bitmap even if the copy throws.
        try{System.Runtime.InteropServices.Marshal.Copy(data.Scan0,raw,0,byteCount);}
        finally{bmp.UnlockBits(data);}
        // Swapping the first and third byte of each pixel turns BGRA into RGBA. For example,
        // 10,20,30,255 becomes 30,20,10,255, and alpha stays in place.
        for(int i=0;i<byteCount;i+=4){(raw[i],raw[i+2])=(raw[i+2],raw[i]);}
        return raw;
    }
} }
