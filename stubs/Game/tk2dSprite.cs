// Stand-in for tk2d's sprites: which sprite of which collection is shown, with its colour and bounds.
using UnityEngine;

public class tk2dBaseSprite : MonoBehaviour
{
    [SerializeField]
    private tk2dSpriteCollectionData collection;
    [SerializeField]
    private int _spriteId;

    private Bounds builtBounds;

    public Color color = Color.white;

    public tk2dSpriteCollectionData Collection
    {
        get { return collection; }
        set { collection = value; }
    }

    public int spriteId
    {
        get { return _spriteId; }
        set { _spriteId = value; }
    }

    public tk2dSpriteDefinition CurrentSprite
    {
        get
        {
            if (collection == null || collection.spriteDefinitions == null
                || _spriteId < 0 || _spriteId >= collection.spriteDefinitions.Length)
            {
                return null;
            }
            return collection.spriteDefinitions[_spriteId];
        }
    }

    public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
    {
        collection = newCollection;
        _spriteId = newSpriteId;
        ForceBuild();
    }

    /// <summary>
    /// This stub only copies the current sprite's bounds. tk2d's ForceBuild also rebuilds the
    /// sprite's mesh.
    /// </summary>
    public void ForceBuild()
    {
        tk2dSpriteDefinition definition = CurrentSprite;
        builtBounds = definition != null ? definition.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public Bounds GetBounds()
    {
        return builtBounds;
    }
}

public class tk2dSprite : tk2dBaseSprite
{
}
