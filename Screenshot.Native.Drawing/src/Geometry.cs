/*
 * Names image-space points and the segment kinds a vector path can hold.
 */
namespace Screenshot.Native.Geometry;

public readonly record struct ImagePoint(double X, double Y);

public enum VectorSegmentKind
{
    Line,
    Cubic,
    Arc,
}
