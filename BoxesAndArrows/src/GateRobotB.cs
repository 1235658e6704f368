/*
 * Gate specialised to Robot through GateB<Robot>; all behaviour comes from that generic base.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	internal class GateRobotB: GateB<Robot>
	{
		public GateRobotB(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		GateRobotB()
			: this(Vector2.Zero, null)
		{
		}
	}
}
