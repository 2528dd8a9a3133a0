/*
 * Decides, for one player's avatar, when to show star eyes for valuable scrap, heart eyes for
 * Lamy, and a gradual eye-only gaze toward a nearby player's chest. Round and ship state lives in
 * per-player rule objects kept in a static ledger keyed by player slot. That ledger survives
 * avatar rebuilds and is wiped when the round manager instance changes. Each context calls Tick
 * and then Evaluate every frame. Evaluate throttles its world scans and feeds the rule object. The
 * expression properties and the static Gaze helper then read back the results.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Unity.Netcode;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
namespace TorteRo;

internal sealed class TelvaVioLootLamyContext{
readonly bool isLamy;
readonly PlayerControllerB player;
readonly Transform model;
TelvaVioLootLamyRules rules;
/// <summary>
/// nextScan limits the scan work in Evaluate to every 0.1 s per context. nearPlayer and ladderHeart
/// hold the latest heart results between scans.
/// </summary>
float nextScan;PlayerControllerB nearPlayer;bool ladderHeart;
/// <summary>
/// Preallocated hit buffer that is reused by every line-of-sight check this context makes.
/// </summary>
readonly RaycastHit[] hits=new RaycastHit[24];
/// <summary>
/// The settings stay null until Configure runs, and the code dereferences them with !. Configure
/// must therefore run before any Tick, Evaluate or property read.
/// </summary>
internal static ConfigEntry<bool>? StarsEnabled,HeartsEnabled,LadderHearts,ChestGaze;
internal static ConfigEntry<string>? HeartSuits;
internal static ConfigEntry<int>? LootValue,PileCount,PileValue;
internal static ConfigEntry<float>? Duration,NearRange,GazeDelay,GazeRamp,PileRadius,LadderRange;
internal static void Configure(ConfigFile config){
StarsEnabled=config.Bind("Loot expressions","StarEyes",true,"Star eyes for newly discovered valuable scrap, first pickup, and a qualifying visible ship pile on entry.");
HeartsEnabled=config.Bind("Lamy expressions","HeartEyes",true,"Heart eyes beside configured suits or below another climber on the same ladder.");
LadderHearts=config.Bind("Lamy expressions","LadderHeartEyes",true);
ChestGaze=config.Bind("Lamy expressions","GradualChestGaze",true,"Allow only Lamy's eyes to drift toward the nearby target's authored breast bones, with humanoid chest fallback.");
HeartSuits=config.Bind("Lamy expressions","HeartSuitNames","Elizabeth Rose Bloodflame;Raora Panthera;Fuwawa Abyssgard;Mori Calliope;Shiori Novella;Nerissa Ravencroft;Kronii;Botan",
"Semicolon-separated case-insensitive suit-name fragments. Spaces and punctuation are ignored. Empty list disables proximity hearts; ladder hearts remain independent.");
// The threshold is exclusive, so a 100-value item does not count with the default of 100.
LootValue=config.Bind("Loot expressions","HighValueLootThreshold",100,new ConfigDescription("Value must be strictly greater than this threshold.",new AcceptableValueRange<int>(0,10000)));
PileCount=config.Bind("Loot expressions","ShipPileMinimumItems",6,new ConfigDescription("Minimum dropped scrap items in a ship pile.",new AcceptableValueRange<int>(2,100)));
PileValue=config.Bind("Loot expressions","ShipPileMinimumValue",500,new ConfigDescription("Minimum total value of that pile.",new AcceptableValueRange<int>(0,100000)));
Duration=config.Bind("Loot expressions","StarSeconds",3.5f,new ConfigDescription("Ship reaction ends this many seconds after entry, at most once per round.",new AcceptableValueRange<float>(1f,8f)));
NearRange=config.Bind("Lamy expressions","HeartProximityMeters",1.25f,new ConfigDescription("Very-close player distance; requires front view and a clear line of sight.",new AcceptableValueRange<float>(.3f,3f)));
GazeDelay=config.Bind("Lamy expressions","ChestGazeDelaySeconds",2f,new ConfigDescription("Continuous time beside the same target before gaze starts.",new AcceptableValueRange<float>(0f,10f)));
GazeRamp=config.Bind("Lamy expressions","ChestGazeRampSeconds",1.5f,new ConfigDescription("Exponential eye-only drift time constant.",new AcceptableValueRange<float>(.1f,5f)));
PileRadius=config.Bind("Loot expressions","ShipPileRadiusMeters",2f,new ConfigDescription("Scrap must cluster within this radius of a pile item.",new AcceptableValueRange<float>(.25f,5f)));
LadderRange=config.Bind("Lamy expressions","LadderAboveMeters",2.5f,new ConfigDescription("Maximum distance above Lamy on the same ladder.",new AcceptableValueRange<float>(.5f,5f)));}
/// <summary>
/// Owner records the client that owned the slot when the entry was made. A slot later owned by a
/// different client gets a fresh entry instead of inheriting its round state.
/// </summary>
sealed class Entry{internal ulong Owner;internal PlayerControllerB? Player;internal TelvaVioLootLamyRules Rules=new();}
static readonly Dictionary<ulong,Entry> ledger=new();
static StartOfRound? scene;
/// <summary>
/// phaseSeeded stops the first Tick after a reset from mistaking the initial phase for a
/// transition.
/// </summary>
static bool phaseSeeded,inShipPhase;
/// <summary>
/// Shared per-frame housekeeping, so calling it several times in a frame is harmless. A new or
/// missing round manager clears all state. A switch from ship phase to not ship phase starts a new
/// round for every entry. Every entry whose owner still matches then gets its ship-entry timer
/// advanced, with the pile flag passed as false.
/// </summary>
internal static void Tick(){
StartOfRound? current=StartOfRound.Instance;
if(scene!=current){Clear();scene=current;}
if(!current)return;
bool ship=current.inShipPhase;
// e.Player may have been destroyed, in which case the new round is seeded as outside the hangar.
if(phaseSeeded&&inShipPhase&&!ship)foreach(Entry e in ledger.Values)e.Rules.NewRound(e.Player&&e.Player!.isInHangarShipRoom);
inShipPhase=ship;phaseSeeded=true;
foreach(Entry e in ledger.Values)if(e.Player&&e.Player!.OwnerClientId==e.Owner)e.Rules.Ship(e.Player.isInHangarShipRoom,false,Time.unscaledTime,Duration!.Value);}
internal TelvaVioLootLamyContext(PlayerControllerB? p,Transform avatar,bool lamy){isLamy=lamy;Tick();player=p!;model=avatar;
// A new entry is made when the slot is empty or owned by another client. It is seeded with whether
// the player is already inside the ship.
Entry? e;if(!ledger.TryGetValue(p!.playerClientId,out e)||e.Owner!=p.OwnerClientId){e=new Entry{Owner=p.OwnerClientId,Player=p};e.Rules.SeedShip(p.isInHangarShipRoom);ledger[p.playerClientId]=e;}
rules=e.Rules;}
internal static GrabbableObject[] items=new GrabbableObject[0];
static InteractTrigger[] ladders=new InteractTrigger[0];
/// <summary>
/// The object and ladder caches refresh at most once per second, shared across all contexts,
/// because the scene-wide search is costly.
/// </summary>
internal static void ScanObjects(float now){if(now<nextObjects)return;nextObjects=now+1f;items=Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);ladders=Object.FindObjectsByType<InteractTrigger>(FindObjectsSortMode.None).Where(t=>t&&t.isLadder).ToArray();}
/// <summary>
/// Counts only loose scrap with a positive value: not held, pocketed or carried by an enemy.
/// </summary>
static bool Scrap(GrabbableObject? item)=>item&&item.isActiveAndEnabled&&item.itemProperties&&item.itemProperties.isScrap&&item.scrapValue>0&&!item.isHeld&&!item.isPocketed&&!item.isHeldByEnemy;
internal void Pickup(GrabbableObject? item,float now){if(item&&item.itemProperties&&item.itemProperties.isScrap&&StarsEnabled!.Value)rules.NoticeLoot(item.GetInstanceID(),item.scrapValue,LootValue!.Value,now,Duration!.Value);}
bool Visible(Vector3 point,Transform root,float range){
// Without an eye transform, a point 1.6 m above the player's root stands in as the eye.
Vector3 eye=player.playerEye?player.playerEye.position:player.transform.position+Vector3.up*1.6f;
return TelvaVioAttentionSelection.InView(eye,player.transform.forward,point,range)&&TelvaVioAttentionSelection.Visible(eye,point,scene?scene.collidersAndRoomMaskAndDefault:-5,player.transform,model,root,hits);}
/// <summary>
/// Returns an empty name when the round manager, its unlockable list or the suit index is unusable.
/// </summary>
static string Suit(PlayerControllerB p){StartOfRound? s=StartOfRound.Instance;List<UnlockableItem>? u=s?s.unlockablesList?.unlockables:null;if(u is null||p.currentSuitID<0||p.currentSuitID>=u.Count)return"";return u[p.currentSuitID].unlockableName;}
sealed class Rig{internal GameObject? Model;internal Transform[] Breasts;internal Transform? Chest;internal TelvaVioChestGazeTarget? Authored;internal int Suit;}
/// <summary>
/// Fallback order: the authored point, then the average of the breast bones that are still alive,
/// then the chest bone, then 1.3 m above the target's root.
/// </summary>
internal static Vector3 ChestPoint(PlayerControllerB target){Rig rig=TargetRig(target);if(rig.Authored)return rig.Authored.Point;Vector3 p=Vector3.zero;int c=0;foreach(Transform b in rig.Breasts){if(!b)continue;p+=b.position;c++;}if(c<=0)return rig.Chest?rig.Chest.position:target.transform.position+Vector3.up*1.3f;return p/c;}
static readonly Dictionary<int,Rig> rigs=new();static readonly FieldInfo? sourceField=AccessTools.Field(typeof(BodyReplacementBase),"replacementModel");
static Rig TargetRig(PlayerControllerB p){
// A cached rig is reused only while the replacement model and suit are unchanged. A model whose
// chest was never found is rebuilt on every call, so bones that appear later get picked up.
BodyReplacementBase? r=p.GetComponent<BodyReplacementBase>();GameObject? m=r&&sourceField!=null?sourceField.GetValue(r)as GameObject:null;int id=p.GetInstanceID();Rig cached;if(rigs.TryGetValue(id,out cached)&&cached.Model==m&&cached.Suit==p.currentSuitID&&(!cached.Model||cached.Chest))return cached;
Rig built=new Rig{Model=m,Suit=p.currentSuitID,Breasts=new Transform[0]};
if(m){
built.Authored=m.GetComponent<TelvaVioChestGazeTarget>();
if(built.Authored){built.Chest=built.Authored.chest;built.Breasts=built.Authored.breasts;}
else{
// The match is by type name, through reflection, so a chest-target component from another assembly
// is still found.
MonoBehaviour? authored=m.GetComponentsInChildren<MonoBehaviour>(true).FirstOrDefault(c=>c&&c.GetType().Name.EndsWith("ChestGazeTarget",System.StringComparison.Ordinal));
if(authored){object? breasts=TelvaVioRuntimeMembers.Read(authored,"breasts");if(breasts is Transform[] nested)built.Breasts=nested.Where(t=>t).ToArray();}
Transform[] bones=m.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(s=>s.bones).Where(b=>b).Distinct().ToArray();
// Name matching keeps at most the two shortest matching bone names. Because && binds tighter than
// ||, the "upper" exclusion applies only to the last fragment.
if(built.Breasts.Length==0)built.Breasts=bones.Where(b=>{string n=b.name.ToLowerInvariant();return n.Contains("breast")||n.Contains("bust")||n.Contains("boob")||n.Contains("胸")&&!n.Contains("upper");}).OrderBy(b=>b.name.Length).Take(2).ToArray();
Animator? a=m.GetComponentInChildren<Animator>();Transform? chest=a&&a.isHuman?a.GetBoneTransform(HumanBodyBones.UpperChest)??a.GetBoneTransform(HumanBodyBones.Chest):null;
// Falls back to two fixed spine bone names when the model has no humanoid avatar.
if(!chest)chest=bones.FirstOrDefault(b=>b.name=="spine_04.x"||b.name=="DEF-spine.003");
built.Chest=chest;}}
// Without any chest from the replacement model, including an authored target with no chest, the
// vanilla body animator's chest is used.
if(!built.Chest&&p.playerBodyAnimator&&p.playerBodyAnimator.isHuman)built.Chest=p.playerBodyAnimator.GetBoneTransform(HumanBodyBones.UpperChest)??p.playerBodyAnimator.GetBoneTransform(HumanBodyBones.Chest);
rigs[id]=built;return built;}
static InteractTrigger? LadderOf(PlayerControllerB p){
// A ladder the player is animating with wins. Otherwise the closest cached ladder is chosen whose
// height span, widened by 0.5 m each way, contains the player, and whose horizontal distance is
// under 0.75 m (0.5625 squared).
if(!p.isClimbingLadder)return null;InteractTrigger? animated=p.currentTriggerInAnimationWith;if(animated&&animated.isLadder)return animated;InteractTrigger? best=null;float near=.5625f;
foreach(InteractTrigger t in ladders){if(!t||!t.ladderHorizontalPosition||!t.bottomOfLadderPosition||!t.topOfLadderPosition)continue;float height=p.transform.position.y;if(height<Mathf.Min(t.bottomOfLadderPosition.position.y,t.topOfLadderPosition.position.y)-.5f||height>Mathf.Max(t.bottomOfLadderPosition.position.y,t.topOfLadderPosition.position.y)+.5f)continue;float d=Vector3.ProjectOnPlane(p.transform.position-t.ladderHorizontalPosition.position,Vector3.up).sqrMagnitude;if(d<near){best=t;near=d;}}return best;}
/// <summary>
/// Returns false once the round's ship reaction is used. Each visible scrap item within 8 m then
/// anchors a candidate pile, which counts the anchor itself and every scrap item in the ship within
/// PileRadius. For example, six items worth 90 each give 540, passing the defaults of 6 and 500.
/// </summary>
bool SeesPile(){if(!player.isInHangarShipRoom||rules.ShipReactionUsed)return false;
foreach(GrabbableObject anchor in items){if(!Scrap(anchor)||!anchor.isInShipRoom||!Visible(anchor.transform.position,anchor.transform,8f))continue;int count=0,value=0;foreach(GrabbableObject piece in items)if(Scrap(piece)&&piece.isInShipRoom&&(piece.transform.position-anchor.transform.position).sqrMagnitude<=PileRadius!.Value*PileRadius.Value){count++;value+=piece.scrapValue;}if(TelvaVioLootLamyRules.Pile(count,value,PileCount!.Value,PileValue!.Value))return true;}return false;}
internal void Evaluate(float now,float delta){
Tick();
// Re-links this context when the ledger was cleared or its slot replaced, for example after a
// scene change, so rules never points at an orphaned entry.
if(player&&player.IsOwner){Entry? e;if(!ledger.TryGetValue(player.playerClientId,out e)||e.Owner!=player.OwnerClientId||e.Rules!=rules){e=new Entry{Owner=player.OwnerClientId,Player=player};e.Rules.SeedShip(player.isInHangarShipRoom);ledger[player.playerClientId]=e;rules=e.Rules;}}
// Non-owners, dead players and uncontrolled players drop the hearts, and the gaze is told there is
// no target so it can wind down.
if(!player||!player.IsOwner||player.isPlayerDead||!player.isPlayerControlled){nearPlayer=null;ladderHeart=false;rules.Near(0,false,now,delta,GazeDelay!.Value,GazeRamp!.Value);return;}
if(now>=nextScan){nextScan=now+.1f;ScanObjects(now);
// The token list is re-split only when the configured string changes.
if(suitConfig!=HeartSuits!.Value){suitConfig=HeartSuits.Value;suitTokens=suitConfig.Split(';');}
// Stars come only from scrap outside the ship that is over the threshold and in clear view within
// 3 m.
if(StarsEnabled!.Value){foreach(GrabbableObject item in items)if(Scrap(item)&&!item.isInShipRoom&&item.scrapValue>LootValue!.Value&&Visible(item.transform.position,item.transform,3f))rules.NoticeLoot(item.GetInstanceID(),item.scrapValue,LootValue.Value,now,Duration!.Value);
rules.Ship(player.isInHangarShipRoom,SeesPile(),now,Duration!.Value);}
// range starts at NearRange squared and shrinks to each accepted target's squared distance, so the
// closest qualifying player wins.
nearPlayer=null;ladderHeart=false;if(!isLamy)return;float range=NearRange!.Value*NearRange.Value;InteractTrigger? own=LadderOf(player);
// Ladder hearts need both players on the same resolved ladder, with the target above within
// LadderRange. This check does not depend on the suit list.
if(scene&&scene.allPlayerScripts!=null)foreach(PlayerControllerB target in scene.allPlayerScripts){if(!target||target==player||!target.isPlayerControlled||target.isPlayerDead||!target.gameObject.activeInHierarchy)continue;Vector3 delta3=target.transform.position-player.transform.position;if(HeartsEnabled!.Value&&LadderHearts!.Value&&TelvaVioLootLamyRules.Ladder(player.isClimbingLadder,target.isClimbingLadder,own&&own==LadderOf(target),Vector3.ProjectOnPlane(delta3,Vector3.up).magnitude,delta3.y,LadderRange!.Value))ladderHeart=true;
float d=delta3.sqrMagnitude;if(HeartsEnabled.Value&&d<=range&&TelvaVioLootLamyRules.SuitMatches(Suit(target),suitTokens)&&Visible(ChestPoint(target),target.transform,NearRange.Value+1f)){nearPlayer=target;range=d;}}}
// Between scans, the target is dropped if it dies, loses control or leaves range. Line of sight is
// only rechecked at the next scan.
if(nearPlayer&&(nearPlayer.isPlayerDead||!nearPlayer.isPlayerControlled||(nearPlayer.transform.position-player.transform.position).sqrMagnitude>NearRange!.Value*NearRange.Value))nearPlayer=null;
// The target is passed as its instance ID, with 0 meaning none. Gaze is allowed only when the
// hearts, eyes and chest-gaze settings are all on and a target exists.
rules.Near(nearPlayer?nearPlayer.GetInstanceID():0,HeartsEnabled!.Value&&Plugin.Eyes.Value&&ChestGaze!.Value&&nearPlayer,now,delta,GazeDelay!.Value,GazeRamp!.Value);}
/// <summary>
/// Reports no target with a zero time step, so the gaze state resets without advancing time.
/// </summary>
internal void SuppressGaze(){rules.Near(0,false,Time.unscaledTime,0,GazeDelay!.Value,GazeRamp!.Value);}
/// <summary>
/// nextScan set to 0 forces a full scan on the next Evaluate.
/// </summary>
internal void Revived(){nearPlayer=null;ladderHeart=false;rules.ResetTransient();nextScan=0;}
static string[] suitTokens=new string[0];
static string? suitConfig;
internal bool Heart=>isLamy&&HeartsEnabled!.Value&&(nearPlayer||ladderHeart);
internal bool Stars=>StarsEnabled!.Value&&rules.Stars(Time.unscaledTime);
/// <summary>
/// ulong.MaxValue means no gaze target.
/// </summary>
internal ulong GazePlayerId=>nearPlayer?nearPlayer.playerClientId:ulong.MaxValue;
internal float GazeWeight=>Plugin.Eyes.Value&&ChestGaze!.Value&&nearPlayer?rules.GazeWeight:0;

// A gaze target is always this exact player's chest. If they died or
// disconnected, the baseline direction remains.
internal static bool Gaze(PlayerControllerB? wearer,ulong targetId,float weight,Vector3 origin,Vector3 baseline,out Vector3 direction){direction=baseline;if(weight<=0||!StartOfRound.Instance)return false;PlayerControllerB? target=StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x=>x&&x.playerClientId==targetId);if(!target||target==wearer||target.isPlayerDead||!target.isPlayerControlled)return false;Vector3 goal=ChestPoint(target)-origin;if(goal.sqrMagnitude<1e-8f)return false;direction=Vector3.Slerp(baseline.normalized,goal.normalized,Mathf.Clamp01(weight));return true;}
static float nextObjects;
/// <summary>
/// The whole rig cache is dropped as well, since it is keyed by instance ID rather than by owner.
/// </summary>
internal static void RemoveOwner(ulong owner){foreach(ulong id in ledger.Where(e=>e.Value.Owner==owner).Select(e=>e.Key).ToArray())ledger.Remove(id);rigs.Clear();}
/// <summary>
/// Full reset of the static state. nextObjects at 0 forces the next ScanObjects call to search the
/// scene again.
/// </summary>
internal static void Clear(){ledger.Clear();rigs.Clear();scene=null;phaseSeeded=false;nextObjects=0;items=new GrabbableObject[0];ladders=new InteractTrigger[0];}}
