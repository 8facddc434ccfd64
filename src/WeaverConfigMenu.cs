/*
 * Attaches Chinese display metadata for the F1 configuration menu to entries that are bound
 * elsewhere. The static constructor fills a lookup keyed by "Section/Key" with a tab, a title, a
 * description and a descending order number for each entry. Apply then walks every entry bound in
 * a ConfigFile, looks it up, and decides whether the entry is shown. The chosen metadata is
 * carried as a ConfigurationManagerAttributes tag inside a rebuilt ConfigDescription, which is
 * written back through reflection. Apply must run after the entries it should affect are bound,
 * because it only sees entries present in the file at that moment.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace WeaverCrestMod
{
    /// <summary>
    /// 汉化 F1 配置菜单（Configuration Manager 插件）。
    /// 菜单把已绑定条目按 Category 归组为标签页、把 DispName 当作展示标题、
    /// 把 Order 当作显示顺序。条目绑定在别处，这里只改展示用的元数据。
    ///
    /// DescriptionField 通过反射取得 ConfigEntryBase.Description 自动属性的后备字段。
    /// 找不到时保留英文名称、菜单不隐藏任何条目。
    /// </summary>
    internal static class WeaverConfigMenu
    {
        /// <summary>
        /// Tab names used as Category values; IsCategoryInBuild compares against these same
        /// constants, so renaming one changes both the tab label and how that tab is gated.
        /// </summary>
        private const string Basics = "00 基本开关";
        private const string Combo = "01 普通攻击";
        private const string Spin = "02 空圆斩";
        private const string SpinHover = "03 空圆斩 · 滞空";
        private const string SpinLunge = "04 空圆斩 · 冲刺突进";
        private const string Dive = "05 下劈";
        private const string DashSlash = "06 蓄力冲刺斩";
        private const string Backstep = "07 游丝步";
        private const string Blink = "08 闪现";
        private const string Parry = "09 弹反";
        private const string HeartGrab = "10 心脏抓取";
        private const string WeaverTime = "11 织者时间";
        private const string Execution = "12 处决";
        private const string Waltz = "13 丝之圆舞曲";
        private const string ThreadNeedle = "14 挑线针";
        private const string SacredHeart = "15 编织者圣心";
        private const string Charm = "16 织针曲招募";
        private const string BrutalSmash = "17 粗暴碎击";

        /// <summary>
        /// Display data for one registered entry; Apply copies it field by field into the menu
        /// attributes.
        /// </summary>
        private sealed class Item
        {
            internal string Category;
            internal string Name;
            internal string Description;
            internal int Order;
        }

        // key: "Section/Key"；Order 按登记顺序递减，让各节保持原来的顺序
        private static readonly Dictionary<string, Item> Items =
            new Dictionary<string, Item>(StringComparer.Ordinal);
        /// <summary>
        /// Add hands this out and then decrements it, so the first registration gets 100000, the
        /// second 99999, and so on; a later registration always has a lower Order than an earlier
        /// one.
        /// </summary>
        private static int nextOrder = 100000;

        /// <summary>
        /// Null when the field cannot be found on the loaded ConfigEntryBase type; Apply checks
        /// that first and then changes nothing.
        /// </summary>
        private static readonly FieldInfo DescriptionField = typeof(ConfigEntryBase).GetField(
            "<Description>k__BackingField",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// 登记顺序即 F1 菜单里的显示顺序（Order 递减，不依赖排序方向）。
        /// </summary>
        static WeaverConfigMenu()
        {
            // Each call registers one key; a later Add for the same Section/Key replaces the
            // earlier item and takes a new, lower Order, which moves it to the later position.
            Add("Hit Pause", "HeavyFinisher", Basics, "三段重击卡肉", "第三段重击每次命中时的短暂停顿。");
            Add("Hit Pause", "AirSpin", Basics, "空圆斩卡肉", "空圆斩命中敌人时的短暂停顿。");
            // Tabs follow the category argument, not the section: this Weaver Time entry goes
            // under the basic-switches tab, while the other Weaver Time keys further down get
            // their own tab.
            Add("Weaver Time", "Enabled", Basics, "大黄蜂时间", "后空翻或游丝步闪过攻击时放慢时间并反击。关闭后闪避仍有保护，但不会放慢时间。");

            Add("Combat", "ComboWindow", Combo, "连段间隔（秒）", "三段普攻中，两次攻击之间允许的最长间隔。");
            Add("Normal Combo Movement", "FirstAttackForwardDistance", Combo, "第一击前进距离", "第一击附带的向前位移；砍中敌人立即停止。0 = 关闭。");
            Add("Normal Combo Movement", "SecondAttackForwardDistance", Combo, "第二击前进距离", "第二击附带的向前位移；砍中敌人立即停止。0 = 关闭。");

            Add("Air Spin", "TriggerClearance", Spin, "出招所需离地高度", "大黄蜂脚下至少要有这么高（世界单位）的空间才能放出空圆斩。越大越不容易被小跳误触，刀光也不会擦地。");
            Add("Air Spin", "MinAirborneTime", Spin, "出招所需滞空时间（秒）", "离地后至少经过这么久才能放出空圆斩，防止走下台阶就误触。0 = 关闭此限制。");
            Add("Air Spin", "Duration", Spin, "旋转时长（秒）", "普通空圆斩转一圈的时间；越长，命中次数越多。");
            Add("Air Spin", "RangeScale", Spin, "范围倍率", "判定半径与刀光大小一起缩放（1 = 原始 3.5 单位刀光）。");
            Add("Air Spin", "HitInterval", Spin, "命中间隔（秒）", "同一敌人两次受伤之间的最短间隔；越小，一圈打得越多次。");
            Add("Air Spin", "DamagePerHit", Spin, "伤害倍率", "按顺序递减的固定伤害序列（普攻的 30%、30%、20%、20%，之后每次 10%）的整体倍率。1 = 原序列。");
            Add("Air Spin", "Knockback", Spin, "击退力度", "每次命中把敌人往刀光边缘推的力度，避免敌人贴身。0 = 不击退；过大会把敌人推出范围、减少命中数。");
            Add("Air Spin", "ContactDamageOff", Spin, "关闭敌人碰撞伤害（秒）", "正在被切的敌人身体碰撞伤害暂时关闭的时长，每次命中刷新。0 = 不关闭。");
            Add("Air Spin", "SilkCollectWindow", Spin, "吸收灵丝时间（秒）", "旋转结束后继续吸收打出来的灵丝团的时长（灵丝团刚生成时还不能拾取）。0 = 关闭。");

            Add("Air Spin", "HoverEnabled", SpinHover, "启用滞空", "放出空圆斩时取消下落并降低重力，让大黄蜂在空中短暂停留着旋转。关闭 = 沿原跳跃弧线移动。");
            Add("Air Spin", "HoverGravityScale", SpinHover, "滞空重力倍率", "滞空旋转期间的重力（相对正常重力）。0 = 完全悬停，1 = 不滞空。突进命中后贴住敌人时也使用此值。");
            Add("Air Spin", "HoverRiseKeep", SpinHover, "上升速度保留比例", "出招时如果还在上升，保留多少上升速度（下落一律清零）。1 = 全部保留。");
            Add("Air Spin", "HoverOncePerAirtime", SpinHover, "每次离地只滞空一次", "开启后，离地后只有第一次空圆斩会滞空；空圆斩命中敌人或落地后恢复。关闭 = 每次都滞空。");

            Add("Air Spin", "LungeEnabled", SpinLunge, "启用冲刺突进", "空中放出空圆斩后，在输入窗口内立刻按下冲刺，空圆斩会像卡梅莉塔的锯旋突进一样向前冲出；命中第一个敌人后减速贴住。先按冲刺再攻击只会是普通空中冲刺。只有冲刺突进能把飞行弹幕弹回去。消耗本次空中冲刺。");
            Add("Air Spin", "LungeInputWindow", SpinLunge, "输入窗口（秒）", "空圆斩放出后，允许按下冲刺转为突进的最长时间。");
            Add("Air Spin", "LungeDuration", SpinLunge, "未命中时的总时长（秒）", "突进一直没有命中敌人时持续的时间。命中后改为从命中那一刻起，按普通空圆斩的旋转时长转完。");
            Add("Air Spin", "LungeRevolutions", SpinLunge, "未命中时的旋转圈数", "未命中阶段刀光转的圈数；身体会重复播放高速旋转帧。");
            Add("Air Spin", "LungeWindupTime", SpinLunge, "蓄势时间（秒）", "爆发前几乎停住的一小段，用来衬托加速感。0 = 立即爆发。");
            Add("Air Spin", "LungeWindupSpeed", SpinLunge, "蓄势速度", "蓄势阶段的前进速度。");
            Add("Air Spin", "LungeAccelTime", SpinLunge, "爆发加速时间（秒）", "从蓄势速度加速到峰值速度所用的时间；前慢后快，速度集中在末尾猛冲出去。");
            Add("Air Spin", "LungePeakSpeed", SpinLunge, "峰值速度", "爆发后的前进速度（世界单位/秒），直线段和平抛段都保持这个水平速度。");
            Add("Air Spin", "LungeStraightDistance", SpinLunge, "直线冲刺距离", "从起点算起水平直冲的距离，之后恢复重力，像平抛一样划弧落下。");
            Add("Air Spin", "LungeFallGravityScale", SpinLunge, "平抛段重力倍率", "平抛段的重力（相对正常重力）。越大，弧线越早、越陡地往下弯。");
            Add("Air Spin", "LungeHitSpeed", SpinLunge, "命中后速度", "命中第一个敌人后减速到的前进速度，用来贴着敌人磨。0 = 完全停住。");
            Add("Air Spin", "LungeBrakeTime", SpinLunge, "命中刹车时间（秒）", "从峰值速度减到命中后速度所用的时间。");
            Add("Air Spin", "LungeEndSpeedCap", SpinLunge, "结束时速度上限", "突进结束时水平速度的上限，避免没打中时把大黄蜂甩飞出去。");

            // This tab is a literal rather than one of the constants, so IsCategoryInBuild never
            // gates it; only the release editability check in Apply can hide it.
            Add("Developer", "ShowAttackHitboxes", "99 开发调试", "显示所有攻击碰撞体", "青色：原生攻击碰撞体；红色：敌方伤害与危险物；黄色：实际攻击查询；绿色：空圆斩下半部反弹接触区。默认关闭，仅开发版开放。");

            // The hitbox section and the dive behaviour section share one tab; the order of their
            // entries within it comes from the registration order here.
            Add("Down Dive Hitbox", "OffsetX", Dive, "碰撞体：前后偏移", "世界水平方向偏移，正值向面朝方向前移，转身时镜像。");
            Add("Down Dive Hitbox", "OffsetY", Dive, "碰撞体：上下偏移", "世界竖直方向偏移，正值向上。只改判定，不移动身体图像。");
            Add("Down Dive Hitbox", "Scale", Dive, "碰撞体：整体缩放", "同时缩放实际下刺判定的宽与长，不改变大黄蜂撞墙和落地的身体碰撞。");
            Add("Down Dive Hitbox", "StretchX", Dive, "碰撞体：横向拉伸（宽度）", "沿旋转后判定框的本地 X 轴放宽或收窄；最终宽度 = 原宽度 × 整体缩放 × 此值。");
            Add("Down Dive Hitbox", "StretchY", Dive, "碰撞体：纵向拉伸（长度）", "沿织针方向延长或缩短；最终长度 = 原长度 × 整体缩放 × 此值。");
            Add("Down Dive Hitbox", "RotationDegrees", Dive, "碰撞体：额外旋转（度）", "在当前下刺角度上追加旋转；转身时镜像。可配合显示碰撞体实时对齐织针。");
            Add("Down Dive", "BaseWindUpSeconds", Dive, "基础蓄力悬停（秒）", "下刺前在空中悬停的基础时间。");
            Add("Down Dive", "DistanceWindUpMultiplier", Dive, "距离追加蓄力倍率", "额外蓄力 = 目标距离 / 46 × 此倍率。0 = 不按距离追加。");
            Add("Down Dive", "NoTargetAngleDegrees", Dive, "无目标时下刺角度", "没有锁定目标时，下刺方向与水平线的夹角（度）。90 = 垂直向下。");
            Add("Down Dive", "ImpactDamageMultiplier", Dive, "冲击伤害倍率", "下刺对每个目标造成的单次冲击伤害（普攻伤害的倍数）。");
            Add("Down Dive", "SlideDistanceMultiplier", Dive, "落地滑行距离倍率", "落地后滑行距离的倍率；越大滑得越远，高度和角度的影响仍然生效。");
            Add("Down Dive", "SlideReverseBrakeMultiplier", Dive, "反向刹车倍率", "滑行时按住反方向的刹车力度。");

            Add("Dash Collision", "AnticDuration", DashSlash, "起手蓄势时间（秒）", "冲刺斩起手时短暂减速的蓄势时长。");
            Add("Dash Collision", "AnticSpeed", DashSlash, "起手速度", "蓄势阶段的水平移动速度。");
            Add("Dash Collision", "BurstDuration", DashSlash, "爆发加速时间（秒）", "从起手速度爆发到峰值速度所用的时间。");
            Add("Dash Collision", "PeakSpeed", DashSlash, "峰值速度", "冲刺斩的最高水平速度（世界单位/秒）。");
            Add("Dash Collision", "ForwardDistance", DashSlash, "冲刺距离", "出招后最多向前冲的距离。");
            Add("Dash Collision", "RecoilDistance", DashSlash, "撞击后弹回距离", "撞上敌人或墙后在地面向后弹回的距离。");
            Add("Dash Collision", "RecoilDuration", DashSlash, "弹回时间（秒）", "地面向后弹回所用的时间。");
            Add("Dash Collision", "ChargedDistanceBonus", DashSlash, "满蓄力距离加成", "满蓄力时额外增加的冲刺距离（冲刺距离的倍数）。2.2 = 未蓄力的 3.2 倍。");
            Add("Dash Collision", "FullChargeHoldSeconds", DashSlash, "满蓄力保持时间（秒）", "蓄满后还能继续按住多久，超时自动出招。");
            Add("Dash Collision", "FullChargeRangeScale", DashSlash, "满蓄力判定倍率", "满蓄力冲刺斩的判定范围（相对普通冲刺斩）。");
            Add("Dash Collision", "FullChargePassHitstop", DashSlash, "满蓄力穿敌顿帧（秒）", "满蓄力冲刺斩每穿过一个敌人时的顿帧。");
            Add("Dash Collision", "FullChargeLaunchHitstop", DashSlash, "击飞顿帧（秒）", "敌人被击杀并击飞时的顿帧。");
            Add("Dash Collision", "CorpseLaunch", DashSlash, "尸体击飞力度", "蓄力冲刺斩击杀敌人后把尸体甩飞的力度（1 = 旧版力度）。");
            Add("Dash Collision", "ChargeShakeMax", DashSlash, "蓄力震屏强度", "蓄力时屏幕震动从零逐渐增强到此强度，出招时停止。0 = 关闭。");
            Add("Dash Collision", "FullChargeEnergyScale", DashSlash, "满蓄力能量特效大小", "满蓄力时大黄蜂周围能量特效的大小（1 = 原版超级跳时的大小）。");
            Add("Dash Collision", "FullChargeEnergyForward", DashSlash, "满蓄力能量特效前移", "能量特效沿冲刺方向的偏移（0 = 原版超级跳的位置）。");

            Add("Backstep", "Speed", Backstep, "后撤速度", "水平后撤速度（世界单位/秒）。");
            Add("Backstep", "Distance", Backstep, "最大后撤距离", "按住冲刺键时最多后撤的距离；轻按仍最多后撤 3.2 单位。");
            Add("Backstep", "InvulnerabilityDuration", Backstep, "无敌时间（秒）", "后撤起手开始的无敌时间（真实时间），与是否触发织者时间无关。");
            Add("Backstep", "ConfirmedDodgeExtension", Backstep, "成功闪避：额外无敌时间（秒）", "后撤无敌帧确实挡下伤害后追加的无敌时间。每次后撤只触发一次；0 = 不延长。");
            Add("Backstep", "AfterimageInterval", Backstep, "红色拖影：生成间隔（秒）", "确认闪避成功后生成纯红残影的间隔；越小越密，同时最多 8 张。");
            Add("Backstep", "AfterimageLifetime", Backstep, "红色拖影：消退时间（秒）", "每张残影从出现到完全消失的时间。");
            Add("Backstep", "AfterimageOpacity", Backstep, "红色拖影：不透明度", "残影出现时的不透明度，0 = 关闭，1 = 完全不透明；随后逐渐淡出。");

            Add("Blink", "SilkCost", Blink, "灵丝消耗", "每次闪现消耗的灵丝。");
            Add("Blink", "Distance", Blink, "闪现距离", "前方没有可绕后的敌人时，向前闪现的距离。");
            Add("Blink", "LockRange", Blink, "锁定范围", "能闪到其身后的敌人的最远距离。");
            Add("Blink", "BehindGap", Blink, "绕后间距", "出现在敌人身后时，与敌人身体之间留出的距离。");
            Add("Blink", "InvulnerabilityAfter", Blink, "出现后无敌时间（秒）", "重新出现后保持无敌的时间（闪现本身全程无敌）。");
            Add("Blink", "DecoySeconds", Blink, "诱饵持续时间（秒）", "闪现后附近敌人继续朝原位置攻击的时间；被大黄蜂击中的敌人立即清醒。0 = 关闭。");
            Add("Blink", "BackstabWindow", Blink, "背刺窗口（秒）", "绕到敌人身后后，下一次攻击附带额外硬直的有效时间。");
            Add("Blink", "BackstabStun", Blink, "背刺额外硬直", "背刺那一击额外造成的硬直值。");

            Add("Counter Parry", "ChargeCost1", Parry, "第 1 次消耗", "一次弹反消耗的织者时间充能比例。");
            Add("Counter Parry", "ChargeCost2", Parry, "第 2 次消耗", "连锁窗口内第二次弹反的消耗。");
            Add("Counter Parry", "ChargeCost3", Parry, "第 3 次消耗", "连锁窗口内第三次弹反的消耗。");
            Add("Counter Parry", "ChargeCost4", Parry, "第 4 次及以后消耗", "连锁窗口内第四次及之后每次弹反的消耗。");
            Add("Counter Parry", "ChainWindow", Parry, "连锁窗口（秒）", "弹反后这段时间内再次弹反，消耗升一档；超时后恢复为第 1 次消耗。");
            Add("Counter Parry", "ThrowDamage", Parry, "摔投伤害", "反击摔地的伤害（普攻伤害的倍数）。");

            Add("Heart Grab", "LungeAngle", HeartGrab, "飞扑角度", "空中飞扑向下的角度（与水平线的夹角，度）。越小越平、越远。");
            Add("Heart Grab", "LungeSpeed", HeartGrab, "飞扑速度", "飞扑速度（世界单位/秒）。织者时间中的跃扑为其 80%。");
            Add("Heart Grab", "SlideDistance", HeartGrab, "落地滑行距离", "把空中敌人按到地上后一起滑行的距离（1 = 默认，0 = 不滑行）。");
            Add("Heart Grab", "HoldOffsetBack", HeartGrab, "抓持位置：后方偏移", "抓住敌人时，大黄蜂位于敌人中心后方多远。");
            Add("Heart Grab", "HoldOffsetUp", HeartGrab, "抓持位置：上方偏移", "抓住敌人时，大黄蜂位于敌人中心上方多高（负数 = 下方）。");
            Add("Heart Grab", "PullPresses", HeartGrab, "扯出心脏所需按键次数", "需要连按几次攻击才能扯出心脏；不按就一直抓着。");
            Add("Heart Grab", "PullHitDamage", HeartGrab, "每次挣扯伤害", "每次挣扯的伤害（普攻伤害的倍数）。不会致死，扯出心脏那一下才会。");
            Add("Heart Grab", "SilkStreamScale", HeartGrab, "灵丝喷涌大小", "伤口喷出灵丝的大小（1 = 幻影过场动画原尺寸）。");

            Add("Weaver Time", "CounterStyle", WeaverTime, "反击方式", "织者时间按下攻击后的反击形式：连击流保留冲刺连段；一击流高速穿过目标，随后结算六道刀光。");
            Add("Weaver Time", "CounterHopMinHorizontalGap", WeaverTime, "反击前跃起门槛", "与目标的水平距离超过此值时，反击前先跳起对齐高度，否则直接穿敌。调大几乎不跳，0 = 总是跳。");
            Add("Weaver Time", "OneHitTravelSpeed", WeaverTime, "一击流：穿身速度", "一击流穿过目标时的基准速度；越低越容易看清。");
            Add("Weaver Time", "OneHitMinTravelDuration", WeaverTime, "一击流：最短穿身时间（秒）", "穿身动画的最短持续时间（真实时间）。");
            Add("Weaver Time", "OneHitMaxTravelDuration", WeaverTime, "一击流：最长穿身时间（秒）", "穿身动画的最长持续时间（真实时间）。");
            Add("Weaver Time", "OneHitAnticDuration", WeaverTime, "一击流：起手停顿（秒）", "开始穿身前的蓄势停顿。");
            Add("Weaver Time", "OneHitPostPassDelay", WeaverTime, "一击流：刀光延迟（秒）", "穿过敌人后到第一道刀光出现的停顿（真实时间）。");
            Add("Weaver Time", "OneHitHitInterval", WeaverTime, "一击流：刀光间隔（秒）", "六道刀光相邻两击之间的间隔（真实时间）。");

            Add("Execution", "FinalExecutionScene", Execution, "处决动画", "选择 Boss 最终处决演出：Classic = 经典独奏；AllOut = 四人总攻击；Deltarune = 像素弹幕。修改后从下一次处决生效，选择会随配置保存。");
            Add("Execution", "Blacklist", Execution, "处决黑名单", "逗号分隔的敌人名称片段；名单内的敌人（如固定不动的 Boss）不会被抓取、移动或硬直，只在原地挨连段。留空 = 无。每次处决会在日志里记录目标名称，方便填写。");
            Add("Execution", "WallSlamDamage", Execution, "撞墙追加伤害", "被击飞的敌人撞到墙上时的追加伤害。0 = 关闭。");

            Add("Silk Waltz", "AimDuration", Waltz, "瞄准时间（秒）", "圆舞曲瞄准阶段的时长（真实时间）。");

            Add("Thread Needle", "StartupTime", ThreadNeedle, "前摇耗时比例", "灵丝技能前摇耗时比例；越小越快。");
            Add("Thread Needle", "RecoveryTime", ThreadNeedle, "后摇耗时比例", "灵丝技能后摇耗时比例；越小越快。");
            Add("Thread Needle", "ActiveTime", ThreadNeedle, "施法中耗时比例", "施法中耗时比例；灵丝风暴持续阶段不受影响。");
            Add("Thread Needle", "RuneStartupTime", ThreadNeedle, "符文之怒前摇比例", "符文之怒前摇耗时比例。");
            Add("Thread Needle", "RuneRecoveryTime", ThreadNeedle, "符文之怒后摇比例", "符文之怒后摇耗时比例。");
            Add("Thread Needle", "RuneActiveTime", ThreadNeedle, "符文之怒形成与爆炸比例", "符文之怒形成与爆炸耗时比例。");
            Add("Thread Needle", "DecayWindowSeconds", ThreadNeedle, "伤害衰减恢复时间（秒）", "同一技能闲置多久后恢复 87% 伤害。成功施放其他灵丝技能立即恢复一档。暂停不计时。");

            Add("Sacred Heart", "HomingRedTools", SacredHeart, "追踪的红色工具", "逗号/分号分隔的红色工具名，装备编织者圣心后这些工具会拐向附近敌人。留空 = 内置名单；none/off = 关闭；* 仅用于测试。");
            Add("Sacred Heart", "HomingRange", SacredHeart, "追踪范围", "寻找敌人的半径（世界单位）。");
            Add("Sacred Heart", "TurnRateDegrees", SacredHeart, "最大转向速度", "追踪弹道每秒最多转向的角度。");
            Add("Sacred Heart", "MinProjectileSpeed", SacredHeart, "最低弹速", "工具生成时几乎没有初速时使用的弹速。");
            Add("Sacred Heart", "RequireLineOfSight", SacredHeart, "需要视线", "开启后不追踪地形后面的敌人。");
            Add("Sacred Heart", "WhiteTrail", SacredHeart, "白色拖尾", "给被圣心修改的红色工具加一段白色拖尾。");

            Add("Brutal Smash", "RiseTime", BrutalSmash, "起飞上浮时间（秒）", "刀波打出后先缓慢飘向斜上方的时长，之后迅速转向瞄准方向飞出。0 = 直接朝瞄准方向飞。");
            Add("Brutal Smash", "RiseStartSpeed", BrutalSmash, "上浮初速度", "上浮开始时的速度（世界单位/秒），到转向时减到接近停住。上浮距离约为 0.43 × 初速度 × 上浮时间。");
            Add("Brutal Smash", "LaunchRiseAngle", BrutalSmash, "上浮角度（度）", "上浮方向与水平线的夹角，朝大黄蜂面向一侧。90 = 正上方。");
            Add("Brutal Smash", "LaunchTurnDuration", BrutalSmash, "转向时间（秒）", "从上浮方向转到瞄准方向、同时加速到全速所用的时间。");
            Add("Brutal Smash Visual", "RippleSpacing", BrutalSmash, "水波纹间距", "飞行轨迹上每隔多少世界单位留下一圈扭曲空间的水波纹。0 = 关闭。");
            Add("Brutal Smash Visual", "RippleBend", BrutalSmash, "水波纹扭曲强度", "水波纹波峰把背后画面推开的距离（世界单位）。");
            Add("Brutal Smash Visual", "RippleFlipY", BrutalSmash, "水波纹上下翻转", "只有当水波纹里面显示的画面上下颠倒时才打开。");
            Add("Brutal Smash Visual", "AppearDuration", BrutalSmash, "刀波出现时间（秒）", "刀波打出时从细长的一条展开成形（略微回弹）所用的时间。0 = 直接出现。");
            Add("Brutal Smash Visual", "RippleSize", BrutalSmash, "水波纹扩散直径", "每圈水波纹最终扩散到的直径（世界单位）。");
            Add("Brutal Smash Visual", "RippleLifetime", BrutalSmash, "水波纹持续时间（秒）", "每圈水波纹扩散并消失所用的时间。");

            Add("Needolin Charm", "MaxEnemyHealthExclusive", Charm, "可招募血量上限", "只有原始最大生命值低于此值的普通敌人可以被织针曲招募（硬上限 200，只能调得更严）。");
            Add("Needolin Charm", "TargetRange", Charm, "索敌范围", "被招募的敌人搜索其他敌人进行攻击的范围。");
            Add("Needolin Charm", "FixedEnemyNames", Charm, "固定原地的敌人", "逗号/分号分隔的名称片段，命中的已支持移动型敌人会留在原区域，不跟随。");
            Add("Needolin Charm", "FollowTeleportDistance", Charm, "自动传送距离", "未在战斗的友军离主角超过这个距离约 1 秒，就会被编织回主角身边；设为 0 关闭。");
            Add("Needolin Charm", "ListenRecruitSeconds", Charm, "聆听招募时间", "原生不会听琴的小怪，在演奏内圈持续聆听这么久后被招募；设为 0 关闭。会原生听琴的小怪不受影响。");
        }

        /// <summary>
        /// Builds the lookup key exactly as Apply does (section, then "/", then key) with ordinal
        /// comparison, so spelling and case must match the bound definition.
        /// </summary>
        private static void Add(
            string section,
            string key,
            string category,
            string name,
            string description)
        {
            // Indexer assignment rather than Dictionary.Add, so a duplicate key overwrites the
            // earlier item instead of throwing inside the static constructor.
            Items[section + "/" + key] = new Item
            {
                Category = category,
                Name = name,
                Description = description,
                Order = nextOrder--,
            };
        }

        // 未编入当前构建的功能，其标签页不显示。
        private static bool IsCategoryInBuild(string category)
        {
            // Only these four tabs depend on feature flags; any other category counts as built.
            if (category == Parry) return WeaverFeatures.CounterGuard;
            if (category == HeartGrab) return WeaverFeatures.HeartGrab;
            if (category == SacredHeart) return WeaverFeatures.SacredHeart;
            if (category == Charm) return WeaverFeatures.NeedolinCharm;
            return true;
        }

        /// <summary>
        /// 给每个已绑定条目补上展示元数据（Browsable/Category/DispName/Description/Order），
        /// 其余 tag 原样保留。没有登记、不在当前构建或发布版不可编辑的条目隐藏。
        /// </summary>
        internal static void Apply(ConfigFile config)
        {
            // Without the field the rebuilt descriptions could not be stored, so the whole pass is
            // skipped and every entry keeps the description it already had.
            if (DescriptionField == null)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Config menu: ConfigEntryBase.Description backing field not found; "
                    + "the F1 menu keeps English names and shows every entry.");
                return;
            }

            // Together, translated and hidden count every entry enumerated from the file; both
            // feed the summary log line.
            int translated = 0;
            int hidden = 0;
            // Collects the keys of bound entries so the second loop can find registered keys that
            // matched nothing.
            HashSet<string> bound = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
            {
                ConfigEntryBase entryBase = pair.Value;
                // Uses the same "Section/Key" form as Add; an entry whose section or key differs
                // in any character, case included, falls through to the hidden branch.
                string key = entryBase.Definition.Section + "/" + entryBase.Definition.Key;
                bound.Add(key);

                // A fresh attributes object is made per entry, so no state carries over from one
                // entry to the next; ShowRangeAsPercent is turned off for shown and hidden entries
                // alike.
                ConfigurationManagerAttributes info =
                    new ConfigurationManagerAttributes { ShowRangeAsPercent = false };

                Item item;
                // An entry is shown only when all three conditions hold: it is registered, its tab
                // is built, and either the build is not a release or WeaverReleaseConfig reports
                // the entry editable. For example, a registered parry entry in a build with
                // CounterGuard off fails the second test and is hidden.
                if (Items.TryGetValue(key, out item) && IsCategoryInBuild(item.Category)
                    && (!WeaverFeatures.IsRelease
                        || WeaverReleaseConfig.IsEditable(entryBase.Definition.Section, entryBase.Definition.Key)))
                {
                    // The Order taken from Add keeps entries within a tab in the same sequence as
                    // their registrations in the static constructor.
                    info.Browsable = true;
                    info.Category = item.Category;
                    info.DispName = item.Name;
                    info.Description = item.Description;
                    info.Order = item.Order;
                    translated++;
                }
                else
                {
                    // Unregistered entries land here too, such as the Migration marker, which has
                    // no Add call; a new bound entry without a matching Add is therefore hidden
                    // from the menu.
                    info.Browsable = false;
                    hidden++;
                }

                // The original text and acceptable-value range are carried over, so range limits
                // keep applying; a null description becomes empty text with no range.
                ConfigDescription original = entryBase.Description;
                ConfigDescription updated = new ConfigDescription(
                    original != null ? original.Description : "",
                    original != null ? original.AcceptableValues : null,
                    MergeTags(original != null ? original.Tags : null, info));
                // Replaces the entry's whole description object; only the tag list differs from
                // what was there before.
                DescriptionField.SetValue(entryBase, updated);
            }

            foreach (string key in Items.Keys)
            {
                // Reported only outside release builds; in release builds, registered keys that
                // are not bound are not reported.
                if (!bound.Contains(key) && !WeaverFeatures.IsRelease)
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Config menu: translated entry '" + key + "' is not bound; "
                        + "check the section/key spelling.");
                }
            }

            // The counts cover this call only; running Apply again repeats the work and, because
            // of MergeTags, still leaves one attribute tag per entry.
            WeaverCrestPlugin.ModLog.LogInfo(
                "Config menu: " + translated + " entries shown (Chinese), " + hidden + " hidden.");
        }

        // 丢掉已有的 ConfigurationManagerAttributes，避免同一条目出现两份展示元数据
        private static object[] MergeTags(object[] tags, ConfigurationManagerAttributes tag)
        {
            // Keeps every existing tag in its original order except nulls and older menu attribute
            // objects, then appends the new tag. For example, [A, null, oldAttrs] becomes [A,
            // newAttrs].
            List<object> merged = new List<object>();
            if (tags != null)
            {
                for (int i = 0; i < tags.Length; i++)
                {
                    // Matches by simple type name, so an attributes class with that name is
                    // dropped whatever namespace or assembly it comes from.
                    if (tags[i] != null
                        && tags[i].GetType().Name != "ConfigurationManagerAttributes")
                    {
                        merged.Add(tags[i]);
                    }
                }
            }
            // The new tag is always last, and it is the only one in the result with that type
            // name.
            merged.Add(tag);
            return merged.ToArray();
        }
    }
}
