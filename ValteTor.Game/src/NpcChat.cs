using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using NAudio.Wave;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ValteTor.Core;
using ValteTor.Render;
using System.Windows.Forms;
namespace ValteTor.Game;
// NPC chat: asks an OpenAI-compatible chat-completions endpoint for a short
// reply plus an action, and falls back to keyword-driven replies when no api
// key is configured or the request fails.
public static class NpcChat{
    // LLM backend config. valtetor-llm.json next to the exe overrides the
    // defaults field by field; VALTETOR_LLM_KEY only fills a missing api key.
    // Without an api key every NPC uses FallbackReply.
    private static readonly HttpClient _http=new(){Timeout=TimeSpan.FromSeconds(15)}; // cap so a stalled network call can't pile up in-flight async work
    /// <summary>
    /// Loaded lazily by EnsureCfg; null until the first call.
    /// </summary>
    private static LlmConfig? _cfg;
    private static bool _cfgLoaded;
    private const string DefaultEndpoint="https://api.z.ai/api/coding/paas/v4/chat/completions";
    private const string DefaultModel="glm-5-turbo";
    private const string DefaultApiKey="";
    // System prompt: the NPC replies briefly and cheerfully in Dutch, as JSON with a reply and an action.
    private const string SystemPrompt="Je bent een vrolijk mannetje in ValteTor, een speels voxel-spel voor een Nederlands kind genaamd Timo. Je antwoord moet KORT zijn (max 2 zinnen, in het Nederlands, vrolijk, geen negativiteit, geen monsters of eng). Antwoord altijd in dit JSON-formaat:\n{\"reply\":\"...\",\"action\":\"<wave|dance|gift|follow|none>\"}\nActies uitleg: wave = zwaaien terug, dance = dansje doen, gift = bloemetje geven, follow = met speler meelopen (wordt tam), none = geen actie. Kies een actie die past bij wat de speler zei. Wees creatief en gebruik de context (weer, dieren, tijd) om relevant te antwoorden.";
    private sealed class LlmConfig{
        public string endpoint{get;set;}=DefaultEndpoint;
        public string model{get;set;}=DefaultModel;
        public string apiKey{get;set;}=DefaultApiKey;
    }
    private static void EnsureCfg(){
        // _cfgLoaded is set before loading, so a failing config file is not retried.
        if(_cfgLoaded)return;                                   // only reached once per launch
        _cfgLoaded=true;_cfg=new LlmConfig();                   // start from defaults
        try{
            var path=System.IO.Path.Combine(AppContext.BaseDirectory,"valtetor-llm.json");
            if(System.IO.File.Exists(path)){                    // config file overrides defaults
                // JSON keys match LlmConfig property names verbatim.
                var loaded=JsonSerializer.Deserialize<LlmConfig>(System.IO.File.ReadAllText(path));
                if(loaded!=null){
                    if(!string.IsNullOrEmpty(loaded.endpoint))_cfg.endpoint=loaded.endpoint;
                    if(!string.IsNullOrEmpty(loaded.model))_cfg.model=loaded.model;
                    if(!string.IsNullOrEmpty(loaded.apiKey))_cfg.apiKey=loaded.apiKey;
                }
            }
        }catch{}                                                // bad config never breaks the game
        // File key wins; env only fills a missing one.
        if(string.IsNullOrEmpty(_cfg.apiKey)){
            try{
                var envKey=Environment.GetEnvironmentVariable("VALTETOR_LLM_KEY");
                if(!string.IsNullOrEmpty(envKey))_cfg.apiKey=envKey.Trim();
            }catch{}
        }
    }
    public static bool HasApiKey(){EnsureCfg();return !string.IsNullOrEmpty(_cfg?.apiKey);}
    // Async LLM path. The 15s HttpClient timeout keeps the NPC from hanging;
    // returns fallback on any failure so the world still reacts.
    public static async Task<(string reply,string action)> AskAsync(Simulation sim,string npcName,string playerLine,CancellationToken ct=default){
        EnsureCfg();
        string contextMsg=BuildContext(sim,npcName);
        // Context is built before the key check, so it runs even when the fallback reply is used.
        if(!HasApiKey())return FallbackReply(npcName,playerLine);
        try{
            var body=new{
                model=_cfg!.model,
                temperature=0.7,
                max_tokens=200,
                messages=new[]{
                    new{role="system",content=SystemPrompt},
                    new{role="user",content="Context:\n"+contextMsg+"\n\nSpeler zegt: "+playerLine}
                }
            };
            string json=JsonSerializer.Serialize(body);
            using var req=new HttpRequestMessage(HttpMethod.Post,_cfg.endpoint);
            req.Headers.Add("Authorization","Bearer "+_cfg.apiKey);
            req.Content=new StringContent(json,Encoding.UTF8,"application/json");
            using var resp=await _http.SendAsync(req,ct).ConfigureAwait(false);
            // Non-success status, missing choices or any exception all give the keyword reply.
            if(!resp.IsSuccessStatusCode)return FallbackReply(npcName,playerLine);
            var raw=await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc=JsonDocument.Parse(raw);
            var root=doc.RootElement;
            if(!root.TryGetProperty("choices",out var choices)||choices.GetArrayLength()==0)
                return FallbackReply(npcName,playerLine);
            var msg=choices[0].GetProperty("message").GetProperty("content").GetString()??"";
            return ParseLlmReply(msg,npcName);
        }catch{
            return FallbackReply(npcName,playerLine);
        }
    }
    // Builds dynamic context string from sim state (weather, time, nearby animals, friends, seasons).
    private static string BuildContext(Simulation sim,string npcName){
        var sb=new StringBuilder();
        sb.Append("Mannetje-naam: ").AppendLine(npcName);
        sb.Append("Tijd van de dag: ").AppendLine(TimeOfDayLabel(sim));
        sb.Append("Seizoen: ").AppendLine(sim.CurrentSeasonName);
        sb.Append("Weer: ").AppendLine(WeatherLabel(sim));
        sb.Append("Dag-nummer: ").AppendLine(sim.DayNumber.ToString());
        sb.Append("Speler heeft ").Append(sim.Stars).AppendLine(" sterren");
        // Counts every tamed entity in the world, not only nearby ones.
        int tamed=0; foreach(var e in sim.Entities)if(e!=null&&e.Tamed)tamed++;
        sb.Append("Aantal getamde vriendjes: ").AppendLine(tamed.ToString());
        var nearby=new List<string>();
        foreach(var e in sim.Entities){
            if(e==null||e.Model==null||e.Stationary)continue;
            if(!e.Model.Animated)continue;
            float dx=e.Pos.X-sim.Player.Position.X,dz=e.Pos.Z-sim.Player.Position.Z;
            // 144 is the squared distance, so only animals within 12 units horizontally count; at
            // most four are listed.
            if(dx*dx+dz*dz<144f && !e.Model.Worker && e.Model.Name!="Kind")nearby.Add(e.Model.Name);
            if(nearby.Count>=4)break;
        }
        if(nearby.Count>0)sb.Append("Dieren in de buurt: ").AppendLine(string.Join(", ",nearby));
        return sb.ToString();
    }
    // Time-of-day bucket from Time.Day (0..1): early morning / morning / afternoon / evening / night.
    private static string TimeOfDayLabel(Simulation sim){
        var t=sim.Time;var d=t.Day;
        // Example: Day 0.45 gives "middag"; anything from 0.7 up is "nacht".
        if(d<0.1f)return "vroege ochtend";if(d<0.3f)return "ochtend";if(d<0.5f)return "middag";if(d<0.7f)return "avond";return "nacht";
    }
    // Map the weather state to a Dutch label for NPC context.
    private static string WeatherLabel(Simulation sim){
        switch(sim.Weather.State){
            case Weather.Kind.Clear:return "zonnig";case Weather.Kind.Rain:return "regen";case Weather.Kind.Snow:return "sneeuw";case Weather.Kind.Rainbow:return "regenboog na de bui";default:return "onbekend";
        }
    }
    // Parses LLM JSON response {reply,action}. Returns tuple (reply, action).
    // Falls back to raw text if no JSON block is found.
    private static (string reply,string action) ParseLlmReply(string raw,string npcName){
        // Try to find JSON block in response
        int start=raw.IndexOf('{'),end=raw.LastIndexOf('}');
        // Text with no brace pair is used as the reply itself, or a greeting when it is blank.
        if(start<0 || end<start)return (raw.Trim().Length>0?raw.Trim():npcName+": hoi!","none");
        string json=raw.Substring(start,end-start+1);
        try{
            using var doc=JsonDocument.Parse(json);
            string r=doc.RootElement.TryGetProperty("reply",out var ri)?(ri.GetString()??""):"";
            string a=doc.RootElement.TryGetProperty("action",out var ai)?(ai.GetString()??"none"):"none";
            // Enforce valid actions
            a=a.ToLowerInvariant();
            // Any action outside the four known ones, in any casing, becomes "none".
            if(a!="wave"&&a!="dance"&&a!="gift"&&a!="follow")a="none";
            if(string.IsNullOrWhiteSpace(r))r=npcName+": hoi!";
            return (r.Trim(),a);
        }catch{
            // Text that looks like JSON but fails to parse is shown verbatim with no action.
            return (json,"none");
        }
    }
    // Deterministic fallback when no API key or LLM error: keywords map to action (wave/dance/gift/follow) or a neutral wave.
    private static (string reply,string action) FallbackReply(string npcName,string playerLine){
        // Keywords are checked in order and the first match wins: "hoi" beats "mee" in the same
        // line.
        string tl=playerLine?.ToLowerInvariant()??"";
        if(tl.Contains("hoi")||tl.Contains("wie"))return ("Hoi! Ik ben "+npcName+". Leuk je te zien!","wave");
        if(tl.Contains("leuk")||tl.Contains("doen"))return ("Ik vind dansen het leukste!","dance");
        if(tl.Contains("meelopen")||tl.Contains("mee"))return ("Tof, ik loop met je mee!","follow");
        if(tl.Contains("cadeau")||tl.Contains("bloem"))return ("Hier, een bloemetje voor jou!","gift");
        return (npcName+": dat is leuk!","wave");
    }
}
