/*
 * Adds a purchasable relic to the game and hooks it into the relic dealer's conversation so that
 * decoding it teaches the Brutal Smash skill. The relic is cloned from the existing "R Weaver
 * Record" relic and sold by one merchant. It stays in the player's native relic save data, and it
 * is kept off the collection board, out of collection requirements and out of relic-board counts.
 * A once-per-second runtime component registers the relic and grafts four new states onto the
 * dealer's dialogue FSM. Those states check the deposited reference count and play a decode or
 * refusal dialogue. On success an award state closes the dialogue and marks the relic deposited.
 * Harmony patches serve the "WeaverCrest" localisation sheet from a built-in table.
 */
using System;using System.Collections;using System.Collections.Generic;using System.IO;using System.Linq;using System.Reflection;
using HutongGames.PlayMaker;using HutongGames.PlayMaker.Actions;using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;using UnityEngine.SceneManagement;
namespace WeaverCrestMod{internal static class WeaverKnowledgeRelic{
 /// <summary>
 /// The merchant and dealer names are matched against GameObject names, and the dealer scene is
 /// compared case-insensitively.
 /// </summary>
 internal const string RelicId="Weaver_OtherworldRecord";internal const string MerchantName="City Merchant Enclave";internal const string DealerName="Relic Dealer NPC";internal const string DealerScene="Belltown_Room_Relic";
 /// <summary>
 /// These names become new FSM states; the Gate name's presence in the FSM is what marks a dealer
 /// as already patched.
 /// </summary>
 const string Gate="Weaver Record Check",Read="Weaver Record Decode",Refuse="Weaver Record Insufficient References",Award="Weaver Record Learned";
 static CollectableRelic relic;static ShopItem shopItem;internal static CollectableRelic Item{get{return relic;}}
 internal static bool IsDealerScene(string sceneName){return string.Equals(sceneName,DealerScene,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Decoding needs at least eight deposited references: 8 returns true and 7 returns false.
 /// </summary>
 internal static bool CanDecode(int depositedReferences){return depositedReferences>=8;}
 /// <summary>
 /// Counts board relics whose saved data is deposited, skipping null entries and the record itself.
 /// For example, eight deposited relics plus the deposited record count as 8.
 /// </summary>
 internal static int ReferenceCount(RelicBoardOwner owner){return owner.GetRelics().Count(r=>r!=null&&r.name!=RelicId&&r.SavedData.IsDeposited);}
 /// <summary>
 /// Learned means the record was both collected and deposited, which is the state Complete leaves
 /// it in.
 /// </summary>
 internal static bool Learned{get{if(PlayerData.instance==null) return false;var d=PlayerData.instance.Relics.GetData(RelicId);return d.IsCollected&&d.IsDeposited;}}
 /// <summary>
 /// Held means bought but not yet decoded, which is the only state in which the dealer branch and
 /// Complete act.
 /// </summary>
 internal static bool Held{get{if(PlayerData.instance==null) return false;var d=PlayerData.instance.Relics.GetData(RelicId);return d.IsCollected&&!d.IsDeposited;}}
 /// <summary>
 /// This is idempotent: once both objects exist it returns true without work, so the per-second
 /// runtime and the lookup patch can call it freely. It returns false until the relic manager
 /// exists and the seed relic is found.
 /// </summary>
 internal static bool Register(){
  if(relic!=null&&shopItem!=null)return true;if(ManagerSingleton<CollectableRelicManager>.UnsafeInstance==null)return false;
  var seed=CollectableRelicManager.GetAllRelics().FirstOrDefault(r=>r!=null&&r.RelicType!=null&&r.RelicType.name=="R Weaver Record");if(seed==null)return false;
  // The clone keeps the seed's relic type and is flagged so that unused-asset unloading does not
  // discard it between scenes.
  relic=UnityEngine.Object.Instantiate(seed);relic.name=RelicId;relic.hideFlags=HideFlags.DontUnloadUnusedAsset;relic.RelicType=seed.RelicType;Set(typeof(CollectableRelic),relic,"description",new LocalisedString("WeaverCrest","RECORD_DESC"));
  // Entries with the same name are removed before adding, so the type's private relic list never
  // holds two copies of the record.
  var relics=(List<CollectableRelic>)AccessTools.Field(typeof(CollectableItemRelicType),"relics").GetValue(seed.RelicType);relics.RemoveAll(r=>r!=null&&r.name==RelicId);relics.Add(relic);
  shopItem=ShopItem.CreateTemp("Weaver Otherworld Record");shopItem.name="Weaver Otherworld Record Shop";shopItem.hideFlags=HideFlags.DontUnloadUnusedAsset;
  // The price is 1225 in the Money currency, and the item is flagged as available for purchase.
  Set(typeof(ShopItem),shopItem,"displayName",new LocalisedString("WeaverCrest","RECORD_NAME"));Set(typeof(ShopItem),shopItem,"description",new LocalisedString("WeaverCrest","RECORD_SHOP_DESC"));Set(typeof(ShopItem),shopItem,"savedItem",relic);Set(typeof(ShopItem),shopItem,"currencyType",CurrencyType.Money);Set(typeof(ShopItem),shopItem,"cost",1225);Set(typeof(ShopItem),shopItem,"typeFlags",ShopItem.TypeFlags.AvailableForPurchase);
  // Incrementing the collectable version lets item caches notice the newly added relic.
  CollectableItemManager.IncrementVersion();WeaverCrestPlugin.ModLog.LogInfo("Otherworld Weaver Record registered: 1225 rosaries; native relic save.");return true;
 }
 static void Set(Type type,object target,string field,object value){AccessTools.Field(type,field).SetValue(target,value);}
 /// <summary>
 /// The stock is returned unchanged if registration fails, the stock is null, or the item is
 /// already listed. Otherwise the item is appended at the end, so a 5-item stock becomes 6.
 /// </summary>
 internal static ShopItem[] Stock(ShopItem[] stock){if(!Register()||stock==null||stock.Contains(shopItem))return stock;return stock.Concat(new[]{shopItem}).ToArray();}
 /// <summary>
 /// This runs before the board's own Awake. It swaps the board's relic type list for private copies
 /// whose relic lists omit the record, so the board never displays it.
 /// </summary>
 internal static void IsolateBoard(RelicBoardOwner owner){
  // The copy's name doubles as a marker, so a board that already holds a copy is left alone.
  var field=AccessTools.Field(typeof(RelicBoardOwner),"list");var sourceList=field.GetValue(owner) as CollectableRelicTypeList;if(sourceList==null||sourceList.name=="Weaver Native Board List")return;
  var copy=ScriptableObject.CreateInstance<CollectableRelicTypeList>();copy.name="Weaver Native Board List";
  foreach(var sourceType in sourceList){
   var copied=ScriptableObject.CreateInstance<CollectableItemRelicType>();
   // This walks from CollectableItemRelicType up to, but not including, ScriptableObject. With
   // DeclaredOnly, each level's own fields are copied once, limited to writable public or
   // [SerializeField] fields.
   for(var t=typeof(CollectableItemRelicType);t!=null&&t!=typeof(ScriptableObject);t=t.BaseType)
    foreach(var f in t.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly))
     if(!f.IsInitOnly&&(f.IsPublic||Attribute.IsDefined(f,typeof(SerializeField))))f.SetValue(copied,f.GetValue(sourceType));
   // The copy keeps the source name, and its relics field gets a fresh filtered list, so the
   // shared source list is not modified.
   copied.name=sourceType.name;Set(typeof(CollectableItemRelicType),copied,"relics",sourceType.Relics.Where(r=>r!=null&&r.name!=RelicId).ToList());copy.Add(copied);}
  // The lease component ties the copies' lifetime to the board object and destroys them with it.
  field.SetValue(owner,copy);owner.gameObject.AddComponent<WeaverBoardListLease>().Own(copy);
 }
 /// <summary>
 /// Inserts a gate in front of the dealer's "Has Relics?" state. The gate leads to the new decode
 /// and refuse states when the record is held, and otherwise falls through to the native flow.
 /// </summary>
 internal static void AttachDealer(PlayMakerFSM component){
  // The method returns quietly if the FSM was already patched or lacks either required native
  // state.
  var fsm=component.Fsm;if(fsm.GetState(Gate)!=null)return;var hasRelicsState=fsm.GetState("Has Relics?");var gotDialogueState=fsm.GetState("Relic Got Dlg");if(hasRelicsState==null||gotDialogueState==null)return;
  var dialogue=gotDialogueState.Actions.OfType<RunDialogue>().FirstOrDefault();if(dialogue==null)throw new InvalidOperationException("Dealer native RunDialogue missing.");
  // The new dialogue copies every writable public field of the native dialogue action, so it
  // inherits the native dialogue's other settings and changes only the sheet and key.
  var read=new RunDialogue();foreach(var f in typeof(RunDialogue).GetFields(BindingFlags.Instance|BindingFlags.Public)) if(!f.IsInitOnly)f.SetValue(read,f.GetValue(dialogue));read.Sheet=new FsmString{Value="WeaverCrest"};read.Key=new FsmString{Value="RECORD_DECODE"};
  var refuse=new RunDialogue();foreach(var f in typeof(RunDialogue).GetFields(BindingFlags.Instance|BindingFlags.Public)) if(!f.IsInitOnly)f.SetValue(refuse,f.GetValue(dialogue));refuse.Sheet=new FsmString{Value="WeaverCrest"};refuse.Key=new FsmString{Value="RECORD_REFUSE"};
  var check=State(fsm,Gate,new WeaverRecordCheckAction());var decodeState=State(fsm,Read,new WeaverRecordPrepareAction(),read);var refuseState=State(fsm,Refuse,new WeaverRecordPrepareAction(),refuse);var award=State(fsm,Award,new WeaverRecordAwardAction());
  // Cancelling or force-ending either dialogue goes to "Dlg End". A finished refusal resumes the
  // native "Has Relics?" flow, and the award state ends in "Idle".
  check.Transitions=new[]{Transition("READ",decodeState),Transition("WAIT",refuseState),Transition("FINISHED",hasRelicsState)};decodeState.Transitions=new[]{Transition("CONVO_END",award),Transition("CANCEL",fsm.GetState("Dlg End")),Transition("CONVO_END_FORCED",fsm.GetState("Dlg End"))};refuseState.Transitions=new[]{Transition("CONVO_END",hasRelicsState),Transition("CANCEL",fsm.GetState("Dlg End")),Transition("CONVO_END_FORCED",fsm.GetState("Dlg End"))};award.Transitions=new[]{Transition("FINISHED",fsm.GetState("Idle"))};
  // Every existing transition into "Has Relics?" is redirected to the gate. This runs before the
  // new states are appended, so the gate's own FINISHED transition and the refuse state's
  // CONVO_END transition still reach the native state instead of looping back.
  foreach(var state in fsm.States)foreach(var t in state.Transitions??new FsmTransition[0])if(t.ToState==hasRelicsState.Name){t.ToState=check.Name;t.ToFsmState=check;}
  fsm.States=fsm.States.Concat(new[]{check,decodeState,refuseState,award}).ToArray();WeaverCrestPlugin.ModLog.LogInfo("Relic Dealer: native dialogue decoding branch attached.");
 }
 /// <summary>
 /// The new states start with empty transition arrays, which the transition assignments above
 /// replace.
 /// </summary>
 static FsmState State(Fsm fsm,string name,params FsmStateAction[] actions){return new FsmState(fsm){Name=name,Actions=actions,Transitions=new FsmTransition[0]};}
 /// <summary>
 /// Both the target name and the state object are set, so the transition resolves whichever one the
 /// FSM reads.
 /// </summary>
 static FsmTransition Transition(string eventName,FsmState state){return new FsmTransition{FsmEvent=FsmEvent.GetFsmEvent(eventName),ToState=state.Name,ToFsmState=state};}
 /// <summary>
 /// Marking the held record deposited flips Held to false and Learned to true, so it cannot be
 /// awarded twice. The data is written back through SetData.
 /// </summary>
 internal static void Complete(){if(!Held)return;var data=PlayerData.instance.Relics.GetData(RelicId);data.IsDeposited=true;PlayerData.instance.Relics.SetData(RelicId,data);CollectableItemManager.IncrementVersion();
  WeaverBrutalSmashSkill.EnsureUnlocked();WeaverCrestPlugin.ModLog.LogInfo("Otherworld Record decoded; Brutal Smash learned (no relic payment).");
 }
}
/// <summary>
/// The destroyed list is the one passed to Own, together with each relic type it contains.
/// </summary>
internal sealed class WeaverBoardListLease:MonoBehaviour{CollectableRelicTypeList list;internal void Own(CollectableRelicTypeList value){list=value;}void OnDestroy(){if(list==null)return;foreach(var t in list)UnityEngine.Object.Destroy(t);UnityEngine.Object.Destroy(list);}}
internal sealed class WeaverKnowledgeRelicRuntime:MonoBehaviour{float nextCheck;
 /// <summary>
 /// Checks run at most once per unscaled second and only during gameplay. After an exception the
 /// next attempt waits 30 seconds.
 /// </summary>
 void Update(){if(Time.unscaledTime<nextCheck||!WeaverProgression.InGameplay)return;nextCheck=Time.unscaledTime+1f;try{
   WeaverKnowledgeRelic.Register();if(!WeaverKnowledgeRelic.IsDealerScene(SceneManager.GetActiveScene().name))return;
   // The valid-scene test skips prefab and asset FSMs returned by FindObjectsOfTypeAll.
   // AttachDealer's own guard makes repeated passes harmless.
   foreach(var fsm in Resources.FindObjectsOfTypeAll<PlayMakerFSM>())if(fsm.gameObject.scene.IsValid()&&fsm.gameObject.name==WeaverKnowledgeRelic.DealerName&&fsm.FsmName=="Dialogue")WeaverKnowledgeRelic.AttachDealer(fsm);
  }catch(Exception e){WeaverCrestPlugin.ModLog.LogError($"Knowledge relic integration failed: {e}");nextCheck=Time.unscaledTime+30f;}
 }
}
/// <summary>
/// Without the record, Finish fires FINISHED and the native "Has Relics?" flow continues. With it,
/// seven references send WAIT to the refusal and eight send READ to the decode dialogue.
/// </summary>
internal sealed class WeaverRecordCheckAction:FsmStateAction{public override void OnEnter(){if(!WeaverKnowledgeRelic.Held){Finish();return;}var depositedReferences=WeaverKnowledgeRelic.ReferenceCount(Owner.GetComponent<RelicBoardOwner>());bool read=WeaverKnowledgeRelic.CanDecode(depositedReferences);WeaverCrestPlugin.ModLog.LogInfo($"Relic Dealer: deposited references={depositedReferences}; decoding={(read?"ready":"refused")}.");Fsm.Event(read?"READ":"WAIT");}}
/// <summary>
/// This action runs before the dialogue action in the same state, and finishes immediately.
/// </summary>
internal sealed class WeaverRecordPrepareAction:FsmStateAction{public override void OnEnter(){Owner.GetComponent<PlayMakerNPC>().BeginHeroAnimManual();Finish();}}
// Finish the source dialogue cleanly and give control back before the skill popup.
internal sealed class WeaverRecordAwardAction:FsmStateAction{PlayerData save;bool waiting;bool boxClosed;PlayMakerNPC npc;
 /// <summary>
 /// The save instance is captured here so that a save swapped mid-close can be detected. The
 /// callback sets boxClosed once the dialogue box has closed.
 /// </summary>
 public override void OnEnter(){save=PlayerData.instance;waiting=true;boxClosed=false;npc=Owner.GetComponent<PlayMakerNPC>();npc.CloseDialogueBox(true,true,()=>boxClosed=true);}
 /// <summary>
 /// The award waits until the box has closed and the NPC is no longer running dialogue. If the
 /// PlayerData instance changed meanwhile, the state finishes without awarding. Otherwise "In Meet
 /// Dialogue" is cleared before Complete so the skill popup appears outside the conversation.
 /// </summary>
 public override void OnUpdate(){if(!waiting||!boxClosed||npc==null||npc.IsRunningDialogue)return;if(!ReferenceEquals(PlayerData.instance,save)){Finish();return;}waiting=false;var inMeet=Fsm.Variables.FindFsmBool("In Meet Dialogue");if(inMeet!=null)inMeet.Value=false;WeaverCrestPlugin.ModLog.LogInfo("Relic Dealer: native close completed; conversation control released before skill popup.");WeaverKnowledgeRelic.Complete();Finish();}
 /// <summary>
 /// The flags are reset so that re-entering the state starts a fresh wait.
 /// </summary>
 public override void OnExit(){waiting=false;boxClosed=false;npc=null;}
}
/// <summary>
/// This applies only to the merchant whose GameObject name matches, and it appends the record to
/// whatever stock the original getter returned.
/// </summary>
[HarmonyPatch(typeof(ShopOwner),"get_Stock")]
internal static class WeaverRecordMerchantStockPatch{private static void Postfix(ShopOwner __instance,ref ShopItem[] __result){if(__instance.gameObject.name!=WeaverKnowledgeRelic.MerchantName)return;try{__result=WeaverKnowledgeRelic.Stock(__result);}catch(Exception e){WeaverCrestPlugin.ModLog.LogError($"Record shop stock: {e}");}}}
/// <summary>
/// A prefix is used so the board's Awake already sees the filtered copy.
/// </summary>
[HarmonyPatch(typeof(RelicBoardOwner),"Awake")]
internal static class WeaverRecordNativeBoardPatch{private static void Prefix(RelicBoardOwner __instance){try{WeaverKnowledgeRelic.IsolateBoard(__instance);}catch(Exception e){WeaverCrestPlugin.ModLog.LogError($"Record board isolation: {e}");}}}
/// <summary>
/// Lookups of the record's id skip the original method and return the registered clone, which is
/// null if registration has not yet succeeded.
/// </summary>
[HarmonyPatch(typeof(CollectableRelicManager),"GetRelic")]
internal static class WeaverRecordLookupPatch{private static bool Prefix(string relicName,ref CollectableRelic __result){if(relicName!=WeaverKnowledgeRelic.RelicId)return true;WeaverKnowledgeRelic.Register();__result=WeaverKnowledgeRelic.Item;return false;}}
/// <summary>
/// This keeps the record out of collection requirements.
/// </summary>
[HarmonyPatch(typeof(CollectableRelic),"IsRequiredInCollection")]
internal static class WeaverRecordCollectionRequirementPatch{private static void Postfix(CollectableRelic __instance,ref bool __result){if(__instance.name==WeaverKnowledgeRelic.RelicId)__result=false;}}
[HarmonyPatch(typeof(CollectableItemRelicType),nameof(CollectableItemRelicType.GetDescription))]
internal static class WeaverRecordInventoryDescriptionPatch{
 /// <summary>
 /// While the record is held, its localised description is appended to the relic type's inventory
 /// text after a blank line.
 /// </summary>
 private static void Postfix(CollectableItemRelicType __instance,ref string __result){if(__instance.name=="R Weaver Record"&&WeaverKnowledgeRelic.Held)__result=__result+"\n\n"+WeaverLocalisation.Get("RECORD_DESC");}
}
/// <summary>
/// Only the "WeaverCrest" sheet is intercepted; other sheets fall through to the original method.
/// </summary>
[HarmonyPatch(typeof(Language),nameof(Language.Has),new Type[]{typeof(string),typeof(string)})]
internal static class WeaverLocalisationHasPatch{private static bool Prefix(string key,string sheetTitle,ref bool __result){if(sheetTitle!="WeaverCrest")return true;__result=WeaverLocalisation.ContainsKey(key);return false;}}
/// <summary>
/// Keys on the "WeaverCrest" sheet are served locally. Keys the table doesn't handle return the #!#
/// marker form.
/// </summary>
[HarmonyPatch(typeof(Language),nameof(Language.Get),new Type[]{typeof(string),typeof(string)})]
internal static class WeaverLocalisationGetPatch{private static bool Prefix(string key,string sheetTitle,ref string __result){if(sheetTitle!="WeaverCrest")return true;__result=WeaverLocalisation.Get(key);return false;}}
internal static class WeaverLocalisation{
 /// <summary>
 /// The key list must match the cases in Get; every key listed here has a case below.
 /// </summary>
 internal static bool ContainsKey(string key) => key=="ABILITY_AIR_USE"||key=="ABILITY_BLINK_USE"||key=="ABILITY_BACKSTEP_USE"||key=="NAME"||key=="DESCRIPTION"||key=="PREFIX"||key=="GET_DESC"||key=="EQUIP"||key=="SACRED_HEART_NAME"||key=="SACRED_HEART_DESC"||key=="THREAD_NEEDLE_NAME"||key=="THREAD_NEEDLE_DESC"||key=="CROSS_SLASH_NAME"||key=="CROSS_SLASH_DESC"||key=="PHANTOM_DIVE_NAME"||key=="PHANTOM_DIVE_DESC"||key=="BRUTAL_SMASH_NAME"||key=="BRUTAL_SMASH_DESC"||key=="COCOON_NAME"||key=="COCOON_DESC"||key=="RECORD_NAME"||key=="RECORD_DESC"||key=="RECORD_SHOP_DESC"||key=="RECORD_DECODE"||key=="RECORD_REFUSE";

 /// <summary>
 /// Chinese text is chosen when the current language enum's name starts with "ZH". Otherwise
 /// English is returned.
 /// </summary>
 internal static string Get(string key){bool zh=Language.CurrentLanguage().ToString().StartsWith("ZH",StringComparison.Ordinal);switch(key){
 case "ABILITY_AIR_USE": return zh?"空中攻击":"Attack in midair";
 case "ABILITY_BLINK_USE": return zh?"同时按住上下方向":"Hold both directions";
 case "ABILITY_BACKSTEP_USE": return zh?"游丝步":"Backstep";
 case "RECORD_NAME": return zh?"异世符文竖琴":"Otherworld Rune Harp";
 case "RECORD_DESC": return zh?"一件记载异世界知识的编织者古物。丝弦间封存着陌生的技法，或许钟心镇的古董商能够解读，但她需要至少八件古物作为参考。":"A Weaver relic recording knowledge from another world. An unfamiliar art lies within its silk strings. The relic dealer in Bellhart may decipher it once her collection holds at least eight relics for reference.";
 case "RECORD_SHOP_DESC": return zh?"从远方收来的符文竖琴，丝弦上刻着无人识得的纹路。据说其中记载着异世界的知识。钟心镇有人专门研究这类旧物。":"A rune harp brought from afar, its strings marked with unfamiliar patterns. They say it records knowledge from another world. A collector in Bellhart studies such old things.";
 case "RECORD_DECODE": return zh?"什么？你手里那是什么？竖琴？拿近些！让我看看！<page>啊……编织者的老物件！可这些纹路……不是这里的东西！我的收藏里还没有这样的古董。你会把它交给我的，对吧？<hpage>丝弦中封存着一种技法。若你能解读，竖琴便归你，知识归我。<page>哼！还跟我谈条件？也罢！那些逝去岁月的声音，可不会随便向谁开口。你算找对了人！<page>聚丝成刃……掷出，再让它碎裂！如此粗暴的技法，竟用这么精细的丝弦记下。奇怪……这究竟是哪里的历史？<hpage>它的来历留给你研究。请将这段技法告诉我。<page>拿去，拿去！竖琴留下！这才是值得收藏的东西……放在这里，总好过被外面那些不识货的虫子糟蹋！":"What? What's that you've got? A harp? Closer! Let me see it!<page>Ah... Old Weaver work! But these markings... Not from here! Nothing like it in my collection. You'll pass it to me, yes?<hpage>An art is preserved within its strings. If you can decipher it, the harp shall be yours, and its knowledge mine.<page>Pah! Bargaining with me now? Very well! The voices of ages past don't speak to just anyone. You've come to the right seeker!<page>Silk gathered into a blade... Cast forth, then shattered! Such a brutal art, recorded in strings so fine. Strange... Whose history is this?<hpage>Its origin is yours to study. Tell me what the strings record.<page>Take it, take it! Leave the harp! Something worth collecting at last... Safer here than wasted on those witless creatures outside!";
 case "RECORD_REFUSE": return zh?"什么？那件竖琴！拿来看看！<page>编织者的东西……可这些纹路，我还没见过！这点收藏不够，不够！还得有更多旧物，才好辨认它记下的是什么。<hpage>那么，你现在还无法解读？<page>哼！历史哪有那么容易开口！先把竖琴留下。我自会细细研究，用不着你在旁边催！<hpage>我不会交出尚未读懂的记载。待你的收藏更充实时，我会再来。<page>什么？还要带走？！那就多找些古董给我！没有别的记载作参考，你指望我凭空猜出来吗？":"What? That harp! Let me see it!<page>Weaver work... But those markings, I've not seen them before! This little collection won't do. Won't do! More old things to compare, that's what's needed.<hpage>Then you cannot yet decipher it?<page>Pah! History doesn't speak so easily! Leave the harp. I'll study it in my own time, without you hovering over me!<hpage>I will not surrender a record whose meaning remains unknown. When your collection is fuller, I shall return.<page>What? Taking it away?! Then bring me more relics! Without other records to compare, do you expect me to guess?";
 case "THREAD_NEEDLE_NAME": return zh?"挑线针":"Threading Needle";
 case "THREAD_NEEDLE_DESC": return zh?"编织者的古老工具，能迅速抽出体内的灵丝，加快丝术的施放。接连施放同一种丝术时，威力会逐渐减弱。":"An ancient Weaver implement that swiftly draws out silk from within, hastening silk skills. Casting the same skill over and over weakens it.";}
 // Keys not matched by the first switch fall through to this one.
 switch(key){
 case "NAME": return zh?"编织者纹章":"Weaver Crest";
 case "DESCRIPTION": return zh?"编织者留下的纹章。舍弃针锋，以丝线与利爪织成连绵不绝的攻势。":"Crest left behind by the Weavers. Forsake the needle's point and weave an unbroken assault of silk and claw.";
 case "PREFIX": return zh?"编织者":"Weaver";
 case "GET_DESC": return zh?"获得编织者纹章":"Acquire the Weaver Crest";
 case "EQUIP": return zh?"装备编织者纹章":"Equip the Weaver Crest";
 case "SACRED_HEART_NAME": return zh?"编织者圣心":"Weaver Sacred Heart";
 case "SACRED_HEART_DESC": return zh?"蓝色工具。被投出的红色工具会追向附近的敌人。":"Blue tool. Thrown red tools seek out nearby foes.";
 case "CROSS_SLASH_NAME": return zh?"丝之圆舞曲":"Silk Waltz";
 case "CROSS_SLASH_DESC": return zh?"以灵丝织出一片领域，将其中的敌人卷入中心，往复穿梭斩击，最后将其砸向地面。":"Weave a field of silk, draw the foes caught within to its heart, cut through them again and again, then drive them into the ground.";
 case "PHANTOM_DIVE_NAME": return zh?"幻影坠击":"Phantom Descent";
 case "PHANTOM_DIVE_DESC": return zh?"跃出视野之外，选定落点后从天而降，重击落点周围的一切。":"Leap beyond sight, choose where to fall, then descend upon it, striking everything around.";
 case "BRUTAL_SMASH_NAME": return zh?"粗暴碎击":"Brutal Smash";
 case "BRUTAL_SMASH_DESC": return zh?"凝聚灵丝瞄准，掷出一道刀波，在命中之处炸裂。":"Gather silk and take aim, then hurl a blade of silk that bursts where it strikes.";
 case "COCOON_NAME": return zh?"茧甲":"Cocoon Shell";
 case "COCOON_DESC": return zh?"以灵丝在身周织起一层茧，挡下飞来的攻击。":"Wind a cocoon of silk around yourself that stops attacks flying in.";
 // Unknown keys return the key wrapped in #!# marks, for example "FOO" becomes "#!#FOO#!#".
 default: return "#!#"+key+"#!#";}}
}
}
