/*
 * Holds two integer vertices and a Cell reference that is assigned after construction.
 */
using UnityEngine;

namespace Valritec.Navmesh
{
    class Line
    {
        public Cell cell;
        public Vector3Int v1, v2;

        public Line(Vector3Int v1, Vector3Int v2)
        {
            this.v1 = v1; this.v2 = v2;
        }
    }
}
