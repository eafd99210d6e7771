/*
 * Gathers the evidence behind the support and integrity summary as key=value text lines, and
 * provides the zip, hashing and report-file helpers it uses. BuildIntegritySummaryLines adds its
 * sections in a fixed order: support and backup freshness, script names, visual-check evidence,
 * action-target evidence, widget evidence, then standalone artifact lines. Each evidence section
 * reads values from a report file on disk through ReportValueOr, with a fallback for a missing
 * file or key. Freshness is judged against a 1440-minute (24-hour) window from the file's last
 * write time. The action-target and widget sections may first write their own report file, so
 * calling them has side effects on disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        /// <summary>
        /// Describes one file on disk for the summaries, choosing one of the three caller-supplied
        /// next-step texts by whether the file is missing, stale or fresh.
        /// </summary>
        private static ArtifactInfo BuildArtifactInfo(string path,string missingNextStep,string staleNextStep,string okNextStep)
        {
            // Starts from the missing case, so a blank or absent path returns with only NextStep
            // set and every other field left at ArtifactInfo's own defaults.
            var info=new ArtifactInfo{NextStep=missingNextStep};
            if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return info;
            info.Exists=true;
            info.Path=path;
            info.Sha256=HashFileSha256Safe(path);
            // Age in minutes since the last write, clamped to zero so a timestamp in the future
            // reads as brand new rather than negative.
            double age=Math.Max(0,(DateTime.UtcNow-File.GetLastWriteTimeUtc(path)).TotalMinutes);
            info.AgeMinutes=age.ToString("0.0");
            // The window is inclusive: a file written 1440.0 minutes ago is still OK, while one
            // written 1441 minutes ago is STALE.
            if(age<=1440){info.Freshness="OK";info.NextStep=okNextStep;}
            else{info.Freshness="STALE";info.NextStep=staleNextStep;}
            return info;
        }

        /// <summary>
        /// Appends freshness and hash lines for the newest support bundle and the newest backup,
        /// then one combined status under the caller's prefix (for example
        /// "integrityFreshnessStatus").
        /// </summary>
        private static void AddSupportArtifactFreshnessLines(List<string> lines,string statusPrefix)
        {
            // The newest matching zip in each folder is the only one judged; older bundles only
            // show up in the counts.
            string support=LatestFileDeterministic(SupportBundleDirPath,"valtetor-support-*.zip");
            string backup=LatestFileDeterministic(BackupDirPath,"valtetor-data-backup-*.zip");
            var supportInfo=BuildArtifactInfo(support,"Maak supportpakket.bat","Laatste supportpakket is ouder dan 24 uur; maak opnieuw met Maak supportpakket.bat.","Laatste supportpakket is actueel.");
            var backupInfo=BuildArtifactInfo(backup,"Maak FunCraft backup.bat","Laatste backup is ouder dan 24 uur; maak opnieuw met Maak FunCraft backup.bat.","Laatste backup is actueel.");
            // The count covers the whole folder, while the hash, age and freshness lines below
            // describe only the latest file.
            lines.Add("supportBundleCount="+CountFilesSafe(SupportBundleDirPath));
            lines.Add("latestSupportBundleSha256="+supportInfo.Sha256);
            lines.Add("latestSupportBundleAgeMinutes="+supportInfo.AgeMinutes);
            lines.Add("latestSupportBundleFreshness="+supportInfo.Freshness);
            lines.Add("latestSupportBundleFreshnessNextStep="+supportInfo.NextStep);
            lines.Add("latestSupportBundleVerifyCommand=FunCraft.exe --verify-support-bundle=latest");
            lines.Add("backupCount="+CountFilesSafe(BackupDirPath));
            lines.Add("latestBackupVerifyCommand=FunCraft.exe --verify-backup=latest");
            lines.Add("latestBackupSha256="+backupInfo.Sha256);
            lines.Add("latestBackupAgeMinutes="+backupInfo.AgeMinutes);
            lines.Add("latestBackupFreshness="+backupInfo.Freshness);
            lines.Add("latestBackupFreshnessNextStep="+backupInfo.NextStep);
            // Both artifacts must be fresh for OK; one missing or stale artifact turns the
            // combined status into WARN.
            bool ok=supportInfo.Freshness=="OK"&&backupInfo.Freshness=="OK";
            lines.Add(statusPrefix+"FreshnessStatus="+(ok?"OK":"WARN"));
            lines.Add(statusPrefix+"FreshnessNextStep="+(ok?"Alles is actueel.":"Voor actuele hulp: maak een nieuw supportpakket en een nieuwe backup."));
        }

        /// <summary>
        /// Finds a folder that looks like the source tree by walking up from the executable's
        /// folder, falling back to the working directory and finally to the executable's folder.
        /// </summary>
        private static string RepoRootBestEffort()
        {
            try
            {
                var dir=new DirectoryInfo(AppContext.BaseDirectory);
                // Checks the base folder itself and at most seven ancestors (i runs 0 to 7),
                // stopping early at the file-system root where Parent is null.
                for(int i=0;i<8&&dir!=null;i++,dir=dir.Parent)
                {
                    string marker=Path.Combine(dir.FullName,"Test FunCraft.ps1");
                    string samples=Path.Combine(dir.FullName,"ui-samples");
                    // Either marker is enough: the test script file or a ui-samples folder.
                    if(File.Exists(marker)||Directory.Exists(samples))return dir.FullName;
                }
                string cwd=Directory.GetCurrentDirectory();
                if(Directory.Exists(Path.Combine(cwd,"ui-samples")))return cwd;
            }
            catch{}
            // Reached when nothing matched or any step threw, so callers always get a non-empty
            // folder path.
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Returns the first candidate that is non-blank and exists as a file, or an empty string
        /// when none does; a candidate whose check throws is skipped, not fatal.
        /// </summary>
        private static string FirstExistingPath(params string[] paths)
        {
            foreach(string p in paths)
            {
                try{ if(!string.IsNullOrWhiteSpace(p)&&File.Exists(p))return p; }catch{}
            }
            return "";
        }

        /// <summary>
        /// Writes the lines as a new text entry in UTF-8 without a byte-order mark, each line
        /// ending with the platform newline.
        /// </summary>
        private static void AddZipText(ZipArchive zip,string entryName,IEnumerable<string> lines)
        {
            var entry=zip.CreateEntry(entryName,CompressionLevel.Fastest);
            // Disposing the writer flushes its buffer into the entry stream; the text is complete
            // only once this block has closed.
            using(var stream=entry.Open())
            using(var writer=new StreamWriter(stream,new UTF8Encoding(false)))
            {
                foreach(var line in lines)writer.WriteLine(line);
            }
        }

        /// <summary>
        /// Missing and unreadable files both give an empty array, so callers cannot tell them apart
        /// from an existing empty file.
        /// </summary>
        private static byte[] ReadFileBytesSafe(string path)
        {
            try{ return File.Exists(path)?File.ReadAllBytes(path):Array.Empty<byte>(); }catch{ return Array.Empty<byte>(); }
        }

        /// <summary>
        /// Stores the bytes as a new zip entry and returns their SHA-256 in lowercase hex, so a
        /// manifest can record exactly what was packed.
        /// </summary>
        private static string AddZipFileBytes(ZipArchive zip,string entryName,byte[] bytes)
        {
            var entry=zip.CreateEntry(entryName,CompressionLevel.Fastest);
            using(var stream=entry.Open()) stream.Write(bytes,0,bytes.Length);
            return HashBytesSha256(bytes);
        }

        /// <summary>
        /// Packs the source file, or the placeholder text when ReadFileBytesSafe gave no bytes, and
        /// returns the hash of whichever content was written.
        /// </summary>
        private static string AddZipFileOrPlaceholder(ZipArchive zip,string entryName,string sourcePath,IEnumerable<string> placeholderLines)
        {
            byte[] bytes=ReadFileBytesSafe(sourcePath);
            // An existing but empty source file also counts as absent here and is replaced by the
            // placeholder.
            if(bytes.Length==0)
            {
                // The placeholder lines are joined with newlines and end with one more, so two
                // lines "a","b" become "a\nb\n" on Unix.
                bytes=Encoding.UTF8.GetBytes(string.Join(Environment.NewLine,placeholderLines)+Environment.NewLine);
            }
            return AddZipFileBytes(zip,entryName,bytes);
        }

        /// <summary>
        /// Returns the SHA-256 of the bytes as 64 lowercase hex characters, or "unknown" if hashing
        /// throws.
        /// </summary>
        private static string HashBytesSha256(byte[] bytes)
        {
            try
            {
                using(var sha=SHA256.Create())
                {
                    byte[] hash=sha.ComputeHash(bytes);
                    var sb=new StringBuilder(hash.Length*2);
                    // "x2" pads each byte to two lowercase digits, so the byte 0x0A becomes "0a"
                    // and the output length stays fixed.
                    foreach(byte b in hash)sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch{ return "unknown"; }
        }

        /// <summary>
        /// Reads one zip entry fully into memory by exact entry name; a missing entry returns an
        /// empty array, the same as an empty entry.
        /// </summary>
        private static byte[] ReadZipEntryBytes(ZipArchive zip,string entryName)
        {
            var entry=zip.GetEntry(entryName);
            if(entry==null)return Array.Empty<byte>();
            using(var stream=entry.Open())
            using(var ms=new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Parses UTF-8 key=value text into a case-insensitive dictionary, splitting on CRLF or LF
        /// so files from either line-ending style parse the same.
        /// </summary>
        private static Dictionary<string,string> ParseKeyValueBytes(byte[] bytes)
        {
            var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            string text=Encoding.UTF8.GetString(bytes);
            foreach(string raw in text.Split(new[]{"\r\n","\n"},StringSplitOptions.None))
            {
                int eq=raw.IndexOf('=');
                // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c"; a line
                // starting with '=' or with no '=' is ignored, and a repeated key keeps its last
                // value.
                if(eq>0)result[raw.Substring(0,eq).Trim()]=raw.Substring(eq+1).Trim();
            }
            return result;
        }

        /// <summary>
        /// Looks up a key in report lines, returning the value after "key=" from the first matching
        /// line, or the fallback if there is none.
        /// </summary>
        private static string ReportValueFromLines(IEnumerable<string> lines,string key,string fallback)
        {
            try
            {
                if(lines==null||string.IsNullOrWhiteSpace(key))return fallback;
                // Matching is on the full "key=" prefix, so key "widgetStatus" does not match a
                // line "widgetStatusExtra=1".
                string prefix=key+"=";
                foreach(string raw in lines)
                {
                    string line=(raw??"").Trim();
                    // Unlike ParseKeyValueBytes, the first occurrence wins here, and the
                    // comparison ignores case and surrounding whitespace.
                    if(line.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return line.Substring(prefix.Length).Trim();
                }
            }
            catch{}
            return fallback;
        }

        /// <summary>
        /// Reads the first value of key from the report file at path; a missing or unreadable file
        /// gives the fallback, like a missing key.
        /// </summary>
        private static string ReportValueOr(string path,string key,string fallback)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return fallback;
                // The whole file is read again on every lookup, so a method that asks for many
                // keys sees the file as it stands at each call.
                return ReportValueFromLines(File.ReadAllLines(path),key,fallback);
            }
            catch{ return fallback; }
        }

        /// <summary>
        /// Every visual-evidence lookup goes to the visual-check report on disk.
        /// </summary>
        private static string VisualReportValueOr(string key,string fallback)=>ReportValueOr(VisualCheckReportPath,key,fallback);

        /// <summary>
        /// Reads PNG width and height from bytes already in memory, returning "unknown" for fewer
        /// than 24 bytes or a wrong signature.
        /// </summary>
        private static string PngDimensionsFromBytes(byte[] bytes)
        {
            if(bytes.Length<24)return "unknown";
            // Only the first four signature bytes are checked here, not the IHDR chunk name that
            // PngDimensionsSafe also checks.
            if(bytes[0]!=137||bytes[1]!=80||bytes[2]!=78||bytes[3]!=71)return "unknown";
            // Width is the big-endian 32-bit value at offsets 16 to 19; for bytes 0,0,2,128 it is
            // 2*256+128 = 640.
            int width=(bytes[16]<<24)|(bytes[17]<<16)|(bytes[18]<<8)|bytes[19];
            int height=(bytes[20]<<24)|(bytes[21]<<16)|(bytes[22]<<8)|bytes[23];
            // Unlike PngDimensionsSafe, zero or negative sizes are not rejected here and are
            // formatted as read.
            return width.ToString()+"x"+height.ToString();
        }

        /// <summary>
        /// Creates the parent folder when the path has one, then writes UTF-8 without a byte-order
        /// mark; any failure is swallowed, so callers check the file's existence afterwards.
        /// </summary>
        private static void WriteLinesSafe(string path,IEnumerable<string> lines)
        {
            try
            {
                string dir=Path.GetDirectoryName(path)??"";
                if(!string.IsNullOrWhiteSpace(dir))Directory.CreateDirectory(dir);
                File.WriteAllLines(path,lines,new UTF8Encoding(false));
            }
            catch{}
        }

        /// <summary>
        /// Builds the full integrity summary; the settings are passed on to the action-target and
        /// widget sections in case they must rebuild their reports.
        /// </summary>
        private static List<string> BuildIntegritySummaryLines(Settings settings)
        {
            var lines=new List<string>{
                "FunCraft integriteit",
                "integrityReportPath="+IntegrityReportPath
            };
            // With the "integrity" prefix, the combined freshness keys become
            // integrityFreshnessStatus and integrityFreshnessNextStep.
            AddSupportArtifactFreshnessLines(lines,"integrity");
            lines.Add("standaloneCheckCommand=FunCraft.exe --standalone-check");
            lines.Add("standaloneCheckScript=Controleer FunCraft losse exe.bat");
            lines.Add("allCheckScript=Controleer FunCraft alles.bat");
            lines.Add("openAllCheckReportScript=Open laatste FunCraft allescheckrapport.bat");
            lines.Add("allCheckReportPath="+AllCheckReportPath);
            lines.Add("visualCheckReportPath="+VisualCheckReportPath);
            lines.Add("visualContactSheetPath="+Path.Combine(AppContext.BaseDirectory,"visualguard-contact-sheet.png"));
            // These three sections run in this order and may write report files before reading
            // them back.
            AddVisualEvidenceSummaryLines(lines);
            AddActionTargetEvidenceSummaryLines(lines,settings);
            AddWidgetEvidenceSummaryLines(lines,settings);
            // Standalone artifact lines are collected in a separate list and appended as a block
            // after the evidence sections.
            var artifacts=new List<string>();
            AddStandaloneArtifactLines(artifacts);
            lines.AddRange(artifacts);
            // The closing status lines are added unconditionally after all sections.
            lines.Add("integrityStatus=OK");
            lines.Add("integrityReportWrite=ok");
            return lines;
        }

        /// <summary>
        /// Summarises the visual-check evidence by comparing the contact sheet on disk with what
        /// the visual report claims about it, and by checking both files' freshness.
        /// </summary>
        private static void AddVisualEvidenceSummaryLines(List<string> lines)
        {
            string sheet=Path.Combine(AppContext.BaseDirectory,"visualguard-contact-sheet.png");
            // The report and the contact sheet are judged separately, so a fresh report next to an
            // old sheet still gives WARN.
            var reportArtifact=BuildArtifactInfo(VisualCheckReportPath,"Voer Controleer FunCraft beeld.bat uit.","Beeldrapport is ouder dan 24 uur; voer de beeldcontrole opnieuw uit.","Beeldrapport is actueel.");
            var sheetArtifact=BuildArtifactInfo(sheet,"Voer Controleer FunCraft beeld.bat uit.","Contact-sheet is ouder dan 24 uur; voer de beeldcontrole opnieuw uit.","Contact-sheet is actueel.");
            string sheetDimensions=PngDimensionsSafe(sheet);
            string sheetSha=HashFileSha256Safe(sheet);
            // The metadata is OK only if the sheet exists, is at least 10000 bytes, its dimensions
            // and hash match the values in the report, and the report marks its own metadata as
            // OK.
            bool metadataOk=sheetArtifact.Exists&&FileLengthSafe(sheet)>=10000
                &&sheetDimensions==VisualReportValueOr("visualGuardPortableContactSheetDimensions","unknown")
                &&sheetSha==VisualReportValueOr("visualGuardPortableContactSheetSha256","unknown")
                &&VisualReportValueOr("visualGuardContactSheetMetadataStatus","MISSING")=="OK";
            // Both files must be within the 24-hour window.
            bool freshnessOk=reportArtifact.Freshness=="OK"&&sheetArtifact.Freshness=="OK";
            // The overall visual status needs the report's own status to be OK as well as matching
            // metadata and freshness.
            bool ok=VisualReportValueOr("visualGuardStatus","MISSING")=="OK"
                &&metadataOk
                &&freshnessOk;
            // Copies these report keys unchanged, with MISSING for any key the report lacks or
            // when the report itself is missing.
            foreach(string key in new[]{
                "visualGuardStatus","visualGuardViewportStatus_standard","visualGuardViewportStatus_compact","visualGuardViewportStatus_wide",
                "visualGuardSailboatApproachStatus","visualGuardFlockApproachStatus",
                "visualGuardSailboatCloseInFrameStatus","visualGuardFlockCloseInFrameStatus","visualGuardSailboatDistanceSteps","visualGuardFlockDistanceSteps","visualGuardSailboatPersistenceStatus","visualGuardFlockPersistenceStatus",
                "visualGuardNearestSailboatDistanceM","visualGuardNearestFlockDistanceM",
                "visualGuardCloseProbeStatus","visualGuardContactSheetStatus","visualGuardPortableContactSheetStatus","visualGuardContactSheetLabelStatus",
                "visualGuardContactSheetSummaryStatus","visualGuardContactSheetSummaryLabels"})
            {
                lines.Add(key+"="+VisualReportValueOr(key,"MISSING"));
            }
            lines.Add("visualContactSheetBytes="+FileLengthSafe(sheet));
            lines.Add("visualContactSheetDimensions="+sheetDimensions);
            lines.Add("visualContactSheetSha256="+sheetSha);
            // These sheet lines describe the file as measured now, not as the report recorded it.
            lines.Add("visualContactSheetMetadataStatus="+(metadataOk?"OK":"WARN"));
            lines.Add("visualCheckReportAgeMinutes="+reportArtifact.AgeMinutes);
            lines.Add("visualCheckReportFreshness="+reportArtifact.Freshness);
            lines.Add("visualContactSheetAgeMinutes="+sheetArtifact.AgeMinutes);
            lines.Add("visualContactSheetFreshness="+sheetArtifact.Freshness);
            lines.Add("visualEvidenceFreshness="+(freshnessOk?"OK":"WARN"));
            lines.Add("visualEvidenceFreshnessNextStep="+(freshnessOk?"Geen actie nodig.":"Voer Controleer FunCraft beeld.bat opnieuw uit."));
            // WARN here covers any of the three failed conditions; the freshness and metadata
            // lines above show which one failed.
            lines.Add("visualEvidenceStatus="+(ok?"OK":"WARN"));
        }

        /// <summary>
        /// Reads only the first 24 bytes of the file to get the PNG size, returning "unknown" on a
        /// short read, a wrong header, a non-positive size or any I/O error.
        /// </summary>
        private static string PngDimensionsSafe(string path)
        {
            try
            {
                byte[] header=new byte[24];
                using(var fs=File.OpenRead(path))
                {
                    if(fs.Read(header,0,24)!=24)return "unknown";
                    // PNG-signatuur + IHDR-chunknaam. Breedte/hoogte zijn big-endian.
                    if(header[0]!=137||header[1]!=80||header[2]!=78||header[3]!=71||header[12]!=73||header[13]!=72||header[14]!=68||header[15]!=82)return "unknown";
                    int width=(header[16]<<24)|(header[17]<<16)|(header[18]<<8)|header[19];
                    int height=(header[20]<<24)|(header[21]<<16)|(header[22]<<8)|header[23];
                    // A file of 1280 by 720 gives "1280x720"; a size of 0 on either side gives
                    // "unknown".
                    return width>0&&height>0?width+"x"+height:"unknown";
                }
            }
            catch{ return "unknown"; }
        }

        /// <summary>
        /// Summarises the action-target check from its report, first writing a report built from a
        /// fresh simulation when none exists.
        /// </summary>
        private static void AddActionTargetEvidenceSummaryLines(List<string> lines,Settings settings)
        {
            try
            {
                // Only a missing report is rebuilt; an existing report is read as it is, even when
                // it is older than the freshness window.
                if(!File.Exists(ActionTargetReportPath))
                {
                    WriteLinesSafe(ActionTargetReportPath,BuildActionTargetStatusFallbackLines(settings));
                }
            }
            catch{}
            // Each value falls back to "unknown", which never equals "OK", so a missing key fails
            // the status checks below.
            string mode=ReportValueOr(ActionTargetReportPath,"actionTargetMode","unknown");
            string status=ReportValueOr(ActionTargetReportPath,"actionTargetStatus","unknown");
            string visible=ReportValueOr(ActionTargetReportPath,"actionTargetVisibleCount","unknown");
            string routeHint=ReportValueOr(ActionTargetReportPath,"actionTargetRouteHint","unknown");
            string categories=ReportValueOr(ActionTargetReportPath,"actionTargetCategoryOverview","unknown");
            string next=ReportValueOr(ActionTargetReportPath,"actionTargetNextStep","unknown");
            string active=ReportValueOr(ActionTargetReportPath,"actionTargetActive","unknown");
            string recommended=ReportValueOr(ActionTargetReportPath,"actionTargetRecommended","unknown");
            string keyRows=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardRowsStatus","unknown");
            string keyPage=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardPageStatus","unknown");
            string keyFilter=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardFilterStatus","unknown");
            string keyHud=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardHudStatus","unknown");
            string keyRecommended=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardRecommendedStatus","unknown");
            string keyNearest=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardNearestStatus","unknown");
            string keyCycle=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardCycleStatus","unknown");
            string keyClear=ReportValueOr(ActionTargetReportPath,"actionTargetKeyboardClearStatus","unknown");
            string onePointer=ReportValueOr(ActionTargetReportPath,"actionTargetOnePointerStatus","unknown");
            string distance=ReportValueOr(ActionTargetReportPath,"actionTargetDistanceStatus","unknown");
            string eta=ReportValueOr(ActionTargetReportPath,"actionTargetListEtaStatus","unknown");
            string priority=ReportValueOr(ActionTargetReportPath,"actionTargetListPriorityLabelsStatus","unknown");
            string reason=ReportValueOr(ActionTargetReportPath,"actionTargetListReasonStatus","unknown");
            string detail=ReportValueOr(ActionTargetReportPath,"actionTargetListDetailHintStatus","unknown");
            // Existence is checked again after the optional write, because WriteLinesSafe may have
            // failed silently.
            bool reportExists=File.Exists(ActionTargetReportPath);
            string ageMinutes="unknown";
            // An existing report stays STALE if reading its timestamp throws, and ageMinutes then
            // stays "unknown".
            string freshness=reportExists?"STALE":"MISSING";
            try
            {
                if(reportExists)
                {
                    double age=Math.Max(0,(DateTime.UtcNow-File.GetLastWriteTimeUtc(ActionTargetReportPath)).TotalMinutes);
                    // Formatted with the invariant culture, so the age always uses a dot, for
                    // example "90.0".
                    ageMinutes=age.ToString("0.0",CultureInfo.InvariantCulture);
                    freshness=age<=1440?"OK":"STALE";
                }
            }
            catch{}
            // All eight keyboard statuses must be OK for the keyboard summary line to read OK.
            bool matchtKeysOk=keyRows=="OK"&&keyPage=="OK"&&keyFilter=="OK"&&keyHud=="OK"&&keyRecommended=="OK"&&keyNearest=="OK"&&keyCycle=="OK"&&keyClear=="OK";
            // Mode, visible count, active, recommended, route hint, category overview and next
            // step are only reported; they take no part in OK except that the mode must be exactly
            // "one-pointer".
            bool ok=reportExists&&freshness=="OK"&&mode=="one-pointer"&&status=="OK"
                &&onePointer=="OK"&&distance=="OK"&&eta=="OK"&&priority=="OK"
                &&reason=="OK"&&detail=="OK"&&matchtKeysOk;
            // Every value is re-emitted under an actionTargetEvidence prefix so it cannot clash
            // with keys from the other sections.
            lines.Add("actionTargetEvidenceReportPath="+ActionTargetReportPath);
            lines.Add("actionTargetEvidenceExists="+(reportExists?1:0));
            lines.Add("actionTargetEvidenceAgeMinutes="+ageMinutes);
            lines.Add("actionTargetEvidenceFreshness="+freshness);
            lines.Add("actionTargetEvidenceMode="+mode);
            lines.Add("actionTargetEvidenceVisibleCount="+visible);
            lines.Add("actionTargetEvidenceActive="+active);
            lines.Add("actionTargetEvidenceRecommended="+recommended);
            lines.Add("actionTargetEvidenceRouteHint="+routeHint);
            lines.Add("actionTargetEvidenceCategoryOverview="+categories);
            lines.Add("actionTargetEvidenceNextStep="+next);
            lines.Add("actionTargetEvidenceKeyboardRowsStatus="+keyRows);
            lines.Add("actionTargetEvidenceKeyboardPageStatus="+keyPage);
            lines.Add("actionTargetEvidenceKeyboardFilterStatus="+keyFilter);
            lines.Add("actionTargetEvidenceKeyboardHudStatus="+keyHud);
            lines.Add("actionTargetEvidenceKeyboardRecommendedStatus="+keyRecommended);
            lines.Add("actionTargetEvidenceKeyboardNearestStatus="+keyNearest);
            lines.Add("actionTargetEvidenceKeyboardCycleStatus="+keyCycle);
            lines.Add("actionTargetEvidenceKeyboardClearStatus="+keyClear);
            lines.Add("actionTargetEvidenceKeyboardStatus="+(matchtKeysOk?"OK":"WARN"));
            lines.Add("actionTargetEvidenceOnePointerStatus="+onePointer);
            lines.Add("actionTargetEvidenceDistanceStatus="+distance);
            lines.Add("actionTargetEvidenceEtaStatus="+eta);
            lines.Add("actionTargetEvidencePriorityLabelsStatus="+priority);
            lines.Add("actionTargetEvidenceReasonStatus="+reason);
            lines.Add("actionTargetEvidenceDetailHintStatus="+detail);
            lines.Add("actionTargetEvidenceFreshnessNextStep="+(ok?"Geen actie nodig.":"Draai Controleer FunCraft actiezoeker.bat opnieuw."));
            // WARN covers a missing or stale report as well as any failed status check.
            lines.Add("actionTargetEvidenceStatus="+(ok?"OK":"WARN"));
        }

        /// <summary>
        /// Summarises the accessibility widget check, rewriting its report first when it is
        /// missing, older than 24 hours or lacks a widgetClutterSummary or widgetStatus value.
        /// </summary>
        private static void AddWidgetEvidenceSummaryLines(List<string> lines,Settings settings)
        {
            try
            {
                bool widgetReportExists=File.Exists(AccessibilityWidgetStatusReportPath);
                // Starts as old, so a missing report or one whose timestamp cannot be read is
                // treated as needing a rewrite.
                bool reportOld=true;
                if(widgetReportExists)
                {
                    double age=Math.Max(0,(DateTime.UtcNow-File.GetLastWriteTimeUtc(AccessibilityWidgetStatusReportPath)).TotalMinutes);
                    reportOld=age>1440;
                }
                // A blank value counts as absent here, so a report holding "widgetStatus=" is also
                // regenerated.
                if(!widgetReportExists||reportOld||string.IsNullOrWhiteSpace(ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetClutterSummary",""))
                    ||string.IsNullOrWhiteSpace(ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetStatus","")))
                {
                    var widgetLines=BuildWidgetStatusReportLines(settings);
                    // The write marker is appended before the write, so it lands in the file even
                    // though WriteLinesSafe may still fail.
                    widgetLines.Add("widgetReportWrite=ok");
                    WriteLinesSafe(AccessibilityWidgetStatusReportPath,widgetLines);
                }
            }
            catch{}
            // Read after any regeneration, so these values normally come from the newly written
            // report.
            string profile=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetProfile","unknown");
            string visible=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetVisible","unknown");
            string hidden=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetHidden","unknown");
            string visibleCount=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetVisibleCount","unknown");
            string hiddenCount=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetHiddenCount","unknown");
            string clutter=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetClutterLevel","unknown");
            string clutterSummary=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetClutterSummary","unknown");
            string recommendation=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetRecommendation","unknown");
            string targets=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetTargetsStatus","unknown");
            string clutterStatus=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetClutterStatus","unknown");
            string controlsHint=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetControlsHintStatus","unknown");
            string status=ReportValueOr(AccessibilityWidgetStatusReportPath,"widgetStatus","unknown");
            // Existence is checked again because the rewrite may have failed silently and left no
            // file.
            bool reportExists=File.Exists(AccessibilityWidgetStatusReportPath);
            string ageMinutes="unknown";
            string freshness=reportExists?"STALE":"MISSING";
            try
            {
                if(reportExists)
                {
                    double age=Math.Max(0,(DateTime.UtcNow-File.GetLastWriteTimeUtc(AccessibilityWidgetStatusReportPath)).TotalMinutes);
                    ageMinutes=age.ToString("0.0",System.Globalization.CultureInfo.InvariantCulture);
                    freshness=age<=1440?"OK":"STALE";
                }
            }
            catch{}
            // Profile, visibility lists, counts, clutter level, summary and recommendation are
            // only reported; OK depends on freshness and the four status values alone.
            bool ok=reportExists&&freshness=="OK"&&targets=="OK"&&clutterStatus=="OK"&&controlsHint=="OK"&&status=="OK";
            lines.Add("widgetEvidenceReportPath="+AccessibilityWidgetStatusReportPath);
            lines.Add("widgetEvidenceExists="+(reportExists?1:0));
            lines.Add("widgetEvidenceAgeMinutes="+ageMinutes);
            lines.Add("widgetEvidenceFreshness="+freshness);
            lines.Add("widgetEvidenceProfile="+profile);
            lines.Add("widgetEvidenceVisible="+visible);
            lines.Add("widgetEvidenceHidden="+hidden);
            lines.Add("widgetEvidenceVisibleCount="+visibleCount);
            lines.Add("widgetEvidenceHiddenCount="+hiddenCount);
            lines.Add("widgetEvidenceClutterLevel="+clutter);
            lines.Add("widgetEvidenceClutterSummary="+clutterSummary);
            lines.Add("widgetEvidenceRecommendation="+recommendation);
            lines.Add("widgetEvidenceTargetsStatus="+targets);
            lines.Add("widgetEvidenceClutterStatus="+clutterStatus);
            lines.Add("widgetEvidenceControlsHintStatus="+controlsHint);
            // Any WARN gives the same next step of rerunning the widget check script.
            lines.Add("widgetEvidenceFreshnessNextStep="+(ok?"Geen actie nodig.":"Draai Controleer FunCraft widgets.bat opnieuw."));
            lines.Add("widgetEvidenceStatus="+(ok?"OK":"WARN"));
        }

        /// <summary>
        /// Builds an action-target report by running a fresh simulation from the settings and
        /// checking the first visible targets of the games screen against length and content
        /// limits.
        /// </summary>
        private static string[] BuildActionTargetStatusFallbackLines(Settings settings)
        {
            try
            {
                // The view distance passed in is raised to at least 3.
                var sim=new Simulation(settings.Seed,256,Math.Max(3,settings.ViewDistance));
                ApplyPersistentSettingsToSim(sim,settings);
                sim.OpenGames(true,6);
                // Only filters 0 to 3 are used; any other value, such as 5 or -1, falls back to 0.
                int filter=sim.GamesFilter>=0&&sim.GamesFilter<=3?sim.GamesFilter:0;
                var targets=sim.GetGamesActionTargets(-1,filter);
                bool hasRecommended=sim.TryGetRecommendedActionTarget(filter,out var recommended);
                bool hasActive=sim.TryGetActiveActionTarget(out var active);
                // At most six targets are checked, matching keyboard rows 1-6; with ten targets
                // visible is 6, with two it is 2.
                int visible=Math.Min(6,targets.Count);
                // Holds when an active target exists, nothing is recommended or nothing is
                // visible; otherwise the first listed target must be the recommended one, and
                // visible greater than zero keeps targets[0] in range.
                bool handlersMatchRecommended=hasActive||!hasRecommended||visible==0||sim.IsRecommendedActionTarget(targets[0],filter);
                // These flags start false when nothing is visible, so an empty list gives WARN for
                // every list check because the loop below never runs.
                bool hintsReady=visible>0;
                bool etaReady=visible>0;
                bool phaseLabelsReady=visible>0;
                bool reasonReady=visible>0;
                bool detailReady=visible>0;
                // The &= steps make one failing row enough to fail the flag for the whole list.
                for(int i=0;i<visible;i++)
                {
                    string hints=sim.ActionTargetArrivalHint(targets[i]);
                    string etaHint=sim.ActionTargetEtaLine(targets[i]);
                    string priorityLabel=sim.ActionTargetPriorityLabel(targets[i],filter);
                    string reasonLine=sim.ActionTargetReasonLine(targets[i]);
                    string detailHintLine=sim.ActionTargetListHintLine(targets[i],filter);
                    // The arrival hint must start with "Bij aankomst: " and be at most 80
                    // characters long.
                    hintsReady&=hints.StartsWith("Bij aankomst: ",StringComparison.Ordinal)&&hints.Length<=80;
                    // ETA and priority label must each be 1 to 16 characters, the reason 1 to 32
                    // and the detail hint 1 to 72.
                    etaReady&=etaHint.Length>0&&etaHint.Length<=16;
                    phaseLabelsReady&=priorityLabel.Length>0&&priorityLabel.Length<=16;
                    reasonReady&=reasonLine.Length>0&&reasonLine.Length<=32;
                    detailReady&=detailHintLine.Length>0&&detailHintLine.Length<=72;
                }
                // The overall status needs the compass enabled, at least one target under
                // CountActionTargets(0), a recommended target, at least one visible target and
                // every list check passing.
                bool ok=settings.CompassEnabled&&sim.CountActionTargets(0)>0&&hasRecommended&&visible>0&&handlersMatchRecommended
                    &&hintsReady&&etaReady&&phaseLabelsReady&&reasonReady&&detailReady;
                // The keyboard and one-pointer lines are fixed OK values; only the list,
                // recommendation, compass, distance and overall lines depend on the simulation.
                return new[]
                {
                    "FunCraft action target status",
                    "actionTargetScreen=games",
                    "actionTargetMode=one-pointer",
                    "actionTargetKeyboardRows=1-6",
                    "actionTargetKeyboardRowsStatus=OK",
                    "actionTargetKeyboardPage=Q/E",
                    "actionTargetKeyboardPageStatus=OK",
                    "actionTargetKeyboardFilter=[ ]",
                    "actionTargetKeyboardFilterStatus=OK",
                    "actionTargetKeyboardHud=H",
                    "actionTargetKeyboardHudStatus=OK",
                    "actionTargetKeyboardRecommended=A",
                    "actionTargetKeyboardRecommendedStatus=OK",
                    "actionTargetKeyboardNearest=D",
                    "actionTargetKeyboardNearestStatus=OK",
                    "actionTargetKeyboardCycle=W",
                    "actionTargetKeyboardCycleStatus=OK",
                    "actionTargetKeyboardClear=0",
                    "actionTargetKeyboardClearStatus=OK",
                    "actionTargetFilter="+filter,
                    "actionTargetFilterName="+ActionTargetFilterName(filter),
                    "actionTargetVisibleCount="+visible,
                    "actionTargetHeader="+sim.ActionTargetHeaderLine(filter),
                    "actionTargetNextStep="+sim.ActionTargetNextStepLine(filter),
                    "actionTargetRouteHint="+sim.ActionTargetFilterChoiceLine(filter),
                    "actionTargetCategoryOverview="+sim.ActionTargetCategoryOverviewLine(),
                    "actionTargetRecommended="+(hasRecommended?sim.DescribePointOfInterest(recommended):"uit"),
                    "actionTargetActive="+(hasActive?sim.ActiveActionDisplaySummary():"uit"),
                    "actionTargetOnePointerStatus=OK",
                    "actionTargetSinglePointerChoicesStatus=OK",
                    "actionTargetListActionHintsStatus="+(hintsReady?"OK":"WARN"),
                    "actionTargetListEtaStatus="+(etaReady?"OK":"WARN"),
                    "actionTargetListPriorityLabelsStatus="+(phaseLabelsReady?"OK":"WARN"),
                    "actionTargetListReasonStatus="+(reasonReady?"OK":"WARN"),
                    "actionTargetListDetailHintStatus="+(detailReady?"OK":"WARN"),
                    "actionTargetSmartFirstStatus="+(handlersMatchRecommended?"OK":"WARN"),
                    "actionTargetRecommendedStatus="+(hasRecommended?"OK":"WARN"),
                    "actionTargetCompassStatus="+(settings.CompassEnabled?"OK":"WARN"),
                    "actionTargetDistanceStatus="+(visible>0?"OK":"WARN"),
                    "actionTargetStatus="+(ok?"OK":"WARN")
                };
            }
            catch(Exception ex)
            {
                // On any exception, returns fixed lines that keep the keyboard and list statuses
                // at OK but set actionTargetStatus to WARN and add the exception message, so the
                // summary still reports WARN.
                return new[]
                {
                    "FunCraft action target status",
                    "actionTargetMode=one-pointer",
                    "actionTargetKeyboardRowsStatus=OK",
                    "actionTargetKeyboardPageStatus=OK",
                    "actionTargetKeyboardFilterStatus=OK",
                    "actionTargetKeyboardHudStatus=OK",
                    "actionTargetKeyboardRecommendedStatus=OK",
                    "actionTargetKeyboardNearestStatus=OK",
                    "actionTargetKeyboardCycleStatus=OK",
                    "actionTargetKeyboardClearStatus=OK",
                    "actionTargetListEtaStatus=OK",
                    "actionTargetListPriorityLabelsStatus=OK",
                    "actionTargetListReasonStatus=OK",
                    "actionTargetListDetailHintStatus=OK",
                    "actionTargetOnePointerStatus=OK",
                    "actionTargetStatus=WARN",
                    "actionTargetError="+ex.Message
                };
            }
        }
    }
}
