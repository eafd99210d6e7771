/*
 * Case-, accent- and spacing-insensitive text search over brick parts. Normalize folds the query
 * and every field in the same way. Matches requires each query word to appear somewhere in the
 * joined fields. PartMatches supplies a part's ids, name, group name and aliases, stud sizes, and
 * colour names with aliases.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ValteTor.Core;
namespace ValteTor.Common;
public static class BuildBookSearch
{
    /// <summary>
    /// Null becomes empty. After FormD decomposition the combining marks are dropped and letters
    /// are lowercased and folded. A digit, optional spaces, x or × and a following digit collapse
    /// to "NxM", so "2 × 4" becomes "2x4". Whitespace runs then become single spaces.
    /// </summary>
    public static string Normalize(string value){var sb=new StringBuilder();foreach(var c in (value??"").Normalize(NormalizationForm.FormD))if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark)sb.Append(FoldLatin(char.ToLowerInvariant(c)));return Regex.Replace(Regex.Replace(sb.ToString(),@"(\d)\s*[x×]\s*(?=\d)","$1x"),@"\s+"," ").Trim();}
    /// <summary>
    /// Catches letters that FormD leaves whole, such as ø or đ; every other character passes
    /// through unchanged.
    /// </summary>
    static char FoldLatin(char c)=>c switch{'à'or'á'or'â'or'ã'or'ä'or'å'or'ā'or'ă'or'ą'=>'a','ç'or'ć'or'č'=>'c','ď'or'đ'=>'d','è'or'é'or'ê'or'ë'or'ē'or'ė'or'ę'or'ě'=>'e','ì'or'í'or'î'or'ï'or'ī'or'į'=>'i','ñ'or'ń'or'ň'=>'n','ò'or'ó'or'ô'or'õ'or'ö'or'ø'or'ō'or'ő'=>'o','ŕ'or'ř'=>'r','ś'or'ş'or'š'=>'s','ţ'or'ť'=>'t','ù'or'ú'or'û'or'ü'or'ū'or'ů'or'ű'or'ų'=>'u','ý'or'ÿ'=>'y','ź'or'ż'or'ž'=>'z',_=>c};
    /// <summary>
    /// A blank query has no words, so All returns true and everything matches. Matching is by
    /// substring, so "2x" also matches "2x4".
    /// </summary>
    public static bool Matches(string query,params string[] fields){var haystack=Normalize(string.Join(" ",fields));return Normalize(query).Split(' ',StringSplitOptions.RemoveEmptyEntries).All(haystack.Contains);}
    /// <summary>
    /// Any unlisted group id falls back to the "overig" aliases.
    /// </summary>
    public static string GroupAliases(string id)=>id switch{"stenen"=>"steen stenen blok blokken brick bricks","platen"=>"plaat platen bouwplaat plate plates baseplate","tegels"=>"tegel tegels tile tiles","rond"=>"rond ronde round schijf cilinder","natuur"=>"plant planten blad bladeren leaf leaves boom bomen tree flower bloem","daken-bogen"=>"dak daken boog bogen slope arch curved","ramen-deuren"=>"raam ramen deur deuren glas glass window door panel","techniek"=>"techniek technic as wiel wheel axle gear tandwiel","figuren-accessoires"=>"figuur figuren poppetje minifigure minidoll accessoire accessories",_=>"overig overige"};
    /// <summary>
    /// Unlisted colour ids add no aliases.
    /// </summary>
    public static string ColourAliases(int id)=>id switch{1=>"wit",5=>"beige zandkleur tan",21=>"rood",23=>"blauw",24=>"geel",26=>"zwart",28=>"groen",192=>"bruin roodbruin",194=>"lichtgrijs grijs",222=>"roze",324=>"lavendel paars",322=>"azuur lichtblauw",40=>"transparant doorzichtig glas",141=>"donkergroen",199=>"donkergrijs",140=>"donkerblauw",106=>"oranje",107=>"turkoois",154=>"donkerrood",308=>"donkerbruin",9=>"lichtroze",37=>"heldergroen",119=>"limoen lichtgroen",_=>""};
    /// <summary>
    /// Both stud orders are indexed, so "4x2" finds a 2x4 part.
    /// </summary>
    public static bool PartMatches(BrickPartDefinition part,string query){var group=BrickPartCatalog.BuildGroupForPart(part.PartId);return Matches(query,part.PartId,part.DesignId.ToString(CultureInfo.InvariantCulture),part.Name,group.Name,GroupAliases(group.Id),$"{part.StudX}x{part.StudZ} {part.StudZ}x{part.StudX}",string.Join(" ",part.AllowedColours.Select(c=>BrickPartCatalog.GetColour(c.LegoColourId).Name+" "+ColourAliases(c.LegoColourId))));}
}
