/*
 * Supplies the name, role, station and reason text for visitor residents placed at set buildings
 * in the town, and their current activity text. A fixed table maps each model key to a resident
 * name, a role, a station label and a first-person reason, all in Dutch. The lookup copies one
 * table row onto a ResidentSlot. The task routine reads the model from the slot's building in
 * BrickRealTownPlan and overwrites the caller's activity text only for set models. Both routines
 * ignore every figure other than VisitorFigure.Visitor, so other residents keep whatever text they
 * already had.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World
{
    /// <summary>
    /// Fills a visitor slot from the model table and reports whether it did. The switch matches the
    /// model key exactly and case-sensitively, so a key with different casing or extra whitespace
    /// falls to the default arm. Keys with the guide prefix yield the collection-guide role and a
    /// reason that names a year. All other keys yield the story-guide role and a reason that names
    /// the station. The caller gets only the flag and reads the details back from the slot.
    /// </summary>
    private static bool TryDescribeDisneySetResident(ResidentSlot slot, string model)
    {
        // Non-visitor figures are turned away before the table is read, so a matching model never
        // relabels another kind of figure placed at the same building. In that case the slot is
        // left untouched and false is returned.
        if (slot.Figure != VisitorFigure.Visitor)
            return false;

        (string Name, string Role, string Station, string Reason) card = model switch
        {
            "disneyset-43302" => ("Mila", "verhalengids", "Main Street, U.S.A.", "Mijn vaste plek is bij Main Street, U.S.A.. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40478" => ("Tess", "verhalengids", "Mini Disney kasteel", "Mijn vaste plek is bij Mini Disney kasteel. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43263" => ("Aya", "verhalengids", "Belle en het Beest kasteel", "Mijn vaste plek is bij Belle en het Beest kasteel. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40708" => ("Noor", "verhalengids", "Mini Disney kasteel van Ariël", "Mijn vaste plek is bij Mini Disney kasteel van Ariël. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43297" => ("Luca", "verhalengids", "Rapunzels kasteel", "Mijn vaste plek is bij Rapunzels kasteel. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43295" => ("Sam", "verhalengids", "Jasmines sieradendoos", "Mijn vaste plek is bij Jasmines sieradendoos. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43289" => ("Robin", "verhalengids", "Het betoverde kasteel van Belle en het Beest", "Mijn vaste plek is bij Het betoverde kasteel van Belle en het Beest. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43283" => ("Nova", "verhalengids", "Assepoesters kasteel met dierenvriendjes", "Mijn vaste plek is bij Assepoesters kasteel met dierenvriendjes. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43285" => ("Fenne", "verhalengids", "Ariëls magische minipaleis", "Mijn vaste plek is bij Ariëls magische minipaleis. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43303" => ("Jules", "verhalengids", "Mini Jasmine en Rapunzel", "Mijn vaste plek is bij Mini Jasmine en Rapunzel. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43291" => ("Mika", "verhalengids", "Mini Belle en Tiana met kasteel", "Mijn vaste plek is bij Mini Belle en Tiana met kasteel. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43299" => ("Bo", "verhalengids", "Ariëls koninklijke trouwboot", "Mijn vaste plek is bij Ariëls koninklijke trouwboot. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43294" => ("Elin", "verhalengids", "Rapunzels minitoren", "Mijn vaste plek is bij Rapunzels minitoren. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43267" => ("Ravi", "verhalengids", "Prinsessenkasteel en koninklijke huisdieren", "Mijn vaste plek is bij Prinsessenkasteel en koninklijke huisdieren. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-guide-41595" => ("Lena", "collectiegids", "Belle", "Ik vertel hier over Belle uit 2017. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-41596" => ("Otis", "collectiegids", "Beast", "Ik vertel hier over Beast uit 2017. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-43287" => ("Puck", "verhalengids", "Olaf en Bruni's picknickplezier", "Mijn vaste plek is bij Olaf en Bruni's picknickplezier. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43284" => ("Cato", "verhalengids", "Mini Anna en Elsa", "Mijn vaste plek is bij Mini Anna en Elsa. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43281" => ("Dani", "verhalengids", "Elsa's ijskasteel en sneeuwrit", "Mijn vaste plek is bij Elsa's ijskasteel en sneeuwrit. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43265" => ("Saar", "verhalengids", "Frozen kasteel van Arendelle", "Mijn vaste plek is bij Frozen kasteel van Arendelle. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43278" => ("Finn", "verhalengids", "Mini kasteel van Arendelle en Elsa's ijspaleis", "Mijn vaste plek is bij Mini kasteel van Arendelle en Elsa's ijspaleis. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-10462" => ("Yara", "verhalengids", "Frozen creatieve doos met Elsa en Olaf", "Mijn vaste plek is bij Frozen creatieve doos met Elsa en Olaf. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-guide-41617" => ("Iris", "collectiegids", "Elsa", "Ik vertel hier over Elsa uit 2018. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-41618" => ("Nora", "collectiegids", "Anna & Olaf", "Ik vertel hier over Anna & Olaf uit 2018. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-43292" => ("Alex", "verhalengids", "Pua", "Mijn vaste plek is bij Pua. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43272" => ("Gio", "verhalengids", "Heihei", "Mijn vaste plek is bij Heihei. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43293" => ("Pim", "verhalengids", "Kakamora", "Mijn vaste plek is bij Kakamora. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43282" => ("Roos", "verhalengids", "Dorpshuis en boot", "Mijn vaste plek is bij Dorpshuis en boot. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43270" => ("Kai", "verhalengids", "Vaiana's avonturenkano", "Mijn vaste plek is bij Vaiana's avonturenkano. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43258" => ("Lotte", "verhalengids", "Kakamora boot", "Mijn vaste plek is bij Kakamora boot. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43260" => ("Niek", "verhalengids", "Vaiana's speeleiland", "Mijn vaste plek is bij Vaiana's speeleiland. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43268" => ("Maud", "verhalengids", "Lilo en Stitch strandhuis", "Mijn vaste plek is bij Lilo en Stitch strandhuis. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43296" => ("Bram", "verhalengids", "Stitch en Scrump", "Mijn vaste plek is bij Stitch en Scrump. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43257" => ("Lynn", "verhalengids", "Angel", "Mijn vaste plek is bij Angel. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43280" => ("Teun", "verhalengids", "Strandplezier met Lilo en Stitch", "Mijn vaste plek is bij Strandplezier met Lilo en Stitch. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43249" => ("Nina", "verhalengids", "Stitch", "Mijn vaste plek is bij Stitch. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40922" => ("Zoe", "verhalengids", "Lilo en Stitch: Angel", "Mijn vaste plek is bij Lilo en Stitch: Angel. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40674" => ("Lars", "verhalengids", "Stitch", "Mijn vaste plek is bij Stitch. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-77255" => ("Jade", "verhalengids", "Bliksem McQueen", "Mijn vaste plek is bij Bliksem McQueen. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43279" => ("Novi", "verhalengids", "WALL-E en EVE", "Mijn vaste plek is bij WALL-E en EVE. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43301" => ("Yuna", "verhalengids", "Toy Story Slinky Hond boekensteunen", "Mijn vaste plek is bij Toy Story Slinky Hond boekensteunen. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43307" => ("Milo", "verhalengids", "Alien met Pizza Planet raket", "Mijn vaste plek is bij Alien met Pizza Planet raket. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-21357" => ("Lize", "verhalengids", "Disney Pixar Luxo Jr.", "Mijn vaste plek is bij Disney Pixar Luxo Jr.. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43304" => ("Amir", "verhalengids", "Blaze's paardenranch", "Mijn vaste plek is bij Blaze's paardenranch. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43217" => ("Lio", "verhalengids", "Huis uit de film 'Up'", "Mijn vaste plek is bij Huis uit de film 'Up'. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43306" => ("Inez", "verhalengids", "Lotso", "Mijn vaste plek is bij Lotso. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43290" => ("Evi", "verhalengids", "Kevin en Dug", "Mijn vaste plek is bij Kevin en Dug. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40860" => ("Daan", "verhalengids", "Toy Story", "Mijn vaste plek is bij Toy Story. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43264" => ("Imke", "verhalengids", "Toy Story feesttrein en RC auto", "Mijn vaste plek is bij Toy Story feesttrein en RC auto. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40752" => ("Fleur", "verhalengids", "Carl, Russell en Kevin", "Mijn vaste plek is bij Carl, Russell en Kevin. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40861" => ("Mees", "verhalengids", "Figuren van Sulley, Mike en Boe", "Mijn vaste plek is bij Figuren van Sulley, Mike en Boe. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40749" => ("Ryan", "verhalengids", "Plezier, Verdriet en Onzekerheid", "Mijn vaste plek is bij Plezier, Verdriet en Onzekerheid. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40619" => ("Romy", "verhalengids", "EVE & WALL•E", "Mijn vaste plek is bij EVE & WALL•E. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-guide-21303" => ("Liva", "collectiegids", "WALL•E [Original Version]", "Ik vertel hier over WALL•E [Original Version] uit 2015. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-41613" => ("Ivar", "collectiegids", "Mr. Incredible & Frozone", "Ik vertel hier over Mr. Incredible & Frozone uit 2018. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-21351" => ("Lois", "verhalengids", "Disney Tim Burton's The Nightmare Before Christmas", "Mijn vaste plek is bij Disney Tim Burton's The Nightmare Before Christmas. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43300" => ("Kiki", "verhalengids", "Winnie de Poeh", "Mijn vaste plek is bij Winnie de Poeh. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43269" => ("Axel", "verhalengids", "101 Dalmatiërs puppy", "Mijn vaste plek is bij 101 Dalmatiërs puppy. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43277" => ("Rosa", "verhalengids", "Cruella de Vils auto", "Mijn vaste plek is bij Cruella de Vils auto. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43286" => ("Siem", "verhalengids", "De Aristokatten: schattige Marie", "Mijn vaste plek is bij De Aristokatten: schattige Marie. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43271" => ("Yuki", "verhalengids", "Lucky en Penny uit 101 Dalmatiërs", "Mijn vaste plek is bij Lucky en Penny uit 101 Dalmatiërs. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43305" => ("Rens", "verhalengids", "Knorretjes verjaardagsfeest", "Mijn vaste plek is bij Knorretjes verjaardagsfeest. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43288" => ("Sara", "verhalengids", "Sally's bloempot", "Mijn vaste plek is bij Sally's bloempot. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-10941" => ("Vera", "verhalengids", "Mickey & Minnie Verjaardagstrein", "Mijn vaste plek is bij Mickey & Minnie Verjaardagstrein. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-43262" => ("Esra", "verhalengids", "De jurken van Maleficent en Cruella De Vil", "Mijn vaste plek is bij De jurken van Maleficent en Cruella De Vil. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-10465" => ("Jip", "verhalengids", "Mickey Mouse clubhuis met Minnie en Pluto", "Mijn vaste plek is bij Mickey Mouse clubhuis met Minnie en Pluto. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40925" => ("Vince", "verhalengids", "Alice in Wonderland", "Mijn vaste plek is bij Alice in Wonderland. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-40797" => ("Nola", "verhalengids", "Iejoor", "Mijn vaste plek is bij Iejoor. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-guide-40377" => ("Tygo", "collectiegids", "Donald Duck", "Ik vertel hier over Donald Duck uit 2020. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-40378" => ("Elle", "collectiegids", "Goofy and Pluto", "Ik vertel hier over Goofy and Pluto uit 2020. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-40456" => ("Bodi", "collectiegids", "Mickey Mouse", "Ik vertel hier over Mickey Mouse uit 2021. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-40457" => ("Isla", "collectiegids", "Minnie Mouse", "Ik vertel hier over Minnie Mouse uit 2021. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-41624" => ("Odin", "collectiegids", "Mickey Mouse", "Ik vertel hier over Mickey Mouse uit 2018. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-41625" => ("Fay", "collectiegids", "Minnie Mouse", "Ik vertel hier over Minnie Mouse uit 2018. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-41630" => ("Ari", "collectiegids", "Jack Skellington & Sally", "Ik vertel hier over Jack Skellington & Sally uit 2018. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-10365" => ("Lola", "verhalengids", "Het piratenschip van kapitein Jack Sparrow", "Mijn vaste plek is bij Het piratenschip van kapitein Jack Sparrow. Ik help bezoekers deze speelwereld te ontdekken en wijs de herkenbare vormen en de kleine details aan."),
            "disneyset-guide-41593" => ("Sem", "collectiegids", "Captain Jack Sparrow", "Ik vertel hier over Captain Jack Sparrow uit 2017. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            "disneyset-guide-41594" => ("Linde", "collectiegids", "Captain Armando Salazar", "Ik vertel hier over Captain Armando Salazar uit 2017. Dit is een afzonderlijk historisch bouwmodel in onze Disneycollectie."),
            _ => default
        };
        // The default arm gives a tuple whose four strings are all null, and every table row has a
        // non-null name. A null name is therefore the sign that the key was not found. Checking
        // Name alone is enough because each row fills all four fields, so no row can be half
        // present.
        if (card.Name is null)
            return false;

        // All four fields are written only after a match is confirmed, so a false result never
        // leaves the slot half updated. On a miss the slot keeps its earlier name, role, station
        // and reason.
        slot.Name = card.Name;
        // Role takes exactly two values across the table: one for the guide-prefixed keys and one
        // for all other keys. It therefore follows the same split that the prefix test in
        // DescribeDisneySetTask makes between the two activity texts.
        slot.Role = card.Role;
        // Station labels are not unique, because some pairs of different keys share one label. The
        // station therefore cannot be used to find the model key again; the key remains the
        // identity of the row.
        slot.Station = card.Station;
        // Reason is already a complete pair of first-person sentences with the station label built
        // in, and guide rows also add a year. It can be shown as it is, with no further
        // formatting.
        slot.Reason = card.Reason;
        // A true result means that name, role, station and reason all come from the same table
        // row.
        return true;
    }
    /// <summary>
    /// Sets the activity line and the follow-up line for a visitor at a set building and passes
    /// them back through the two ref parameters. Every early return leaves doing and next exactly
    /// as the caller passed them, so values the caller set beforehand survive for non-visitors and
    /// non-set buildings. Unlike the lookup, it does not take the model as an argument: it derives
    /// it from the slot's building. It also never consults the table.
    /// </summary>
    private static void DescribeDisneySetTask(
        ResidentSlot slot, ref string doing, ref string next)
    {
        // This is the same figure check as in the lookup. Without it, a non-visitor standing at a
        // set building would be given visitor activity text.
        if (slot.Figure != VisitorFigure.Visitor)
            return;

        // slot.Building is used directly as an index into the plan's building array, so it must
        // lie between zero and the array length minus one. The prefix tests below then run on that
        // building's model key, which must be non-null for StartsWith to be called on it.
        string model = BrickRealTownPlan
            .Buildings[slot.Building].Model;
        // Ordinal comparison keeps the prefix test character-exact and independent of the current
        // culture, in line with the exact-string keys of the lookup table. Any model without the
        // set prefix returns here with doing and next unchanged, for example an ordinary building
        // model.
        if (!model.StartsWith(
            "disneyset-", StringComparison.Ordinal))
            return;

        // The guide prefix itself begins with the set prefix, so both kinds of key pass the check
        // above and are only told apart here. A key with "guide-" and a number after the set
        // prefix gets the text about viewing the historic model. A key with a number directly
        // after the set prefix gets the text about receiving visitors.
        doing = model.StartsWith(
            "disneyset-guide-", StringComparison.Ordinal)
            ? "bekijkt het historische bouwmodel"
            : "ontvangt bezoekers bij deze Disneyset";
        // The follow-up text is the same for both kinds of set. It also does not depend on whether
        // the lookup found a table row, so a set model that is missing from the table still gets
        // this line.
        next = "Ik blijf bij deze set om bezoekers " +
            "de vormen en kleine details te laten ontdekken.";
    }
}
