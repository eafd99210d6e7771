/*
 * Reads a JSON film description into a scene and validates it as it goes. Read caps the input size
 * and requires exact format, seed, save-hash and asset-fingerprint matches. It then parses models
 * with their instance rows, optional joints and walking rig, static actors, an optional
 * hidden-part mask, and one frame per fixed time step. Each frame joins the static actors to its
 * own actors and is checked against actor and part budgets. F and Vec are the shared number
 * checks, and At maps a playback time to a stored frame.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValteTor.Render;
namespace ValteTor.Game;
internal sealed class NativeFilmScene
{
    internal const int MaximumBytes = 32 * 1024 * 1024;
    internal float Seconds,FocusTransition; internal int Fps; internal bool Street,ParadeFocus;
    internal string Id,SaveHash;
    internal NativeCinematicModel[] Models; internal NativeCinematicActor[] StaticActors;
    internal NativeFilmFrame[] Frames;
    internal NativeCinematicHiddenPart[] HiddenParts=Array.Empty<NativeCinematicHiddenPart>();
    /// <summary>
    /// Rounds to the nearest frame and clamps, so times past either end give the first or last
    /// frame. Example: at 30 fps, 1.02 s gives 30.6, which rounds to index 31.
    /// </summary>
    internal NativeFilmFrame At(float seconds)=>Frames[Math.Clamp((int)MathF.Round(seconds*Fps),0,Frames.Length-1)];
    /// <summary>
    /// Hashes only part names and position and index counts, in pack order. Edits that keep every
    /// count leave the fingerprint unchanged.
    /// </summary>
    internal static string Fingerprint(RealTownPack pack){
        var text=new StringBuilder();
        foreach(var p in pack.Parts)text.Append(p.Name).Append(':').Append(p.Positions.Length).Append(':').Append(p.Indices.Length).Append(';');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }
    internal static NativeFilmScene Read(Stream stream,RealTownPack pack,string sourceHash){
        using var data=new MemoryStream();byte[] buffer=new byte[8192];int n;
        // Checks the size before writing, so the buffer never grows past MaximumBytes. A stream
        // one chunk over the limit is rejected without being stored.
        while((n=stream.Read(buffer,0,buffer.Length))>0){if(data.Length+n>MaximumBytes)throw new InvalidDataException("Native film scene exceeds "+(MaximumBytes/1048576)+" MiB.");data.Write(buffer,0,n);}
        using var document=JsonDocument.Parse(data.ToArray());var root=document.RootElement;
        // Any mismatch in format, seed, save hash or pack fingerprint rejects the whole file
        // before the scene is built.
        if(root.GetProperty("format").GetString()!="funcraft-native-film-scene-v1"||root.GetProperty("seed").GetInt32()!=94071||
           root.GetProperty("sourceSaveSHA256").GetString()!=sourceHash||root.GetProperty("assetFingerprint").GetString()!=Fingerprint(pack))
            throw new InvalidDataException("Native film scene/save/asset identity mismatch.");
        // Street is true only for "street". Seconds must be in 0.1–600 and the focus transition in
        // 0.5–10.
        var scene=new NativeFilmScene{Id=root.GetProperty("id").GetString()!,Seconds=F(root,"seconds",.1f,600),Fps=root.GetProperty("fps").GetInt32(),
            SaveHash=sourceHash,Street=root.GetProperty("kind").GetString()=="street",ParadeFocus=root.GetProperty("focusSubject").GetString()=="parade-middle",
            FocusTransition=F(root,"focusTransitionSeconds",.5f,10)};
        if(string.IsNullOrWhiteSpace(scene.Id)||scene.Id.Length>120||scene.Fps is not(30 or 60)||root.GetProperty("kind").GetString() is not("orbit" or "street"))
            throw new InvalidDataException("Invalid native film identity/kind.");
        var modelsJson=root.GetProperty("models");if(modelsJson.GetArrayLength()>512)throw new InvalidDataException("Too many native film models.");
        // total is shared across the lambda calls, so the 32,768-instance cap applies to all
        // models together. ToArray runs them in order.
        int total=0; scene.Models=modelsJson.EnumerateArray().Select(m=>{
            // Each instance row has 14 numbers: a part index, a colour word, then 12 transform
            // values.
            string id=m.GetProperty("id").GetString()!;var nums=m.GetProperty("instances");int count=nums.GetArrayLength()/14;
            if(string.IsNullOrWhiteSpace(id)||id.Length>120||nums.GetArrayLength()%14!=0||count<1||(total+=count)>32_768)throw new InvalidDataException("Invalid native film model rows.");
            var values=nums.EnumerateArray().Select(v=>v.GetDouble()).ToArray();
            var instances=new RealTownPack.Instance[count];
            for(int i=0;i<count;i++){int o=i*14;bool bad=values.Skip(o).Take(14).Any(v=>!double.IsFinite(v))||values[o]!=(int)values[o]||values[o]<0||values[o]>=pack.Parts.Count||values[o+1]!=(uint)values[o+1];
                // A colour passes if its top byte is 2 or 3, or if it equals exactly 16. Example:
                // 0x02FFFFFF passes with top byte 2.
                if(!bad){uint color=(uint)values[o+1];uint kind=color>>24;bad=kind is not(2 or 3) && color!=16;}
                if(bad||values.Skip(o+2).Take(12).Any(v=>Math.Abs(v)>500))throw new InvalidDataException("Invalid native film resident part.");
                // Values o+2..o+4 fill the first matrix column, and o+11..o+13 become the
                // translation row. A reads relative to this row's offset o.
                instances[i]=new RealTownPack.Instance((int)values[o],(uint)values[o+1],new Matrix4x4(A(2),A(5),A(8),0,A(3),A(6),A(9),0,A(4),A(7),A(10),0,A(11),A(12),A(13),1));float A(int k)=>(float)values[o+k];}
            var model=new NativeCinematicModel(id,instances);
            if(m.TryGetProperty("joints",out var joints)&&joints.ValueKind!=JsonValueKind.Null){
                // Joint data is 8 values per instance: an integral address, two vectors and a
                // scalar, each within ±500.
                var jv=Vec(joints,count*8,500);
                var jointed=new NativeCinematicJoint[count];
                for(int i=0;i<count;i++){int o=i*8;if(jv[o]!=(int)jv[o])throw new InvalidDataException("Invalid cinematic joint address.");
                    jointed[i]=new NativeCinematicJoint((int)jv[o],new Vector3(jv[o+1],jv[o+2],jv[o+3]),new Vector3(jv[o+4],jv[o+5],jv[o+6]),jv[o+7]);}
                model=model with{Joints=jointed};
            }
            // An empty walkingRig array is treated like an absent one. Otherwise it needs exactly
            // 8 values within ±10.
            if(m.TryGetProperty("walkingRig",out var wr)&&wr.ValueKind!=JsonValueKind.Null&&wr.GetArrayLength()>0){var v=Vec(wr,8,10);model=model with{WalkingRig=new RealTownPack.FigureWalkingRig(v[0],v[1],v[2]){MinForward=v[3],MaxForward=v[4],PitchSign=v[5],RestLeftArm=v[6],RestRightArm=v[7]}};}
            // Rewraps the ArgumentException so loaders see only InvalidDataException for a bad
            // model.
            try{NativeCinematicAnimation.Validate(model);}catch(ArgumentException ex){throw new InvalidDataException(ex.Message,ex);}
            return model;}).ToArray();
        // An actor row holds an id, a model index, x, y, z and one more value. A 10-value row adds
        // action, phase, walked and speed. A 14-value row adds an explicit pose and a scale of
        // 0.3–3. Ids must be unique within the list.
        NativeCinematicActor[] Actors(JsonElement e){
            if(e.GetArrayLength()>1024)throw new InvalidDataException("Too many native film actors.");
            var list=e.EnumerateArray().Select(p=>{int n=p.GetArrayLength();if(n is not(6 or 10 or 14))throw new InvalidDataException("Invalid native film actor state.");var v=Vec(p,n,100000);if(v[0]!=(int)v[0]||v[1]!=(int)v[1]||v[1]<0||v[1]>=scene.Models.Length||MathF.Abs(v[2])>5000||MathF.Abs(v[4])>5000||MathF.Abs(v[3])>500||MathF.Abs(v[5])>100||(n==10&&(v[6]!=(int)v[6]||v[6]<0||v[6]>32||MathF.Abs(v[7])>10000||v[9]<0||v[9]>20))||(n==14&&(v[13]<.3f||v[13]>3f||!NativeCinematicAnimation.IsValid(new NativeCinematicAnimation.Pose(v[6],v[7],v[8],v[9],v[10],v[12],v[11])))))throw new InvalidDataException("Invalid native film actor.");var a=new NativeCinematicActor((int)v[0],(int)v[1],new Vector3(v[2],v[3],v[4]),v[5]){Action=n==10?(int)v[6]:0,Phase=n==10?v[7]:0,Walked=n==10?v[8]:0,Speed=n==10?v[9]:0,Scale=n==14?v[13]:1,Explicit=n==14?new NativeCinematicAnimation.Pose(v[6],v[7],v[8],v[9],v[10],v[12],v[11]):null};return a;}).ToArray();
            if(list.Select(a=>a.Id).Distinct().Count()!=list.Length)throw new InvalidDataException("Duplicate native film actor identity.");
            return list;
        }
        var stat=Actors(root.GetProperty("staticActors"));
        scene.StaticActors=stat;
        // The +1 counts both ends of the clip. Example: 10 s at 30 fps needs 301 frames.
        var framesJson=root.GetProperty("frames");var frameCount=(int)MathF.Round(scene.Seconds*scene.Fps)+1;
        if(root.TryGetProperty("hiddenParts",out var hidden)){
            if(hidden.GetArrayLength()>4096)throw new InvalidDataException("Native film part mask exceeds its bound.");
            // Each mask entry is an integral pair. The first value must be in 0–1279 and the
            // second must not be negative.
            scene.HiddenParts=hidden.EnumerateArray().Select(p=>{var v=Vec(p,2,1_000_000);if(v[0]!=(int)v[0]||v[1]!=(int)v[1]||v[0]<0||v[0]>=1280||v[1]<0)throw new InvalidDataException("Invalid native film part mask.");return new NativeCinematicHiddenPart((int)v[0],(int)v[1]);}).ToArray();
        }
        // The 36,001 ceiling equals 600 s at 60 fps plus one.
        if(frameCount<2||frameCount>36001||framesJson.GetArrayLength()!=frameCount)throw new InvalidDataException("Native film camera path is incomplete.");
        // Frame i must carry a time within 0.0011 s of i/Fps, so At can index frames directly.
        scene.Frames=framesJson.EnumerateArray().Select((f,i)=>{float time=F(f,"time",0,scene.Seconds+.001f),anim=F(f,"animation",0,7200);if(MathF.Abs(time-i/(float)scene.Fps)>.0011f)throw new InvalidDataException("Native film clock is not fixed-step.");
            var p=f.GetProperty("pose");NativeTrailerPose pose;Vector3? feet=null;
            // Street frames build their pose from the feet position's x and z plus yaw, pitch,
            // depth and an optional focus point. Orbit frames delegate pose parsing.
            if(scene.Street){var xyz=Vec(p.GetProperty("feet"),3,5000);feet=new Vector3(xyz[0],xyz[1],xyz[2]);pose=new NativeTrailerPose(xyz[0],xyz[2],0,F(p,"yaw",-100,100),F(p,"pitch",-1.5f,1.5f),56,F(p,"depth",0,1),p.TryGetProperty("focusPoint",out var fp)?new Vector2(Vec(fp,2,1)[0],Vec(fp,2,1)[1]):null);}else pose=NativeTrailerTimeline.Pose(p);
            // Ids must also be unique across static and per-frame actors combined. The parts of
            // all actor models together may not exceed 32,768.
            var actors=Actors(f.GetProperty("actors"));var frameActors=scene.StaticActors.Concat(actors).ToArray();if(frameActors.Length>1024||frameActors.Select(a=>a.Id).Distinct().Count()!=frameActors.Length||frameActors.Sum(a=>scene.Models[a.Model].Parts.Length)>32_768)throw new InvalidDataException("Native film frame exceeds actor/part budget.");
            return new NativeFilmFrame(time,anim,pose,feet,frameActors,F(f,"focusBlend",0,1));}).ToArray();
        return scene;
    }
    /// <summary>
    /// Bounds are inclusive. Missing keys fail inside GetProperty, not with this message.
    /// </summary>
    internal static float F(JsonElement e,string key,float low,float high){var v=e.GetProperty(key).GetSingle();if(!float.IsFinite(v)||v<low||v>high)throw new InvalidDataException("Invalid native film value: "+key);return v;}
    /// <summary>
    /// Requires an exact length and finite values no larger than limit in magnitude.
    /// </summary>
    internal static float[] Vec(JsonElement e,int length,float limit){var v=e.EnumerateArray().Select(v=>v.GetSingle()).ToArray();if(v.Length!=length||v.Any(v=>!float.IsFinite(v)||MathF.Abs(v)>limit))throw new InvalidDataException("Invalid native film vector/row.");return v;}
}
