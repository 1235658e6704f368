/*
 * Gate specialised to Robot through GateD<Robot>; all behaviour comes from that generic base.
 */
using Microsoft.Xna.Framework;

namespace Game
{
	internal class GateRobotD: GateD<Robot>
	{
		public GateRobotD(Vector2 currentPosition, string contentFolder)
			: base(currentPosition, contentFolder)
		{
		}

		GateRobotD()
			: this(Vector2.Zero, null)
		{
		}
	}
}
