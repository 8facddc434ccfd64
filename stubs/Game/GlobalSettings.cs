// Stand-in for the game's GlobalSettings holders: the shared assets the mod reads, set by whoever creates them.
using UnityEngine;

namespace GlobalSettings
{
    public static class Audio
    {
        public static AudioSource DefaultUIAudioSourcePrefab;
    }

    public static class Camera
    {
        public static CameraManagerReference MainCameraShakeManager;
        public static CameraShakeProfile SmallShake;
        public static CameraShakeProfile AverageShakeQuick;
        public static CameraShakeProfile BigShake;
        public static CameraShakeProfile BigShakeQuick;
    }

    public static class Effects
    {
        public static GameObject EnemyNailTerrainThunk;
        public static GameObject NailClashParryEffect;
        public static GameObject NailClashParryEffectSmall;
        public static AudioEvent NailClashParrySound;
        public static GameObject SilkPossesionObjSing;
        public static GameObject SilkPossesionObjSingNoPuppet;
    }

    public static class Gameplay
    {
        public static ToolCrest ReaperCrest;
        public static ToolCrest WarriorCrest;
        public static ToolCrest WandererCrest;
        public static ToolCrest WitchCrest;
        public static ToolItem DefaultSkillTool;
        public static ToolItem BarbedWireTool;
        public static float BarbedWireDamageTakenMultiplier = 1f;
        public static GameObject ReaperBundlePrefab;
        public static CollectableItemPickup CollectableItemPickupPrefab;
    }
}
