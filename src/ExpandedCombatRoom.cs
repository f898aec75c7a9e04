/*
 * Builds, once per source grid, an enlarged copy of a combat room's tile grid, and then fits a
 * live room to that copy. The constructor locks every row and column holding a connecting tile,
 * stretches the remaining ones through Boundaries, and copies each source tile into its whole
 * stretched span. Apply swaps the new grid into the room and records the room-local positions of
 * placed objects and the rectangles of SurvivalRoom box colliders. It then moves and resizes them
 * through the same edge arrays via MapLocal. The cache key is the source grid instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia
{
    // Owns each expanded arena's tiles, tilemap, geometry and placed child marks. Cache only survives the current run.
    internal sealed class ExpandedCombatRoom
    {
        internal readonly TileGrid Grid;
        private static readonly Dictionary<TileGrid, ExpandedCombatRoom> cache = new Dictionary<TileGrid, ExpandedCombatRoom>();
        internal static void Clear() { cache.Clear(); }
        internal static ExpandedCombatRoom Get(TileGrid source)
        {
            // Later calls with the same grid reuse the same expanded room and Grid.
            ExpandedCombatRoom result; if (!cache.TryGetValue(source, out result)) { result = new ExpandedCombatRoom(source); cache.Add(source, result); } return result;
        }
        /// <summary>
        /// Edge arrays: source row or column i spans new cells from rows[i] up to rows[i+1], and
        /// the last entry is the new size.
        /// </summary>
        private readonly int[] rows, cols;
        private ExpandedCombatRoom(TileGrid source)
        {
            bool[] lockedRows = new bool[source.RowCount], lockedCols = new bool[source.ColCount];
            for (int r = 0; r < source.RowCount; r++) for (int c = 0; c < source.ColCount; c++)
                if (source[r, c] != null && source[r, c].connection != Tile.ConnectionType.None) lockedRows[r] = lockedCols[c] = true;
            rows = Boundaries(lockedRows); cols = Boundaries(lockedCols);
            Grid = new TileGrid(rows[rows.Length - 1], cols[cols.Length - 1]);
            for (int r = 0; r < source.RowCount; ++r) for (int c = 0; c < source.ColCount; ++c) if (source[r, c] != null)
                for (int nr = rows[r]; nr < rows[r + 1]; ++nr) for (int nc = cols[c]; nc < cols[c + 1]; ++nc) Grid[nr, nc] = new Tile(source[r, c]);
        }
        private struct ColliderBoundsRecord { internal BoxCollider2D Collider; internal Vector3 LocalMin, LocalMax; }
        private static int[] Boundaries(bool[] fixedCells)
        {
            int n = fixedCells.Length; int[] result = new int[n + 1]; if (n == 0) return result;
            // The first and last cells are always locked, and the passed array is changed in
            // place.
            fixedCells[0] = fixedCells[n - 1] = true; int unlocked = 0; foreach (bool locked in fixedCells) if (!locked) ++unlocked;
            // The expansion is distributed over real unlocked spaces; locked perimeter cells remain fixed.
            int extra = Mathf.RoundToInt(n * (Mathf.Sqrt(2f) - 1f)), seen = 0;
            // Adding n*(√2-1) cells per axis makes both axes together roughly double the area. For
            // example, n = 10 with only the ends locked gives unlocked 8, extra round(4.14) = 4
            // and edges 0,1,2,4,5,7,8,10,11,13,14, so 10 cells become 14. With nothing unlocked,
            // edge i+1 stays at i+1.
            for (int i = 0; i < n; ++i) { if (!fixedCells[i]) ++seen; result[i + 1] = i + 1 + (unlocked == 0 ? 0 : seen * extra / unlocked); }
            return result;
        }
        private static float Map(float value, int[] edges)
        {
            // Clamping the cell makes coordinates beyond either end extrapolate with the first or
            // last cell's width. With the edges above, 2.5 lies in cell 2, which spans 2 to 4, so
            // it maps to 3.
            int cell = Mathf.Clamp(Mathf.FloorToInt(value), 0, edges.Length - 2);
            return edges[cell] + (value - cell) * (edges[cell + 1] - edges[cell]);
        }
        /// <summary>
        /// Rows run along negative local y, so y is negated, mapped through rows, and negated back.
        /// </summary>
        private Vector3 MapLocal(Vector3 local) { local.x = Map(local.x, cols); local.y = -Map(-local.y, rows); return local; }
        internal void Apply(Room room)
        {
            room.tileGrid = Grid; room.SetConnectionInfo();
            // All positions and rectangles are recorded before anything moves, because moving a
            // parent carries its children with it.
            var targets = new List<Transform>(); var locals = new List<Vector3>(); var seen = new HashSet<Transform>(); var colliders = new List<ColliderBoundsRecord>();
            foreach (Transform child in room.transform)
            {
                // The generated mesh and collider containers are skipped.
                if (child.name == "Meshes" || child.name == "Colliders") continue;
                foreach (var colliderNode in child.GetComponentsInChildren<SurvivalRoom>(true)) if (colliderNode != null)
                    foreach (BoxCollider2D collider in colliderNode.GetComponents<BoxCollider2D>()) if (collider != null)
                    {
                        // The collider's center is taken into room-local space, with half its size
                        // on each side.
                        Vector3 center = room.transform.InverseTransformPoint(colliderNode.transform.TransformPoint(collider.offset));
                        Vector3 half = new Vector3(collider.size.x * .5f, collider.size.y * .5f, 0);
                        colliders.Add(new ColliderBoundsRecord { Collider = collider, LocalMin = center - half, LocalMax = center + half });
                    }
                foreach (Transform node in child) { AddTarget(room.transform, node, targets, locals, seen); CollectNestedPlacedNodes(room.transform, node, targets, locals, seen); }
            }
            // Parents enter the list before their nested nodes, so each node ends at its own
            // mapped position even after its parent has moved.
            for (int i = 0; i < targets.Count; ++i) targets[i].position = room.transform.TransformPoint(MapLocal(locals[i]));
            // Scale each collider's authored rectangle with the expanded grid.
            for (int i = 0; i < colliders.Count; ++i)
            {
                BoxCollider2D collider = colliders[i].Collider; if (collider == null) continue;
                Vector3 min = MapLocal(colliders[i].LocalMin), max = MapLocal(colliders[i].LocalMax), center = room.transform.TransformPoint((min + max) * .5f);
                // This runs after the targets have moved, so the offset is computed relative to
                // the collider's new transform position.
                collider.offset = collider.transform.InverseTransformPoint(center);
                collider.size = new Vector2(Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y));
            }
        }
        private static void AddTarget(Transform roomTrans, Transform node, List<Transform> targets, List<Vector3> locals, HashSet<Transform> seen)
        {
            // The HashSet keeps each node in the lists only once.
            if (node != null && seen.Add(node)) { targets.Add(node); locals.Add(roomTrans.InverseTransformPoint(node.position)); }
        }
        private static void CollectNestedPlacedNodes(Transform roomTrans, Transform parent, List<Transform> targets, List<Vector3> locals, HashSet<Transform> seen)
        {
            // Entities, retractable walls, hazards and portals move as one piece, so their insides
            // are not searched.
            if (parent.GetComponent<Entity>() != null || parent.GetComponent<RetractableWall>() != null || parent.GetComponent<Hazard>() != null || parent.GetComponent<Portal>() != null) return;
            foreach (Transform child in parent)
            {
                // Matching children are added, and the search still descends into every child
                // whether it matched or not.
                if (child.GetComponent<SurvivalRoom>() != null || child.GetComponent<EnemyFactory>() != null || child.GetComponent<Enemy>() != null
                    || child.GetComponent<RetractableWall>() != null || child.name == "Checkpoint") AddTarget(roomTrans, child, targets, locals, seen);
                CollectNestedPlacedNodes(roomTrans, child, targets, locals, seen);
            }
        }
    }
}
