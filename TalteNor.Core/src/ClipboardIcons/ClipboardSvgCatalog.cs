/*
 * Loads SVG icons embedded as assembly resources and accepts only a narrow subset of static
 * geometry, turning each into a ClipboardSvgIcon with parsed shapes. Two tables of lazy loaders
 * map content and UI icon kinds to resource names by position, so each icon is read and parsed at
 * most once. Parse checks the size, the XML settings, and the root element and its attributes. It
 * then passes each child element to a shape reader that reads values through Number or the Numbers
 * tokenizer, where every coordinate must lie between 0 and 64. Any rule violation throws
 * InvalidDataException.
 */
using System.Xml;
using System.Xml.Linq;

namespace TalteNor.Core.ClipboardIcons;

public static class ClipboardSvgCatalog
{
    public static IReadOnlyList<ClipboardContentIconKind> Kinds { get; } = Array.AsReadOnly(Enum.GetValues<ClipboardContentIconKind>());
    public static IReadOnlyList<ClipboardUiIconKind> UiKinds { get; } = Array.AsReadOnly(Enum.GetValues<ClipboardUiIconKind>());
    /// <summary>
    /// Order must match the numeric values of ClipboardContentIconKind, because Get indexes this
    /// array by (int)kind.
    /// </summary>
    static readonly string[] Names = ["text", "link", "file", "folder", "audio", "video", "image"];
    /// <summary>
    /// Each Lazy runs Load on first access to Value and uses the default thread-safe mode, which
    /// also caches a thrown exception and rethrows it on later calls.
    /// </summary>
    static readonly Lazy<ClipboardSvgIcon>[] Icons = Names.Select(name => new Lazy<ClipboardSvgIcon>(() => Load(name))).ToArray();
    /// <summary>
    /// Follows the same positional rule as Names, here matched against ClipboardUiIconKind.
    /// </summary>
    static readonly string[] UiNames = ["clipboard", "all", "pin", "settings", "close", "expand", "collapse", "check", "add", "minus", "down", "delete", "tag", "favorite", "more", "copy", "search", "left", "right", "edit", "open", "paste", "save", "info"];
    static readonly Lazy<ClipboardSvgIcon>[] UiIcons = UiNames.Select(name => new Lazy<ClipboardSvgIcon>(() => Load(name))).ToArray();

    public static ClipboardSvgIcon Get(ClipboardContentIconKind kind)
    {
        int index = (int)kind;
        // Casting to uint turns negative values into very large ones, so one comparison rejects
        // both cases; for example, -1 becomes 4294967295.
        if ((uint)index >= (uint)Icons.Length) throw new ArgumentOutOfRangeException(nameof(kind));
        return Icons[index].Value;
    }

    public static string ReadSvg(ClipboardContentIconKind kind) => Get(kind).Source;

    public static ClipboardSvgIcon GetUi(ClipboardUiIconKind kind)
    {
        int index = (int)kind;
        if ((uint)index >= (uint)UiIcons.Length) throw new ArgumentOutOfRangeException(nameof(kind));
        return UiIcons[index].Value;
    }

    public static string ReadUiSvg(ClipboardUiIconKind kind) => GetUi(kind).Source;

    /// <summary>
    /// Builds the manifest resource name from the icon name, so "pin" is read from
    /// TalteNor.Core.ClipboardIcons.pin.svg.
    /// </summary>
    static ClipboardSvgIcon Load(string name)
    {
        using Stream stream = typeof(ClipboardSvgCatalog).Assembly.GetManifestResourceStream($"TalteNor.Core.ClipboardIcons.{name}.svg")
            ?? throw new InvalidDataException($"Missing clipboard icon resource: {name}");
        // Rejects oversized resources by their byte length before reading them; Parse checks the
        // decoded text again in characters.
        if (stream.Length > 16384) throw new InvalidDataException("Clipboard SVG exceeds the authored resource limit.");
        using StreamReader reader = new(stream);
        return Parse(name, reader.ReadToEnd());
    }

    /// <summary>Accepts only the project-authored static geometry subset; every unsupported construct is rejected.</summary>
    internal static ClipboardSvgIcon Parse(string name, string source)
    {
        // Repeats the limit because Parse is internal and can be called with a source that did not
        // come from Load.
        if (source.Length > 16384) throw new InvalidDataException("Clipboard SVG exceeds the authored resource limit.");
        // With DTDs prohibited, a DOCTYPE makes the reader throw XmlException rather than
        // InvalidDataException, and MaxCharactersInDocument caps how much the reader will expand.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 16384,
        };
        using StringReader text = new(source);
        using XmlReader reader = XmlReader.Create(text, settings);
        XElement root = XDocument.Load(reader).Root ?? throw new InvalidDataException("Missing SVG root.");
        // An svg root without the SVG namespace fails here.
        if (root.Name != XName.Get("svg", "http://www.w3.org/2000/svg"))
            throw new InvalidDataException("Invalid SVG namespace.");
        // allowNamespace lets xmlns declarations through, while any prefixed attribute is still
        // rejected.
        Attributes(root, ["width", "height", "viewBox", "stroke-linecap", "stroke-linejoin"], allowNamespace: true);
        // viewBox is compared as an exact string, so "0,0,64,64" fails, while width and height are
        // parsed numbers, so "64.0" passes; a missing width or height fails inside Number.
        if (root.Attribute("viewBox")?.Value != "0 0 64 64" || Number(root, "width") != 64
            || Number(root, "height") != 64)
            throw new InvalidDataException("Clipboard SVG must use the 64×64 author viewport.");
        // Round caps and joins are required on the root; Paint only lets children repeat "round".
        if (root.Attribute("stroke-linecap")?.Value != "round"
            || root.Attribute("stroke-linejoin")?.Value != "round")
            throw new InvalidDataException("Clipboard SVG uses round stroke caps and joins.");

        List<ClipboardSvgShape> shapes = [];
        foreach (XNode node in root.Nodes())
        {
            // Whitespace-only text is skipped, but comments, processing instructions and other
            // text are not elements, so the next check rejects them.
            if (node is XText textNode && string.IsNullOrWhiteSpace(textNode.Value)) continue;
            // Children must be in the root's namespace and be empty, so nested groups are
            // rejected.
            if (node is not XElement element || element.Name.Namespace != root.Name.Namespace || element.Nodes().Any())
                throw new InvalidDataException("Clipboard SVG permits leaf geometry only.");
            // The count is checked before each add, so 48 shapes pass and the 49th throws.
            if (shapes.Count == 48)
                throw new InvalidDataException("Clipboard SVG shape budget exceeded.");
            // Paint is read before the element name is checked, so an unknown element with a bad
            // fill reports the paint error.
            ClipboardSvgPaint paint = Paint(element);
            ClipboardSvgShape shape = element.Name.LocalName switch
            {
                "rect" => Rectangle(element, paint),
                "circle" => Circle(element, paint),
                "polyline" => Polyline(element, paint),
                "path" => Path(element, paint),
                _ => throw new InvalidDataException("Unsupported clipboard SVG geometry."),
            };
            shapes.Add(shape);
        }
        if (shapes.Count == 0)
            throw new InvalidDataException("Clipboard SVG has no shapes.");
        return new(name, source, 64, 64, Array.AsReadOnly(shapes.ToArray()));
    }

    static ClipboardSvgPaint Paint(XElement element)
    {
        // fill must be present and cannot be "none".
        string fill = Color(element.Attribute("fill")?.Value ?? throw new InvalidDataException("SVG fill must be explicit."))
            ?? throw new InvalidDataException("SVG fill cannot be none.");
        string? stroke = Color(element.Attribute("stroke")?.Value ?? "none");
        // The default width is 1 when stroked and 0 otherwise. stroke="#000000" with no width
        // gives 1, while stroke-width="3" without a stroke passes the range check and is then set
        // to 0.
        double width = Number(element, "stroke-width", stroke is null ? 0 : 1);
        // A stroke needs a width greater than 0 and at most 8, which is tighter than the 0–64
        // range Number allows.
        if (width is < 0 or > 8 || stroke is not null && width == 0)
            throw new InvalidDataException("Invalid SVG stroke width.");
        if (stroke is null)
            width = 0;
        foreach (string name in new[] { "stroke-linecap", "stroke-linejoin" })
        {
            XAttribute? attribute = element.Attribute(name);
            if (attribute is not null && attribute.Value != "round")
                throw new InvalidDataException("Invalid SVG stroke style.");
        }
        return new(fill, stroke, width);
    }

    static string? Color(string value)
    {
        // The match is case-sensitive, so "None" goes on to the hex check and fails.
        if (value == "none") return null;
        // Needs exactly '#' followed by six hex digits, so "#fff" and "#RRGGBBAA" fail; "#1a2b3c"
        // is returned as "#1A2B3C".
        if (value.Length != 7 || value[0] != '#' || value.AsSpan(1).ContainsAnyExcept("0123456789abcdefABCDEF"))
            throw new InvalidDataException("Only opaque hexadecimal SVG colors are supported.");
        return value.ToUpperInvariant();
    }

    static ClipboardSvgRect Rectangle(XElement element, ClipboardSvgPaint paint)
    {
        GeometryAttributes(element, "x", "y", "width", "height", "rx");
        double x = Number(element, "x", 0), y = Number(element, "y", 0),
            width = Number(element, "width"), height = Number(element, "height"),
            radius = Number(element, "rx", 0);
        // x and y default to 0 and cannot be negative, and width and height are required; the
        // right and bottom edges must stay within 64, and rx is at most half the shorter side (for
        // 20×10, up to 5).
        if (width <= 0 || height <= 0 || x + width > 64 || y + height > 64 || radius > Math.Min(width, height) / 2)
            throw new InvalidDataException("Invalid SVG rectangle bounds.");
        return new(x, y, width, height, radius, paint);
    }

    static ClipboardSvgCircle Circle(XElement element, ClipboardSvgPaint paint)
    {
        GeometryAttributes(element, "cx", "cy", "r");
        double cx = Number(element, "cx"), cy = Number(element, "cy"), radius = Number(element, "r");
        // The whole circle must fit in the viewport; cx=10 with r=12 fails because cx - r is below
        // 0.
        if (radius <= 0 || cx - radius < 0 || cy - radius < 0 || cx + radius > 64 || cy + radius > 64)
            throw new InvalidDataException("Invalid SVG circle bounds.");
        return new(cx, cy, radius, paint);
    }

    static ClipboardSvgPolyline Polyline(XElement element, ClipboardSvgPaint paint)
    {
        GeometryAttributes(element, "points");
        // A missing points attribute gives an empty tokenizer, which yields no points and fails
        // the two-point check.
        Numbers numbers = new(element.Attribute("points")?.Value ?? "");
        List<ClipboardSvgPoint> points = [];
        while (!numbers.Done)
        {
            if (points.Count == 128)
                throw new InvalidDataException("SVG point budget exceeded.");
            // Points are read in pairs, so an odd count of numbers makes the second read find no
            // token and throw.
            points.Add(new(numbers.Number(), numbers.Number()));
        }
        if (points.Count < 2)
            throw new InvalidDataException("SVG polyline needs two points.");
        return new(Array.AsReadOnly(points.ToArray()), paint);
    }

    static ClipboardSvgPath Path(XElement element, ClipboardSvgPaint paint)
    {
        GeometryAttributes(element, "d");
        Numbers numbers = new(element.Attribute("d")?.Value ?? "");
        List<ClipboardSvgPathCommand> commands = [];
        // started shows whether a subpath is open; Z clears it, so a command after Z must be a new
        // M.
        bool started = false;
        while (!numbers.Done)
        {
            if (commands.Count == 128)
                throw new InvalidDataException("SVG command budget exceeded.");
            // Each command takes only its fixed coordinates. In "M 0 0 L 1 1 2 2", the next read
            // takes '2' as a command letter and throws.
            char name = numbers.Command();
            ClipboardSvgPathCommandKind kind = name switch
            {
                'M' => ClipboardSvgPathCommandKind.MoveTo,
                'L' => ClipboardSvgPathCommandKind.LineTo,
                'C' => ClipboardSvgPathCommandKind.CubicBezierTo,
                'Z' => ClipboardSvgPathCommandKind.Close,
                _ => throw new InvalidDataException("Only absolute M/L/C/Z SVG commands are supported."),
            };
            if (kind != ClipboardSvgPathCommandKind.MoveTo && !started)
                throw new InvalidDataException("SVG path needs an initial move.");
            // Z takes no points, C takes three (two control points and an end point), and M and L
            // take one each.
            ClipboardSvgPoint[] points = new ClipboardSvgPoint[kind == ClipboardSvgPathCommandKind.Close
                ? 0 : kind == ClipboardSvgPathCommandKind.CubicBezierTo ? 3 : 1];
            for (int i = 0; i < points.Length; i++)
                points[i] = new(numbers.Number(), numbers.Number());
            commands.Add(new(kind, Array.AsReadOnly(points)));
            started = kind != ClipboardSvgPathCommandKind.Close;
        }
        // A path needs at least two commands, so a lone "M 1 1" fails.
        if (commands.Count < 2)
            throw new InvalidDataException("SVG path has no drawing segments.");
        return new(Array.AsReadOnly(commands.ToArray()), paint);
    }

    /// <summary>
    /// Every shape also accepts the paint attributes, but namespace declarations are not allowed on
    /// shapes.
    /// </summary>
    static void GeometryAttributes(XElement element, params string[] geometry)
        => Attributes(element, [.. geometry, "fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin"], allowNamespace: false);

    static void Attributes(XElement element, string[] permitted, bool allowNamespace)
    {
        foreach (XAttribute attribute in element.Attributes())
        {
            if (allowNamespace && attribute.IsNamespaceDeclaration) continue;
            // Names are matched with ordinal comparison, so "Fill" is rejected.
            if (attribute.Name.Namespace != XNamespace.None || !permitted.Contains(attribute.Name.LocalName, StringComparer.Ordinal))
                throw new InvalidDataException("Unsupported SVG attribute.");
        }
    }

    static double Number(XElement element, string name, double? fallback = null)
    {
        string? raw = element.Attribute(name)?.Value;
        // The fallback applies only when the attribute is absent; an empty value still goes to
        // parsing and fails.
        if (raw is null && fallback is not null) return fallback.Value;
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value) || value is < 0 or > 64)
            throw new InvalidDataException("Invalid SVG number.");
        return value;
    }

    /// <summary>Numeric SVG tokenizer without expression evaluation or external resolution.</summary>
    sealed class Numbers(string source)
    {
        /// <summary>
        /// One cursor is shared by Command and Number, so the calls must follow the grammar Path or
        /// Polyline expects.
        /// </summary>
        int _position;
        public bool Done
        {
            // Skipping first means trailing spaces or commas count as the end of input.
            get { Skip(); return _position == source.Length; }
        }
        void Skip()
        {
            while (_position < source.Length && (char.IsWhiteSpace(source[_position]) || source[_position] == ','))
                _position++;
        }
        public char Command()
        {
            Skip();
            if (_position == source.Length) throw new InvalidDataException("Missing SVG command.");
            // Returns any character, including digits; Path decides whether it is a valid command.
            return source[_position++];
        }
        public double Number()
        {
            Skip();
            int start = _position;
            // Reads the longest run of digits, signs, dots and exponent letters, so "1-2" becomes
            // one token that fails to parse instead of two numbers; negative values parse but are
            // rejected by the range check.
            while (_position < source.Length && (char.IsAsciiDigit(source[_position]) || source[_position] is '+' or '-' or '.' or 'E' or 'e'))
                _position++;
            if (_position == start || !double.TryParse(source.AsSpan(start, _position - start), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)
                || value is < 0 or > 64)
                throw new InvalidDataException("Invalid SVG coordinate.");
            return value;
        }
    }
}
