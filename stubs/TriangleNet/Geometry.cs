// Stand-in for TriangleNet.Geometry (Triangle.NET): the input polygon (points and contours) and the triangle view of the result.
using System.Collections.Generic;
using TriangleNet.Meshing;

namespace TriangleNet.Geometry
{
	public class Vertex
	{
		public double X { get; }
		public double Y { get; }

		public Vertex(double x, double y)
		{
			X = x;
			Y = y;
		}

		public override string ToString() => "(" + X + ", " + Y + ")";
	}

	/// <summary>A closed ring of points; each point is joined to the next and the last to the first.</summary>
	public class Contour
	{
		public List<Vertex> Points { get; }

		public Contour(IEnumerable<Vertex> points)
		{
			Points = new List<Vertex>(points);
		}
	}

	/// <summary>Loose points plus contours whose edges the triangulation must keep; a hole contour's inside is left out.</summary>
	public class Polygon
	{
		public List<Vertex> Points { get; } = new List<Vertex>();
		internal readonly List<(Contour contour, bool hole)> contours = new List<(Contour, bool)>();

		public void Add(Vertex vertex) => Points.Add(vertex);

		public void Add(Contour contour, bool hole = false)
		{
			Points.AddRange(contour.Points);
			contours.Add((contour, hole));
		}
	}

	public interface ITriangle
	{
		/// <summary>Corner 0, 1 or 2, counterclockwise.</summary>
		Vertex GetVertex(int index);
	}

	public static class ExtensionMethods
	{
		public static Mesh Triangulate(this Polygon polygon, ConstraintOptions options) =>
			Triangulator.Run(polygon, options ?? new ConstraintOptions());
	}
}
