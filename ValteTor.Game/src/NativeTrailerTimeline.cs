/*
 * Turns JSON trailer recipes into camera shots, samples a camera pose from a shot at any moment,
 * and streams rendered frames into an external encoder process. Parsing goes through a size-capped
 * read, then per-field checks that throw InvalidDataException on a missing required value or an
 * out-of-range one. ReadOwn yields interpolated shots and ReadStreet yields one shot carrying a
 * street plan; Sample and StreetFeetHeight handle both kinds. NativeVideoWriter sends surface
 * captures to the encoder's stdin, either directly or through pending captures and a queue drained
 * by a background task, and Dispose must run to deliver the remaining frames and close the
 * encoder.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Threading.Channels;
using ValteTor.Core;
using ValteTor.Render;
namespace ValteTor.Game;
// Native trailer schedule: camera shots read from JSON recipes and sampled over time.
internal static class NativeTrailerTimeline {
    /// <summary>
    /// Copies in 4 KiB chunks and rejects input past 65536 bytes; exactly 64 KiB still passes,
    /// because the check runs before each write.
    /// </summary>
    private static JsonDocument Document(Stream stream){
        using var copy=new MemoryStream();var b=new byte[4096];int n;
        while((n=stream.Read(b,0,b.Length))>0){if(copy.Length+n>65536)throw new InvalidDataException("Trailer data exceeds 64 KiB.");copy.Write(b,0,n);}
        return JsonDocument.Parse(copy.ToArray());
    }
    /// <summary>
    /// A missing key takes the fallback, and the default NaN fails the finite check, so a key
    /// without a fallback is required. For example, "lens": 80 against 15..70 throws.
    /// </summary>
    private static float Number(JsonElement p,string key,float min,float max,float fallback=float.NaN){
        float v=p.TryGetProperty(key,out var x)?x.GetSingle():fallback;
        if(!float.IsFinite(v)||v<min||v>max)throw new InvalidDataException("Invalid trailer value: "+key);
        return v;
    }
    /// <summary>
    /// An absent "motion" means eased; only "linear" or "eased" are accepted.
    /// </summary>
    private static bool Linear(JsonElement root){
        if(!root.TryGetProperty("motion",out var m))return false;var kind=m.GetString();
        if(kind!="linear"&&kind!="eased")throw new InvalidDataException("Unknown camera motion.");return kind=="linear";
    }
    /// <summary>
    /// Every pose field is required except depth (default 0) and focusPoint, which needs exactly
    /// two values, each within 0.05..0.95.
    /// </summary>
    internal static NativeTrailerPose Pose(JsonElement p){
        Vector2? focus=null;
        if(p.TryGetProperty("focusPoint",out var f)){
            var raw=f.EnumerateArray().Select(x=>x.GetSingle()).ToArray();
            if(raw.Length!=2||raw.Any(x=>!float.IsFinite(x)||x<.05f||x>.95f))throw new InvalidDataException("Invalid focus point.");
            focus=new Vector2(raw[0],raw[1]);
        }
        return new NativeTrailerPose(Number(p,"x",-5000,5000),Number(p,"z",-5000,5000),Number(p,"zoom",0,1),
            Number(p,"yaw",-100,100),Number(p,"tilt",-2,2),Number(p,"lens",15,70),Number(p,"depth",0,1,0),focus);
    }
    /// <summary>
    /// Shot ids depend only on position: first "house", last "wide", second "corn", others
    /// "reveal". Two shots give house, wide; a single shot is house because the first test wins.
    /// </summary>
    internal static NativeTrailerShot[] ReadOwn(Stream stream){
        using var doc=Document(stream);var root=doc.RootElement;
        var shots=root.GetProperty("shots");
        if(root.GetProperty("format").GetString()!="funcraft-trailer-v1"||root.GetProperty("seed").GetInt32()!=94071||
            shots.GetArrayLength() is<1 or>8)throw new InvalidDataException("Invalid native trailer recipe.");
        bool linear=Linear(root);int i=0;
        // The captured counter i stays in step with the shots because ToArray enumerates the query
        // once.
        return shots.EnumerateArray().Select(s=>{
            string anchor=s.GetProperty("anchor").GetString()!;
            if(anchor!="house"&&anchor!="farm"&&anchor!="city")
                throw new InvalidDataException("Native trailer requires a presentation bridge for anchor: "+anchor);
            string id=i==0?"house":i==shots.GetArrayLength()-1?"wide":i==1?"corn":"reveal"; i++;
            return new NativeTrailerShot(id,Number(s,"seconds",1,60),Pose(s.GetProperty("from")),Pose(s.GetProperty("to")),
                anchor=="farm",false,float.NaN,float.NaN,linear,null,Number(s,"animationOffset",0,3600,0));
        }).ToArray();
    }
    /// <summary>
    /// Builds one "church" shot whose motion comes from a street plan, not from its From/To poses.
    /// </summary>
    internal static NativeTrailerShot ReadStreet(Stream stream){
        using var doc=Document(stream);var r=doc.RootElement;
        // A point needs three finite values, horizontal coordinates strictly under 1000 in
        // magnitude, and a height within 0..40.
        Vector3 Point(string key){
            var raw=r.GetProperty(key).EnumerateArray().Select(x=>x.GetSingle()).ToArray();
            if(raw.Length!=3||raw.Any(x=>!float.IsFinite(x))||MathF.Abs(raw[0])>=1000||MathF.Abs(raw[2])>=1000||raw[1]<0||raw[1]>40)
                throw new InvalidDataException("Invalid street camera point.");
            return new Vector3(raw[0],raw[1],raw[2]);
        }
        if(r.GetProperty("format").GetString()!="funcraft-church-camera-v1")throw new InvalidDataException("Unknown street camera.");
        // lateTiltSeconds may range up to the shot length, but the next check rejects equality so
        // an approach phase always remains.
        float secs=Number(r,"seconds",4,20),pitch=Number(r,"pitch",-1.2f,1.2f),late=Number(r,"lateTiltSeconds",0,secs,0);
        if(late>=secs)throw new InvalidDataException("Late tilt consumes the entire shot.");
        // approachPitch defaults to the start pitch, so without it a late-tilt shot holds its
        // pitch until the late tilt begins.
        var plan=new NativeStreetPlan(Point("feet"),Point("endFeet"),Number(r,"yaw",-100,100),Number(r,"endYaw",-100,100),pitch,
            Number(r,"endPitch",-1.2f,1.2f),Number(r,"riseAt",0,.6f,.28f),late,Number(r,"approachPitch",-1.2f,1.2f,pitch),Linear(r));
        // Both poses are the same placeholder; for street shots Sample takes only Lens (56) from
        // it.
        var pose=new NativeTrailerPose(plan.Feet.X,plan.Feet.Z,0,plan.Yaw,pitch,56,0,null);
        return new NativeTrailerShot("church",secs,pose,pose,false,true,float.NaN,float.NaN,plan.Linear,plan,
            Number(r,"animationOffset",0,3600,0));
    }
    /// <summary>
    /// Smootherstep on clamped t, flat at both ends: 0.25 gives about 0.104, 0.5 gives 0.5.
    /// </summary>
    internal static float Ease(float t){t=Math.Clamp(t,0,1);return t*t*t*(t*(t*6-15)+10);}
    /// <summary>
    /// Null maps to the centre and Y is flipped, so (0.3, 0.2) becomes (0.3, 0.8).
    /// </summary>
    internal static Vector2 DepthUv(Vector2? point)=>new((point ?? new Vector2(.5f,.5f)).X,1-(point ?? new Vector2(.5f,.5f)).Y);
    internal static NativeTrailerPose Sample(NativeTrailerShot shot,float seconds){
        // Times past the shot end clamp to 1 and hold the final pose.
        float at=Math.Clamp(seconds/shot.Seconds,0,1),eased=shot.Linear?at:Ease(at);
        static float L(float a,float b,float amount)=>a+(b-a)*amount;
        if(shot.Street is {} street){
            // The rise waits until RiseAt and then spans the rest of the shot: with RiseAt 0.28,
            // at 0.64 gives 0.36/0.72 = 0.5. RiseAt is capped at 0.6, so the divisor is at least
            // 0.4.
            float riseDenominator=1-street.RiseAt,rise=Math.Clamp((at-street.RiseAt)/riseDenominator,0,1);
            if(!street.Linear)rise=Ease(rise);
            // With a 10 s shot and 2 s late tilt, pitch eases from Pitch to ApproachPitch over the
            // first 8 s, then from ApproachPitch to EndPitch (9 s gives lateAt 0.5). Without a
            // late tilt, pitch follows the rise curve.
            bool firstPitch=street.LateTilt>0&&seconds<shot.Seconds-street.LateTilt;
            float lateAt=street.LateTilt<=0?0:Math.Clamp((seconds-shot.Seconds+street.LateTilt)/street.LateTilt,0,1),pitch=firstPitch?L(street.Pitch,street.ApproachPitch,Ease(seconds/(shot.Seconds-street.LateTilt))):street.LateTilt>0?L(street.ApproachPitch,street.EndPitch,Ease(lateAt)):L(street.Pitch,street.EndPitch,rise),
                x=L(street.Feet.X,street.EndFeet.X,eased),z=L(street.Feet.Z,street.EndFeet.Z,eased),yaw=L(street.Yaw,street.EndYaw,eased);
            // Street yaw is a plain lerp without wrapping; zoom and depth are zero and there is no
            // focus point.
            return new NativeTrailerPose(x,z,0,yaw,pitch,shot.From.Lens,0,null);
        }
        var a=shot.From;var b=shot.To;
        // Focus stays null only when neither end has one; a missing end counts as the centre.
        var focus=a.FocusPoint is null&&b.FocusPoint is null?(Vector2?)null:Vector2.Lerp(a.FocusPoint??new Vector2(.5f),b.FocusPoint??new Vector2(.5f),eased);
        // Yaw takes the short way round: from 0 to 5 rad the wrapped difference is 5−2π ≈ −1.28,
        // so the camera turns about −1.28 rad.
        return new NativeTrailerPose(L(a.X,b.X,eased),L(a.Z,b.Z,eased),L(a.Zoom,b.Zoom,eased),a.Yaw+MathF.Atan2(MathF.Sin(b.Yaw-a.Yaw),MathF.Cos(b.Yaw-a.Yaw))*eased,
            L(a.Tilt,b.Tilt,eased),L(a.Lens,b.Lens,eased),L(a.Depth,b.Depth,eased),focus);
    }
    /// <summary>
    /// Applies Sample's rise curve to feet height, so height changes in step with a no-late-tilt
    /// pitch; throws for shots without a plan.
    /// </summary>
    internal static float StreetFeetHeight(NativeTrailerShot shot,float seconds){
        var street=shot.Street??throw new ArgumentException("Not a street shot.");
        float at=Math.Clamp((seconds/shot.Seconds-street.RiseAt)/(1-street.RiseAt),0,1);
        if(!street.Linear)at=Ease(at);return street.Feet.Y+(street.EndFeet.Y-street.Feet.Y)*at;
    }
}
// Owns the video encoder's stdin/stderr. In pipelined mode complete frames
// first enter a bounded queue of two and a dedicated consumer task writes them
// to stdin, so the capturing thread blocks only when the encoder falls behind.
// Every frame is written exactly as enqueued before the encoder is closed.
internal sealed class NativeVideoWriter:IDisposable{
    private readonly Process _encoder;
    private readonly Channel<byte[]>? _queue;
    private readonly Task _writer;
    private readonly Task<string> _errors;
    private readonly OffscreenSurface _surface;
    private readonly bool _pipelined;
    /// <summary>
    /// One frame at four bytes per pixel; checked makes an oversized surface throw instead of
    /// wrapping.
    /// </summary>
    private readonly int _bytes;
    private bool _disposed;
    public int Frames{get;private set;}
    public double CaptureMilliseconds{get;private set;}
    public double BackpressureMilliseconds{get;private set;}
    public long GpuReadbackBytes=>_pipelined?_surface.CaptureRingBytes:_bytes;
    public NativeVideoWriter(Process encoder,OffscreenSurface surface,bool pipelined){
        _encoder=encoder;_surface=surface;_pipelined=pipelined;_bytes=checked(surface.Width*surface.Height*4);
        // Stderr is drained from the start, so its text is ready for the failure message in
        // Dispose.
        _errors=encoder.StandardError.ReadToEndAsync();
        if(pipelined){
            // A capacity of two in Wait mode makes PublishOldest block while two frames await the
            // encoder.
            _queue=Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2){SingleReader=true,SingleWriter=true,
                FullMode=BoundedChannelFullMode.Wait});
            // A write failure completes the channel with that error so later enqueues fail instead
            // of waiting, and the rethrow surfaces it in Dispose.
            _writer=Task.Run(async()=>{
                try{
                    // Rented arrays can be longer than a frame, so only _bytes are written; each
                    // buffer returns to the pool even after a failed write.
                    await foreach(var buffer in _queue.Reader.ReadAllAsync())
                        try{await _encoder.StandardInput.BaseStream.WriteAsync(buffer.AsMemory(0,_bytes));}
                        finally{ArrayPool<byte>.Shared.Return(buffer);}
                }catch(Exception error){_queue.Writer.TryComplete(error);throw;}
                finally{
                    while(_queue.Reader.TryRead(out var stale))
                        ArrayPool<byte>.Shared.Return(stale);
                }
            });
        }
    }
    public void Capture(){
        var start=Stopwatch.GetTimestamp();
        // In direct mode, readback and write run synchronously, and time spent in the stdin write
        // counts as backpressure.
        if(!_pipelined){
            var pixels=_surface.Capture();CaptureMilliseconds+=Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            start=Stopwatch.GetTimestamp();_encoder.StandardInput.BaseStream.Write(pixels,0,_bytes);
            BackpressureMilliseconds+=Stopwatch.GetElapsedTime(start).TotalMilliseconds;Frames++;return;
        }
        _surface.QueueCapture();
        // With two captures pending, the oldest one is read back and queued
        // for the encoder.
        if(_surface.PendingCaptures==2)PublishOldest();
        // Frames counts captures taken, including ones not yet handed to the encoder.
        CaptureMilliseconds+=Stopwatch.GetElapsedTime(start).TotalMilliseconds;Frames++;
    }
    private void PublishOldest(){
        var buffer=ArrayPool<byte>.Shared.Rent(_bytes);
        try{
            _surface.ReadQueuedCapture(buffer);
            var start=Stopwatch.GetTimestamp();_queue!.Writer.WriteAsync(buffer).AsTask().GetAwaiter().GetResult();
            // Clearing buffer hands ownership to the writer task, so finally returns it only if
            // readback or enqueue threw.
            BackpressureMilliseconds+=Stopwatch.GetElapsedTime(start).TotalMilliseconds;buffer=null!;
        }finally{if(buffer is not null)ArrayPool<byte>.Shared.Return(buffer);}
    }
    /// <summary>
    /// Must run before the queue is completed, or pending captures never reach the encoder.
    /// </summary>
    public void Flush(){while(_surface.PendingCaptures>0)PublishOldest();}
    public void Dispose(){
        // A second call returns at once.
        if(_disposed)return;_disposed=true;
        try{
            // Flushing, completing the queue and awaiting the writer, in that order, gets every
            // frame into stdin and surfaces writer errors before stdin closes.
            if(_pipelined){Flush();_queue!.Writer.TryComplete();_writer.GetAwaiter().GetResult();}
            // Closing stdin signals end of input to the encoder.
            _encoder.StandardInput.Close();
            if(!_encoder.WaitForExit(30_000))throw new TimeoutException("The owned video encoder did not finish.");
            if(_encoder.ExitCode!=0)throw new IOException("Video encoding failed: "+
                    _errors.GetAwaiter().GetResult());
        }finally{
            // Runs on every outcome: a still-running encoder is killed with its child processes
            // and the process is released.
            _queue?.Writer.TryComplete();
            if(!_encoder.HasExited)_encoder.Kill(entireProcessTree:true);
            _encoder.Dispose();
        }
    }
}
