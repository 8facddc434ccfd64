// Stand-in for Unity's SpriteAtlas: a named set of sprites.
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        internal readonly List<Sprite> sprites = new List<Sprite>();

        public int spriteCount { get { return sprites.Count; } }

        /// <summary>
        /// This returns the stored sprite itself; Unity returns a new clone of the match on each
        /// call.
        /// </summary>
        public Sprite GetSprite(string name)
        {
            foreach (Sprite sprite in sprites)
            {
                if (sprite != null && sprite.name == name)
                {
                    return sprite;
                }
            }
            return null;
        }

        public int GetSprites(Sprite[] sprites)
        {
            int count = System.Math.Min(sprites.Length, this.sprites.Count);
            for (int i = 0; i < count; i++)
            {
                sprites[i] = this.sprites[i];
            }
            return count;
        }
    }
}
