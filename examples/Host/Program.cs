// The start: does the mod loader's part and the game's part for one scene on the stand-ins, steps frames and
// prints the log.
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using WeaverCrestMod;

public static class HostScene
{
    public static WeaverCrestPlugin Plugin;
    public static HeroController Hero;
    public static ToolItemManager Tools;

    // The loader's part: its folders point at a folder of the host's own, then the plug-in's GameObject is
    // created and WeaverCrestPlugin added, so its Awake runs.
    public static void Load(string folder)
    {
        Paths.ConfigPath = Path.Combine(folder, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        GameObject pluginObject = new GameObject("WeaverCrest");
        UnityEngine.Object.DontDestroyOnLoad(pluginObject);
        Plugin = pluginObject.AddComponent<WeaverCrestPlugin>();
    }

    // The game's part for one scene: the managers, a camera, the hero and the tool manager with the crest and
    // the tools that the Weaver crest and its tools are cloned from.
    public static void Scene()
    {
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("InputHandler").AddComponent<InputHandler>();
        GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.transform.position = new Vector3(0f, 0f, -10f);
        cameraObject.AddComponent<Camera>().orthographicSize = 8f;

        GameObject heroObject = new GameObject("Hero");
        heroObject.AddComponent<Rigidbody2D>();
        heroObject.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 1.2f);
        heroObject.AddComponent<tk2dSpriteAnimator>();
        heroObject.AddComponent<HeroAnimationController>();
        Hero = heroObject.AddComponent<HeroController>();
        // The hero's nail slashes (collider off until struck, in front of the hero: the art faces -x) and its config group.
        HeroController.ConfigGroup group = new HeroController.ConfigGroup { Config = ScriptableObject.CreateInstance<HeroControllerConfig>() };
        group.NormalSlash = Slash(heroObject, "Slash");
        group.AlternateSlash = Slash(heroObject, "AltSlash");
        group.DownSlash = Slash(heroObject, "DownSlash");
        AccessTools.Field(typeof(HeroController), "configs").SetValue(Hero, new[] { group });
        AccessTools.Field(typeof(HeroController), "currentConfigGroup").SetValue(Hero, group);

        GameObject toolsObject = new GameObject("ToolItemManager");
        toolsObject.SetActive(false);
        Tools = toolsObject.AddComponent<ToolItemManager>();
        ToolCrest hunter = ScriptableObject.CreateInstance<ToolCrest>();
        hunter.name = "Hunter";
        AccessTools.Field(typeof(ToolCrest), "heroConfig").SetValue(hunter, group.Config);
        ToolCrestList crests = ScriptableObject.CreateInstance<ToolCrestList>();
        crests.Add(hunter);
        AccessTools.Field(typeof(ToolItemManager), "crestList").SetValue(Tools, crests);
        ToolItemList tools = ScriptableObject.CreateInstance<ToolItemList>();
        tools.Add(Tool("Silkspear", ToolItemType.Skill));
        tools.Add(Tool("Longneedle", ToolItemType.Blue));
        AccessTools.Field(typeof(ToolItemManager), "toolItems").SetValue(Tools, tools);
        toolsObject.SetActive(true);
    }

    private static NailSlash Slash(GameObject hero, string name)
    {
        GameObject slash = new GameObject(name);
        slash.transform.SetParent(hero.transform, false);
        PolygonCollider2D poly = slash.AddComponent<PolygonCollider2D>();
        poly.isTrigger = true;
        poly.enabled = false;
        poly.points = new[] { new Vector2(-0.2f, -0.8f), new Vector2(-2.5f, -0.8f), new Vector2(-2.5f, 0.8f), new Vector2(-0.2f, 0.8f) };
        DamageEnemies damager = slash.AddComponent<DamageEnemies>();
        damager.attackType = AttackTypes.Nail;
        damager.useNailDamage = true;
        return slash.AddComponent<NailSlash>();
    }

    private static ToolItemBasic Tool(string name, ToolItemType type)
    {
        ToolItemBasic tool = ScriptableObject.CreateInstance<ToolItemBasic>();
        tool.name = name;
        AccessTools.Field(typeof(ToolItem), "type").SetValue(tool, type);
        return tool;
    }

    public static void Step(int frames, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < frames; i++)
        {
            Frame.Step(deltaTime);
        }
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "host");
        HostScene.Load(folder);
        HostScene.Scene();
        HostScene.Step(180);
        Console.WriteLine("Weaver crest registered: " + (ToolItemManager.GetCrestByName("Weaver_Codex") != null));
        Console.WriteLine("Config folder: " + Paths.ConfigPath);
    }
}
