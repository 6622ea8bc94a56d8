// Stand-in for TriangleNet.Mesh and TriangleNet.Meshing.ConstraintOptions (Triangle.NET): the triangles a triangulation produced.
using System.Collections.Generic;
using TriangleNet.Geometry;

namespace TriangleNet
{
	public class Mesh
	{
		public IList<ITriangle> Triangles { get; }

		internal Mesh(IList<ITriangle> triangles) { Triangles = triangles; }
	}

	internal sealed class Triangle : ITriangle
	{
		readonly Vertex[] corners;

		public Triangle(Vertex a, Vertex b, Vertex c) { corners = new[] { a, b, c }; }

		public Vertex GetVertex(int index) => corners[index];
	}
}

namespace TriangleNet.Meshing
{
	public class ConstraintOptions
	{
		/// <summary>
		/// Keep every triangle of the convex hull that is not inside a hole. The stand-in always does so,
		/// which is what src asks for.
		/// </summary>
		public bool Convex { get; set; }
	}
}
