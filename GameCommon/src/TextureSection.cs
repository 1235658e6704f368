using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// A collection of texture regions comprising a single texture
    /// </summary>
    public class TextureSections : List<TextureSections.TextureSection>
    {
        /// <summary>
        /// A texture, an optional region of it and an offset. The offset is stored already
        /// multiplied by PixelScale, so changing PixelScale later leaves existing sections as they
        /// are.
        /// </summary>
        public class TextureSection
        {
            public readonly Texture2D Texture;
            // Optionally, specify a rectangluar region.
            // The rectangle should fall inside of the texture
            public readonly Rectangle? Rectangle;
            // Offset the sprite by the amount. I am not using Sprite's origin because it is offest by the size of the texture, which would break when using a specified rectangle
            public readonly Vector2 Offset;

            public TextureSection(Texture2D texture) { Texture = texture; } // Sprite is the entire texture
            /// <summary>
            /// Offset is given in texture pixels and scaled here.
            /// </summary>
            public TextureSection(Texture2D texture, Vector2 offset) { Texture = texture; Offset = PixelScale * offset; } // Sprite has an offset
            public TextureSection(Texture2D texture, Rectangle rectangle) { Texture = texture; Rectangle = rectangle; } // Sprite is a region in the texture
            public TextureSection(Texture2D texture, Rectangle rectangle, Vector2 offset) { Texture = texture; Rectangle = rectangle; Offset = PixelScale * offset; } // Sprite is a region and an offset
        }

        public static ulong TextureMapsMemory
        {
            get
            {
                return 0ul;
            }
        }

        public static ulong ImagesMemory
        {
            get
            {
                return 0ul;
            }
        }

        public string Name;
        public readonly int Width, Height;
        public static float PixelScale = 1f;

        public TextureSections(Texture2D texture) : this(new TextureSection[] { new TextureSection(texture) }) { }
        /// <summary>
        /// Width and Height are worked out once here, so adding sections to the list later does not
        /// change them. An empty list gives 0 for both.
        /// </summary>
        public TextureSections(IList<TextureSection> textureSections) : base(textureSections) 
        {
            Name = "";
            // Calculate the width and height
            Vector2 halfDimensions = Vector2.Zero;
            // A section without a rectangle reads Texture's size, so its Texture must not be null.
            // Per axis, the half extent is half the section's size plus its offset's magnitude, in
            // texture pixels. For example, with PixelScale 2, a 4x2 rectangle and an offset given
            // as (1,0): (1,0) + (2,1) = (3,1), which scales to (6,2), giving Width 12 and Height
            // 4.
            foreach (TextureSection section in textureSections)
                halfDimensions = Vector2.Max(halfDimensions, Vector2.Max(section.Offset, -section.Offset) / PixelScale + 0.5f * (section.Rectangle.HasValue ? new Vector2(section.Rectangle.Value.Width, section.Rectangle.Value.Height) : new Vector2(section.Texture.Width, section.Texture.Height)));
            halfDimensions *= PixelScale;
            // The cast truncates toward zero.
            Width = (int)(2f * halfDimensions.X);
            Height = (int)(2f * halfDimensions.Y);
        }
    }
}
