/*
 * Simulates and renders a worm swarm. AlranixFlow hashes each worm's lead point into a 1024-bucket
 * grid and smooths a per-worm steering influence and pulse from nearby worms. AlranixN is a small
 * tanh network that is pretrained at construction, learns online to predict a displacement, and
 * saves and loads its 19 weights. Mantle is the Unity component: Create must run first to build
 * the colony, mesh, material, texture and optional looping audio. Each frame Animate calls Draw,
 * which raycasts the surroundings into the colony's Surfaces, steps the Colony at a fixed 30 Hz
 * and rebuilds the skin mesh.
 */
using System;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace PriveTec{
 /// <summary>
 /// Neighbour pass for the colony. Sample must run before the indexer or Pulse give updated values;
 /// both keep their smoothed state until Reset clears them.
 /// </summary>
 internal sealed class AlranixFlow {
  /// <summary>
  /// cells holds per-bucket list heads stored as worm index plus one, so 0 means empty; next chains
  /// worms that share a bucket.
  /// </summary>
  readonly int[]cells=new int[1024],next;readonly V[]influence;readonly float[]pulse;
  internal int Interactions{get;private set;}
  internal AlranixFlow(int count){next=new int[count];influence=new V[count];pulse=new float[count];}
  internal V this[int i]=>influence[i];
  internal float Pulse(int i)=>pulse[i];
  internal void Reset(){Array.Clear(pulse,0,pulse.Length);Array.Clear(influence,0,influence.Length);}
  /// <summary>
  /// Multiplies the integer cell coordinates by large primes, XORs them and masks to 0..1023.
  /// Different cells can share a bucket, but the distance test in Sample discards worms from the
  /// wrong cell.
  /// </summary>
  static int Key(int x,int y,int z)=>((x*73856093)^(y*19349663)^(z*83492791))&1023;
  internal void Sample(V[]positions,V[]heading,float time,bool reduced,bool[]killed){
   Array.Clear(cells,0,cells.Length);Interactions=0;
   // Reads each worm's point at positions[n*10] and links it into its bucket. Cells are 1/.625 =
   // 1.6 units wide, and killed worms are never inserted.
   for(int n=0;n<next.Length;++n)if(!killed[n]){var p=positions[n*10];int k=Key((int)Mathf.Floor(p.x*.625f),(int)Mathf.Floor(p.y*.625f),(int)Mathf.Floor(p.z*.625f));next[n]=cells[k];cells[k]=n+1;}
   for(int n=0;n<next.Length;++n)if(!killed[n]){
    // The -.5 shift makes the 2x2x2 block starting at (bx,by,bz) span half a cell, 0.8 units,
    // either side of p. That matches the neighbour radius sqrt(.64).
    var p=positions[n*10];int bx=(int)Mathf.Floor(p.x*.625f-.5f),by=(int)Mathf.Floor(p.y*.625f-.5f),bz=(int)Mathf.Floor(p.z*.625f-.5f);
    // Caps the neighbours counted per worm at 12, or 6 when reduced, to bound the cost in dense
    // clumps.
    V pressure=default,attract=default,align=default;float weight=0;int budget=reduced?6:12;
    // Walks each bucket once, even where two cells of the block share it. Skips the worm itself and
    // any neighbour beyond 0.8 units. It also skips coincident points, whose offset has no usable
    // direction.
    for(int d=0;d<8&&budget>0;++d){int k=Key(bx+(d&1),by+((d>>1)&1),bz+(d>>2)),e=0;while(e<d&&Key(bx+(e&1),by+((e>>1)&1),bz+(e>>2))!=k)++e;if(e<d)continue;int a=cells[k];while(a!=0){int b=a-1;a=next[b];if(b==n)continue;var q=positions[b*10]-p;float s=q.Sq;if(s<.64f&&s>=1e-6f){
      // w falls from 1 at zero distance to 0 at 0.8 units. Within 0.34 units a repulsion grows as
      // s shrinks; the .008 keeps it finite, at most q*14.45.
      float w=1-s*1.5625f;if(s<.1156f)pressure-=q*((.1156f-s)/(.008f+s));
      // Neighbours heading the same way count more. With unit headings the factor runs from .24
      // for opposite headings to 1 for equal ones.
      float neighbourWeight=w*(.62f+.38f*V.Dot(heading[n],heading[b]));align+=heading[b]*neighbourWeight;attract+=q*neighbourWeight;weight+=neighbourWeight;++Interactions;
      // Breaks only the bucket walk; the outer loop then stops through its budget>0 test.
      if(--budget==0)break;
     }}}
    // Dividing by at least 1 keeps a worm with little neighbour weight from having its alignment
    // and attraction scaled up.
    float reciprocal=1/Mathf.Max(1,weight);
    // Subtracting the worm's own heading times weight turns the sum into the average heading
    // difference. Repulsion is capped at length 1.1 so tight packs cannot overpower the other
    // terms.
    V desired=(align-heading[n]*weight)*(.84f*reciprocal)+attract*(1.32f*reciprocal)+pressure.Limit(1.1f);
    float phase=Mathf.Sin(p.z*1.68f+time*2.13f+p.y*.73f),phase2=Mathf.Cos(p.x*1.68f-time*1.64f+p.y*.73f);
    V wave=new V(phase,Mathf.Sin((p.x+p.z)*2.01f-time*1.44f),phase2);
    // Exponential smoothing: influence moves 32% and pulse 19% of the way to its target each call.
    influence[n]+=(desired+wave*.72f-influence[n])*.32f;pulse[n]+=(Mathf.Min(1,.13f*weight)+.32f*(phase-phase2)-pulse[n])*.19f;
   }
  }
 }

 /// <summary>
 /// Weights 0-11 are three encoder units of four: lateral, radial and distance weights plus a bias.
 /// Weights 12-15 are the decoder weights and bias, and 16-18 are each unit's history weight.
 /// </summary>
 internal sealed class AlranixN {
  internal int Samples{get;private set;}
  readonly double[]weights=new double[19];
  internal AlranixN(){
   // The fixed seed gives every instance the same starting weights.
   var random=new System.Random(361);for(int i=0;i<weights.Length;++i)weights[i]=random.NextDouble()-.5;
   // Pretrains on 1400 random inputs toward .54 times the normalized lateral input, so an
   // untrained model already leans with lateral offset.
   for(int i=0;i<1400;++i){var x=new Observation(random.NextDouble()*8-4,random.NextDouble()*8-4,random.NextDouble()*3.55,random.NextDouble()*4-2);Train(x,.54*x.Lateral,.035);}
  }
  internal readonly struct Observation{
   internal readonly double Lateral,Radial,Distance,History;
   /// <summary>
   /// Each input is divided by its expected range and clamped to [-1,1]; for example a distance of
   /// 7.1 becomes 1.
   /// </summary>
   internal Observation(double lateral,double radial,double distance,double history){Lateral=Bound(lateral/4);Radial=Bound(radial/4);Distance=Bound(distance/3.55);History=Bound(history/2);}
  }
  internal readonly struct Message{internal readonly double A,B,C;internal Message(double a,double b,double c){A=a;B=b;C=c;}}
  static double Bound(double x)=>Math.Max(-1,Math.Min(1,x));
  /// <summary>
  /// i/4 selects history weight 16, 17 or 18 for unit 0, 4 or 8.
  /// </summary>
  double EncodeUnit(Observation x,int i)=>Math.Tanh(weights[i]*x.Lateral+weights[i+1]*x.Radial+weights[i+2]*x.Distance+weights[i+3]+weights[16+i/4]*x.History);
  internal Message Encode(Observation x)=>new Message(EncodeUnit(x,0),EncodeUnit(x,4),EncodeUnit(x,8));
  double Decode(Message m)=>weights[12]*m.A+weights[13]*m.B+weights[14]*m.C+weights[15];
  /// <summary>
  /// Clamping before scaling limits predictions to [-1.35,1.35].
  /// </summary>
  internal float Predict(Observation x)=>(float)(1.35*Bound(Decode(Encode(x))));
  /// <summary>
  /// Rejects NaN and magnitudes above 6. A displacement of .675 trains toward .5, and anything
  /// beyond 1.35 trains toward the clamp value of ±1. Samples stops at int.MaxValue.
  /// </summary>
  internal void Learn(Observation x,double displacement){if(double.IsNaN(displacement)||Math.Abs(displacement)>6)return;Train(x,Bound(displacement/1.35),.105);if(Samples<int.MaxValue)++Samples;}
  void Train(Observation x,double target,double rate){
   // delta is the learning rate times the decoder error; one gradient step on squared error
   // follows.
   var m=Encode(x);double delta=rate*(target-Decode(m));
   UpdateUnit(x,0,12,m.A,delta);UpdateUnit(x,4,13,m.B,delta);UpdateUnit(x,8,14,m.C,delta);weights[15]+=delta;
   // Clamps every weight to [-4,4] after each step to stop divergence.
   for(int i=0;i<weights.Length;++i)weights[i]=Math.Max(-4,Math.Min(4,weights[i]));
  }
  void UpdateUnit(Observation x,int i,int j,double value,double delta){
   // 1-value² is the tanh derivative. weights[j] is read before it is updated, so the encoder step
   // uses the pre-step decoder weight.
   double grad=delta*weights[j]*(1-value*value);weights[i]+=grad*x.Lateral;weights[i+1]+=grad*x.Radial;weights[i+2]+=grad*x.Distance;weights[i+3]+=grad;weights[16+i/4]+=grad*x.History;weights[j]+=delta*value;
  }
  /// <summary>
  /// The file is 4+4+19*8 = 160 bytes. It is written to a .tmp file first and then swapped or moved
  /// in, so the target changes only after a complete write.
  /// </summary>
  internal void Save(string path){const int magic=1162761985;var tmp=path+".tmp";using(var w=new BinaryWriter(File.Create(tmp))){w.Write(magic);w.Write(Samples);foreach(var v in weights)w.Write(v);}if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
  /// <summary>
  /// A missing file leaves the weights unchanged. All values are checked before copying, so a file
  /// that throws leaves the current model intact.
  /// </summary>
  internal void Load(string path){if(!File.Exists(path))return;using(var r=new BinaryReader(File.OpenRead(path))){if(r.BaseStream.Length!=160||r.ReadInt32()!=1162761985)throw new InvalidDataException("Unsupported Alranix-N model");int n=r.ReadInt32();if(n<0)throw new InvalidDataException("Invalid sample count");var loaded=new double[weights.Length];for(int i=0;i<loaded.Length;++i){loaded[i]=r.ReadDouble();if(double.IsNaN(loaded[i])||Math.Abs(loaded[i])>8)throw new InvalidDataException("Invalid model weights");}loaded.CopyTo(weights,0);Samples=n;}}
 }

 internal sealed class Mantle:MonoBehaviour {
  Colony colony;Skin skin;Mesh mesh;MeshRenderer display;Material cuticle;Texture2D skinMap;AudioSource rustle;AudioClip bed;float accumulator,nextDraw,gainScale;bool paused;
  /// <summary>
  /// One slot per cell of the 23x23 square Survey scans with radius 11. tagsX and tagsZ record
  /// which cell last filled each slot, so a slot that now stands for a different cell is probed
  /// again.
  /// </summary>
  int mask,scan,frames,probes;long elapsed,longest;float reportAt;readonly int[]tagsX=new int[Surfaces.Size*Surfaces.Size],tagsZ=new int[Surfaces.Size*Surfaces.Size];readonly bool[]valid=new bool[Surfaces.Size*Surfaces.Size];
  Vector3 lastPosition;bool sleeping;
  bool emission;float flash;
  internal bool Regrouping=>!sleeping&&colony.Regrouping;
  internal static V ToV(Vector3 p)=>new V(p.x,p.y,p.z);
  internal void Create(int count,int seed,float gain){
   mask=LayerMask.GetMask("Default","StaticGrabObject","PhysGrabObjectHinge");
   colony=new Colony(count,seed);skin=new Skin(colony);mesh=new Mesh{name="WORMS"};mesh.MarkDynamic();
   // The layout is position, normal and UV0 as floats, in that order. Skin.Vertices must match it
   // because SetVertexBufferData copies it raw.
   mesh.SetVertexBufferParams(skin.Vertices.Length,new VertexAttributeDescriptor(VertexAttribute.Position,VertexAttributeFormat.Float32,3),new VertexAttributeDescriptor(VertexAttribute.Normal,VertexAttributeFormat.Float32,3),new VertexAttributeDescriptor(VertexAttribute.TexCoord0,VertexAttributeFormat.Float32,2));
   // Bounds are fixed at 11x8x11 around a point 2 up, because UpdateMesh skips bound
   // recalculation.
   mesh.SetIndices(skin.Indices,MeshTopology.Triangles,0,false);mesh.bounds=new Bounds(Vector3.up*2,new Vector3(11f,8f,11f));
   var f=gameObject.AddComponent<MeshFilter>();f.sharedMesh=mesh;display=gameObject.AddComponent<MeshRenderer>();display.shadowCastingMode=ShadowCastingMode.Off;
   var shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse")??Shader.Find("Unlit/Texture");if(!shader)throw new InvalidOperationException("No compatible surface shader found.");
   cuticle=new Material(shader){name="WORMS cuticle"};
   skinMap=new Texture2D(Skin.Atlas,64,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Clamp};
   var pixels=new Color32[16384];
   // Samples Pigment at pixel centres, so u and v stay strictly inside (0,1).
   for(int y=0;y<64;++y)for(int x=0;x<Skin.Atlas;++x){var p=Skin.Pigment((x+.5f)/Skin.Atlas,(y+.5f)/64);pixels[y*Skin.Atlas+x]=new Color(p.x,p.y,p.z,1);}
   // Builds mipmaps, then drops the CPU-side copy, making the texture no longer readable.
   skinMap.SetPixels32(pixels);skinMap.Apply(true,true);cuticle.mainTexture=skinMap;
   if(cuticle.HasProperty("_Glossiness"))cuticle.SetFloat("_Glossiness",.76f);
   emission=cuticle.HasProperty("_EmissionMap")&&cuticle.HasProperty("_EmissionColor");
   if(emission){cuticle.EnableKeyword("_EMISSION");cuticle.SetTexture("_EmissionMap",skinMap);}
   display.sharedMaterial=cuticle;
   if(gain>0){
    rustle=gameObject.AddComponent<AudioSource>();rustle.playOnAwake=false;rustle.loop=true;rustle.spatialBlend=1;
    rustle.dopplerLevel=0;rustle.rolloffMode=AudioRolloffMode.Linear;rustle.minDistance=1.6f;rustle.maxDistance=13;gainScale=gain;rustle.volume=0;
    // Needs a parent transform. It borrows the mixer group of an audio source under the enemy's
    // EnemyParent so the rustle follows the game's volume routing.
    var template=transform.parent.GetComponentInParent<EnemyParent>()?.GetComponentInChildren<AudioSource>(true);
    if(template&&template!=rustle)rustle.outputAudioMixerGroup=template.outputAudioMixerGroup;
    bed=Sound();rustle.clip=bed;rustle.Play();
   }
   // Does a full survey and colony reset before the first mesh build, so the first frame is drawn
   // fully advanced at alpha 1.
   lastPosition=transform.position;Survey(lastPosition,true);sleeping=false;colony.Reset(ToV(lastPosition));UpdateMesh(1);
  }
  static AudioClip Sound(){var samples=SwarmSound.Create();var clip=AudioClip.Create("WORMS slither",samples.Length,1,SwarmSound.Rate,false);clip.SetData(samples,0);return clip;}
  internal void Animate(Mood state,Vector3 direction,byte casualties,float pulse){
   colony.Loss=casualties;
   // Updates while pulse or the previous flash is positive, so one call with pulse 0 returns the
   // colour to white and stops further writes.
   if(pulse>0||flash>0){flash=pulse;if(cuticle.HasProperty("_Color"))cuticle.color=Color.white+new Color(2.6f,1.7f,.9f,0)*flash;}
   if(!Plugin.Instance.Monitor.Value){Draw(state,direction);return;}
   var start=Stopwatch.GetTimestamp();Draw(state,direction);long step=Stopwatch.GetTimestamp()-start;
   // Paused or sleeping frames are left out of the figures. A reportAt of 0 means the 15-second
   // window has not started.
   if(sleeping||Time.timeScale<=0)return;elapsed+=step;if(step>longest)longest=step;++frames;float now=Time.unscaledTime;if(reportAt==0)reportAt=now+15;
   // Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000, one tick is 0.0001
   // ms.
   if(now<reportAt)return;double scale=1000.0/Stopwatch.Frequency;
   Plugin.Instance.Log($"Colony {GetInstanceID()} ({colony.Count}) over {frames} frames, motion and mesh {(elapsed*scale/frames):F2} ms/frame, peak {(longest*scale):F2} ms, {(probes/(float)frames):F1} surface probes/frame, {colony.Overhead} overhead.");
   reportAt=now+15;elapsed=longest=0;frames=probes=0;
  }
  void Survey(Vector3 center,bool first){
   var g=colony.World;g.Origin=ToV(center);g.X=Mathf.RoundToInt(center.x/Surfaces.Spacing);g.Z=Mathf.RoundToInt(center.z/Surfaces.Spacing);
   // Casts 32 horizontal wall rays from 0.32 above the centre. An entry keeps distance 5, no
   // normal and an infinite top when nothing qualifies.
   for(int i=0;i<32;++i){
    var d=g.Rays[i];var ray=new Vector3(d.x,0,d.z);g.Tops[i]=float.PositiveInfinity;g.Normals[i]=default;
    ++probes;g.Distances[i]=5;
    // Accepts only near-vertical surfaces, with |normal.y| at most .52.
    if(Physics.Raycast(center+Vector3.up*.32f,ray,out var hit,3.35f,mask,QueryTriggerInteraction.Ignore)&&Mathf.Abs(hit.normal.y)<=.52f){
     // Projects the hit onto the flattened wall normal to get the perpendicular distance. For a
     // unit ray hitting a wall head-on at 2 units the dot is -1, so distance is 2.
     var n=new V(hit.normal.x,0,hit.normal.z).Unit;float distance=-V.Dot(n,d)*hit.distance;
     if(distance>.015f){
      g.Normals[i]=n;g.Distances[i]=distance;
      if(hit.distance<=2.4f){
       var probe=hit.point+ray*.12f+Vector3.up*1.07f;++probes;
       // Probes down from 1.07 up, just past the wall face. An upward-facing hit on the same
       // collider less than 1.33 above the centre records a ledge top.
       if(Physics.Raycast(probe,Vector3.down,out var ledge,1.12f,mask,QueryTriggerInteraction.Ignore)&&ledge.normal.y>.56f&&ledge.collider==hit.collider&&ledge.point.y-center.y<1.33f)g.Tops[i]=ledge.point.y;
      }
     }
    }
   }
   SurveyBanks(center,g);
   const int radius=Surfaces.Reach;
   for(int z=g.Z-radius;z<=g.Z+radius;++z)for(int x=g.X-radius;x<=g.X+radius;++x){
    int c=Surfaces.Index(x,z);
    // Reprobes a cell when this is the first survey, when the slot is new or reassigned, on its
    // turn in the 30-step rotation, or when its stored height is .92 or more from the centre. The
    // negated test also catches NaN.
    if(first||!valid[c]||tagsX[c]!=x||tagsZ[c]!=z||c%30==scan||!(Mathf.Abs(g.Heights[c]-center.y)<.92f)){
     var origin=new Vector3(x*Surfaces.Spacing,center.y+1.4f,z*Surfaces.Spacing);++probes;
     float floor=center.y;
     g.Upper[c]=float.NegativeInfinity;
     if(Physics.Raycast(origin,Vector3.down,out var hit,2.3f,mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>.4f){
      // A hit more than 0.3 above the centre is stored as an overhead surface and the floor keeps
      // the centre height. That height is also used when nothing is hit.
      if(hit.point.y>center.y+.3f)g.Upper[c]=hit.point.y;else floor=hit.point.y;
     }
     valid[c]=true;tagsX[c]=x;tagsZ[c]=z;g.Heights[c]=floor;
    }
   }
   scan=(scan+1)%30;
  }
  void SurveyBanks(Vector3 center,Surfaces g){
   g.Ceiling=float.PositiveInfinity;
   ++probes;
   // A ceiling counts only if it faces down and lies more than 1.6 above the centre within 5
   // units.
   if(Physics.Raycast(center+Vector3.up*.4f,Vector3.up,out var roof,5f,mask,QueryTriggerInteraction.Ignore)&&roof.normal.y<-.94f&&roof.point.y>center.y+1.6f)g.Ceiling=roof.point.y;
   if(!float.IsInfinity(g.Ceiling))for(int i=0;i<8;++i){
    var d=g.Rays[i*4];var probe=center+new Vector3(d.x*1.52f,.45f,d.z*1.52f);
    // Every fourth wall ray, 8 in all, checks 1.52 out whether the same ceiling continues: 1.65 if
    // it does, .38 if not.
    ++probes;g.RoofReach[i]=Physics.Raycast(probe,Vector3.up,out var hit,5f,mask,QueryTriggerInteraction.Ignore)&&hit.normal.y<-.89f&&Mathf.Abs(hit.point.y-g.Ceiling)<.15f?1.65f:.38f;
   }
   int first=g.Bank(-1);
   for(int pass=0;pass<2;++pass){
    // Banks[pass] is set to -1 first, so any pass that is skipped reports no bank.
    int index=pass==0?first:g.Bank(first);g.Banks[pass]=-1;if(index<0)continue;
    var n=g.Normals[index];var outward=new Vector3(-n.x,0,-n.z);float wall=g.Distances[index];
    // Checks the wall at 1.55 up, or 0.2 below a lower ceiling; with no ceiling Min yields 1.55.
    float uniform=Mathf.Min(1.55f,g.Ceiling-center.y-.2f);if(!WallAt(center+Vector3.up*uniform,outward,wall))continue;
    var tangent=new Vector3(-n.z,0,n.x);var at=center+Vector3.up*uniform;
    // Checks 1.24 along the wall each side: 1.64 if the wall continues there, .52 if not.
    g.Positive[pass]=WallAt(at+tangent*1.24f,outward,wall)?1.64f:.52f;
    g.Negative[pass]=WallAt(at-tangent*1.24f,outward,wall)?1.64f:.52f;
    g.Banks[pass]=index;g.Rises[pass]=center.y+uniform;
    if(float.IsInfinity(g.Ceiling))continue;
    var top=center+Vector3.up*(g.Ceiling-center.y-.16f);
    if(!WallAt(top,outward,wall))continue;
    // A side span that does not continue near the ceiling is cut to .63.
    if(g.Positive[pass]>1&&!WallAt(top+tangent*1.24f,outward,wall))g.Positive[pass]=.63f;
    if(g.Negative[pass]>1&&!WallAt(top-tangent*1.24f,outward,wall))g.Negative[pass]=.63f;
    ++probes;
    // A downward-facing hit just inside the wall face, matching the ceiling, means the wall meets
    // the roof, so the rise reaches the ceiling.
    if(Physics.Raycast(top+outward*Mathf.Max(0,wall-.24f),Vector3.up,out var lip,.26f,mask,QueryTriggerInteraction.Ignore)&&lip.normal.y<-.94f&&Mathf.Abs(lip.point.y-g.Ceiling)<.09f)g.Rises[pass]=g.Ceiling;
   }
  }
  bool WallAt(Vector3 origin,Vector3 direction,float distance){
   ++probes;
   // The wall must lie within 0.16 of the expected distance and face back along the ray, within
   // about 23 degrees.
   return Physics.Raycast(origin,direction,out var hit,distance+.16f,mask,QueryTriggerInteraction.Ignore)&&Mathf.Abs(hit.distance-distance)<.16f&&Vector3.Dot(direction,hit.normal)<-.92f;
  }
  void Draw(Mood state,Vector3 direction){
   var camera=GameDirector.instance?.MainCamera;var point=transform.position;
   float distance=camera?(point-camera.transform.position).sqrMagnitude:0;
   if(rustle){
    // Audio runs before the distance check, so a sleeping colony still sounds. While time is
    // paused, nothing else updates.
    if(Time.timeScale<=0){if(!paused)rustle.Pause();paused=true;return;}
    if(paused){rustle.UnPause();paused=false;}
    float speed=Mathf.Clamp01(colony.Speed/3);float target=state==Mood.Rush?.94f:.31f+.48f*speed;
    rustle.volume=Mathf.MoveTowards(rustle.volume,gainScale*target,Time.deltaTime*2.1f);rustle.pitch=Mathf.MoveTowards(rustle.pitch,.91f+.22f*speed,Time.deltaTime*.68f);
   }
   // Beyond 32 units, squared distance 1024, the mesh is hidden and the colony sleeps.
   if(distance>1024){sleeping=true;display.enabled=false;return;}
   // Reduced neighbour work starts beyond 12 units. Capping the accumulator at 0.1 allows at most
   // 3 steps per frame.
   float time=Time.time;colony.Reduced=distance>144;float frame=Time.deltaTime;accumulator=Mathf.Min(.1f,accumulator+frame);
   if(!sleeping&&time<nextDraw)return;
   // Beyond 17 units updates run about 15 times a second, and beyond 10 units about 30.
   nextDraw=time+(distance>289?.066f:distance>100?.033f:0);display.enabled=true;
   // Waking, or moving more than about 2.24 units since the last step, forces a full survey and a
   // colony reset rather than stepping across the gap.
   if(sleeping||(lastPosition-point).sqrMagnitude>5){Survey(point,true);colony.Reset(ToV(point));sleeping=false;accumulator=0;lastPosition=point;}
   const float tick=1/30f;
   if(accumulator>=tick){
    Survey(point,false);int steps=Mathf.FloorToInt(accumulator/tick);
    // Spreads the substeps along the path travelled. An accumulator of .07 gives 2 steps, at the
    // midpoint and the end, leaving about .0033.
    for(int i=1;i<=steps;++i){colony.Step(ToV(Vector3.Lerp(lastPosition,point,i/(float)steps)),ToV(direction),state);accumulator-=tick;}
    lastPosition=point;
   }
   if(emission)cuticle.SetColor("_EmissionColor",new Color(.088f,.028f,.02f)+new Color(.72f,.09f,.032f)*colony.Tension+new Color(5.8f,2.7f,1.3f)*flash);
   // The leftover fraction of a tick lets the skin interpolate between simulation states.
   UpdateMesh(accumulator/tick);
  }
  void UpdateMesh(float alpha){
   skin.Build(ToV(transform.position),Mathf.Clamp01(alpha));
   mesh.SetVertexBufferData(skin.Vertices,0,0,skin.Vertices.Length,0,MeshUpdateFlags.DontValidateIndices|MeshUpdateFlags.DontRecalculateBounds);
  }
  /// <summary>
  /// Setting sleeping forces a full survey and reset on the next draw after re-enabling.
  /// </summary>
  void OnEnable(){reportAt=0;elapsed=longest=0;frames=probes=0;paused=false;if(rustle){rustle.volume=0;rustle.Play();}sleeping=true;}
  void OnDestroy(){if(rustle)rustle.Stop();if(mesh)Destroy(mesh);if(cuticle)Destroy(cuticle);if(skinMap)Destroy(skinMap);if(bed)Destroy(bed);}
 }
}
