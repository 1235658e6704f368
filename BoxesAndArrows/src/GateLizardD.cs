/*
 * Declares a lizard gate as a GateD of Lizard, plus two unplaceable items for a fur egg in that
 * gate facing down or left; each constructor only forwards position and content folder to its
 * base.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	class GateLizardD : GateD<Lizard>
	{
		public GateLizardD(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }
		/// <summary>
		/// The parameterless form passes a zero position and a null content folder.
		/// </summary>
		GateLizardD() : this(Vector2.Zero, null) { }
	}
	[Tile.Unplaceable] class FurEggInGateLizardD_Down : Item
	{
		public FurEggInGateLizardD_Down(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }
		FurEggInGateLizardD_Down() : this(Vector2.Zero, null) { }
	}
	[Tile.Unplaceable] class FurEggInGateLizardD_Left : Item
	{
		public FurEggInGateLizardD_Left(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }
		FurEggInGateLizardD_Left() : this(Vector2.Zero, null) { }
	}
}
