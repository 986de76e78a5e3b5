/*
 * Parses path data made only of absolute commands (M, L, H, V, C, S, A, Z) into a list of figures,
 * each holding a start point, a closed flag and its segments. Parse drives a Reader that walks the
 * string, skipping whitespace and commas, and handing out command letters, numbers, points and arc
 * flags. Parse tracks the current figure, its start, the last end point and the last cubic's
 * second control point, because H, V and S take part of their geometry from earlier segments. Any
 * malformed or unsupported input throws FormatException.
 */
using Screenshot.Native.Geometry;

namespace Screenshot.Native.Drawing;

/// <summary>
/// Which fields matter depends on Kind: lines use only End, cubics add both control points, and
/// arcs add radii, rotation and the two flags.
/// </summary>
internal readonly record struct VectorSegment(
    VectorSegmentKind Kind,
    ImagePoint End,
    ImagePoint Control1 = default,
    ImagePoint Control2 = default,
    double RadiusX = 0,
    double RadiusY = 0,
    double Rotation = 0,
    bool LargeArc = false,
    bool Sweep = false);

/// <summary>
/// Closed is true only when the figure was ended by Z; figures ended by a new M or by the end of
/// the data stay open.
/// </summary>
internal sealed record VectorFigure(
    ImagePoint Start,
    bool Closed,
    IReadOnlyList<VectorSegment> Segments);

internal sealed class NativeVectorPath
{
    internal IReadOnlyList<VectorFigure> Figures { get; }

    private NativeVectorPath(IReadOnlyList<VectorFigure> figures)
    {
        Figures = figures;
    }

    /// <summary>
    /// Each segment needs its own command letter, because Command reads a single character; "L 1 2
    /// 3 4" fails on "3" as an unsupported command.
    /// </summary>
    internal static NativeVectorPath Parse(string data)
    {
        var reader = new Reader(data.AsSpan());
        var figures = new List<VectorFigure>();
        List<VectorSegment>? current = null;
        var start = default(ImagePoint);
        var lastControl2 = default(ImagePoint);
        var last = default(ImagePoint);
        // These two values exist only so that S can reflect the previous cubic's second control
        // point.
        var previousWasCubic = false;

        while (reader.HasMore)
        {
            char command = reader.Command();
            if (command == 'M')
            {
                // A new M ends any figure still in progress, keeping it as open.
                if (current is not null)
                {
                    figures.Add(new VectorFigure(start, false, current.AsReadOnly()));
                }

                current = [];
                start = last = reader.Point();
                previousWasCubic = false;
                continue;
            }

            // Reached at the very start or right after Z, since Z clears current.
            if (current is null)
            {
                throw new FormatException("路径须以 M 开始。");
            }

            VectorSegment segment;
            switch (command)
            {
                case 'L':
                    segment = new VectorSegment(VectorSegmentKind.Line, reader.Point());
                    break;
                case 'H':
                    // H keeps the Y of the last end point, and V keeps its X.
                    segment = new VectorSegment(VectorSegmentKind.Line, new ImagePoint(reader.Number(), last.Y));
                    break;
                case 'V':
                    segment = new VectorSegment(VectorSegmentKind.Line, new ImagePoint(last.X, reader.Number()));
                    break;
                case 'C':
                {
                    var control1 = reader.Point();
                    var control2 = reader.Point();
                    segment = new VectorSegment(VectorSegmentKind.Cubic, reader.Point(), control1, control2);
                    break;
                }
                case 'S':
                {
                    // The reflection of control2 through the current point: with last (10,10) and
                    // lastControl2 (8,6), control1 is (12,14). If the previous segment was not
                    // cubic, control1 is the current point itself.
                    var control1 = previousWasCubic
                        ? new ImagePoint((2 * last.X) - lastControl2.X, (2 * last.Y) - lastControl2.Y)
                        : last;
                    var control2 = reader.Point();
                    segment = new VectorSegment(VectorSegmentKind.Cubic, reader.Point(), control1, control2);
                    break;
                }
                case 'A':
                {
                    double radiusX = reader.Number();
                    double radiusY = reader.Number();
                    double rotation = reader.Number();
                    bool largeArc = reader.Flag();
                    bool sweep = reader.Flag();
                    segment = new VectorSegment(VectorSegmentKind.Arc, reader.Point(), RadiusX: radiusX, RadiusY: radiusY, Rotation: rotation, LargeArc: largeArc, Sweep: sweep);
                    break;
                }
                case 'Z':
                    // After Z, the next command must be M or the parse throws.
                    figures.Add(new VectorFigure(start, true, current!.AsReadOnly()));
                    current = null;
                    last = start;
                    previousWasCubic = false;
                    continue;
                default:
                    throw new FormatException($"图标包含不支持的路径命令：{command}");
            }

            current.Add(segment);
            last = segment.End;
            // lastControl2 is left unchanged after non-cubic segments, and the flag keeps S from
            // using that older value.
            previousWasCubic = segment.Kind == VectorSegmentKind.Cubic;
            if (previousWasCubic)
            {
                lastControl2 = segment.Control2;
            }
        }

        // Data ending without Z still yields its last figure, as open.
        if (current is not null)
        {
            figures.Add(new VectorFigure(start, false, current.AsReadOnly()));
        }

        return new NativeVectorPath(figures.AsReadOnly());
    }

    ref struct Reader
    {
        readonly ReadOnlySpan<char> _data;
        int _offset;

        public Reader(ReadOnlySpan<char> data)
        {
            _data = data;
        }

        /// <summary>
        /// Skipping here means trailing separators do not count as more input.
        /// </summary>
        internal bool HasMore
        {
            get
            {
                Skip();
                return _offset < _data.Length;
            }
        }

        void Skip()
        {
            while (_offset < _data.Length && (char.IsWhiteSpace(_data[_offset]) || _data[_offset] == ','))
            {
                _offset++;
            }
        }

        internal char Command()
        {
            Skip();
            if (_offset >= _data.Length)
            {
                throw new FormatException("缺少路径命令。");
            }

            return _data[_offset++];
        }

        internal ImagePoint Point() => new(Number(), Number());

        internal bool Flag()
        {
            double value = Number();
            // The flag must parse to exactly 0 or 1, so "0.0" gives false, but run-together flags
            // such as "11" read as 11 and throw.
            return value switch
            {
                0 => false,
                1 => true,
                _ => throw new FormatException("无效的圆弧方向。")
            };
        }

        /// <summary>
        /// Scans an optional sign, a run of digits and dots, and an optional exponent, then parses
        /// that slice. A slice such as "1.2.3" is taken whole and rejected, and an empty slice also
        /// throws.
        /// </summary>
        internal double Number()
        {
            Skip();
            int start = _offset;
            if (_offset < _data.Length && (_data[_offset] is '+' or '-'))
            {
                _offset++;
            }

            while (_offset < _data.Length && (char.IsAsciiDigit(_data[_offset]) || _data[_offset] == '.'))
            {
                _offset++;
            }

            if (_offset < _data.Length && (_data[_offset] is 'E' or 'e'))
            {
                _offset++;
                if (_offset < _data.Length && (_data[_offset] is '+' or '-'))
                {
                    _offset++;
                }

                while (_offset < _data.Length && char.IsAsciiDigit(_data[_offset]))
                {
                    _offset++;
                }
            }

            // Invariant culture keeps "." as the decimal point. Overflowing values such as 1e999
            // come out infinite and are rejected.
            if (!double.TryParse(_data[start.._offset], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
            {
                throw new FormatException("无效的路径坐标。");
            }

            return value;
        }
    }
}
