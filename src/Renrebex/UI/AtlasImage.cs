using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.UI
{
    /// <summary>
    /// An Image that takes its sprites by name from the UI atlas (Resources/UI/Atlas/name). The
    /// atlas's sprites share one material, so only the sprite changes.
    /// </summary>
    public class AtlasImage : Image
    {
        public const string AtlasPath = "UI/Atlas/";

        public string SpriteName { get; private set; }

        public void SetSpriteAndMaterialWithName(string spriteName)
        {
            Sprite atlasSprite = Resources.Load<Sprite>(AtlasPath + spriteName);
            if (atlasSprite == null)
            {
                throw new FileNotFoundException("Atlas sprite missing: " + AtlasPath + spriteName);
            }
            sprite = atlasSprite;
            SpriteName = spriteName;
        }
    }
}
