// Stand-in for the game's scene objects gated on PlayerData bools: DeactivateIfPlayerdataTrue/False and TestGameObjectActivator.
using UnityEngine;

public class DeactivateIfPlayerdataTrue : MonoBehaviour
{
    public string boolName = string.Empty;
    public GameObject objectToDeactivate;

    private void OnEnable()
    {
        if (PlayerData.instance.GetBool(boolName))
        {
            (objectToDeactivate != null ? objectToDeactivate : gameObject).SetActive(false);
        }
    }
}

public class DeactivateIfPlayerdataFalse : MonoBehaviour
{
    public string boolName = string.Empty;
    public GameObject objectToDeactivate;

    private void OnEnable()
    {
        if (!PlayerData.instance.GetBool(boolName))
        {
            (objectToDeactivate != null ? objectToDeactivate : gameObject).SetActive(false);
        }
    }
}

public class TestGameObjectActivator : MonoBehaviour
{
    public string boolName = string.Empty;

    [SerializeField]
    private GameObject activateGameObject;

    [SerializeField]
    private GameObject deactivateGameObject;

    private void OnEnable()
    {
        bool value = PlayerData.instance.GetBool(boolName);
        if (activateGameObject != null)
        {
            activateGameObject.SetActive(value);
        }
        if (deactivateGameObject != null)
        {
            deactivateGameObject.SetActive(!value);
        }
    }
}
