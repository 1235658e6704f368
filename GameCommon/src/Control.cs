/*
 * Abstract sprite that keeps, besides the base texture, a TextureDisabled set of texture sections
 * given at construction.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Game
{
    public abstract class Control : Sprite
    {
        public TextureSections TextureDisabled;

        public Control(TextureSections texture, TextureSections textureDisabled) : base(texture){
            TextureDisabled = textureDisabled;
        }
    }
}
