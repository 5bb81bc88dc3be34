/*
 * Holds layout segments as unnamed six-value tuples plus an index array, both starting empty.
 */
using System;
using System.Collections.Generic;

namespace PmicDiagram;

internal sealed class PadGeometry
{
    public List<(double, double, double, double, int, int)> Segments = new();
    public int[] Indices = Array.Empty<int>();
}
