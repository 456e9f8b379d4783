/*
 * Shared geometry of the layout engines: a point in document millimetres (Y up) and a region made
 * of closed rings (the first is the outline, later ones holes or islands, even-odd; shape nesting
 * adds them up nonzero instead, so there a hole is wound against its outline) and open paths.
 */
using System.Collections.Generic;

namespace Corel2BrisaRa.Addin;

internal readonly struct NestPoint
{
    public NestPoint(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
}

internal sealed class NestRegion
{
    /// <summary>Closed rings in the order and orientation received.</summary>
    public List<List<NestPoint>> Rings { get; } = new List<List<NestPoint>>();
    /// <summary>Open polylines (a stroke without fill); they still take up room.</summary>
    public List<List<NestPoint>> OpenPaths { get; } = new List<List<NestPoint>>();
}
