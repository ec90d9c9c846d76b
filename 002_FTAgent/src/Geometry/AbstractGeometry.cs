/*
 * Base for path shapes. Each shape draws itself by handing VisDot and VisLine objects to
 * caller-supplied callbacks, styled by its VisualizeOption, and answers tangent-point,
 * curvature-at-position and length queries. The drawing types only carry position, color, arrow
 * flag and width; no rendering happens here.
 */
using System;
using System.Drawing;
using System.Numerics;

namespace CommonUsage.Geometries
{
    public abstract class AbstractGeometry
    {
        public VisualizeOption VisualizeOption = new VisualizeOption();

        public abstract void Visualize(Action<VisDot> processDot, Action<VisLine> processLine, bool visExtendedPart = false);
        public abstract (Vector2 dot, float th, float dist, float curvature) QueryTangentPoint(Vector2 point);
        public abstract float QueryCurvature(float position);
        public abstract float Length();
    }

    public class VisualizeOption
    {
        public bool DrawAuxiliary;
        public Color AuxiliaryColor = Color.Gray;
        public Color MainColor = Color.Black;
    }

    public class VisDot
    {
        public Vector2 Position;
        public Color Color;

        public VisDot(Vector2 position)
        {
            Position = position;
        }
    }

    public class VisLine
    {
        public Vector2 Start, End;
        public Color Color;
        public bool IsArrow;
        public int Width = 1;

        public VisLine(Vector2 start, Vector2 end)
        {
            Start = start;
            End = end;
        }
    }
}
