/*
 * Places each piece of a deposit's fractured model in the world and compares its points against a
 * grid of ground heights, reporting how far the pieces fall short of a wanted reach and, if asked,
 * how much room is left under the ground. Measure first calls Ready, which reads the piece meshes
 * once. It then calls Near, which gathers the location instances in the surrounding zones; their
 * terrain terms are read by a background coroutine, and until that is done the answer is Waiting.
 * Heights come from the world generator through Vertex, are levelled by the locations' terms in
 * Levelled, and are read with Read. All state is static and shared: scratch lists, caches and the
 * read queue. Start must set the host before any reading can begin, and Forget and Reset clear the
 * caches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ResourceRegrowth
{
	internal static class OreReach
	{
		/// <summary>
		/// Subtracted from every floor height before the pieces are compared with it, so a reach is
		/// measured from this many metres below the ground.
		/// </summary>
		public const float DigDepth = 8f;

		public sealed class Shape
		{
			public readonly string Whole;
			public readonly string Fractured;
			public readonly string Section;
			public readonly int WholeHash;
			public readonly int FracturedHash;

			// Measured once from the prefabs; null until then.
			public List<Vector3[]> pieces; // each piece's vertices, in the fractured prefab's space
			/// <summary>
			/// Default scale of each prefab's root, used when the saved object carries no scale of
			/// its own.
			/// </summary>
			public float wholeScale;
			public float fracturedScale;
			/// <summary>
			/// Set while a read is under way and left true after any failure, so a failure is not
			/// retried and its warning is not repeated.
			/// </summary>
			public bool failed;

			public Shape(string whole, string fractured, string section)
			{
				Whole = whole;
				Fractured = fractured;
				Section = section;
				// Stable hashes matched against a saved object's prefab id, to tell the whole and
				// fractured models apart.
				WholeHash = StringExtensionMethods.GetStableHashCode(whole);
				FracturedHash = StringExtensionMethods.GetStableHashCode(fractured);
			}
		}

		public static readonly int ProxyHash = StringExtensionMethods.GetStableHashCode("LocationProxy");

		public static readonly Shape Copper = new Shape("rock4_copper", "rock4_copper_frac", "CopperDeposits");
		public static readonly Shape Silver = new Shape("silvervein", "silvervein_frac", "SilverVeins");

		public const float MinTilt = 2f;
		/// <summary>
		/// Zones searched on each side of the deposit's own zone: 2 gives a 5 by 5 block.
		/// </summary>
		private const int LocationZones = 2;
		/// <summary>
		/// Once the height cache reaches this many entries, it is emptied all at once rather than
		/// trimmed.
		/// </summary>
		private const int MaxCachedVertices = 262144;
		/// <summary>
		/// Ground grid width and vertex spacing, copied from the zone heightmap by Ready. Vertex
		/// and Apply depend on them, so a Ready call must succeed first.
		/// </summary>
		private static int width;
		private static float scale;
		/// <summary>
		/// Largest pairings-times-terms product still worked out exactly in Levelled; anything
		/// above it uses the bound instead.
		/// </summary>
		private static int exactWork = 256;

		/// <summary>
		/// Sets the behaviour that runs the reading coroutine. Until it is set, Ask only queues
		/// locations.
		/// </summary>
		public static void Start(MonoBehaviour by) { host = by; }

		/// <summary>
		/// Clears only the caches tied to one world (biome corners, heights and proxies) and keeps
		/// the terms already read from the location prefabs.
		/// </summary>
		public static void Forget()
		{
			corners.Clear();
			heights.Clear();
			proxyOf.Clear();
		}

		public static void Reset()
		{
			// Stops the running reader and releases any prefab it holds mid-load, so that no
			// loaded asset is left behind.
			if (reader != null && host) host.StopCoroutine(reader);
			reader = null;
			if (reading != null) { reading.m_prefab.Release(); reading = null; }
			toRead.Clear();
			asked.Clear();
			modifiers.Clear();
			unread.Clear();
			warned.Clear();
			Forget();
		}

		// What reading the locations cost: how many were read and how long it took, in milliseconds.
		public static string ReadReport()
		{
			// For example, with 12 reads, 40.2 ms and 1 failure this gives "12 location prefab(s)
			// read for their ground (40 ms of work, 1 could not be read)".
			return string.Format("{0} location prefab(s) read for their ground ({1:0} ms of work{2})",
				readCount, readMilliseconds, readFailed > 0 ? $", {readFailed} could not be read" : "");
		}

		// Cached, including failure: a warning once per game.
		public static bool Ready(Shape shape)
		{
			if (shape.pieces != null) return true;
			if (shape.failed) return false;
			// Marked failed before any check, so every early return below leaves it failed; only
			// the final success clears it.
			shape.failed = true;
			GameObject whole = ZNetScene.instance ? ZNetScene.instance.GetPrefab(shape.Whole) : null;
			GameObject fractured = ZNetScene.instance ? ZNetScene.instance.GetPrefab(shape.Fractured) : null;
			Heightmap ground = ZoneSystem.instance ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>() : null;
			if (!whole || !fractured || !ground)
			{
				RegrowthPlugin.Log.LogWarning($"{shape.Section} OverDeepestHole: no " +
					(!whole ? shape.Whole : !fractured ? shape.Fractured : "heightmap") +
					" in the game; they stay where they are.");
				return false;
			}
			// The ground is placed on its vertices, so its grid must be regular.
			if (ground.m_scale != 1f || ground.m_width % 2 != 0 || ground.IsDistantLod)
			{
				RegrowthPlugin.Log.LogWarning($"{shape.Section} OverDeepestHole: the ground's vertices are not 1 m apart " +
					$"({ground.m_width} by {ground.m_scale}{(ground.IsDistantLod ? ", distant" : "")}); they stay where they are.");
				return false;
			}
			var pieces = new List<Vector3[]>();
			// Each collider's vertices go from its own local space to world space and then into
			// the fractured root's local space, so they can later be scaled and turned as the
			// saved object is.
			Matrix4x4 intoFractured = fractured.transform.worldToLocalMatrix;
			foreach (Collider collider in fractured.GetComponentsInChildren<Collider>())
			{
				var mesh = collider as MeshCollider;
				if (!mesh || !mesh.sharedMesh || !mesh.sharedMesh.isReadable)
				{
					RegrowthPlugin.Log.LogWarning($"{shape.Section} OverDeepestHole: piece {pieces.Count} of " +
						$"{shape.Fractured} has no mesh to read; they stay where they are.");
					return false;
				}
				// Into the fractured prefab's own space.
				Vector3[] vertices = mesh.sharedMesh.vertices;
				for (int i = 0; i < vertices.Length; i++)
					vertices[i] = intoFractured.MultiplyPoint3x4(collider.transform.TransformPoint(vertices[i]));
				pieces.Add(vertices);
			}
			if (pieces.Count == 0)
			{
				RegrowthPlugin.Log.LogWarning($"{shape.Section} OverDeepestHole: {shape.Fractured} has no pieces; they stay where they are.");
				return false;
			}
			shape.pieces = pieces;
			shape.wholeScale = whole.transform.localScale.x;
			shape.fracturedScale = fractured.transform.localScale.x;
			// These grid settings are shared by every shape; whichever shape is readied last sets
			// them.
			width = ground.m_width;
			scale = ground.m_scale;
			shape.failed = false;
			return true;
		}

		public enum Result { Done, Waiting, Failed }

		/// <summary>
		/// Set to false at the start of Measure and to true by Bound, so after a measure it says
		/// whether any group of overlapping locations was bounded rather than paired.
		/// </summary>
		public static bool LastBound { get; private set; }

		// margin: how far the pieces should reach below the ground. With maxTilt above
		// zero, the model is turned from `upright` toward the ground's slope, at most
		// by maxTilt. underGround: the room wanted between the ground and the pieces,
		// or -1 to not measure it.
		public static Result Measure(Shape shape, ZDO zdo, float margin, float up, float maxTilt, Vector3 upright,
			float underGround, List<float> overs, out float need, out bool byLocation,
			out Vector3 turn, out float tilted, out float room)
		{
			// The out values are set first so that every early return hands back a neutral answer:
			// no need, unlimited room, no tilt.
			need = 0f;
			room = float.MaxValue;
			byLocation = false;
			LastBound = false;
			turn = upright;
			tilted = 0f;
			overs?.Clear();
			if (!Ready(shape)) return Result.Failed;
			Vector3 position = zdo.GetPosition();
			// Measurement is made from the object's position lowered by `up`.
			position.y -= up;
			Result missing = Near(position);
			// Waiting while some nearby location's terms are still being read, Failed if one could
			// not be read. Either way the measure is left for a later call.
			if (missing != Result.Done) return missing;
			bool fractured = zdo.GetPrefab() == shape.FracturedHash;
			// A saved per-axis scale wins. Otherwise a saved uniform scale is used, and failing
			// that, the prefab's own root scale for whole or fractured.
			Vector3 made = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
			if (made == Vector3.zero)
				made = Vector3.one *
					zdo.GetFloat(ZDOVars.s_scaleScalarHash, fractured ? shape.fracturedScale : shape.wholeScale);
			List<Vector3[]> pieces = shape.pieces;
			// Only a fractured deposit has per-piece health. A piece saved at zero or less is
			// skipped below, as if it were gone.
			float[] health = fractured ? Health(zdo) : null;

			float[] floorAt = null;
			int fromX = 0, fromZ = 0, cols = 0, rows = 0;
			if (maxTilt > 0f)
			{
				// reach ends up as the largest squared horizontal distance of any piece point from
				// the centre; its root sets the radius for the slope fit.
				float minX, maxX, minZ, maxZ, reach = 0f;
				Quaternion uprightTurn = Quaternion.Euler(upright);
				minX = minZ = float.MaxValue;
				maxX = maxZ = float.MinValue;
				foreach (Vector3[] piece in pieces)
					foreach (Vector3 point in piece)
					{
						Vector3 placed = position + uprightTurn * Vector3.Scale(made, point);
						minX = Mathf.Min(minX, placed.x);
						maxX = Mathf.Max(maxX, placed.x);
						minZ = Mathf.Min(minZ, placed.z);
						maxZ = Mathf.Max(maxZ, placed.z);
						reach = Mathf.Max(reach, (placed.x - position.x) * (placed.x - position.x) +
							(placed.z - position.z) * (placed.z - position.z));
					}
				// This first grid only has to cover the upright model; the turned model is checked
				// against it again below.
				floorAt = Floor(minX, maxX, minZ, maxZ, out fromX, out fromZ, out cols, out rows, ref byLocation);
				if (floorAt == null) return Result.Failed;
				// The slope of the ground within the model's reach.
				Vector3 fit = Slope(floorAt, fromX, fromZ, cols, rows, position, Mathf.Sqrt(reach));
				float wanted = Vector3.Angle(Vector3.up, fit);
				if (wanted >= MinTilt)
				{
					// Clamps the tilt by turning straight up by maxTilt about the horizontal axis
					// perpendicular to the slope, which keeps the slope's direction but limits its
					// steepness.
					if (wanted > maxTilt)
						fit = Quaternion.AngleAxis(maxTilt, Vector3.Cross(Vector3.up, fit).normalized) * Vector3.up;
					// The angles the game will hold it at.
					Vector3 could = Saved((Quaternion.FromToRotation(Vector3.up, fit) * uprightTurn).eulerAngles);
					if (Quaternion.Angle(Quaternion.Euler(could), uprightTurn) >= 1f)
					{
						turn = could;
						tilted = Mathf.Min(wanted, maxTilt);
					}
				}
			}

			// The model as turned, and as the game will save the turn, where that differs.
			Vector3 saved = Saved(turn);
			// With two forms, each piece is placed twice, first as turned and then as saved, so a
			// piece is judged by its worse placement.
			int saves = saved == turn ? 1 : 2;
			world.Clear();
			ends.Clear();
			float minX2 = float.MaxValue, maxX2 = float.MinValue, minZ2 = float.MaxValue, maxZ2 = float.MinValue;
			for (int save = 0; save < saves; save++)
			{
				Quaternion turning = Quaternion.Euler(save == 0 ? turn : saved);
				for (int piece = 0; piece < pieces.Count; piece++)
				{
					// The health check is the same in both passes, so piece indexes in `overs`
					// match up between them.
					if (health != null && piece < health.Length && health[piece] <= 0f) continue;
					foreach (Vector3 point in pieces[piece])
					{
						Vector3 placed = position + turning * Vector3.Scale(made, point);
						world.Add(placed);
						minX2 = Mathf.Min(minX2, placed.x);
						maxX2 = Mathf.Max(maxX2, placed.x);
						minZ2 = Mathf.Min(minZ2, placed.z);
						maxZ2 = Mathf.Max(maxZ2, placed.z);
					}
					// Each entry marks where one piece's points end in `world`. The list has one
					// entry per kept piece and per form.
					ends.Add(world.Count);
				}
			}
			if (world.Count == 0) return Result.Failed;
			// The grid must cover the turned points with the same one-vertex margin that Floor
			// adds. Otherwise it is rebuilt for the wider box.
			if (floorAt == null || Mathf.FloorToInt(minX2) - 1 < fromX || Mathf.FloorToInt(minZ2) - 1 < fromZ ||
				Mathf.CeilToInt(maxX2) + 2 - fromX > cols || Mathf.CeilToInt(maxZ2) + 2 - fromZ > rows)
			{
				// The first grid dropped the locations it missed; a wider one wants them back.
				if (floorAt != null) Near(position);
				floorAt = Floor(minX2, maxX2, minZ2, maxZ2, out fromX, out fromZ, out cols, out rows, ref byLocation);
				if (floorAt == null) return Result.Failed;
			}
			need = float.MinValue;
			int firstWorld = 0;
			// The number of kept pieces in one form; entries past it belong to the saved form.
			int modelPieces = ends.Count / saves;
			for (int piece = 0; piece < ends.Count; piece++)
			{
				int end = ends[piece];
				float bestReach = float.MinValue;
				for (int i = firstWorld; i < end; i++)
				{
					// bestReach is the piece's highest point above the floor lowered by DigDepth.
					// For example, a floor at 10 gives 2; a top point at 3 gives a reach of 1, and
					// a margin of 1.5 makes need 0.5.
					Vector3 point = world[i];
					bestReach = Mathf.Max(bestReach, point.y -
						(Read(floorAt, fromX, fromZ, cols, rows, point.x, point.z) - DigDepth));
				}
				// need is the largest shortfall of any piece from the margin. It is negative when
				// every piece already reaches beyond it.
				need = Mathf.Max(need, margin - bestReach);
				// Per piece, the lesser of its reaches over both turns.
				if (overs != null)
				{
					if (piece < modelPieces) overs.Add(bestReach);
					else overs[piece - modelPieces] = Mathf.Min(overs[piece - modelPieces], bestReach);
				}
				firstWorld = end;
			}
			// The room between the ground and the pieces.
			if (underGround >= 0f)
			{
				bool unread = false;
				// A second grid with the lowest choice wherever a location's terms may or may not
				// apply. room is the smallest gap, over every point of both forms, between that
				// ground less underGround and the point.
				float[] grounds = FloorAt(fromX, fromZ, cols, rows, true, ref unread);
				if (grounds == null) return Result.Failed;
				foreach (Vector3 point in world)
					room = Mathf.Min(room, Read(grounds, fromX, fromZ, cols, rows, point.x, point.z) - underGround - point.y);
			}
			return Result.Done;
		}

		// The locations' floor over a grid around the given box, with a vertex to
		// spare on each side.
		private static float[] Floor(float minX, float maxX, float minZ, float maxZ, out int x0, out int z0,
			out int nx, out int nz, ref bool byLocation)
		{
			// Example: a box from x 3.4 to 7.2 gives x0 = 2 and nx = 8 + 2 = 7 columns, from x = 2
			// to x = 8. That is one whole vertex beyond each edge, plus the far corner of the last
			// cell.
			x0 = Mathf.FloorToInt(minX) - 1;
			z0 = Mathf.FloorToInt(minZ) - 1;
			nx = Mathf.CeilToInt(maxX) + 2 - x0;
			nz = Mathf.CeilToInt(maxZ) + 2 - z0;
			return FloorAt(x0, z0, nx, nz, false, ref byLocation);
		}

		// `lowest`: where a location may or may not have reached, the lower ground
		// is taken, else the higher.
		private static float[] FloorAt(int x0, int z0, int nx, int nz, bool lowest, ref bool byLocation)
		{
			var raw = new float[nx * nz];
			for (int i = 0; i < nz; i++)
				for (int j = 0; j < nx; j++)
					raw[i * nx + j] = Vertex(x0 + j, z0 + i);
			// Levelled also drops from `near` any location whose terms miss this grid, which is
			// why Measure calls Near again before building a wider grid.
			float[] levelled = Levelled(raw, x0, z0, nx, nz, lowest, out bool changed);
			byLocation |= changed;
			foreach (float height in levelled)
				if (float.IsNaN(height) || float.IsInfinity(height)) return null;
			return levelled;
		}

		// The ground's slope within the radius, as the normal of the plane fitted
		// by least squares through the vertices there.
		private static Vector3 Slope(float[] floor, int x0, int z0, int nx, int nz, Vector3 at, float radius)
		{
			// Fits height = a x + b z + c through the vertices inside the radius by least squares.
			// The normal equations are solved by Cramer's rule, with x and z taken relative to the
			// centre.
			double sxx = 0, sxz = 0, szz = 0, sx = 0, sz = 0, sn = 0, sxh = 0, szh = 0;
			int points = 0;
			for (int i = 0; i < nz; i++)
				for (int j = 0; j < nx; j++)
				{
					double x = (double)(x0 + j) - at.x, z = (double)(z0 + i) - at.z, height = floor[i * nx + j];
					if (x * x + z * z > (double)radius * radius) continue;
					sxx += x * x;
					sxz += x * z;
					szz += z * z;
					sx += x;
					sz += z;
					sn += height;
					sxh += x * height;
					szh += z * height;
					points++;
				}
			double det = sxx * (szz * points - sz * sz) - sxz * (sxz * points - sz * sx) + sx * (sxz * sz - szz * sx);
			// With fewer than three points, or points in a line so that the system is singular,
			// the ground is treated as level.
			if (points < 3 || System.Math.Abs(det) < 1e-9) return Vector3.up;
			double a = (sxh * (szz * points - sz * sz) - sxz * (szh * points - sz * sn) + sx * (szh * sz - szz * sn)) / det;
			double b = (sxx * (szh * points - sz * sn) - sxh * (sxz * points - sz * sx) + sx * (sxz * sn - szh * sx)) / det;
			// The plane's normal is (-a, 1, -b). A slope rising 0.1 per metre in x gives about
			// (-0.0995, 0.995, 0).
			return new Vector3((float)-a, 1f, (float)-b).normalized;
		}

		// The health the pieces were saved at, or null when none is saved.
		private static float[] Health(ZDO zdo)
		{
			// The saved health is a Base64 package: a count followed by that many floats, one per
			// piece in order.
			string all = zdo.GetString(ZDOVars.s_health);
			if (all.Length == 0) return null;
			var package = new ZPackage(System.Convert.FromBase64String(all));
			int count = package.ReadInt();
			var health = new float[count];
			for (int i = 0; i < count; i++) health[i] = package.ReadSingle();
			return health;
		}

		// One ground vertex, straight from the world generator, cached.
		private static readonly Dictionary<Vector2s, Heightmap.Biome[]> corners = new Dictionary<Vector2s, Heightmap.Biome[]>();
		private static readonly Dictionary<long, float> heights = new Dictionary<long, float>();

		private static float Vertex(int x, int z)
		{
			// z is cast to uint so a negative z does not spread sign bits into x's half of the
			// key. For example, (1, -1) becomes 0x00000001FFFFFFFF.
			long key = ((long)x << 32) | (uint)z;
			if (heights.TryGetValue(key, out float cached)) return cached;
			Vector2s zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
			// cornerOne is the zone's lowest-x, lowest-z heightmap corner, found by moving half
			// the grid's extent from the zone centre.
			Vector3 cornerOne = ZoneSystem.GetZonePos(zone) +
				new Vector3(width * scale * -0.5f, 0f, width * scale * -0.5f);
			WorldGenerator generator = WorldGenerator.instance;
			// The biomes at the zone's four corners are looked up once per zone and cached with
			// the heights.
			if (!corners.TryGetValue(zone, out Heightmap.Biome[] biomes))
			{
				float topX = (float)(cornerOne.x + (double)width * scale);
				float topZ = (float)(cornerOne.z + (double)width * scale);
				biomes = new[]
				{
					generator.GetBiome(cornerOne.x, cornerOne.z, 0.02f, false),
					generator.GetBiome(topX, cornerOne.z, 0.02f, false),
					generator.GetBiome(cornerOne.x, topZ, 0.02f, false),
					generator.GetBiome(topX, topZ, 0.02f, false),
				};
				corners[zone] = biomes;
			}
			int i = Mathf.RoundToInt((x - cornerOne.x) / scale);
			int j = Mathf.RoundToInt((z - cornerOne.z) / scale);
			float vertexX = (float)(cornerOne.x + (double)i * scale);
			float vertexZ = (float)(cornerOne.z + (double)j * scale);
			float height;
			// Where all four corners share one biome, that biome's height is used directly.
			// Otherwise each distinct corner biome's height is taken at the vertex and blended
			// with smoothstep weights by the vertex's place across the zone.
			if (biomes[1] == biomes[0] && biomes[2] == biomes[0] && biomes[3] == biomes[0])
				height = generator.GetBiomeHeight(biomes[0], vertexX, vertexZ, out _, false, true);
			else
			{
				float h00 = generator.GetBiomeHeight(biomes[0], vertexX, vertexZ, out _, false, true);
				float h10 = biomes[1] == biomes[0] ? h00 : generator.GetBiomeHeight(biomes[1], vertexX, vertexZ, out _, false, true);
				float h01 = biomes[2] == biomes[0] ? h00 : biomes[2] == biomes[1] ? h10 : generator.GetBiomeHeight(biomes[2], vertexX, vertexZ, out _, false, true);
				float h11 = biomes[3] == biomes[0] ? h00 : biomes[3] == biomes[1] ? h10 : biomes[3] == biomes[2] ? h01 : generator.GetBiomeHeight(biomes[3], vertexX, vertexZ, out _, false, true);
				float tx = DUtils.SmoothStep(0f, 1f, (float)i / width);
				float tz = DUtils.SmoothStep(0f, 1f, (float)j / width);
				height = DUtils.Lerp(DUtils.Lerp(h00, h10, tx), DUtils.Lerp(h01, h11, tx), tz);
			}
			// The cache is emptied all at once when full and then refilled as vertices are asked
			// for.
			if (heights.Count >= MaxCachedVertices) heights.Clear();
			heights[key] = height;
			return height;
		}

		// The floor read over the grid's triangles, whose corners sit on the vertices.
		private static float Read(float[] grid, int x0, int z0, int nx, int nz, float x, float z)
		{
			float cornerX = x - x0, cornerZ = z - z0;
			// The cell index is clamped, so a point beyond the grid is extrapolated from the
			// nearest edge cell instead of reading outside the array.
			int i = Mathf.Clamp(Mathf.FloorToInt(cornerX), 0, nx - 2);
			int j = Mathf.Clamp(Mathf.FloorToInt(cornerZ), 0, nz - 2);
			float tx = cornerX - i, tz = cornerZ - j;
			float h00 = grid[j * nx + i], h10 = grid[j * nx + i + 1];
			float h01 = grid[(j + 1) * nx + i], h11 = grid[(j + 1) * nx + i + 1];
			return Triangle(h00, h10, h01, h11, tx, tz);
		}

		private static float Triangle(float h00, float h10, float h01, float h11, float tx, float tz)
		{
			// Each cell is split along the diagonal from (1,0) to (0,1). For example, at tx = tz =
			// 0.5 the lower branch gives the mean of h10 and h01.
			if (tx + tz > 1f)
				return h11 + (h01 - h11) * (1f - tx) + (h10 - h11) * (1f - tz);
			return h00 + (h10 - h00) * tx + (h01 - h00) * tz;
		}

		// The raw ground at any point, read the same way.
		private static float Ground(float x, float z)
		{
			// Ground does not clip to a grid; it reads the four vertices around the point straight
			// from the generator cache.
			int i = Mathf.FloorToInt(x), j = Mathf.FloorToInt(z);
			return Triangle(Vertex(i, j), Vertex(i + 1, j), Vertex(i, j + 1), Vertex(i + 1, j + 1),
				x - i, z - j);
		}

		// The raw ground with the nearby locations' terrain terms applied. Locations
		// whose circles overlap are applied together: every pairing of their possible
		// turns when that is cheap enough, else every turn at once as a bound.
		private static float[] Levelled(float[] raw, int x0, int z0, int nx, int nz, bool lowest, out bool byLocation)
		{
			byLocation = false;
			for (int n = near.Count - 1; n >= 0; n--)
			{
				NearLocation location = near[n];
				location.minJ = location.minI = int.MaxValue;
				location.maxJ = location.maxI = int.MinValue;
				foreach (Turn turn in location.turns)
					foreach (Modifier modifier in location.modifiers)
					{
						Vector3 at = turn.position + turn.rotation * modifier.offset;
						int reach = Mathf.CeilToInt(modifier.reach) + 1;
						int centreX = Mathf.FloorToInt(at.x + 0.5f);
						int centreZ = Mathf.FloorToInt(at.z + 0.5f);
						location.minJ = System.Math.Min(location.minJ, centreX - reach - x0);
						location.maxJ = System.Math.Max(location.maxJ, centreX + reach - x0);
						location.minI = System.Math.Min(location.minI, centreZ - reach - z0);
						location.maxI = System.Math.Max(location.maxI, centreZ + reach - z0);
					}
				location.minJ = System.Math.Max(location.minJ, 0);
				location.maxJ = System.Math.Min(location.maxJ, nx - 1);
				location.minI = System.Math.Max(location.minI, 0);
				location.maxI = System.Math.Min(location.maxI, nz - 1);
				if (location.minJ > location.maxJ || location.minI > location.maxI) near.RemoveAt(n);
			}
			if (near.Count == 0) return raw;

			int[] group = new int[near.Count];
			// Union-find with path halving. Locations whose boxes overlap end up with a shared
			// root and are levelled together.
			int Root(int a)
			{
				while (group[a] != a)
				{
					group[a] = group[group[a]];
					a = group[a];
				}
				return a;
			}
			for (int n = 0; n < near.Count; n++) group[n] = n;
			for (int first = 0; first < near.Count; first++)
				for (int second = first + 1; second < near.Count; second++)
					if (near[first].minJ <= near[second].maxJ && near[second].minJ <= near[first].maxJ &&
						near[first].minI <= near[second].maxI && near[second].minI <= near[first].maxI)
						group[Root(first)] = Root(second);

			float[] result = (float[])raw.Clone();
			var together = new List<NearLocation>();
			for (int root = 0; root < near.Count; root++)
			{
				if (Root(root) != root) continue;
				together.Clear();
				long pairings = 1, terms = 0;
				for (int n = 0; n < near.Count; n++)
				{
					if (Root(n) != root) continue;
					together.Add(near[n]);
					// pairings is the product of the group's turn counts. Once it passes
					// int.MaxValue it stops growing, so it cannot overflow and the group is
					// bounded. Example: 16 turns and 20 terms give 320 > 256, so Bound is used; 2
					// and 2 turns with 7 terms give 28, so Paired is used.
					pairings = pairings > int.MaxValue ? pairings : pairings * near[n].turns.Count;
					terms += near[n].modifiers.Count;
				}
				float[] levelled = pairings == 1 || pairings * terms <= exactWork
					? Paired(raw, x0, z0, nx, nz, together, pairings, lowest)
					: Bound(raw, x0, z0, nx, nz, together, lowest);
				// Only the cells inside each member's box are copied from the group's result, so
				// groups never overwrite each other elsewhere.
				foreach (NearLocation location in together)
					for (int i = location.minI; i <= location.maxI; i++)
						for (int j = location.minJ; j <= location.maxJ; j++)
							result[i * nx + j] = levelled[i * nx + j];
			}
			for (int k = 0; k < result.Length; k++)
				byLocation |= Mathf.Abs(result[k] - raw[k]) > 0.01f;
			return result;
		}

		// Every pairing of the locations' turns applied in turn, the ground kept
		// the lowest (or highest) of them all.
		private static float[] Paired(float[] raw, int x0, int z0, int nx, int nz, List<NearLocation> together,
			long pairings, bool lowest)
		{
			float[] result = null;
			for (long pairing = 0; pairing < pairings; pairing++)
			{
				placed.Clear();
				// The pairing index is decoded in mixed radix over the turn counts. With counts 3
				// and 2, pairing 4 gives turn 4 % 3 = 1 for the first location, and then 1 % 2 = 1
				// for the second.
				long left = pairing;
				foreach (NearLocation location in together)
				{
					Turn turn = location.turns[(int)(left % location.turns.Count)];
					left /= location.turns.Count;
					foreach (Modifier modifier in location.modifiers)
						placed.Add(new Placed { at = turn.position + turn.rotation * modifier.offset, modifier = modifier });
				}
				// The terms are applied in game order, because levelling and smoothing depend on
				// what was applied before.
				placed.Sort(GameOrder);
				float[] ground = (float[])raw.Clone();
				foreach (Placed term in placed) Apply(ground, x0, z0, nx, nz, term, lowest);
				if (result == null) result = ground;
				else
					for (int k = 0; k < result.Length; k++)
						result[k] = lowest ? Mathf.Min(result[k], ground[k]) : Mathf.Max(result[k], ground[k]);
			}
			return result;
		}

		// Every turn of every location at once, each term only maybe applied.
		private static float[] Bound(float[] raw, int x0, int z0, int nx, int nz, List<NearLocation> together, bool lowest)
		{
			LastBound = true;
			placed.Clear();
			foreach (NearLocation location in together)
				foreach (Turn turn in location.turns)
					foreach (Modifier modifier in location.modifiers)
						placed.Add(new Placed
						{
							at = turn.position + turn.rotation * modifier.offset,
							modifier = modifier,
							maybe = true,
						});
			placed.Sort(GameOrder);
			float[] ground = (float[])raw.Clone();
			// Because every term is a maybe, each can only lower the ground (lowest) or only raise
			// it. The result bounds all placements without trying each one.
			foreach (Placed term in placed) Apply(ground, x0, z0, nx, nz, term, lowest);
			return ground;
		}

		// One term's level and smoothing over the grid, measured on each zone's
		// own heightmap vertices.
		private static void Apply(float[] grid, int x0, int z0, int nx, int nz, Placed term, bool lowest)
		{
			Modifier modifier = term.modifier;
			// The term acts at its placed position raised by levelOffset, and that height is the
			// target level.
			Vector3 centre = term.at + Vector3.up * modifier.levelOffset;
			float level = centre.y;
			int reach = Mathf.CeilToInt(modifier.reach) + 1;
			int centreX = Mathf.FloorToInt(centre.x + 0.5f);
			int centreZ = Mathf.FloorToInt(centre.z + 0.5f);
			int half = width / 2;
			int halfUp = (width + 1) / 2;
			var zone = new Vector2s(int.MinValue, int.MinValue);
			Vector2 levelAt = Vector2.zero, smoothAt = Vector2.zero;
			for (int i = System.Math.Max(0, centreZ - reach - z0); i <= System.Math.Min(nz - 1, centreZ + reach - z0); i++)
				for (int j = System.Math.Max(0, centreX - reach - x0); j <= System.Math.Min(nx - 1, centreX + reach - x0); j++)
				{
					int x = x0 + j, z = z0 + i;
					Vector2s zoneOf = ZoneSystem.GetZone(new Vector3(x, 0f, z));
					Vector3 zonePos = ZoneSystem.GetZonePos(zoneOf);
					// The level and smooth centres are recomputed in each zone's own vertex
					// indices whenever the walk crosses into a new zone, because the game measures
					// distances per zone heightmap.
					if (zoneOf.x != zone.x || zoneOf.y != zone.y)
					{
						zone = zoneOf;
						Vector3 local = centre - zonePos;
						levelAt = new Vector2(Mathf.FloorToInt(local.x / scale + 0.5f + halfUp),
							Mathf.FloorToInt(local.z / scale + 0.5f + halfUp));
						smoothAt = new Vector2(Mathf.FloorToInt(local.x / scale + 0.5f) + half,
							Mathf.FloorToInt(local.z / scale + 0.5f) + half);
					}
					// This cell's vertex index within its zone's heightmap, counted from the
					// zone's corner.
					var vertex = new Vector2(Mathf.RoundToInt(x - zonePos.x) + half, Mathf.RoundToInt(z - zonePos.z) + half);
					float before = grid[i * nx + j];
					float after = before;
					bool touched = false;
					if (modifier.level)
					{
						float radius = modifier.levelRadius / scale;
						int steps = Mathf.CeilToInt(radius);
						// Within the square of steps around the centre, a square term levels every
						// vertex, while a round one levels only those within the radius.
						if (Mathf.Abs(vertex.x - levelAt.x) <= steps && Mathf.Abs(vertex.y - levelAt.y) <= steps &&
							(modifier.square || !(Vector2.Distance(levelAt, vertex) > radius)))
						{
							after = level;
							touched = true;
						}
					}
					if (modifier.smooth)
					{
						float radius = modifier.smoothRadius / scale;
						int steps = Mathf.CeilToInt(radius);
						float distance = Vector2.Distance(smoothAt, vertex);
						if (Mathf.Abs(vertex.x - smoothAt.x) <= steps && Mathf.Abs(vertex.y - smoothAt.y) <= steps &&
							!(distance > radius))
						{
							// t is the distance as a share of the radius, raised to smoothPower.
							// The vertex moves toward the level by 1 - t. Example: radius 4,
							// distance 2 and power 3 give t = 0.125, so the vertex moves 0.875 of
							// the way.
							float t = distance / radius;
							t = modifier.smoothPower != 3f ? Mathf.Pow(t, modifier.smoothPower) : (float)((double)t * t * t);
							after = DUtils.Lerp(after, level, 1f - t);
							touched = true;
						}
					}
					if (touched)
						grid[i * nx + j] = modifier.maybe || term.maybe
							? (lowest ? Mathf.Min(before, after) : Mathf.Max(before, after))
							: after;
				}
		}

		// One terrain term of a location, relative to its root.
		private sealed class Modifier
		{
			public Vector3 offset;
			/// <summary>
			/// maybe: it may not be in effect when the location is placed. Such a term comes from
			/// under a random or networked object.
			/// </summary>
			public bool level, square, smooth, maybe;
			public float levelRadius, smoothRadius, smoothPower, levelOffset;
			/// <summary>
			/// The larger of the enabled radii. It sizes each location's box in Levelled and each
			/// term's walk in Apply.
			/// </summary>
			public float reach;
			public int sortOrder;
		}

		private sealed class NearLocation
		{
			// Where the location is, when its proxy is found; else every turn it may have been placed at.
			public readonly List<Turn> turns = new List<Turn>();
			public List<Modifier> modifiers;
			public int minJ, maxJ, minI, maxI; // its circle over the grid, inclusive
		}

		// Each location's terms, read once; null where it could not be read.
		private static readonly Dictionary<ZoneSystem.ZoneLocation, List<Modifier>> modifiers =
			new Dictionary<ZoneSystem.ZoneLocation, List<Modifier>>();
		private static readonly Queue<ZoneSystem.ZoneLocation> toRead = new Queue<ZoneSystem.ZoneLocation>();
		/// <summary>
		/// Locations ever queued. It keeps Ask from queuing the same one twice until AskAll clears
		/// the failed ones.
		/// </summary>
		private static readonly HashSet<ZoneSystem.ZoneLocation> asked = new HashSet<ZoneSystem.ZoneLocation>();
		/// <summary>
		/// Locations whose read failed; AskAll queues them again.
		/// </summary>
		private static readonly List<ZoneSystem.ZoneLocation> unread = new List<ZoneSystem.ZoneLocation>();
		private static readonly HashSet<ZoneSystem.ZoneLocation> warned = new HashSet<ZoneSystem.ZoneLocation>();
		/// <summary>
		/// Proxy lookups per zone, including a ZDOID.None result, until Forget clears them.
		/// </summary>
		private static readonly Dictionary<Vector2s, ZDOID> proxyOf = new Dictionary<Vector2s, ZDOID>();
		private static readonly List<Vector3> world = new List<Vector3>();
		private static readonly List<int> ends = new List<int>(); // each piece's end, summed into world
		private static readonly List<NearLocation> near = new List<NearLocation>();
		private struct Placed { public Vector3 at; public Modifier modifier; public bool maybe; }
		private static readonly List<Placed> placed = new List<Placed>();
		/// <summary>
		/// Sorts by sortOrder first, and among equal orders by the placement's squared distance
		/// from the world origin.
		/// </summary>
		private static int GameOrder(Placed a, Placed b) =>
			a.modifier.sortOrder == b.modifier.sortOrder
				? a.at.sqrMagnitude.CompareTo(b.at.sqrMagnitude) // distance to zero
				: a.modifier.sortOrder.CompareTo(b.modifier.sortOrder);

		private struct Turn { public Vector3 position; public Quaternion rotation; }

		// A turn, and the turn as the game will save it, where that differs.
		private static void AddTurns(NearLocation location, Vector3 position, Vector3 euler)
		{
			location.turns.Add(new Turn { position = position, rotation = Quaternion.Euler(euler) });
			Vector3 saved = Saved(euler);
			// The saved form is added only when it differs, so a location has one or two turns per
			// rotation.
			if (saved != euler) location.turns.Add(new Turn { position = position, rotation = Quaternion.Euler(saved) });
		}

		// The angles as the game keeps them: in whole half degrees, truncated;
		// with x and z near zero only y is kept.
		public static Vector3 Saved(Vector3 euler)
		{
			// Example: (0.3, 45.7, 359.6) doubles to (0.6, 91.4, 719.2) and truncates to (0, 91,
			// 719). x and z then both count as near zero, so the result is (0, 45.5, 0).
			if (Utils.CloseToZero(euler)) return Vector3.zero;
			Vector3 doubled = euler * 2f;
			var twiceX = (uint)doubled.x;
			var twiceY = (uint)doubled.y;
			var twiceZ = (uint)doubled.z;
			if ((twiceX <= 1 || twiceX >= 719) && (twiceZ <= 1 || twiceZ >= 719))
				return new Vector3(0f, (twiceY & 32767) * 0.5f, 0f);
			return new Vector3(twiceX & 1023, twiceY & 1023, twiceZ & 1023) * 0.5f;
		}

		private static MonoBehaviour host;
		private static Coroutine reader;
		private static bool readerEnded;
		private static ZoneSystem.ZoneLocation reading;
		private static int readCount, readFailed;
		private static double readMilliseconds;
		private static Result Near(Vector3 at)
		{
			near.Clear();
			bool waiting = false, failed = false;
			// A 5 by 5 block of zones around the given point is searched, one location instance
			// per zone.
			Vector2s centre = ZoneSystem.GetZone(at);
			for (int dy = -LocationZones; dy <= LocationZones; dy++)
				for (int dx = -LocationZones; dx <= LocationZones; dx++)
				{
					var zone = new Vector2s(centre.x + dx, centre.y + dy);
					if (!ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance instance) || instance.m_location == null) continue;
					if (!modifiers.TryGetValue(instance.m_location, out List<Modifier> list))
					{
						// A location whose terms are not read yet is queued, and the whole answer
						// becomes Waiting. Waiting wins over Failed.
						Ask(instance.m_location);
						waiting = true;
						continue;
					}
					if (list == null) { failed = true; continue; }
					if (list.Count == 0) continue; // nothing that shapes the ground
					var location = new NearLocation { modifiers = list };
					// A placed instance with a proxy found in the world gives one exact position
					// and rotation. Otherwise every turn the instance may have been given is
					// tried.
					ZDO proxy = instance.m_placed ? Proxy(zone) : null;
					if (proxy != null)
						AddTurns(location, proxy.GetPosition(), proxy.m_rotation);
					else
					{
						Vector3 centreOf = instance.m_position;
						// The raw ground straight off the generator.
						centreOf.y = instance.m_location.m_snapToWater ? 30f : Ground(centreOf.x, centreOf.z);
						// Every turn the unplaced instance may take.
						int rounds = instance.m_location.m_slopeRotation ? 17 : instance.m_location.m_randomRotation ? 16 : 1;
						for (int add = 0; add < rounds; add++)
							AddTurns(location, centreOf, Quaternion.Euler(0f, add * 22.5f, 0f).eulerAngles);
					}
					near.Add(location);
				}
			if (waiting) return Result.Waiting;
			return failed ? Result.Failed : Result.Done;
		}

		private static ZDO Proxy(Vector2s zone)
		{
			if (!proxyOf.TryGetValue(zone, out ZDOID found))
			{
				found = ZDOID.None;
				// Outside +/-256 zones the sector index wraps, and what is there
				// belongs to some other zone.
				var list = System.Math.Abs(zone.x) < 256 && System.Math.Abs(zone.y) < 256
					? ZDOMan.instance.m_objectsBySector[(int)ZoneSystem.SectorToIndex(zone).Sector] : null;
				if (list != null)
					foreach (ZDO candidate in list)
						if (candidate.GetPrefab() == ProxyHash) { found = candidate.m_uid; break; }
				proxyOf[zone] = found;
			}
			// The stored id is looked up afresh each time, so a cached id can come back null once
			// its object is gone.
			return found == ZDOID.None ? null : ZDOMan.instance.GetZDO(found);
		}

		private static void Ask(ZoneSystem.ZoneLocation location)
		{
			if (!asked.Add(location)) return;
			toRead.Enqueue(location);
			// Only one reader runs at a time. A location asked for while it runs joins its queue,
			// and once the reader ends, the next Ask starts a new one.
			// A reader that reads its whole queue without yielding has ended before StartCoroutine
			// returns, and is not kept as the running one.
			if (reader == null && host)
			{
				readerEnded = false;
				Coroutine started = host.StartCoroutine(ReadLocations());
				if (!readerEnded) reader = started;
			}
		}

		// Every location is asked for again.
		public static void AskAll()
		{
			if (ZoneSystem.instance == null) return;
			// Those that could not be read are read again.
			foreach (ZoneSystem.ZoneLocation location in unread)
			{
				modifiers.Remove(location);
				asked.Remove(location);
			}
			unread.Clear();
			foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.m_locationInstances.Values)
				if (instance.m_location != null) Ask(instance.m_location);
		}

		private static IEnumerator ReadLocations()
		{
			while (toRead.Count > 0)
			{
				ZoneSystem.ZoneLocation location = toRead.Dequeue();
				// A location with no valid prefab is recorded as having no terms, not as a
				// failure.
				if (!location.m_prefab.IsValid)
				{
					modifiers[location] = new List<Modifier>();
					continue;
				}
				bool loaded = false, threw = false;
				string why = "it did not load";
				reading = location;
				// The load is stepped by hand inside try so that an exception ends this one read
				// without ending the coroutine. One frame is yielded between steps.
				IEnumerator load = LocationObjects.LoadAsync(location.m_prefab, ok => loaded = ok);
				while (true)
				{
					bool more;
					try { more = load.MoveNext(); }
					catch (System.Exception e) { more = false; threw = true; why = e.Message; }
					if (!more) break;
					yield return null;
				}
				// Only the reading itself is timed, not the waits between load steps.
				var work = System.Diagnostics.Stopwatch.StartNew();
				try
				{
					modifiers[location] = loaded && !threw ? Extract(location.m_prefab.Asset) : null;
				}
				catch (System.Exception e) // never stops the other readings
				{
					modifiers[location] = null;
					why = e.Message;
				}
				finally
				{
					// The asset is released only when loading did not throw. reading is cleared
					// either way so Reset has nothing left to release.
					if (!threw) location.m_prefab.Release();
					reading = null;
				}
				readMilliseconds += work.Elapsed.TotalMilliseconds;
				readCount++;
				if (modifiers[location] == null)
				{
					readFailed++;
					unread.Add(location);
					// The warning is given once per location per Reset, though a failed location
					// is queued again by each AskAll.
					if (warned.Add(location))
						RegrowthPlugin.Log.LogWarning($"OverDeepestHole: location {location.m_prefabName} could not be read " +
							$"({why}); the deposits near one are measured once it can be, tried again at each pass.");
				}
				// One location is read per frame at most.
				yield return null;
			}
			reader = null;
			readerEnded = true;
		}

		// The location's level and smooth terms that shape the ground when it is
		// placed; those under a random or networked object only maybe.
		private static List<Modifier> Extract(GameObject root)
		{
			var terms = new List<Modifier>();
			if (!root) return terms;
			var turns = new HashSet<GameObject>(); // what turns a term on
			var off = new HashSet<GameObject>(); // what turns a term off
			// Objects carrying a random spawner turn the terms below them on or off. The objects
			// those spawners switch off, or choose between, are collected too.
			foreach (RandomSpawn gamble in Utils.GetEnabledComponentsInChildren<RandomSpawn>(root))
			{
				turns.Add(gamble.gameObject);
				if (gamble.m_OffObject) off.Add(gamble.m_OffObject);
			}
			foreach (RandomObject gamble in Utils.GetEnabledComponentsInChildren<RandomObject>(root))
			{
				turns.Add(gamble.gameObject);
				foreach (RandomObject.ObjectEntry entry in gamble.m_objects)
					if (entry != null && entry.m_object) off.Add(entry.m_object);
			}
			foreach (TerrainModifier found in root.GetComponentsInChildren<TerrainModifier>(true))
			{
				// Disabled terms and player-made terms are ignored.
				if (!found.enabled || found.m_playerModifiction) continue;
				if (found.m_level || found.m_smooth)
				{
					bool inEffect = true, maybe = false;
					// Walks from the term up to the location root. An inactive object that is not
					// switched by a random component means the term never applies. A switched
					// object, one that may turn on, or one with a network view makes the term a
					// maybe.
					for (Transform path = found.transform; path != null; path = path.parent)
					{
						GameObject on = path.gameObject;
						bool turnedOff = off.Contains(on);
						if (!on.activeSelf && !turnedOff) { inEffect = false; break; }
						maybe |= turnedOff || turns.Contains(on) ||
						         on.GetComponent<ZNetView>() != null;
						if (path == root.transform) break;
					}
					if (inEffect) terms.Add(new Modifier
					{
						offset = Quaternion.Inverse(root.transform.rotation) *
						         (found.transform.position - root.transform.position),
						level = found.m_level,
						square = found.m_square,
						smooth = found.m_smooth,
						levelRadius = found.m_levelRadius,
						smoothRadius = found.m_smoothRadius,
						smoothPower = found.m_smoothPower,
						levelOffset = found.m_levelOffset,
						sortOrder = found.m_sortOrder,
						reach = Mathf.Max(found.m_level ? found.m_levelRadius : 0f,
							found.m_smooth ? found.m_smoothRadius : 0f),
						maybe = maybe,
					});
				}
			}
			return terms;
		}
	}
}
