// Stand-in for the game's PlayerData: the save values the mod reads and writes.
using System.Collections.Generic;
using System.Reflection;

public class PlayerData
{
    private static PlayerData _instance;

    public static PlayerData instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new PlayerData();
            }
            return _instance;
        }
        set { _instance = value; }
    }

    public int health = 5;
    public int maxHealth = 5;
    public int healthBlue;
    public int silk;
    public int silkMax = 9;
    public int SilkSkillCost = 4;
    public int nailDamage = 5;
    public int nailUpgrades;
    public bool isInvincible;
    public bool hasNeedolin;
    public bool hasDoubleJump;
    public bool hasDash;
    public bool defeatedFirstWeaver;
    public bool defeatedLaceTower;
    public bool defeatedPhantom;
    public bool blackThreadWorld;
    public bool disablePause;
    public string CurrentCrestID = string.Empty;
    public ToolCrestsData ToolEquips = new ToolCrestsData();
    public FloatingCrestSlotsData ExtraToolEquips = new FloatingCrestSlotsData();
    public CollectableRelicsData Relics = new CollectableRelicsData();

    private readonly Dictionary<string, ToolItemsData.Data> toolData = new Dictionary<string, ToolItemsData.Data>();

    public PlayerData()
    {
        if (_instance == null)
        {
            _instance = this;
        }
    }

    public bool IsInvincible
    {
        get { return isInvincible; }
        set { isInvincible = value; }
    }

    public int CurrentMaxHealth
    {
        get { return maxHealth; }
    }

    public void TakeHealth(int amount, bool hasBlueHealth, bool allowFracturedMaskBreak)
    {
        if (amount <= 0)
        {
            return;
        }
        if (hasBlueHealth && healthBlue > 0)
        {
            int absorbed = amount < healthBlue ? amount : healthBlue;
            healthBlue -= absorbed;
            amount -= absorbed;
        }
        health -= amount;
        if (health < 0)
        {
            health = 0;
        }
    }

    public void AddHealth(int amount)
    {
        health += amount;
        if (health > CurrentMaxHealth)
        {
            health = CurrentMaxHealth;
        }
    }

    public void TakeSilk(int amount)
    {
        silk -= amount;
        if (silk < 0)
        {
            silk = 0;
        }
    }

    public void AddSilk(int amount)
    {
        silk += amount;
        if (silk > silkMax)
        {
            silk = silkMax;
        }
    }

    public bool GetBool(string boolName)
    {
        FieldInfo field = string.IsNullOrEmpty(boolName) ? null : typeof(PlayerData).GetField(boolName);
        return field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(this);
    }

    public ToolItemsData.Data GetToolData(string toolName)
    {
        ToolItemsData.Data data;
        toolData.TryGetValue(toolName, out data);
        return data;
    }

    public void SetToolData(string toolName, ToolItemsData.Data data)
    {
        toolData[toolName] = data;
    }
}
