// Stand-in for the game's InventoryItemComboButtonPromptDisplay: only the members the mod calls or patches.
using GlobalEnums;
using TeamCherry.Localization;
using UnityEngine;

public class InventoryItemComboButtonPromptDisplay : MonoBehaviour
{
    public struct Display
    {
        public HeroActionButton ActionButton;
        public AttackToolBinding DirectionModifier;
        public LocalisedString PromptText;
        public bool ShowHold;
    }

    [SerializeField] private GameObject modifierUp;
    [SerializeField] private GameObject modifierDown;
    [SerializeField] private ActionButtonIcon actionButtonWithModifier;

    public Display CurrentDisplay { get; private set; }

    public void Show(Display display)
    {
        CurrentDisplay = display;
        gameObject.SetActive(true);
        if (modifierUp != null)
        {
            modifierUp.SetActive(display.DirectionModifier == AttackToolBinding.Up);
        }
        if (modifierDown != null)
        {
            modifierDown.SetActive(display.DirectionModifier == AttackToolBinding.Down);
        }
        if (actionButtonWithModifier != null)
        {
            actionButtonWithModifier.SetAction(display.ActionButton);
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
