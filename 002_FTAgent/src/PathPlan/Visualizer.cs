/*
 * Drawing hook: DrawLine and DrawText forward their arguments to delegates the host assigns, and
 * do nothing while a delegate is null. Clear is a delegate that callers invoke directly.
 */
using System.Drawing;
using System.Numerics;

namespace CommonUsage 
{
public class Visualizer 
{
	public System.Action<Color, Vector2, Vector2, bool, bool, int> LineAction; 
	public System.Action<Color, string, Vector2> TextAction;
	public System.Action Clear;

	public void DrawLine(Color color, Vector2 src, Vector2 dst, bool startArrow = false, bool endArrow = false, int width = 1)
	{
		LineAction?.Invoke(color, src, dst, startArrow, endArrow, width);
	}

	public void DrawText(Color color, string text, Vector2 pos)
	{
		TextAction?.Invoke(color, text, pos);
	}
}
}
