/*
 * Static lookup data and small record types shared by the partial WeaverCombat component: timing
 * and cost sequences, asset file and clip names, reflection handles onto private fields and
 * methods of the game's hero and enemy classes, and plain holder classes for per-move state. The
 * reflection handles are resolved once, when the class is first used. Later code reads or writes
 * the private members through them, and because the handles are static every component instance
 * shares them. The holder classes keep the enemies, renderers, animators and colliders a move has
 * changed, together with their earlier values, so that the move can later put those values back.
 * One nested class supplies a decaying camera shake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.U2D;
namespace WeaverCrestMod {
    internal sealed partial class WeaverCombat : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Four entries, while the silk sequence below has six, so the two arrays cannot be read
        /// with one index from start to end.
        /// </summary>
        private static readonly float[] AirSpinDamageSequence=new[]{.3f,.3f,.2f,.2f};
        private static readonly float[] AirSpinSilkSequence={.6f,.3f,.5f,.2f,.2f,.6f};
        /// <summary>
        /// Plain reflection with Instance|NonPublic finds only a non-public instance field of that
        /// name; if there is none, GetField returns null.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AirSpinTinkDirectionSource=typeof(DamageEnemies).GetField("directionSourceOverride",BindingFlags.Instance|BindingFlags.NonPublic);
        /// <summary>
        /// AccessTools.Field resolves a member by name whatever its access level and returns null
        /// when the name is absent, so every handle below can be null if the game's type has no
        /// such member.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AirSpinAirDashedField=AccessTools.Field(typeof(HeroController),"airDashed");
        /// <summary>
        /// Nine frame files in the order of their numeric prefix: six evade frames followed by
        /// three soft-land frames.
        /// </summary>
        private static readonly string[] WeaverBackstepFrameResourceFiles={"frame_00_evade0000.png","frame_01_evade0001.png","frame_02_evade0002.png","frame_03_evade0003.png","frame_04_evade0004.png","frame_05_evade0005.png","frame_06_soft_land0000.png","frame_07_soft_land0001.png","frame_08_soft_land0002.png"};
        private static readonly System.Reflection.FieldInfo BackDashPrefabField=AccessTools.Field(typeof(HeroController),"backDashPrefab");
        private static readonly System.Reflection.FieldInfo DashBurstPrefabField=AccessTools.Field(typeof(HeroController),"dashBurstPrefab");
        /// <summary>
        /// A MethodInfo rather than a field, so the hero's private dash-press handler is called
        /// through Invoke on a HeroController instance.
        /// </summary>
        private static readonly System.Reflection.MethodInfo HeroDashPressedMethod=AccessTools.Method(typeof(HeroController),"HeroDashPressed");
        /// <summary>
        /// This handle and the next one reach the hero's own dash-queue flag and its step counter.
        /// </summary>
        private static readonly System.Reflection.FieldInfo BackstepNativeDashQueue=AccessTools.Field(typeof(HeroController),"dashQueuing");
        private static readonly System.Reflection.FieldInfo BackstepNativeDashQueueSteps=AccessTools.Field(typeof(HeroController),"dashQueueSteps");
        /// <summary>
        /// A verbatim string, so the backslashes in the atlas path stay as literal characters in
        /// the file name.
        /// </summary>
        private static readonly string[] BrutalSmashHandmaidenExplosionBundles={"materials_assets_shared.bundle",@"atlases_assets_assets\sprites\_atlases\memory.spriteatlas.bundle","animations_assets_areasong.bundle","localpoolprefabs_assets_areasong.bundle","herodynamic_assets_all.bundle","herosfxstatic_assets_all.bundle","sfxstatic_assets_shared.bundle"};
        /// <summary>
        /// The timer field, the current-charge-time property getter and the cancel method are
        /// handles for reading and ending the hero's nail charge.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ChargedWhipNailChargeTimerField=AccessTools.Field(typeof(HeroController),"nailChargeTimer");
        private static readonly System.Reflection.MethodInfo ChargedWhipCurrentChargeTimeGetter=AccessTools.PropertyGetter(typeof(HeroController),"CurrentNailChargeTime");
        private static readonly System.Reflection.MethodInfo ChargedWhipCancelNailChargeMethod=AccessTools.Method(typeof(HeroController),"CancelNailCharge");
        /// <summary>
        /// The antic, loop and recover clip name lists each list the names allowed for one phase of
        /// the cast; the antic phase accepts either of two names.
        /// </summary>
        private static readonly string[] CocoonCastAnticClips={"Silk Bomb Antic","Silk Bomb Antic Q"};
        private static readonly string[] CocoonCastLoopClips={"Silk Bomb Loop"};
        private static readonly string[] CocoonCastRecoverClips={"Silk Bomb Recover"};
        /// <summary>
        /// Four shader names in listed order, the last being a sprite shader rather than a particle
        /// one.
        /// </summary>
        private static readonly string[] CocoonGlowShaderNames={"Legacy Shaders/Particles/Additive","Particles/Additive","Mobile/Particles/Additive","Sprites/Default"};
        /// <summary>
        /// Six widths matched entry by entry with the six times on the next line, e.g. width 1.25
        /// at time .21 and width .35 at time .42.
        /// </summary>
        private static readonly float[] CocoonWidthProfile={.55f,1.25f,.35f,1.15f,.45f,.55f};
        /// <summary>
        /// Times rise from 0 to 1 in steps of .21, with a final step of .16.
        /// </summary>
        private static readonly float[] CocoonWidthTimes={0,.21f,.42f,.63f,.84f,1};
        /// <summary>
        /// Starts as NaN, so every comparison with it is false until a real value is stored.
        /// </summary>
        private static float cocoonWidthCurveVariation=float.NaN;
        /// <summary>
        /// Handles from here to the hero box field reach private HeroController state: the slash
        /// components and current damager, the rigidbody, the input handler, the attack and
        /// tool-throw timers, and the attack queue.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CurrentSlashField=AccessTools.Field(typeof(HeroController),"_slashComponent");
        private static readonly System.Reflection.FieldInfo CurrentDamagerField=AccessTools.Field(typeof(HeroController),"currentSlashDamager");
        private static readonly System.Reflection.FieldInfo DownSlashField=AccessTools.Field(typeof(HeroController),"downSlash");
        private static readonly System.Reflection.FieldInfo NormalSlashField=AccessTools.Field(typeof(HeroController),"normalSlash");
        private static readonly System.Reflection.FieldInfo AlternateSlashField=AccessTools.Field(typeof(HeroController),"alternateSlash");
        private static readonly System.Reflection.FieldInfo RigidBodyField=AccessTools.Field(typeof(HeroController),"rb2d");
        private static readonly System.Reflection.FieldInfo InputHandlerField=AccessTools.Field(typeof(HeroController),"inputHandler");
        private static readonly System.Reflection.FieldInfo AttackTimeField=AccessTools.Field(typeof(HeroController),"attack_time");
        private static readonly System.Reflection.FieldInfo AttackDurationField=AccessTools.Field(typeof(HeroController),"attackDuration");
        private static readonly System.Reflection.FieldInfo AttackCooldownField=AccessTools.Field(typeof(HeroController),"attack_cooldown");
        private static readonly System.Reflection.FieldInfo ToolThrowTimeField=AccessTools.Field(typeof(HeroController),"toolThrowTime");
        private static readonly System.Reflection.FieldInfo ToolThrowDurationField=AccessTools.Field(typeof(HeroController),"toolThrowDuration");
        private static readonly System.Reflection.FieldInfo AttackQueueStepsField=AccessTools.Field(typeof(HeroController),"attackQueueSteps");
        private static readonly System.Reflection.FieldInfo AttackQueuingField=AccessTools.Field(typeof(HeroController),"attackQueuing");
        private static readonly System.Reflection.FieldInfo StartWithAttackField=AccessTools.Field(typeof(HeroController),"startWithAttack");
        /// <summary>
        /// Reaches the HealthManager that a DamageHero component keeps privately.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DamageHeroHealthManagerField=AccessTools.Field(typeof(DamageHero),"healthManager");
        private static readonly System.Reflection.FieldInfo HeroBoxField=AccessTools.Field(typeof(HeroController),"heroBox");
        /// <summary>
        /// Starts at -1, before any load generation has been stored in it.
        /// </summary>
        private static int counterAssetsLoadGeneration=-1;
        /// <summary>
        /// Static, so cached pixel arrays outlive any single component and stay keyed by the
        /// Texture2D they were read from.
        /// </summary>
        private static readonly Dictionary<Texture2D,Color32[]> CounterRipostePixels=new Dictionary<Texture2D,Color32[]>();
        private static readonly System.Reflection.FieldInfo EnemyDeathSoundsField=AccessTools.Field(typeof(EnemyDeathEffects),"deathSounds");
        private static readonly System.Reflection.FieldInfo EnemyDeathSwordAudioField=AccessTools.Field(typeof(EnemyDeathEffects),"enemyDeathSwordAudio");
        /// <summary>
        /// Six pass angles whose signs change at every step, 9, -37, 63, -71, 30, -54, so each pass
        /// tilts the opposite way from the one before.
        /// </summary>
        private static readonly float[] CrossSlashSkillPassAngles={9,-37,63,-71,30,-54};
        private static int crossSlashSlamClipsLoadGeneration=-1;
        private static int crossSlashZoneLoadGeneration=-1;
        /// <summary>
        /// A box 1 unit wide and 1.9 units tall.
        /// </summary>
        private static readonly Vector2 SprintExecSafeExitBox=new Vector2(1,1.9f);
        /// <summary>
        /// Six offset pairs, one per pass; for example the second pass uses (1, -.1).
        /// </summary>
        private static readonly Vector2[] SprintExecPassHeights={new Vector2(.2f,.3f),new Vector2(1,-.1f),
                                                                 new Vector2(-.1f,.9f),new Vector2(1.3f,.4f),
                                                                 new Vector2(.4f,1.2f),new Vector2(.7f,.5f)};
        private static readonly System.Reflection.FieldInfo MossDamageEffectField=AccessTools.Field(typeof(HeroController),"mossDamageEffectPrefab");
        /// <summary>
        /// The three internal option lists each begin with "None" at index 0. The entries are plain
        /// strings that other code picks by name or index.
        /// </summary>
        internal static readonly string[] SprintHitEffectOptions={"None","StandardHealthHit","DoubleHealthHit","DoubleBlackThread","DoubleFlame","BlackHealthNullify","MossDamage","SpikeDeath","CoalSpikeDeath","AcidDeath","LavaDeath","CoalDeath","ZapDeath","SinkDeath","SteamDeath","HeroDeath"};
        internal static readonly string[] SprintHitSoundOptions={"None","TakeHit","WoundVoice","WoundHeavyVoice","WoundFrostVoice","HazardDamage","PitFall","DeathVoice","Grunt","Attack"};
        /// <summary>
        /// "HAZARD DAMAGE" and "HAZARD,DAMAGE" are two separate entries; the second holds a comma.
        /// </summary>
        internal static readonly string[] SprintFeedbackEventOptions={"None","DAMAGE","HAZARD","HAZARD DAMAGE","HAZARD,DAMAGE","FROST DAMAGE"};
        private static readonly string[] DashChargeVoiceFiles={"Hornet_race_antic_01.wav","Hornet_race_antic_02.wav","Hornet_race_antic_03.wav"};
        /// <summary>
        /// Starts at -1, which is outside the three valid indexes of the voice file array above.
        /// </summary>
        private static int dashChargeLastVoice=-1;
        private static readonly string[] DownDiveNativeBundleFiles={"herocollections_assets_shared.bundle","herodynamic_assets_all.bundle","tk2dcollections_assets_crestshrine.bundle","tk2danimations_assets_crestshrine.bundle"};
        private static readonly System.Reflection.FieldInfo AnimatorRealtimeField=AccessTools.Field(typeof(tk2dSpriteAnimator),"isRealtime");
        /// <summary>
        /// The four bundle collections use OrdinalIgnoreCase, so file names that differ only in
        /// letter case share one entry.
        /// </summary>
        private static readonly Dictionary<string,AssetBundle> AllOutLoadedBundles=new Dictionary<string,AssetBundle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A name listed here is recorded separately from the loaded-bundle dictionary above.
        /// </summary>
        private static readonly HashSet<string> AllOutDiskOwnedBundles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This set and the next one hold one entry per name whose failure has been logged, and a
        /// set keeps any name only once.
        /// </summary>
        private static readonly HashSet<string> AllOutLoggedBundleFailures=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AllOutLoggedAssetFailures=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Idle and jump clip names, listed in a fixed order.
        /// </summary>
        private static readonly string[] AllOutIdleClipNames={"Battle Idle","Idle","Idle Right","Idle Left","Idle L1","Rest","Wake","Stand"};
        private static readonly string[] AllOutJumpClipNames={"Jump Rise","Jump","Jump Antic","Leap Rise","Leap","Air Idle 1","Tele Antic","Fall"};
        /// <summary>
        /// All tokens are lowercase, some with a leading underscore.
        /// </summary>
        private static readonly string[] AllOutExcludedVoiceTokens={"sing","hum","talk","sleep","tired","snore","death","zaza","pilgrim","notice","stun","startle","move","walking","running","sliding","flailing","ring_bounce","throw_disc","blackthreaded","_bt","_loop"};
        /// <summary>
        /// Internal and not readonly, so code elsewhere in the assembly can change it at run time;
        /// it starts at 360.
        /// </summary>
        internal static int DeltarunePixelHeight=360;
        private static readonly Color DeltaruneHeartColor=new Color(1,.08f,.10f);
        private static readonly Color DeltaruneBoardColor=new Color(.05f,.85f,.12f);
        /// <summary>
        /// Eleven rows of thirteen characters, where 'X' marks a filled cell and '.' an empty one.
        /// </summary>
        private static readonly string[] DeltaruneHeartRows={"..XXX...XXX..",".XXXXX.XXXXX.","XXXXXXXXXXXXX","XXXXXXXXXXXXX","XXXXXXXXXXXXX",".XXXXXXXXXXX.","..XXXXXXXXX..","...XXXXXXX...","....XXXXX....",".....XXX.....","......X......"};
        /// <summary>
        /// Seven rows of fifteen characters using the same 'X' and '.' scheme.
        /// </summary>
        private static readonly string[] DeltaruneArrowRows={"........XX.....","........XXXX...","XXXXXXXXXXXXXX.","XXXXXXXXXXXXXXX","XXXXXXXXXXXXXX.","........XXXX...","........XX....."};
        /// <summary>
        /// Reaches HealthManager's private hp field, so hit points can be read or set directly.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HealthField=AccessTools.Field(typeof(HealthManager),"hp");
        private static readonly System.Reflection.FieldInfo CameraShakeRealtimeField=AccessTools.Field(typeof(CameraShakeManager),"isRealtime");
        /// <summary>
        /// Both previous-index fields start at -1, which matches no array index.
        /// </summary>
        private static int previousFinalTauntIndex=-1;
        private static int previousFinalDialogueIndex=-1;
        /// <summary>
        /// Internal and mutable, with "Classic" as its starting value.
        /// </summary>
        internal static string FinalExecutionScene="Classic";
        internal static string FinalHitEffectName="";
        /// <summary>
        /// Five emitters: the three named silk entries loop for 20 seconds, while the two Blast
        /// entries run for .1 seconds and emit at a rate of 1000.
        /// </summary>
        private static readonly SilkStreamEmitter[] SilkStreamEmitters={
            new SilkStreamEmitter{Name="silk (2)",Looping=true,Duration=20,LifeMin=.25f,LifeMax=.35f,SpeedMin=25,SpeedMax=40,SizeMin=6,SizeMax=8,Gravity=3,MaxParticles=10,Rate=10,ArcStart=85.3f,Arc=62.7f,ShapeRadius=1,Stretch=true,SpinRadians=5.236f,SizeCurve=new[]{0,.42f,.24f,.76f,1,.99f},RandomRow=true,SideJitter=true},
            new SilkStreamEmitter{Name="silk (3)",Wispy=true,Looping=true,Duration=20,LifeMin=.3f,LifeMax=.4f,SpeedMin=30,SpeedMax=40,SizeMin=.7f,SizeMax=1,Gravity=3,MaxParticles=30,Rate=30,ArcStart=105,Arc=20,ShapeRadius=1,SpinRadians=87.266f,FullAlphaHold=true,SideJitter=true},
            new SilkStreamEmitter{Name="silk (4)",Looping=true,Duration=20,LifeMin=.25f,LifeMax=.35f,SpeedMin=2,SpeedMax=4,SizeMin=3,SizeMax=4,Gravity=0,MaxParticles=500,Rate=200,ArcStart=89.85f,Arc=45,ShapeRadius=.304f,SizeCurve=new[]{0,.3f,1,.99f},RandomRow=true},
            new SilkStreamEmitter{Name="Blast",Duration=.1f,LifeMin=.25f,LifeMax=.35f,SpeedMin=20,SpeedMax=120,SizeMin=6,SizeMax=8,Gravity=3,MaxParticles=1000,Rate=1000,ArcStart=102,Arc=40,ShapeRadius=1,Stretch=true,SpinRadians=5.236f,SizeCurve=new[]{0,.42f,.24f,.76f,1,.99f},RandomRow=true},
            new SilkStreamEmitter{Name="Blast/silk (4)",Wispy=true,Duration=.1f,LifeMin=.3f,LifeMax=.4f,SpeedMin=20,SpeedMax=100,SizeMin=.7f,SizeMax=1,Gravity=3,MaxParticles=1000,Rate=1000,ArcStart=97.6f,Arc=40,ShapeRadius=1,SpinRadians=87.266f,FullAlphaHold=true,SideJitter=true}
        };
        /// <summary>
        /// The three voice lists hold file names only; the clips themselves come from elsewhere.
        /// </summary>
        private static readonly string[] CounterOpeningVoiceFiles={"Hornet_Fight_Laugh_01.wav","Hornet_Fight_Laugh_02.wav"};
        private static readonly string[] CounterRecoveryVoiceFiles={"Hornet_Dialogue_Generic_02.wav","Hornet_Dialogue_Generic_03.wav","Hornet_Dialogue_Generic_05.wav"};
        private static readonly string[] BackstepVoiceFiles={"Hornet_Fight_Yell_03.wav","Hornet_Fight_Yell_05.wav","Hornet_Fight_Yell_07.wav"};
        private static int laceDownstabBurstLoadGeneration=-1;
        /// <summary>
        /// Reaches the hero's private skillEventTarget field.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NativeSkillFsmField=AccessTools.Field(typeof(HeroController),"skillEventTarget");
        /// <summary>
        /// Both "N Throw" and "N throw" are listed, and both "BossNeedle" and "Boss Needle", so
        /// each spelling is present as written.
        /// </summary>
        private static readonly string[] NativeSkillCastStatePrefixes={"Do ","N Throw","N throw","Needle","Silkspear","Start Throw","A Sphere","B Needle","BossNeedle","Boss Needle","Silk Charge","S Bomb","Silk Bomb","Parry","Silk Check","Initial Silk Cost"};
        /// <summary>
        /// Unlike the handmaiden list above, these paths use forward slashes.
        /// </summary>
        private static readonly string[] OneHitCounterBundleFiles={"atlases_assets_assets/sprites/_atlases/heart_deaths.spriteatlas.bundle","sharedeffects_assets_all.bundle","atlases_assets_assets/sprites/_atlases/hornet.spriteatlas.bundle","animations_assets_shared.bundle"};
        /// <summary>
        /// Seven sprite names numbered 0000 to 0006 in order.
        /// </summary>
        private static readonly string[] OneHitBodySpriteNames={"heart_death_hornet0000","heart_death_hornet0001","heart_death_hornet0002","heart_death_hornet0003","heart_death_hornet0004","heart_death_hornet0005","heart_death_hornet0006"};
        private static int oneHitCounterAssetsLoadGeneration=-1;
        private static int phantomDiveAssetsLoadGeneration=-1;
        /// <summary>
        /// The visual bundles and the audio bundle for the sustained sprint are kept in separate
        /// lists.
        /// </summary>
        private static readonly string[] SustainedSprintVisualBundleFiles={"tk2dcollections_assets_areaslab.bundle","tk2danimations_assets_areaslab.bundle"};
        private static readonly string[] SustainedSprintAudioBundleFiles={"sfxstatic_assets_areaslab.bundle"};
        /// <summary>
        /// A body size 0.9 wide and 1.6 tall, named as a fallback.
        /// </summary>
        private static readonly Vector2 TargetedDiveBodyFallbackSize=new Vector2(.9f,1.6f);
        /// <summary>
        /// Looked up by the exact stored field name behind HeroAnimationController's
        /// IsPlayingHurtAnim property.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HeroHurtAnimationField=AccessTools.Field(typeof(HeroAnimationController),"<IsPlayingHurtAnim>k__BackingField");
        /// <summary>
        /// A minimum body size 0.45 wide and 1.75 tall.
        /// </summary>
        private static readonly Vector2 PerfectDodgeMinBodySize=new Vector2(.45f,1.75f);
        /// <summary>
        /// The initHp and slashImpactPrefab handles reach private HealthManager fields.
        /// </summary>
        private static readonly System.Reflection.FieldInfo WeaverEnemyInitialHp=AccessTools.Field(typeof(HealthManager),"initHp");
        private static readonly System.Reflection.FieldInfo WeaverSlashImpactPrefab=AccessTools.Field(typeof(HealthManager),"slashImpactPrefab");
        /// <summary>
        /// A holder for one assist figure: its root object, scale, voices, and the selected, idle
        /// and jump clips it uses.
        /// </summary>
        private sealed class FinalAssistSilhouette { internal string Name; internal GameObject Root; internal float Scale; internal AudioClip[] Voices; internal bool VisibleBody; internal string[] PreferredClips; internal bool RequireActiveClip; internal tk2dSpriteAnimationClip SelectedClip; internal tk2dSpriteAnimationClip IdleClip; internal tk2dSpriteAnimationClip JumpClip; internal bool InvertFacing; }
        /// <summary>
        /// Describes how an assist is found: by name aliases, bundle files and asset paths, plus
        /// voice sources and clip preferences.
        /// </summary>
        private sealed class AllOutAssistSpec { internal string Name; internal float Scale; internal int Archetype; internal string[] Aliases; internal string[] VoiceAliases; internal string[] VoiceNames; internal string[] BundleFiles; internal string[] AssetPaths; internal string[] PreferredClips; internal bool RequireActiveClip; internal string[] VoiceBundleFiles; internal bool InvertFacing; }
        /// <summary>
        /// One attacker entry, which is either the hero (IsHero) or an assist, with its angle and
        /// approach delay.
        /// </summary>
        private sealed class AllOutAttacker { internal string Name; internal FinalAssistSilhouette Assist; internal bool IsHero; internal float Angle; internal float ApproachDelay; }
        /// <summary>
        /// This holder and the next one store a renderer's or sorting group's layer and order so
        /// they can be set back afterwards.
        /// </summary>
        private sealed class FinalDialogueRenderer { internal Renderer Renderer; internal int Layer; internal int Order; }
        private sealed class FinalDialogueGroup { internal SortingGroup Group; internal int Layer; internal int Order; }
        /// <summary>
        /// Stores a renderer's sorting, its enabled state, a property block and an optional sprite
        /// color.
        /// </summary>
        private sealed class FinalRendererState { internal Renderer Renderer; internal int SortingLayerId; internal int SortingOrder; internal bool WasEnabled; internal MaterialPropertyBlock Properties; internal SpriteRenderer SpriteRenderer; internal Color SpriteColor; }
        /// <summary>
        /// This holder and the next one store time and update-mode settings for particles and
        /// animators.
        /// </summary>
        private sealed class FinalParticleState { internal ParticleSystem System; internal bool UsedUnscaledTime; internal ParticleSystem.MinMaxGradient StartColor; }
        private sealed class FinalAnimatorState { internal Animator Animator; internal AnimatorUpdateMode UpdateMode; }
        /// <summary>
        /// A sprite's base color, scale and position, plus the drift applied on top of them.
        /// </summary>
        private sealed class FinalEffectSprite { internal SpriteRenderer Renderer; internal Color BaseColor; internal Vector3 BaseScale; internal Vector3 BasePosition; internal Vector3 Drift; }
        /// <summary>
        /// Camera shake that fades out over a fixed duration. The manager asks GetOffset for each
        /// elapsed time and IsDone to know when to stop.
        /// </summary>
        private sealed class FinalExecutionCameraShake : ICameraShake
        {
            private readonly float magnitude;
            private readonly float duration;
            private readonly float phase;
            internal FinalExecutionCameraShake(float magnitude,float duration)
            {
                this.magnitude=magnitude;
                this.duration=duration;
                // A random phase from 0 to 10, so two shakes started together do not move in step.
                phase=UnityEngine.Random.value*10;
            }
            /// <summary>
            /// Always finishable, scene-bound, with no freeze frames, no vibration and default
            /// world force.
            /// </summary>
            public bool CanFinish{get{return true;}}
            public bool PersistThroughScenes{get{return false;}}
            public int FreezeFrames{get{return 0;}}
            public ICameraShakeVibration CameraShakeVibration{get{return null;}}
            public CameraShakeWorldForceIntensities WorldForceOnStart{get{return default(CameraShakeWorldForceIntensities);}}
            public float Magnitude{get{return magnitude;}}
            public Vector2 GetOffset(float elapsedTime)
            {
                // Progress is elapsed time over duration, clamped to 0..1; at duration 1 and
                // elapsed .5 it is .5.
                float progress=Mathf.Clamp01(elapsedTime/duration);
                // A squared fall-off, so at progress .5 the envelope is .25 and at the end it is
                // 0.
                float envelope=(1-progress)*(1-progress);
                // Fast sine and cosine waves at 91 and 127 radians per second; y also uses a
                // scaled phase, so the two axes stay out of step.
                float x=Mathf.Sin((elapsedTime+phase)*91);
                float y=Mathf.Cos((elapsedTime+phase*.73f)*127);
                // The y component is also scaled by the outer class's CounterGuardWindow; with
                // magnitude .5 at half the duration, the total scale is .125.
                return new Vector2(x,y*CounterGuardWindow)*(magnitude*envelope);
            }
            /// <summary>
            /// Ends once elapsed time reaches the duration, the same point where the envelope
            /// reaches 0.
            /// </summary>
            public bool IsDone(float elapsedTime){return elapsedTime>=duration;}
        }
        /// <summary>
        /// A reference holder for one HealthManager, so the result can be set and read through a
        /// shared object.
        /// </summary>
        private sealed class HeartGrabTravelResult { internal HealthManager Target; }
        /// <summary>
        /// Settings for one particle emitter; the SilkStreamEmitters array above shows the values
        /// used.
        /// </summary>
        private sealed class SilkStreamEmitter {
            internal string Name;internal bool Wispy,Looping,RandomRow,SideJitter;internal float Duration,LifeMin,LifeMax,SpeedMin,SpeedMax,SizeMin,SizeMax;internal float Gravity,ArcStart,Arc,ShapeRadius,SpinRadians;internal float[] SizeCurve;
            internal int MaxParticles;internal float Rate;internal bool Stretch,FullAlphaHold;
        }
        /// <summary>
        /// A named warmup step holding either an Action to run directly or a factory for a
        /// coroutine.
        /// </summary>
        private sealed class AssetWarmupStep { internal string Name; internal Action Run; internal Func<IEnumerator> Routine; }
        /// <summary>
        /// One projectile with its visual and two trail lines. HitTargets is a set of ints, so each
        /// id counts only once for this satellite.
        /// </summary>
        private sealed class ChargedWhipSatellite {
            internal GameObject Visual;internal LineRenderer TrailGlow,TrailCore;internal HealthManager Anchor;
            internal Vector2 Offset,Position,PreviousPosition,Direction;internal float SpawnedAt,AimDuration,PauseDuration,LaunchDelay,InitialAngle;internal bool Fired;
            internal readonly HashSet<int>HitTargets=new HashSet<int>();internal readonly List<Vector3>Trail=new List<Vector3>();
        }
        /// <summary>
        /// One ring line (core plus glow) with its tilt, spin, flattening and spawn timing.
        /// </summary>
        private sealed class CocoonLoop {
            internal LineRenderer Core,Glow;internal float Tilt,TiltSpeed,Phase,FlattenY;
            internal float RadiusScale,AlphaScale;
            internal float SpawnAngle,SpawnDelay;
        }
        /// <summary>
        /// A strand owns its own list of loops and records when and at what angle it snapped.
        /// </summary>
        private sealed class CocoonStrand {
            internal readonly List<CocoonLoop>Loops=new List<CocoonLoop>();internal float SnapStartedAt;internal float BreakAngle;
        }
        /// <summary>
        /// The enemy held by a counter guard, with its control lease and any contact damage and
        /// collision ignores to put back when the hold ends.
        /// </summary>
        private sealed class CounterGuardVictim {
            internal WeaverEnemyControlLease Control;internal HealthManager Target;internal Rigidbody2D Body;internal GameObject Root;internal Vector3 RootOffset;
            internal readonly List<DamageHeroState>ContactDamage=new List<DamageHeroState>();internal readonly List<CollisionIgnoreState>IgnoredCollisions=new List<CollisionIgnoreState>();
            /// <summary>
            /// Gravity keeps the body's earlier gravity value; NextAttackCancelAt holds a time.
            /// </summary>
            internal float Gravity,NextAttackCancelAt;
            /// <summary>
            /// The held enemy under the name the heart grab uses. GroundedBottomOffset is how far
            /// the bottom of a grounded victim lies below its target point (0 while airborne), and
            /// StraightenVelocity the velocity it straightens out with when the hold lets go.
            /// </summary>
            internal HealthManager Victim=>Target;internal float GroundedBottomOffset;internal Vector2 StraightenVelocity;
        }
        /// <summary>
        /// One enemy caught by a riposte, with the beat it joined on, its fan slot, its side, and
        /// its catch time and position.
        /// </summary>
        private sealed class CounterRiposteCatch {
            internal HealthManager Target;internal CounterGuardVictim Victim;internal int JoinedBeat,FanIndex;internal float Side,CaughtTime,BottomExtent;internal Vector2 CaughtAt;internal CounterStunPose Pose;
        }
        /// <summary>
        /// Keeps the animator's original clip and playing state next to the stun clip, so the
        /// earlier animation can be set back.
        /// </summary>
        private sealed class CounterStunPose { internal tk2dSpriteAnimator Animator;internal tk2dSprite Sprite;internal tk2dSpriteAnimationClip Clip,OriginalClip;internal bool WasPlaying;internal float StartedAt; }
        /// <summary>
        /// An enemy taken by the cross slash, with its vertical extents and drop height, and the
        /// animators, contact damage and collisions to put back later.
        /// </summary>
        private sealed class CrossSlashVictim {
            internal WeaverEnemyControlLease Control;internal HealthManager Target;internal Rigidbody2D Body;internal GameObject Root;internal Vector3 RootOffset;
            internal float Gravity,BottomExtent,TopExtent,SlamDropHeight;
            internal bool Blacklisted,LoggedResponse;
            internal readonly List<CrossSlashAnimatorState>Animators=new List<CrossSlashAnimatorState>();
            internal readonly List<DamageHeroState>ContactDamage=new List<DamageHeroState>();
            internal readonly List<CollisionIgnoreState>IgnoredCollisions=new List<CollisionIgnoreState>();
        }
        /// <summary>
        /// Stores an animator's original clip, frame, fps and paused or playing state, along with
        /// the death clip used instead.
        /// </summary>
        private sealed class CrossSlashAnimatorState {
            internal tk2dSpriteAnimator Animator;internal tk2dSpriteAnimationClip OriginalClip,DeathClip;
            internal bool WasPlaying,WasPaused;internal int OriginalFrame;internal float PoseStartedAt,OriginalFps;
        }
        /// <summary>
        /// A finisher waiting to be applied: its target and the damage amount.
        /// </summary>
        private sealed class CrossSlashPendingFinisher { internal HealthManager Target;internal int Damage; }
        /// <summary>
        /// An enemy dragged by the phantom dive, from its start position to a landing height.
        /// </summary>
        private sealed class PhantomDiveDragVictim {
            internal HealthManager Target;internal Rigidbody2D Body;internal Vector2 StartPosition;internal float LandingY,DropHeight;
        }
        /// <summary>
        /// Copies a DamageEnemies component's damage settings so that a temporary change can be
        /// reversed.
        /// </summary>
        private sealed class AirSpinDamagerSnapshot {
            internal DamageEnemies Damager;internal AttackTypes AttackType;internal bool UseNailDamage;internal float NailDamageMultiplier;
            internal int DamageDealt;internal float DamageMultiplier;internal bool MultiHitter;internal int StepsPerHit;
            internal float MagnitudeMultiplier;internal bool IgnoreInvulnerable,ManualTrigger,HitOnceUntilEnd,CanWeakHit;
            internal float StunDamage;
        }
        /// <summary>
        /// A decoy hold, storing the target, its root transform and a sign.
        /// </summary>
        private sealed class BlinkDecoyHold {
            internal HealthManager Target;internal Transform Root;internal float Sign;
        }
    }
}
