/*
 * Loads an ability icon PNG embedded in the assembly as the resource "AH64Crew.Icons.<name>.png"
 * and turns it into a centred sprite at 100 pixels per unit. A missing resource or an image that
 * cannot be decoded throws InvalidOperationException naming the icon.
 */
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace AH64Crew
{
    internal static class AbilityIcons
    {
        internal static Sprite Load(string name)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("AH64Crew.Icons." + name + ".png"))
            {
                if (input == null) throw new System.InvalidOperationException("Missing ability icon: " + name);
                using (var memory = new MemoryStream())
                {
                    input.CopyTo(memory);
                    // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                    // PNG's size, and its true argument makes the pixels non-readable afterwards.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = "CrewIcon_" + name;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    if (!ImageConversion.LoadImage(texture, memory.ToArray(), true))
                        throw new System.InvalidOperationException("Invalid ability icon: " + name);
                    var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
                    sprite.name = texture.name;
                    return sprite;
                }
            }
        }
    }
}
