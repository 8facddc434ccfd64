// Stand-in for the game's InputHandler: holds the hero's input actions.
public class InputHandler : ManagerSingleton<InputHandler>
{
    public HeroActions inputActions = new HeroActions();

    public bool WasSkipButtonPressed
    {
        get { return inputActions.MenuSubmit.WasPressed || inputActions.Attack.WasPressed; }
    }
}
