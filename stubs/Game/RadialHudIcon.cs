// Stand-in for the game's RadialHudIcon: only the members the mod calls or patches.
using UnityEngine;

public class RadialHudIcon : MonoBehaviour
{
    [SerializeField] private SpriteRenderer icon;

    private Coroutine radialLerpRoutine;
    private float fillAmount;

    public float FillAmount
    {
        get { return fillAmount; }
    }

    protected virtual void Start()
    {
        UpdateDisplay();
    }

    protected virtual void Update()
    {
        if (HasTargetChanged())
        {
            UpdateDisplay();
        }
    }

    protected void UpdateDisplay()
    {
        OnPreUpdateDisplay();
        bool active = GetIsActive();
        if (icon != null)
        {
            Sprite sprite;
            bool hasSprite = TryGetHudSprite(out sprite);
            icon.sprite = hasSprite ? sprite : null;
            icon.enabled = active && hasSprite;
            Color colour;
            if (!TryGetBarColour(out colour))
            {
                colour = Color.white;
            }
            icon.color = GetIsEmpty() ? new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f, colour.a) : colour;
        }
        SetFillAmount(active ? GetTargetFillAmount() : 0f);
    }

    protected virtual void OnPreUpdateDisplay()
    {
    }

    protected virtual bool GetIsActive()
    {
        return true;
    }

    protected virtual void GetAmounts(out int amountLeft, out int totalAmount)
    {
        amountLeft = 0;
        totalAmount = 0;
    }

    protected virtual bool GetIsEmpty()
    {
        int amountLeft;
        int totalAmount;
        GetAmounts(out amountLeft, out totalAmount);
        return totalAmount > 0 && amountLeft <= 0;
    }

    protected virtual bool TryGetHudSprite(out Sprite sprite)
    {
        sprite = icon != null ? icon.sprite : null;
        return sprite != null;
    }

    protected virtual bool TryGetBarColour(out Color colour)
    {
        colour = Color.white;
        return false;
    }

    protected virtual bool HasTargetChanged()
    {
        return false;
    }

    protected float GetTargetFillAmount()
    {
        int amountLeft;
        int totalAmount;
        GetAmounts(out amountLeft, out totalAmount);
        return totalAmount > 0 ? Mathf.Clamp01((float)amountLeft / totalAmount) : 1f;
    }

    protected void SetFillAmount(float value)
    {
        fillAmount = Mathf.Clamp01(value);
    }
}
