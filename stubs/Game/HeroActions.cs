// Stand-in for the game's HeroActions: the hero's input actions the mod reads.
using InControl;

public class HeroActions : PlayerActionSet
{
    public PlayerAction Left;
    public PlayerAction Right;
    public PlayerAction Up;
    public PlayerAction Down;
    public PlayerAction MenuSubmit;
    public PlayerAction Jump;
    public PlayerAction Attack;
    public PlayerAction Dash;
    public PlayerAction Cast;
    public PlayerAction QuickCast;
    public PlayerAction DreamNail;
    public PlayerAction OpenInventory;

    public HeroActions()
    {
        Left = new PlayerAction("Left", this);
        Right = new PlayerAction("Right", this);
        Up = new PlayerAction("Up", this);
        Down = new PlayerAction("Down", this);
        MenuSubmit = new PlayerAction("Submit", this);
        Jump = new PlayerAction("Jump", this);
        Attack = new PlayerAction("Attack", this);
        Dash = new PlayerAction("Dash", this);
        Cast = new PlayerAction("Cast", this);
        QuickCast = new PlayerAction("Quick Cast", this);
        DreamNail = new PlayerAction("Dream Nail", this);
        OpenInventory = new PlayerAction("Inventory", this);
    }
}
