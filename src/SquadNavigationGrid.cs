/*
 * Builds a lazily evaluated square walk grid over the movement bounds box and plans squad routes
 * on it. Prepare sizes the grid from the box at most once per frame and bumps a version counter.
 * Per-cell walkability and per-edge clearance are then recomputed on demand by capsule overlap,
 * ground ray and capsule cast queries. FindPath projects the start and destination onto free cells
 * and tries a straight line first. Otherwise it runs A* over eight neighbours with a binary heap
 * and shortens the cell chain into the farthest straight segments. Invalidate, called by other
 * components after colliders change, and a timed refresh make cached results stale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    // Путь: Assets/Scripts/SquadNavigationGrid.cs
    // Версия автонавигации: квадратная сетка 0.5 м, точная проверка каждого перехода капсулой,
    // обход по ближайшей свободной исходной клетке и A* с 8 направлениями.
    [DisallowMultipleComponent]
    public sealed class SquadNavigationGrid : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Границы перемещения юнитов и центра обзора камеры. Бокс может быть выключен как физический коллайдер.")]
        private BoxCollider movementBounds;
        /// <summary>
        /// Edge length of one grid cell in metres; every cell index, cell centre and the half-cell
        /// ground sampling step in SegmentClear derive from it.
        /// </summary>
        [SerializeField, Min(0.2f)] private float cellSize = 0.5f;
        [SerializeField, Min(0.1f)] private float agentRadius = 0.32f;
        [SerializeField, Min(0.5f)] private float agentHeight = 1.9f;
        [SerializeField] private LayerMask obstacleLayers = ~0;
        [SerializeField] private LayerMask groundLayers = ~0;
        [SerializeField] private float groundHeight;
        [SerializeField, Min(0.1f)] private float groundProbeHeight = 0.5f;
        [SerializeField, Min(0.01f)] private float groundTolerance = 0.1f;
        /// <summary>
        /// Cached walkability expires this many seconds after the last Invalidate, so moved
        /// colliders are picked up even without an explicit call.
        /// </summary>
        [SerializeField, Min(0.1f)] private float obstacleRefreshInterval = 0.6f;
        /// <summary>
        /// Project searches ceil(radius / cellSize) square rings around a point; with 3 m and 0.5 m
        /// cells that is rings 0 to 6.
        /// </summary>
        [SerializeField, Min(0.5f)] private float destinationSearchRadius = 3f;
        /// <summary>
        /// Upper bound on heap pops in one FindPath call; when it is reached the search stops and
        /// reports no path.
        /// </summary>
        [SerializeField, Min(100)] private int maximumSearchNodes = 12000;

        /// <summary>
        /// Reused hit buffers for the non-allocating physics queries. PositionFree and SegmentClear
        /// treat a completely filled overlaps or casts buffer as blocked, because further hits may
        /// not have fit.
        /// </summary>
        private readonly Collider[] overlaps = new Collider[32];
        private readonly RaycastHit[] casts = new RaycastHit[32];
        private readonly RaycastHit[] groundHits = new RaycastHit[16];
        /// <summary>
        /// Open set of the A* search as a binary min-heap of cell indices ordered by estimate;
        /// heapPosition holds each cell's slot in it or -1.
        /// </summary>
        private readonly List<int> heap = new List<int>();
        /// <summary>
        /// Cell centres from the goal back to the start, filled by following parent links before
        /// smoothing.
        /// </summary>
        private readonly List<Vector3> reversePath = new List<Vector3>();
        private int width;
        private int depth;
        private Vector3 origin;
        /// <summary>
        /// A cell is cached when its walkVersion equals this value, so incrementing it marks every
        /// cell stale at once without clearing arrays. It starts at 1 while new arrays hold 0, so
        /// every cell begins stale.
        /// </summary>
        private int version = 1;
        /// <summary>
        /// Frame in which Prepare last ran its checks; -1 forces the next call to run them again.
        /// </summary>
        private int preparedFrame = -1;
        private int[] walkVersion;
        private bool[] walkable;

        // Direction bit = (dz + 1) * 3 + (dx + 1); the opposite side bit is 8 - direction.
        private ushort[] knownEdges;
        /// <summary>
        /// Per cell, a bit for each direction already tested (knownEdges) and found passable
        /// (openEdges); an open bit is read only when the matching known bit is set.
        /// </summary>
        private ushort[] openEdges;
        private int[] parent;
        private float[] cost;
        private float[] estimate;
        private int[] heapPosition;
        private bool[] closed;
        /// <summary>
        /// Time after which Prepare bumps the version again.
        /// </summary>
        private float refreshAt;

        public BoxCollider MovementBounds => movementBounds;
        public LayerMask GroundLayers => groundLayers;
        /// <summary>
        /// Single instance set in OnEnable; WallPerimeter and other callers reach the grid through
        /// it and check it for null.
        /// </summary>
        public static SquadNavigationGrid Active { get; private set; }
        public float CellSize => cellSize;
        public float AgentRadius => agentRadius;

        /// <summary>
        /// Разделяет уже занявших одну точку юнитов до того, как временные кинематические
        /// тела после завершения строительства снова изменят коллайдеры.
        /// </summary>
        public void ResolveUnitOverlaps()
        {
            // Pushes pending transform changes into the physics scene so each unit's overlap
            // resolution sees current collider positions.
            Physics.SyncTransforms();
            foreach (var unit in SoldierUnit.Active)
            {
                if (unit != null)
                {
                    unit.ResolveConstructionOverlap();
                }
            }
        }

        private void OnEnable()
        {
            // A second enabled grid logs an error and disables itself, leaving the first one as
            // Active.
            if (Active != null && Active != this)
            {
                Debug.LogError("В сцене должна быть одна сетка движения отрядов.", this);
                enabled = false;
                return;
            }
            Active = this;
        }

        private void OnDisable()
        {
            // Clears Active only while it still points to this instance, so a rejected duplicate
            // cannot unset the working grid.
            if (Active == this)
            {
                Active = null;
            }
        }

        /// <summary>Сбрасывает кэш после изменения уровня строения или появления препятствия.</summary>
        public void Invalidate()
        {
            // Игровое состояние изменяется в дочерных скриптах до этого обратного вызова.
            // Принудительная синхронизация исключает запрос пути по устаревшим коллайдерам.
            if (Application.isPlaying)
            {
                Physics.SyncTransforms();
            }
            // Makes the next Prepare rerun its size and refresh checks this frame, while the
            // version bump marks every cached cell and edge stale.
            preparedFrame = -1;
            version++;
            // Restarts the timed refresh, so an explicit invalidation postpones the next automatic
            // one.
            refreshAt = Time.time + obstacleRefreshInterval;
        }

        /// <summary>
        /// Readies the grid for queries and returns false only when no bounds box is assigned. Its
        /// checks run at most once per frame unless Invalidate resets preparedFrame.
        /// </summary>
        private bool Prepare()
        {
            if (preparedFrame == Time.frameCount && walkVersion != null)
            {
                return true;
            }
            if (movementBounds == null)
            {
                return false;
            }

            // Если бокс выключен как коллайдер, его мировые границы всё равно
            // становятся пределом движения и центром обзора камеры.
            var bounds = movementBounds.bounds;
            // The world box is rebuilt by encapsulating the eight local corners transformed to
            // world space, which also accounts for rotation and scale of the box.
            if (!movementBounds.enabled)
            {
                var corner = movementBounds.transform.TransformPoint(movementBounds.center);
                bounds = new Bounds(corner, Vector3.zero);
                var extents = movementBounds.size * 0.5f;
                for (var x = -1; x <= 1; x += 2)
                {
                    for (var y = -1; y <= 1; y += 2)
                    {
                        for (var z = -1; z <= 1; z += 2)
                        {
                            bounds.Encapsulate(movementBounds.transform.TransformPoint(
                                movementBounds.center + Vector3.Scale(extents, new Vector3(x, y, z))));
                        }
                    }
                }
            }

            // Cell counts round up so the grid covers the whole box and never drop below one; a
            // 10.2 m wide box with 0.5 m cells gives 21 columns.
            var nextWidth = Mathf.Max(1, Mathf.CeilToInt(bounds.size.x / cellSize));
            var nextDepth = Mathf.Max(1, Mathf.CeilToInt(bounds.size.z / cellSize));
            // The grid lies flat at groundHeight with its origin at the box's minimum x and z
            // corner.
            var nextOrigin = new Vector3(bounds.min.x, groundHeight, bounds.min.z);
            // Arrays are reallocated only when the grid's size or origin changes, and the
            // Invalidate that follows discards anything computed for the old layout.
            if (walkVersion == null || width != nextWidth || depth != nextDepth || origin != nextOrigin)
            {
                width = nextWidth;
                depth = nextDepth;
                origin = nextOrigin;
                var count = width * depth;
                walkVersion = new int[count];
                walkable = new bool[count];
                knownEdges = new ushort[count];
                openEdges = new ushort[count];
                parent = new int[count];
                cost = new float[count];
                estimate = new float[count];
                heapPosition = new int[count];
                closed = new bool[count];
                Invalidate();
            }

            // Timed refresh: once obstacleRefreshInterval has passed since the last invalidation,
            // all cached cells and edges are dropped.
            if (Time.time >= refreshAt)
            {
                Invalidate();
            }

            preparedFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Centre of a cell at ground height; index 23 in a 10-wide grid is column 3, row 2, so
        /// with 0.5 m cells the centre lies 1.75 m and 1.25 m from the origin.
        /// </summary>
        private Vector3 Point(int index)
        {
            var x = index % width;
            var z = index / width;
            return origin + new Vector3(
                (x + 0.5f) * cellSize,
                0f,
                (z + 0.5f) * cellSize);
        }

        /// <summary>
        /// Maps a world point to its cell, clamping points outside the grid to the nearest border
        /// cell; x 1.3 m past the origin with 0.5 m cells lands in column 2.
        /// </summary>
        private int Index(Vector3 point)
        {
            var x = Mathf.Clamp(Mathf.FloorToInt((point.x - origin.x) / cellSize), 0, width - 1);
            var z = Mathf.Clamp(Mathf.FloorToInt((point.z - origin.z) / cellSize), 0, depth - 1);
            return z * width + x;
        }

        /// <summary>
        /// Returns the cached walkability when it was computed for the current version; otherwise
        /// recomputes it and clears this cell's edge bits, which belonged to an older version.
        /// </summary>
        private bool Walkable(int index)
        {
            if (walkVersion[index] == version)
            {
                return walkable[index];
            }

            var free = PositionFree(Point(index));
            walkVersion[index] = version;
            knownEdges[index] = openEdges[index] = 0;
            walkable[index] = free;
            return free;
        }

        /// <summary>
        /// A point is free when it lies within the box footprint, has ground under it and its agent
        /// capsule overlaps no obstacle collider.
        /// </summary>
        private bool PositionFree(Vector3 point)
        {
            // The footprint test runs in the box's local space, so a rotated box is handled;
            // height is ignored.
            var local = movementBounds.transform.InverseTransformPoint(point) - movementBounds.center;
            var withinBounds = Mathf.Abs(local.x) <= movementBounds.size.x * 0.5f &&
                               Mathf.Abs(local.z) <= movementBounds.size.z * 0.5f;

            // Low steps remain walkable. Walls and any other movable occupied colliders
            // are declared unwalkable.
            var bottom = point + Vector3.up * (agentRadius + 0.05f);
            // With the default radius 0.32 and height 1.9 the sphere centres sit at 0.37 and 1.58,
            // so the capsule spans from 0.05 to 1.9 above the point.
            var top = point + Vector3.up * Mathf.Max(agentRadius + 0.05f, agentHeight - agentRadius);
            var overlapCount = Physics.OverlapCapsuleNonAlloc(
                bottom,
                top,
                agentRadius,
                overlaps,
                obstacleLayers,
                QueryTriggerInteraction.Ignore);
            // A full overlaps buffer counts as blocked; the loop then rejects the point at the
            // first overlapping collider that is an obstacle.
            var free = withinBounds && overlapCount < overlaps.Length && HasGround(point);
            for (var index = 0; index < overlapCount && free; index++)
            {
                if (IsObstacle(overlaps[index]))
                {
                    free = false;
                }
            }
            return free;
        }

        /// <summary>
        /// Colliders of the bounds box, or belonging to a SoldierUnit or SkeletonAttacker on the
        /// collider's object or any parent, are not obstacles; every other collider is.
        /// </summary>
        private bool IsObstacle(Collider collider)
        {
            return collider != movementBounds &&
                   collider.GetComponentInParent<SoldierUnit>() == null &&
                   collider.GetComponentInParent<SkeletonAttacker>() == null;
        }

        private bool HasGround(Vector3 point)
        {
            // The ray starts groundProbeHeight above the point and runs groundProbeHeight +
            // groundTolerance, so it reaches groundTolerance below the point.
            var count = Physics.RaycastNonAlloc(
                point + Vector3.up * groundProbeHeight,
                Vector3.down,
                groundHits,
                groundProbeHeight + groundTolerance,
                groundLayers,
                QueryTriggerInteraction.Ignore);
            for (var index = 0; index < count; index++)
            {
                // A hit counts as ground only when its collider passes the same filter as
                // obstacles and its height is within groundTolerance of groundHeight; with the
                // default 0.1, a surface 0.08 above passes and one 0.15 above does not.
                if (IsObstacle(groundHits[index].collider) &&
                    Mathf.Abs(groundHits[index].point.y - groundHeight) <= groundTolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike Walkable, tests the exact point instead of a cell centre and caches nothing;
        /// points outside the grid rectangle are rejected instead of clamped.
        /// </summary>
        public bool IsWalkable(Vector3 point)
        {
            if (!Prepare())
            {
                return false;
            }
            if (point.x < origin.x || point.z < origin.z ||
                point.x >= origin.x + width * cellSize || point.z >= origin.z + depth * cellSize)
            {
                return false;
            }
            return PositionFree(point);
        }

        /// <summary>
        /// Horizontal reachability between two points: ground must exist along the line and a
        /// capsule swept along it must hit no obstacle. Points less than 1 cm apart horizontally
        /// count as clear.
        /// </summary>
        public bool SegmentClear(Vector3 from, Vector3 to)
        {
            if (!Prepare())
            {
                return false;
            }
            var delta = to - from;
            delta.y = 0f;
            if (delta.sqrMagnitude < 0.0001f)
            {
                return true;
            }

            // Ground is sampled every half cell, starting one step past from and ending at to; a 2
            // m segment with 0.5 m cells gives 8 samples.
            var samples = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / (cellSize * 0.5f)));
            for (var step = 1; step <= samples; step++)
            {
                if (!HasGround(Vector3.Lerp(from, to, step / (float)samples)))
                {
                    return false;
                }
            }

            // Cast from the agent's safe pose, not its collision skin. A skin-depth
            // cast can miss a slim barricade just beneath the shortened ray.
            from.y = groundHeight;
            var bottom = from + Vector3.up * (agentRadius + 0.05f);
            var top = from + Vector3.up * Mathf.Max(agentRadius + 0.05f, agentHeight - agentRadius);
            var count = Physics.CapsuleCastNonAlloc(
                bottom,
                top,
                agentRadius,
                delta.normalized,
                casts,
                delta.magnitude,
                obstacleLayers,
                QueryTriggerInteraction.Ignore);
            // A full casts buffer is treated as blocked, since further hits may not have fit.
            if (count == casts.Length)
            {
                return false;
            }
            for (var index = 0; index < count; index++)
            {
                if (IsObstacle(casts[index].collider))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Snaps a point to the nearest walkable cell centre within the search radius, without
        /// requiring a clear line from the point.
        /// </summary>
        public bool TryProject(Vector3 desired, out Vector3 result)
        {
            return Project(desired, false, out result);
        }

        /// <summary>
        /// Searches square rings of growing Chebyshev distance around the point's cell and returns
        /// the Euclidean-closest accepted cell of the first ring that has one. With
        /// requireReachable a cell is accepted only if SegmentClear from the point to its centre
        /// succeeds. On failure result stays the input point and false is returned.
        /// </summary>
        private bool Project(Vector3 desired, bool requireReachable, out Vector3 result)
        {
            result = desired;
            if (!Prepare())
            {
                return false;
            }
            var center = Index(desired);
            var cx = center % width;
            var cz = center / width;
            var radius = Mathf.CeilToInt(destinationSearchRadius / cellSize);
            var best = float.PositiveInfinity;
            var bestIndex = -1;
            for (var ring = 0; ring <= radius; ring++)
            {
                for (var z = -ring; z <= ring; z++)
                {
                    for (var x = -ring; x <= ring; x++)
                    {
                        // Skips cells inside the ring, already visited by smaller rings; ring 2
                        // visits the 16 border cells of a 5 by 5 square.
                        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) != ring)
                        {
                            continue;
                        }
                        var px = cx + x;
                        var pz = cz + z;
                        if (px < 0 || pz < 0 || px >= width || pz >= depth)
                        {
                            continue;
                        }
                        var index = pz * width + px;
                        if (!Walkable(index) || requireReachable && !SegmentClear(desired, Point(index)))
                        {
                            continue;
                        }
                        var distance = (Point(index) - desired).sqrMagnitude;
                        if (distance < best)
                        {
                            best = distance;
                            bestIndex = index;
                        }
                    }
                }
                // Stops at the first ring with a candidate, so a slightly closer cell in the next
                // ring is not considered.
                if (bestIndex >= 0)
                {
                    break;
                }
            }
            if (bestIndex < 0)
            {
                return false;
            }
            result = Point(bestIndex);
            return true;
        }

        /// <summary>
        /// Fills path with waypoints from from toward desired, excluding the start point itself.
        /// Returns false when either end cannot be projected or A* finds no route within
        /// maximumSearchNodes; path is cleared first, so a failed call leaves it empty.
        /// </summary>
        public bool FindPath(Vector3 from, Vector3 desired, List<Vector3> path)
        {
            path.Clear();
            // A free destination's projected cell must be reachable in a straight line from it; a
            // blocked destination only needs the nearest walkable cell.
            var destinationDirectlyFree = IsWalkable(desired);
            if (!Project(from, true, out var start) ||
                !Project(desired, destinationDirectlyFree, out var goal) ||
                !SegmentClear(from, start))
            {
                return false;
            }

            // The requested destination may lie inside a locked wall's collider.
            // In that case its navigation end is the nearest passable edge.
            var navigationEnd = destinationDirectlyFree ? desired : goal;
            // When the straight line is clear the path is that single point and A* is skipped.
            if (SegmentClear(from, navigationEnd))
            {
                path.Add(navigationEnd);
                return true;
            }

            var begin = Index(start);
            var finish = Index(goal);
            // Every search resets the per-cell state of the whole grid, so its cost grows with
            // grid size even for short routes.
            for (var index = 0; index < cost.Length; index++)
            {
                cost[index] = float.PositiveInfinity;
                parent[index] = -1;
                heapPosition[index] = -1;
                closed[index] = false;
            }
            heap.Clear();
            cost[begin] = 0f;
            estimate[begin] = Heuristic(begin, finish);
            Push(begin);

            var expanded = 0;
            var found = false;
            // expanded counts pops, including the one that reaches finish; when the heap empties
            // or the budget runs out, found stays false.
            while (heap.Count > 0 && expanded++ < maximumSearchNodes)
            {
                var current = Pop();
                if (current == finish)
                {
                    found = true;
                    break;
                }
                // Closed cells are never reopened; with the octile heuristic and step costs of 1
                // and the square root of 2 this still yields shortest grid routes.
                closed[current] = true;
                var cx = current % width;
                var cz = current / width;
                // Diagonal movement is allowed only when both orthogonal steps
                // around its corner are free; otherwise columns can cut through
                // a wall intersection instead of going around the side.
                for (var dz = -1; dz <= 1; dz++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }
                        var nx = cx + dx;
                        var nz = cz + dz;
                        if (nx < 0 || nz < 0 || nx >= width || nz >= depth)
                        {
                            continue;
                        }
                        var next = nz * width + nx;
                        if (closed[next] || !Walkable(next))
                        {
                            continue;
                        }
                        if (dx != 0 && dz != 0 && (!Walkable(cz * width + nx) || !Walkable(nz * width + cx)))
                        {
                            continue;
                        }
                        // Direction index of the step; dx 1, dz 0 gives 5, and its opposite 8 - 5
                        // = 3 is dx -1, dz 0.
                        if (!EdgeClear(current, next, (dz + 1) * 3 + dx + 1))
                        {
                            continue;
                        }
                        // Orthogonal steps cost 1 and diagonal steps the square root of 2,
                        // measured in cells.
                        var moveCost = cost[current] + (dx != 0 && dz != 0 ? 1.41421356f : 1f);
                        if (moveCost >= cost[next])
                        {
                            continue;
                        }
                        parent[next] = current;
                        cost[next] = moveCost;
                        estimate[next] = moveCost + Heuristic(next, finish);
                        // Push inserts the cell or, if it is already queued, moves it up to match
                        // its lower estimate.
                        Push(next);
                    }
                }
            }
            if (!found)
            {
                return false;
            }

            reversePath.Clear();
            // The start's parent is -1, so the walk ends after adding the start cell; reversePath
            // runs goal first.
            var node = finish;
            while (node >= 0)
            {
                reversePath.Add(Point(node));
                node = parent[node];
            }

            var anchor = from;
            // Walks reversePath from the start end: from the current anchor it advances while the
            // next cell is in straight view, then adds the farthest one reached. For cells S, A,
            // B, G where from sees A but not B, A is added; if A sees G, the path becomes A, G.
            // This loop always ends by adding the goal cell centre.
            for (var index = reversePath.Count - 1; index >= 0;)
            {
                // Prefer the farthest direct line; this preserves grid feasibility
                // while avoiding a visible stair-step at every cell.
                var next = index;
                while (next > 0 && SegmentClear(anchor, reversePath[next - 1]))
                {
                    next--;
                }
                path.Add(reversePath[next]);
                anchor = reversePath[next];
                index = next - 1;
            }
            // When the navigation end differs from the goal cell centre and is visible from the
            // last waypoint, it is appended so units arrive at the exact point.
            if ((navigationEnd - goal).sqrMagnitude > 0.0001f && SegmentClear(anchor, navigationEnd))
            {
                path.Add(navigationEnd);
            }
            return path.Count > 0;
        }

        /// <summary>
        /// Caches SegmentClear between two neighbouring cell centres for the current version. The
        /// result is written on both cells, under the direction and its mirror, so the reverse step
        /// is not cast again.
        /// </summary>
        private bool EdgeClear(int from, int to, int direction)
        {
            var bit = 1 << direction;
            if ((knownEdges[from] & bit) != 0)
            {
                return (openEdges[from] & bit) != 0;
            }

            // Soldiers and attackers are not obstacles here, so a parked or walking
            // soldier does not block every formation.
            var clear = SegmentClear(Point(from), Point(to));
            var opposite = 1 << (8 - direction);
            knownEdges[from] |= (ushort)bit;
            knownEdges[to] |= (ushort)opposite;
            if (clear)
            {
                openEdges[from] |= (ushort)bit;
                openEdges[to] |= (ushort)opposite;
            }
            return clear;
        }

        /// <summary>
        /// Octile distance in cells; dx 3, dz 1 gives 3 + 0.414 = 3.414, the cost of two straight
        /// steps and one diagonal.
        /// </summary>
        private float Heuristic(int a, int b)
        {
            var ax = a % width;
            var az = a / width;
            var bx = b % width;
            var bz = b / width;
            var dx = Mathf.Abs(ax - bx);
            var dz = Mathf.Abs(az - bz);
            return Mathf.Max(dx, dz) + 0.41421356f * Mathf.Min(dx, dz);
        }

        /// <summary>
        /// Appends a node that is not in the heap, then sifts it up by estimate. A queued node is
        /// sifted up from its current slot, which suffices because FindPath only ever lowers a
        /// queued node's estimate.
        /// </summary>
        private void Push(int node)
        {
            var place = heapPosition[node];
            if (place < 0)
            {
                place = heap.Count;
                heap.Add(node);
                heapPosition[node] = place;
            }
            while (place > 0)
            {
                var parentPlace = (place - 1) / 2;
                if (estimate[heap[parentPlace]] <= estimate[node])
                {
                    break;
                }
                heap[place] = heap[parentPlace];
                heapPosition[heap[place]] = place;
                place = parentPlace;
            }
            heap[place] = node;
            heapPosition[node] = place;
        }

        /// <summary>
        /// Removes the minimum-estimate node, marks it as out of the heap and sifts the former last
        /// element down from the root; callers must not call it on an empty heap.
        /// </summary>
        private int Pop()
        {
            var result = heap[0];
            var last = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            heapPosition[result] = -1;
            if (heap.Count == 0)
            {
                return result;
            }
            var place = 0;
            while (place * 2 + 1 < heap.Count)
            {
                var child = place * 2 + 1;
                if (child + 1 < heap.Count && estimate[heap[child + 1]] < estimate[heap[child]])
                {
                    child++;
                }
                if (estimate[last] <= estimate[heap[child]])
                {
                    break;
                }
                heap[place] = heap[child];
                heapPosition[heap[place]] = place;
                place = child;
            }
            heap[place] = last;
            heapPosition[last] = place;
            return result;
        }

        private void OnValidate()
        {
            cellSize = Mathf.Max(0.2f, cellSize);
            agentRadius = Mathf.Max(0.1f, agentRadius);
            // Keeps the capsule's two sphere centres from crossing; with radius 0.32 the height is
            // at least 0.69.
            agentHeight = Mathf.Max(agentRadius * 2f + 0.05f, agentHeight);
            obstacleRefreshInterval = Mathf.Max(0.1f, obstacleRefreshInterval);
            destinationSearchRadius = Mathf.Max(0.5f, destinationSearchRadius);
            groundProbeHeight = Mathf.Max(0.1f, groundProbeHeight);
            groundTolerance = Mathf.Max(0.01f, groundTolerance);
            maximumSearchNodes = Mathf.Max(100, maximumSearchNodes);
            // In play mode, inspector edits drop cached walkability so new sizes and masks take
            // effect.
            if (Application.isPlaying)
            {
                Invalidate();
            }
        }
    }
}
