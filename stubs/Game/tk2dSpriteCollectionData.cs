// Stand-in for tk2d's sprite collection: named sprite definitions cut from one texture.
using UnityEngine;

public class tk2dSpriteDefinition
{
    public string name = "";
    public Bounds bounds;
}

public struct tk2dSpriteCollectionSize
{
    public float pixelsPerMeter;

    public static tk2dSpriteCollectionSize PixelsPerMeter(float pixelsPerMeter)
    {
        return new tk2dSpriteCollectionSize { pixelsPerMeter = pixelsPerMeter };
    }
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public Material material;
    public bool Transient;

    public int GetSpriteIdByName(string name)
    {
        for (int i = 0; i < spriteDefinitions.Length; i++)
        {
            if (spriteDefinitions[i] != null && spriteDefinitions[i].name == name)
            {
                return i;
            }
        }
        return 0;
    }

    public static tk2dSpriteCollectionData CreateFromTexture(Texture texture, tk2dSpriteCollectionSize size, string[] names, Rect[] regions, Vector2[] anchors)
    {
        GameObject holder = new GameObject("SpriteCollection");
        tk2dSpriteCollectionData data = holder.AddComponent<tk2dSpriteCollectionData>();
        data.material = new Material((Shader)null);
        data.material.mainTexture = texture;
        float pixels = size.pixelsPerMeter > 0f ? size.pixelsPerMeter : 1f;
        data.spriteDefinitions = new tk2dSpriteDefinition[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            Rect region = regions != null && i < regions.Length ? regions[i] : new Rect(0f, 0f, 0f, 0f);
            Vector2 anchor = anchors != null && i < anchors.Length ? anchors[i] : Vector2.zero;
            Vector3 extent = new Vector3(region.width / pixels, region.height / pixels, 0f);
            Vector3 centre = new Vector3((region.width * 0.5f - anchor.x) / pixels, (region.height * 0.5f - anchor.y) / pixels, 0f);
            // Each definition here keeps only a name and bounds. tk2d's definitions also carry the
            // mesh data and UVs cut from the texture region.
            data.spriteDefinitions[i] = new tk2dSpriteDefinition
            {
                name = names[i],
                bounds = new Bounds(centre, extent)
            };
        }
        return data;
    }
}
