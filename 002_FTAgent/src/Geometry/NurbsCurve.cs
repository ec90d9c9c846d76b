/*
 * Represents a NURBS curve as a polyline sampled at Frame+1 evenly spaced parameters, and answers
 * nearest-point, heading, arc-position and curvature queries against those samples.
 * InitializeNurbs evaluates every sample from the control points, weights and knots. It then
 * derives per-sample chord headings in degrees, smoothed curvature and cumulative distances. Every
 * edit method rewrites its inputs and reruns it, so the cached lists are rebuilt together.
 * QueryTangentPoint finds the nearest sample, projects the query onto that sample's heading and
 * blends the heading toward a neighbour, while QueryCurvature interpolates curvature by arc
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommonUsage.Mathematics;

namespace CommonUsage.Geometries
{
    public class NurbsCurve : AbstractGeometry
    {
        private int _order;
        private List<Vector2> _controlPoints;
        private List<float> _weights;
        private List<float> _knotVector;
        /// <summary>
        /// Number of parameter steps; the curve holds Frame+1 samples, with t running from 0 to 1.
        /// </summary>
        private int _frame;
        private List<Vector2> _nurbsPoints;
        private List<List<List<Vector2>>> _tangentPoints;
        private List<float> _curvatures;
        private List<float> _sumDistances;
        private List<float> _remainDistances;
       
        private float _minX, _minY;
        private float _length;
        private Dictionary<uint, List<(Vector2, int)>> _pointsMappingSmall;
        private Dictionary<uint, List<(Vector2, int)>> _pointsMappingBig;
        private List<float> _tangents;
        public int Direction = 1;
        /// <summary>
        /// Offsets of a grid cell and its eight neighbours, applied to cell indices in
        /// CalculateHash.
        /// </summary>
        private readonly List<(int, int)> _bias = new List<(int, int)>()
        {
            (-1, -1), (-1, 0), (-1, 1),
            (0, -1), (0, 0), (0, 1),
            (1, -1), (1, 0), (1, 1)
        };
        public NurbsCurve(List<Vector2> controlPoints, List<float> weights, List<float> knotVector,int frame=100)
        {
            _controlPoints = controlPoints;
            _weights = weights;
            _knotVector = knotVector;
            _frame = frame;
            InitializeNurbs();
        }
        public override void Visualize(Action<VisDot> processDot, Action<VisLine> processLine, bool visExtendedPart = false)
        {
            if (this.VisualizeOption.DrawAuxiliary)
            {
                // Draws the control polygon, with dots on interior control points only: the first
                // is skipped and the loop stops before the last.
                for (int i = 0; i < _controlPoints.Count-1; i++)
                {
                    processLine(new VisLine(_controlPoints[i], _controlPoints[i+1])
                    {
                        Color = this.VisualizeOption.AuxiliaryColor
                    });
                    if(i==0)
                        continue;
                    processDot(new VisDot(_controlPoints[i])
                    {
                        Color = this.VisualizeOption.AuxiliaryColor
                    });
                }
            }
            for(int i=0;i<_nurbsPoints.Count-1;i++)
            {
                // Direction -1 swaps each segment's ends, so the arrow drawn on segment Count/2
                // points back toward the start.
                if (Direction == -1)
                {
                    processLine(new VisLine(_nurbsPoints[i+1], _nurbsPoints[i])
                    {
                        IsArrow = i == _nurbsPoints.Count/2,
                        Color = this.VisualizeOption.MainColor,
                        Width = 2
                    });
                }
                else
                {
                    processLine(new VisLine(_nurbsPoints[i], _nurbsPoints[i + 1])
                    {
                        IsArrow = i == _nurbsPoints.Count/2,
                        Color = this.VisualizeOption.MainColor,
                        Width = 2
                    });
                }
            }
        }
        public (Vector2, int) QueryPoint(Vector2 point)
        {
            var minDis = float.MaxValue;
            var dotId = -1;
            var pt = new Vector2();
            var hashList =
                _bias.Select(bb => CalculateHash(point, 100f, bb.Item1, bb.Item2)).ToList();
          
            if (dotId == -1)
            {
                // Nearest sample by distance over all samples; OrderBy is stable, so ties resolve
                // to the lower index.
                var searchRes =_nurbsPoints.Select((p, i) => (p, i)).OrderBy(pair => CommonMath.dist(pair.p.X, pair.p.Y, point.X, point.Y)).First();
                pt = searchRes.p;
                dotId = searchRes.i;
            }
            return (pt,dotId);
        }

        private uint CalculateHash(Vector2 point, float gridSize, int xBias = 0, int yBias = 0)
        {
            // Packs the x cell index plus bias into the upper 16 bits and the y cell index plus
            // bias, masked to 16 bits, into the lower. Point (250,120) with minimum (0,0) and grid
            // 100 is cell (2,1), hash 131073; with bias (-1,-1) it is 65536.
            return (uint)((((int)((point.X - _minX) / gridSize) + xBias) << 16) + (((int)((point.Y - _minY) / gridSize) + yBias) & 0xFFFF));
        }

        public override (Vector2 dot, float th, float dist, float curvature) QueryTangentPoint(Vector2 point)
        {
            var (dot, tangentId) = QueryPoint(point);
            // Heading, in degrees, of the chord from the nearest sample to the next one.
            float tanTh = _tangents[tangentId];
            var (abDis, bestDot, alongTangent) = CommonMath.Project2DLine(point, dot, tanTh);
            // The sign of the offset along that heading picks the neighbouring sample on the
            // query's side.
            int anotherChosenId =
                alongTangent > 0 ? tangentId + 1 : tangentId - 1;
            // The neighbour must lie strictly inside the index range, so the heading is never
            // blended toward sample 0.
            if (anotherChosenId > 0 && anotherChosenId < _tangents.Count)
            {
                var (_, _, alongSegment) = CommonMath.Project2DLine(
                    point,
                    _nurbsPoints[tangentId],
                    _nurbsPoints[anotherChosenId]);
                // Lambda is the query's fraction along the segment between the two samples. Only
                // values in [0,1] blend the heading, and the heading difference passes through
                // RoundTh before scaling.
                var lambda = alongSegment / Vector2.Distance(_nurbsPoints[tangentId], _nurbsPoints[anotherChosenId]);
                if (lambda >= 0 && lambda <= 1)
                {
                    tanTh = CommonMath.RoundTh(_tangents[tangentId] + lambda * CommonMath.RoundTh(_tangents[anotherChosenId] - _tangents[tangentId]));
                    if(CommonMath.RoundTh(_tangents[anotherChosenId] - _tangents[tangentId]) > 5)
                        Console.WriteLine(
                            $"Nurbs tangents bug, tanget: {tangentId}:{_tangents[tangentId]} {anotherChosenId}:{_tangents[anotherChosenId]}");
                }
                else
                    Console.WriteLine("Nurbs tangents bug");
            }
            // The dist slot holds abDis from the projection. The fourth slot, named curvature,
            // holds the arc position: the offset along the heading plus the nearest sample's
            // cumulative distance.
            return (
                bestDot,
                tanTh,
                abDis,
                alongTangent+_sumDistances[tangentId]);
        }
        public override float QueryCurvature(float position)
        {
            // Positions past the curve length fall through to the last section, and positions at
            // or below zero use section 0.
            int sectionId = _sumDistances.Count-1;
            if (position <= 0)
                sectionId = 0;
            else
            {
                // Section i covers (sum[i-1], sum[i]]; with sums 0, 10, 20, 30, position 15 picks
                // section 2, giving weight 0.5 and the mean of curvatures 1 and 2.
                for (int i = 1; i < _sumDistances.Count; i++)
                {
                    if (position > _sumDistances[i - 1] && position <= _sumDistances[i])
                    {
                        sectionId = i;
                        break;
                    }
                }
            }
            var res = _curvatures[sectionId];
            // The first and last sections return their stored value without interpolation.
            if (sectionId > 0 && sectionId < _sumDistances.Count - 1)
            {
                // Calculate current position on line.
                var weight = (position - _sumDistances[sectionId - 1]) / (_sumDistances[sectionId] - _sumDistances[sectionId - 1]);
                if(weight >= 0 && weight <= 1)
                    res = (1-weight)*_curvatures[sectionId - 1] + weight* _curvatures[sectionId];
                else
                    Console.WriteLine("Nurbs curvature bug");
            }
            return res;
        }
        public Vector3 QueryNurbsPointsById(int id)
        {
            // Ids 0 to Frame inclusive are valid because there are Frame+1 samples; out-of-range
            // ids give a zero vector.
            if (id < 0 || id > Frame)
            {
                Console.WriteLine($"QueryBezierPointsById out of range, Resolution:{Frame},id:{id}.");
                return new Vector3(0,0,0);
            }

            // Z carries the sample's chord heading in degrees.
            return new Vector3(_nurbsPoints[id].X,_nurbsPoints[id].Y,_tangents[id]);
        }

        public override float Length()
        {
            return _length;
        }

        public int Order => _order;
        public List<Vector2> ControlPoints => _controlPoints;
        public List<float> Weights => _weights;
        public List<float> KnotVector => _knotVector;
        public int Frame => _frame;
        public void UpdateControlPoint(int id, Vector2 point)
        {
            _controlPoints[id] = point;
            InitializeNurbs();
        }
        public void UpdateNurbsWeihgts(int id, float weight)
        {
            _weights[id] = weight;
            InitializeNurbs();
        }
        public void AddControlPoint(int id, Vector2 point)
        {
            _controlPoints.Insert(id, point);
            // New control points get unit weight, so the weights list keeps one entry per control
            // point.
            _weights.Insert(id, 1.0f);
            // Picks the first widest knot span: knots 0,0,0,1,1,1 have their widest span between
            // indices 2 and 3, so 0.5 is inserted at index 3.
            var span = Enumerable.Range(0, _knotVector.Count - 1).OrderByDescending(k => _knotVector[k + 1] - _knotVector[k]).First();
            _knotVector.Insert(span + 1, (_knotVector[span] + _knotVector[span + 1]) / 2);   // one more knot keeps the degree
            InitializeNurbs();
        }
        public void RemoveControlPoint(int id)
        {
            _controlPoints.RemoveAt(id);
            InitializeNurbs();
        }

        public Vector2 GetMidPoint()
        {
            // Index ceil(Frame/2): Frame 100 gives sample 50, and Frame 5 gives sample 3.
            return _nurbsPoints[(int)Math.Ceiling(_frame / 2.0)];
        }
        private void  InitializeNurbs()
        {
            // Used as the degree p in the basis recursion; 4 control points and 8 knots give 3.
            _order = _knotVector.Count - _controlPoints.Count - 1;
            var tangentPoints = new List<List<Vector2>>();
            var nurbsDots = new List<Vector2>();
            float step = 1.0f / Frame;
            for (int k = 0; k <= Frame; k++)
            {
                // Min keeps k*step from rounding just above 1 at the last sample.
                float t = Math.Min(k * step, 1);
                var (point, tangent) = DeBoorAlgorithm(t);
                var nd =  point + tangent;
                var tp = new List<Vector2>() { point ,nd };
                tangentPoints.Add(tp);
                nurbsDots.Add(point);
            }

            _nurbsPoints = nurbsDots;
            _tangents = Enumerable.Repeat(0.0f, _nurbsPoints.Count).ToList();
            _curvatures = Enumerable.Repeat(0.0f, _nurbsPoints.Count).ToList();
            // Each heading is the chord angle to the next sample in degrees. Curvature is the
            // heading change in radians divided by the chord length scaled down by 1000, so it is
            // measured per 1000 length units.
            for (int i = 0; i < _nurbsPoints.Count - 1; i++)
            {
                var pt = _nurbsPoints[i];
                var pt2 = _nurbsPoints[i + 1];
                float th = (float)Math.Atan2(pt2.Y - pt.Y, pt2.X - pt.X) * 180 / (float)Math.PI;
                _tangents[i] = th;
                if (i > 0)
                {
                    var lastTh = _tangents[i - 1];
                    float curve =
                        (float)(CommonMath.ThDiff(th, lastTh) * Math.PI / 180) / (Vector2.Distance(pt, pt2) / 1000.0f);
                    _curvatures[i] = curve;
                }
            }
            // The last sample has no next point, so it copies the previous heading.
            _tangents[_nurbsPoints.Count - 1] = _tangents[_nurbsPoints.Count - 2];

            // Raw curvature at index 0 is never computed and stays 0. Inserting a copy gives
            // Frame+2 entries, so that entry i, for i from 1 to Frame, becomes the mean of the raw
            // values at i-1 and i.
            _curvatures.Insert(0, _curvatures[0]);
            for (int i = 1; i < _curvatures.Count - 1; i++)
            {
                _curvatures[i] =
                    (_curvatures[i] + _curvatures[i + 1]) / 2;
            }
            
            _remainDistances = Enumerable.Repeat(0.0f, _nurbsPoints.Count).ToList();
            _sumDistances = Enumerable.Repeat(0.0f, _nurbsPoints.Count).ToList();
            _remainDistances[_nurbsPoints.Count - 1] = 0.0f;
            // Distance left to the curve's end from each sample; the last sample has 0.
            for (int i = _nurbsPoints.Count - 2; i >= 0; i--)
            {
                _remainDistances[i] = _remainDistances[i + 1] + Vector2.Distance(_nurbsPoints[i], _nurbsPoints[i + 1]);
            }

            _sumDistances[0] = 0.0f;
            // Cumulative arc length up to each sample; the last entry is the total length.
            for (int i = 1; i < _nurbsPoints.Count; i++)
            {
                _sumDistances[i] = _sumDistances[i - 1] + Vector2.Distance(_nurbsPoints[i], _nurbsPoints[i - 1]);
            }
            _length = _sumDistances.Last();
            // The minimum coordinates anchor the grid used by CalculateHash.
            _minX = _nurbsPoints.Select(pp => pp.X).Min();
            _minY = _nurbsPoints.Select(pp => pp.Y).Min();
            var indexedPoints = _nurbsPoints.Select((point, index) => (point, index)).ToList();
        }

        private float CalculateLength()
        {
            return _nurbsPoints.Zip(_nurbsPoints.Skip(1), Vector2.Distance).Sum();
        }

        private (Vector2 dot, Vector2 tangent) DeBoorAlgorithm(float t)
        {
            Vector2 point = Vector2.Zero;
            Vector2 tangent = Vector2.Zero;
            float sum = 0;
            for (int i = 0; i < ControlPoints.Count; i++)
            {
                // Each control point's basis value times its weight; the point is the weighted sum
                // divided by the sum of these values, and the same divisor scales the tangent. If
                // every value is zero at t, the division yields non-finite coordinates.
                float basisValue = BasisFunction(i, _order, t) * Weights[i];
                point += basisValue * ControlPoints[i];
                sum += basisValue;
            }

            var result = point / sum;

            for (int i = 0; i < ControlPoints.Count; i++)
            {
                float basisDerivative = BasisFunctionDerivative(i, _order, t) * Weights[i];
                tangent += basisDerivative * ControlPoints[i];
            }

            var tangentRes = tangent / sum;

            return (result, tangentRes);
        }

        private float BasisFunction(int i, int p, float t)
        {
            // Degree 0 is the indicator of [u_i, u_{i+1}). The extra clause accepts t equal to the
            // last knot on a span ending there, so the final sample still gets a nonzero basis.
            if (p == 0)
                return (KnotVector[i] <= t && (t < KnotVector[i + 1] || t == KnotVector[^1] && KnotVector[i] < t && KnotVector[i + 1] == t)) ? 1.0f : 0.0f;

            float first = KnotVector[i + p] - KnotVector[i];
            // Zero-width spans contribute 0 instead of dividing by zero, the usual 0/0 = 0
            // convention of the Cox–de Boor recursion.
            float firstRate = first == 0.0f ? 0.0f : (t - KnotVector[i]) / first * BasisFunction(i, p - 1, t);
            float second = KnotVector[i + p + 1] - KnotVector[i + 1];
            float secondRate =
                second == 0.0f ? 0.0f : (KnotVector[i + p + 1] - t) / second * BasisFunction(i + 1, p - 1, t);
            return firstRate + secondRate;
        }

        /// <summary>
        /// Product-rule derivative of BasisFunction's recursion: each ratio term becomes the
        /// lower-degree basis over its span plus the ratio times that basis's derivative, with
        /// zero-width spans dropped.
        /// </summary>
        private float BasisFunctionDerivative(int i, int k, float t)
        {
            if (k == 0)
                return 0;

            float den1 = KnotVector[i + k] - KnotVector[i];
            float den2 = KnotVector[i + k + 1] - KnotVector[i + 1];

            float term1 = den1 != 0.0f ? BasisFunction(i, k - 1, t) / den1 : 0.0f;
            float term2 = den1 != 0.0f ? (t - KnotVector[i]) * BasisFunctionDerivative(i, k - 1, t) / den1 : 0.0f;
            float term3 =
                den2 != 0.0f ? -BasisFunction(i + 1, k - 1, t) / den2 : 0.0f;
            float term4 =
                den2 != 0.0f
                    ? (KnotVector[i + k + 1] - t) * BasisFunctionDerivative(i + 1, k - 1, t) / den2
                    : 0.0f;

            return term1 + term2 + term3 + term4;
        }
    }
}
