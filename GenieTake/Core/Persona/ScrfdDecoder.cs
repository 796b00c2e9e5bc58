/*
 * Turns the nine SCRFD output heads into face detections. Collect decodes each stride's anchors
 * that pass the threshold into shared box, landmark and score buffers. Decode then sorts them by
 * score, runs greedy non-maximum suppression through Overlap, and divides the kept results by the
 * given scale. All buffers are sized in the constructor for every anchor at once, and the returned
 * span points into a reused array, so it holds only until the next Decode.
 */
using System.Numerics;

namespace GenieTake.Core.Persona;

/// <summary>
/// SCRFD decoding: scores from the sigmoid head, boxes in stride units, landmarks as
/// offsets, over 80/40/20 anchor grids with two anchors per cell at 640.
/// </summary>
public sealed class ScrfdDecoder
{
    /// <summary>
    /// Double machine epsilon; Overlap counts two boxes whose areas sum to no more than this as
    /// fully overlapping.
    /// </summary>
    private const double DblEpsilon = 2.220446049250313e-16;

    public ScrfdDecoder(int inputSize = 640, float scoreThreshold = 0.5f, float nmsThreshold = 0.4f)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(inputSize, 32);
        _inputSize = inputSize;
        _threshold = scoreThreshold;
        _nms = nmsThreshold;
        // At 640 that is 12800 + 3200 + 800 = 16800 anchors, the most one call can collect.
        int capacity = AnchorCount(8) + AnchorCount(16) + AnchorCount(32);
        _boxes = new double[capacity * 4];
        _points = new double[capacity * 10];
        _scores = new float[capacity];
        _order = new long[capacity];
        _kept = new int[capacity];
        _faces = new DetectedFace[capacity];
    }

    /// <summary>
    /// Parameter order is the zip layout's: score_8, score_16, score_32, box_8, box_16, box_32,
    /// kps_8, kps_16, kps_32.
    /// </summary>
    public ReadOnlySpan<DetectedFace> Decode(
        ReadOnlySpan<float> scores8, ReadOnlySpan<float> scores16, ReadOnlySpan<float> scores32,
        ReadOnlySpan<float> boxes8, ReadOnlySpan<float> boxes16, ReadOnlySpan<float> boxes32,
        ReadOnlySpan<float> points8, ReadOnlySpan<float> points16, ReadOnlySpan<float> points32,
        double scale)
    {
        int count = Collect(8, scores8, boxes8, points8, 0);
        count = Collect(16, scores16, boxes16, points16, count);
        count = Collect(32, scores32, boxes32, points32, count);

        // Compact, with the index riding in the low 32 bits of a key whose high 32 bits are
        // the score inverted: a 64-bit numeric sort is score-descending with smaller anchor
        // indices first on ties.
        int numbers = 0;
        // With a positive threshold every score here is positive, and for positive floats the bit
        // pattern grows with the value, so subtracting it from int.MaxValue inverts the order.
        for (int i = 0; i < count; i++)
            if (_scores[i] > _threshold)
                _order[numbers++] = ((long)(int.MaxValue - BitConverter.SingleToInt32Bits(_scores[i])) << 32) | (uint)i;
        var order = _order.AsSpan(0, numbers);
        order.Sort();

        // Greedy suppression: a candidate survives only if its overlap with every face already
        // kept is at most the NMS threshold, so the best score in each cluster wins.
        int kept = 0;
        foreach (long key in order)
        {
            int candidate = (int)(key & uint.MaxValue);
            bool fresh = true;
            for (int i = 0; i < kept && fresh; i++)
                fresh = Overlap(candidate, _kept[i]) <= _nms;
            if (fresh) _kept[kept++] = candidate;
        }

        // Landmarks and box corners are divided by scale; with scale 0.5, an input coordinate of
        // 100 maps to 200.
        for (int i = 0; i < kept; i++)
        {
            int index = _kept[i];
            var landmarks = new FivePoints();
            for (int point = 0; point < 5; point++)
                landmarks[point] = new((float)(_points[index * 10 + 2 * point] / scale), (float)(_points[index * 10 + 2 * point + 1] / scale));
            // Boxes are stored as left, top, width and height, so right and bottom are rebuilt
            // here.
            double left = _boxes[index * 4], top = _boxes[index * 4 + 1];
            _faces[i] = new(
                _scores[index],
                new((float)(left / scale), (float)(top / scale),
                    (float)((left + _boxes[index * 4 + 2]) / scale), (float)((top + _boxes[index * 4 + 3]) / scale)),
                landmarks);
        }

        return _faces.AsSpan(0, kept);
    }

    /// <summary>
    /// Two anchors per cell: 640 at stride 8 is 80 by 80 cells, giving 12800 anchors.
    /// </summary>
    private int AnchorCount(int stride) => _inputSize / stride * (_inputSize / stride) * 2;

    private int Collect(
        int stride, ReadOnlySpan<float> scores, ReadOnlySpan<float> boxes, ReadOnlySpan<float> points, int count)
    {
        int n = AnchorCount(stride);
        // A head of the wrong size throws before any buffer is touched.
        if (scores.Length != n || boxes.Length != n * 4 || points.Length != n * 10)
            throw new ArgumentException($"Stride {stride} needs {n} scores, {n * 4} box and {n * 10} point values.");

        int side = _inputSize / stride;
        for (int a = 0; a < n; a++)
        {
            if (scores[a] < _threshold) continue;
            // a / 2 is the cell, since anchors come in pairs; at stride 8 with 80 cells per row,
            // anchor 5 is cell 2, centre (16, 0).
            int centreX = a / 2 % side * stride;
            int centreY = a / 2 / side * stride;

            // Box outputs are distances from the centre in strides: centre (16, 0) with all
            // distances 1 at stride 8 gives left 8, top -8, width 16 and height 16.
            _boxes[count * 4] = (double)centreX - boxes[a * 4] * stride;
            _boxes[count * 4 + 1] = (double)centreY - boxes[a * 4 + 1] * stride;
            _boxes[count * 4 + 2] = (double)centreX + boxes[a * 4 + 2] * stride - _boxes[count * 4];
            _boxes[count * 4 + 3] = (double)centreY + boxes[a * 4 + 3] * stride - _boxes[count * 4 + 1];

            for (int point = 0; point < 5; point++)
            {
                // Landmark outputs are offsets from the centre in strides.
                _points[count * 10 + 2 * point] = points[a * 10 + 2 * point] * stride + (double)centreX;
                _points[count * 10 + 2 * point + 1] = points[a * 10 + 2 * point + 1] * stride + (double)centreY;
            }
            // count advances only for collected anchors, so indices run across the strides in the
            // order 8, 16, 32.
            _scores[count++] = scores[a];
        }

        return count;
    }

    /// <summary>
    /// Intersection over union of two stored boxes, in the range 0 to 1.
    /// </summary>
    private float Overlap(int a, int b)
    {
        double areaA = _boxes[a * 4 + 2] * _boxes[a * 4 + 3];
        double areaB = _boxes[b * 4 + 2] * _boxes[b * 4 + 3];
        if (areaA + areaB <= DblEpsilon) return 1;

        double intersection = 0;
        // Intersection stays zero if either box has no positive width or height.
        if (_boxes[a * 4 + 2] > 0 && _boxes[a * 4 + 3] > 0 && _boxes[b * 4 + 2] > 0 && _boxes[b * 4 + 3] > 0)
        {
            double left = Math.Max(_boxes[a * 4], _boxes[b * 4]);
            double top = Math.Max(_boxes[a * 4 + 1], _boxes[b * 4 + 1]);
            double width = Math.Min(_boxes[a * 4] + _boxes[a * 4 + 2], _boxes[b * 4] + _boxes[b * 4 + 2]) - left;
            double height = Math.Min(_boxes[a * 4 + 1] + _boxes[a * 4 + 3], _boxes[b * 4 + 1] + _boxes[b * 4 + 3]) - top;
            if (width > 0 && height > 0) intersection = width * height;
        }

        // Algebraically 1 - (1 - IoU), which is the IoU itself.
        return 1f - (float)(1 - intersection / (areaA + areaB - intersection));
    }

    private readonly int _inputSize;
    private readonly float _threshold;
    private readonly float _nms;
    private readonly double[] _boxes;
    private readonly double[] _points;
    private readonly float[] _scores;
    private readonly long[] _order;
    private readonly int[] _kept;
    private readonly DetectedFace[] _faces;

}
