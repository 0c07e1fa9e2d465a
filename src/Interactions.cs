/*
 * Runs a tremor that throws loose items with physics, and supplies a catalogue of gradient uniform
 * finishes. Toss picks items from cargo beds near the mat, and optionally the item each ready
 * player holds, and Launch throws each one and records it in a shared flight table. WatchFlights
 * should then run repeatedly: it moves the saved safe point along with each item, puts back items
 * that leave the area or keep moving too long, and drops finished entries. StopFlights and Clear
 * end every flight at once. UniformFinishes builds priced entries and cached swatch sprites, and
 * two Harmony patches keep flying items off racks and make the gold finish tax-free.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace EndlessContainment {
static class Tremor {
 static readonly FieldInfo racks=Members.Field<ToolRackSpot>("s_racks"),slots=Members.Field<CartCargoBed>("_slotItems"),itemSync=Members.Field<PlayerItemHolder>("networkSync");
 sealed class Flight {public HeldItem item;public Vector3 safe;public float until;}
 static readonly Dictionary<HeldItem,Flight> flights=new();
 static readonly List<HeldItem> finished=new();
 internal static bool HasFlights=>flights.Count>0;

 internal static void Clear() {flights.Clear();finished.Clear();}
 /// <summary>
 /// Plays only on this client, scaled by the menu intensity. Nothing plays at zero or below, with
 /// no camera shaker, or with global shakes off.
 /// </summary>
 internal static void LocalShake() {
  float scale=FacilityMenu.ShakeIntensity;
  if(scale<=0||EZCameraShake.CameraShaker.Instance==null||!EZCameraShake.CameraShaker.GlobalShakesEnabled)return;
  EZCameraShake.CameraShaker.Instance.ShakeOnce(.45f*scale,3,.11f,.64f,new Vector3(.045f,.04f,.035f),new Vector3(.75f,.42f,.46f));
 }
 /// <summary>
 /// Beds are skipped unless they are in the main area and within 8 units of the mat, compared as a
 /// squared distance of 64. Each slot is released before its item is launched.
 /// </summary>
 internal static void Toss(Facility facility) {
  if(facility==null||IncrementalLab.Instance==null||IncrementalLab.Instance.Mat==null)return;
  Vector3 matPosition=IncrementalLab.Instance.Mat.position;
  var beds=(List<CartCargoBed>)racks.GetValue(null);
  foreach(var bed in beds) {
   if(bed==null||!facility.MainContains(bed.transform.position,0f))continue;
   if(Facility.Flat(bed.transform.position-matPosition).sqrMagnitude>64) continue;
   var slotItems=(SyncList<uint>)slots.GetValue(bed);
   for(int i=0;i<slotItems.Count;i++) {
    if(!NetworkServer.spawned.TryGetValue(slotItems[i],out var identity)||!identity.TryGetComponent(out HeldItem item)||!Tossable(item))continue;
    bed.ServerReleaseSlot(i,true);
    Launch(facility,item,item.transform.position,matPosition);
   }
  }
  // Each player's item is thrown from 0.86 above the character, and the character position is the
  // fallback for finding floor.
  if(!FacilityMenu.TossPlayers)return;
  foreach(var conn in NetworkServer.connections.Values) {
   if(!conn.isReady||conn.identity==null||!conn.identity.TryGetComponent(out PlayerController controller)) continue;
   Player player=controller.player;
   if(player==null||player.IsDetached||player.ItemHolder==null||player.GetCharacter()==null)continue;
   Vector3 pos=player.GetCharacter().transform.position;
   if(!facility.MainContains(pos,0.18f))continue;
   NetworkItemSync sync=(NetworkItemSync)itemSync.GetValue(player.ItemHolder);
   HeldItem item=sync!=null?sync.ServerHeldItem():null;
   if(!Tossable(item))continue;
   sync.ServerTakeItem(item);item.ServerReleaseToWorld();Launch(facility,item,pos+Vector3.up*.86f,pos);
  }
 }
 /// <summary>
 /// Badges, planted rigs, pocketed or undroppable items, and items without a Rigidbody are never
 /// thrown.
 /// </summary>
 static bool Tossable(HeldItem item) {
  return item!=null&&item.CanPlayerDrop()&&!item.IsPocketed&&item.TryGetComponent(out Rigidbody _)&&!item.TryGetComponent(out IdBadge _)&&!((item as MiningRig)?.IsPlanted??false);
 }
 /// <summary>
 /// The safe floor point is found from the original start, before start may be replaced by it when
 /// start lies outside the area with a 0.24 margin. The push is a random horizontal unit direction
 /// with force 2 to 4.3. A point at 42% of that force is probed; if it is blocked the direction
 /// flips, and if both are blocked the item only goes up.
 /// </summary>
 static void Launch(Facility facility,HeldItem item,Vector3 start,Vector3 fallback) {
  var body=item.GetComponent<Rigidbody>();Vector3 safe=facility.PutOnFloor(start,fallback);
  if(!facility.MainContains(start,.24f))start=safe;
  Vector2 ring=UnityEngine.Random.insideUnitCircle.normalized;Vector3 push=new Vector3(ring.x,0,ring.y);
  float force=UnityEngine.Random.Range(2,4.3f);
  if(!facility.MainContains(start+push*force*.42f,.25f)){
   push=-push;
   if(!facility.MainContains(start+push*force*.42f,.25f))push=Vector3.zero;
  }
  // Velocity is zeroed first so the VelocityChange impulses, which ignore mass, set the motion
  // exactly. Re-launching an item replaces its earlier flight, which gets a 4 second unscaled
  // deadline.
  item.ServerGiveToHost();item.ServerRecoverTo(start,item.transform.rotation);item.ServerEnsureNetworkTransform();body.isKinematic=false;body.useGravity=true;body.linearVelocity=Vector3.zero;
  body.AddForce(push*force+Vector3.up*UnityEngine.Random.Range(1.05f,2.45f),ForceMode.VelocityChange);
  body.AddTorque(UnityEngine.Random.onUnitSphere*UnityEngine.Random.Range(2f,5f),ForceMode.VelocityChange);
  flights[item]=new Flight{item=item,safe=safe,until=Time.unscaledTime+4};
 }
 internal static bool InFlight(HeldItem item) {
  return item!=null&&flights.ContainsKey(item);
 }
 /// <summary>
 /// Only items still loose, unheld and unpocketed, are put back on their safe point; every entry is
 /// then cleared.
 /// </summary>
 internal static void StopFlights() {
  foreach(var flight in flights.Values) {HeldItem item=flight.item;if(item!=null&&item.Holder==null&&!item.IsPocketed&&item.TryGetComponent(out Rigidbody body))Settle(flight,body);}
  Clear();
 }
 static void Settle(Flight flight,Rigidbody body) {
  flight.item.ServerRecoverTo(flight.safe,flight.item.transform.rotation);body.angularVelocity=Vector3.zero;body.linearVelocity=Vector3.zero;
 }
 /// <summary>
 /// An item that is gone, held, pocketed or has no body is dropped without moving it. Leaving the
 /// area by 0.06, or still awake after the deadline, means it is put back. Past the deadline and
 /// asleep, it stays where it is. Otherwise, while 0.25 inside, a found floor point raised 0.38
 /// becomes the new safe point. Removals are collected in finished because the dictionary cannot
 /// change while it is enumerated.
 /// </summary>
 internal static void WatchFlights(Facility facility) {
  if(flights.Count==0)return;finished.Clear();
  foreach(var flight in flights.Values) {
   HeldItem item=flight.item;
   if(item==null||item.Holder!=null||item.IsPocketed||!item.TryGetComponent(out Rigidbody body)) {finished.Add(item);continue;}
   if(!facility.MainContains(body.position,.06f)||(Time.unscaledTime>flight.until&&!body.IsSleeping())) {
    Settle(flight,body);finished.Add(item);continue;
   }
   if(Time.unscaledTime>flight.until) {finished.Add(item);continue;}
   if(facility.MainContains(body.position,.25f)&&Facility.FloorAt(body.position,flight.safe.y-.38f,out Vector3 found)) flight.safe=found+Vector3.up*.38f;
  }
  foreach(var item in finished) flights.Remove(item);
 }
}

[HarmonyPatch(typeof(CartCargoBed),"ServerStow")] static class KeepTremorItemsLoose {
 /// <summary>
 /// Returning false skips ServerStow, so a rack cannot take back an item in flight during an active
 /// run. Harmony binds bucket by the parameter name.
 /// </summary>
 static bool Prefix(HeldItem bucket){return !Run.Active||!Tremor.InFlight(bucket);}
}

static class UniformFinishes {
 /// <summary>
 /// Index GradientCount is the last design, the gold finish, priced at a flat GoldCents.
 /// </summary>
 internal const int GradientCount=64, GoldCents=5000000;
 static readonly HashSet<Sprite> swatches=new HashSet<Sprite>();
 static readonly (string name,int low,int high)[] designs={
  ("Ember Glow",0x531f27,0xfa9358),("Smoldering Copper",0x49292b,0xe0a080),("Saffron Dusk",0x774035,0xf9c46a),("Burnt Honey",0x643f2a,0xf3cc8f),("Red Canyon",0x582d32,0xda7968),
  ("Terracotta Dawn",0x7c4342,0xffb88c),("Autumn Orchard",0x593529,0xcd8c42),("Apricot Smoke",0x755b58,0xf5c4ac),("Burgundy Rose",0x3e1729,0xcc657d),("Peony Fade",0x742949,0xf6b4c4),
  ("Raspberry Sorbet",0x68204d,0xf58e9a),("Dusty Magnolia",0x654958,0xe5c6c9),("Mulberry Ice",0x4b254f,0xd4a9d6),("Orchid Bloom",0x5d3678,0xeb9fbe),("Heather Frost",0x504758,0xd4c0e0),
  ("Velvet Petal",0x482238,0xba7886),("Forest Canopy",0x183a31,0x87b46a),("Moss and Lime",0x3d5132,0xd4df78),("Olive Grove",0x434833,0xb9b776),("Sage Fog",0x46635d,0xc4d7b5),
  ("Fern Mist",0x2f5644,0xa7cf93),("Greenhouse Glass",0x23614c,0xafdfc1),("Eucalyptus Rain",0x3a5352,0x8ab7a3),("Meadow Light",0x526943,0xdcebb1),("Deep Lagoon",0x143b4b,0x56cbc0),
  ("Turquoise Shoal",0x194b62,0x86ddd1),("Glacial Fjord",0x263953,0xa6dde6),("Patina Wash",0x29544e,0xa5c9ae),("Seaglass Foam",0x43888a,0xd7f2df),("Reef Current",0x1b545f,0x72deb1),
  ("Polar Tide",0x274e61,0x9cc4e3),("Still Water",0x314c59,0xaac2bf),("Midnight Sky",0x1e294b,0x79a5f0),("Blue Hour",0x2b3261,0xacbce9),("Cobalt Spray",0x153768,0x78bee1),
  ("Indigo Snow",0x363357,0xd2daeb),("Rain on Steel",0x384556,0x95aece),("Denim Horizon",0x345078,0xc5ddf0),("Icy Ridge",0x4d6a8e,0xdff2f8),("Harbor Mist",0x35526f,0x87bcbd),
  ("Amethyst Smoke",0x362445,0xae82c6),("Lilac Twilight",0x343562,0xd9b6f0),("Iris Glow",0x453a79,0xb7a2ef),("Lavender Ash",0x504755,0xc8bbd3),("Plum Velvet",0x3c2343,0xaa649c),
  ("Evening Wisteria",0x504572,0xbaa3d9),("Violet Ice",0x392f60,0xc9d1f6),("Dusty Orchid",0x684b70,0xdbadcc),("Silver Smoke",0x2b3136,0xc8cdd2),("Graphite Fade",0x1f2429,0x898c96),
  ("Cloudbank",0x5c6c79,0xe1e9eb),("Pewter Mist",0x4a514f,0xadb7ad),("Ash and Chalk",0x4a4241,0xded6cf),("Warm Greige",0x60534b,0xc7b5a4),("Snow Over Slate",0x46525e,0xedf0f7),
  ("Porcelain Fog",0x7c7a7a,0xf5e9e1),("Honeyed Linen",0x875933,0xfae0ab),("Dune Light",0x886e4d,0xeedfbc),("Brass and Cream",0x786339,0xf3e2a1),("Maple Milk",0x805b47,0xefcfb1),
  ("Desert Blush",0x966b65,0xf4c9b6),("Cocoa Silk",0x594036,0xd6b8a0),("Tea and Parchment",0x78695b,0xf1ead8),("Golden Sand",0x947839,0xfbe6b2),("Metallic Gold",0x956014,0xf5c85d)
 };

 /// <summary>
 /// Rounds to the nearest cent and caps at 1073741823. Example: highest 1235 at 333% gives
 /// (411255+50)/100 = 4113.
 /// </summary>
 internal static int GradientPrice(int highest,int percentage){return (int)Math.Min(1073741823L,(highest*(long)percentage+50)/100);}
 /// <summary>
 /// A lazy iterator, so swatches are made only as entries are enumerated, and each enumeration
 /// makes new ones. A new LayoutRandom is built with the same arguments on every call. It is drawn
 /// for every index except 0 and GradientCount-1, which are fixed at 300% and 500%, so reordering
 /// designs changes later percentages. The gold entry also draws, though its price ignores the
 /// draw.
 /// </summary>
 internal static IEnumerable<CoatCatalogEntry> CatalogEntries(int highest,bool createSwatches=true){
  var random=new LayoutRandom(106123179,0);
  for(int i=0;i<designs.Length;i++){var d=designs[i];
  int percentage=i==0?300:i==GradientCount-1?500:300+random.Index(201);
  yield return new CoatCatalogEntry{id=Uniforms.ExtraId(Uniforms.FirstGradient+i),nameKey=d.name,priceCents=i==GradientCount?GoldCents:GradientPrice(highest,percentage),color=ColorAt(i,.5f),swatch=createSwatches?MakeSwatch(i):null,ownedByDefault=false};
  }
 }

 /// <summary>
 /// Blends the design's two colors by height from 0 to 1. The gold finish adds a highlight weighted
 /// by 0.8 × (max(0, 1 − 2|height − 0.65|))^5: 0.8 at 0.65, about 0.025 at 0.4, and zero at or
 /// below 0.15.
 /// </summary>
 internal static Color ColorAt(int finish,float height){
  var d=designs[finish];var gold=(Color)UniformPalette.FromRgb(0xfff2b0);
  if(finish==GradientCount)return Color.Lerp(Color.Lerp((Color)UniformPalette.FromRgb(d.low),(Color)UniformPalette.FromRgb(d.high),height),gold,Mathf.Pow(Mathf.Max(0,1-Mathf.Abs(height-.65f)*2),5)*.8f);
  return Color.Lerp((Color)UniformPalette.FromRgb(d.low),(Color)UniformPalette.FromRgb(d.high),height);
 }
 /// <summary>
 /// A 4×40 strip whose row y uses height y/39, so the bottom row is the first color and the top row
 /// is the second. Apply(false, true) skips mipmaps and makes the texture unreadable. The sprite is
 /// tracked so that Clear can destroy it.
 /// </summary>
 static Sprite MakeSwatch(int i){
  var s=new Texture2D(4,40,TextureFormat.RGBA32,false){name=designs[i].name,hideFlags=HideFlags.DontSave,wrapMode=TextureWrapMode.Clamp};
  var px=new Color[160];for(int y=0;y<40;y++)for(int x=0;x<4;x++)px[y*4+x]=ColorAt(i,y/39f);
  s.SetPixels(px);s.Apply(false,true);var output=Sprite.Create(s,new Rect(0,0,4,40),new Vector2(.5f,.5f));output.hideFlags=HideFlags.DontSave;swatches.Add(output);return output;
 }
 internal static bool IsSwatch(Sprite sprite){return sprite!=null&&swatches.Contains(sprite);}
 /// <summary>
 /// Destroys both each sprite and its texture, then empties the set so IsSwatch no longer matches
 /// them.
 /// </summary>
 internal static void Clear(){foreach(var s in swatches)if(s!=null){UnityEngine.Object.Destroy(s.texture);UnityEngine.Object.Destroy(s);}swatches.Clear();}
}

[HarmonyPatch(typeof(CoatShopApp),"ComputeBreakdown")] static class FlatGoldPrice {
 /// <summary>
 /// Saves the tax rate in __state, then zeroes it for the gold finish during an active run.
 /// </summary>
 static void Prefix(int ___selectedCoat,ref float ___taxPercent,out float __state){__state=___taxPercent;if(Run.Active&&Uniforms.FinishIndex(___selectedCoat)==UniformFinishes.GradientCount)___taxPercent=0;}
 /// <summary>
 /// Restores the saved rate even if ComputeBreakdown throws, and returns the exception so it still
 /// propagates.
 /// </summary>
 static Exception Finalizer(ref float ___taxPercent,float __state,Exception __exception){___taxPercent=__state;return __exception;}
}
}
