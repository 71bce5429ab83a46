/*
 * Plays queued tween paths on a Unity object, blending position, rotation, scale, colour and main
 * texture offset and scale between keyed nodes. Animate adds this component if needed and queues a
 * path. Only the first path in the queue runs, and it captures the object's current values as its
 * start when it first steps. Update advances it by frame time, fires node actions as their times
 * pass, and on completion hands leftover time to the next path. Cancel, disable and destroy empty
 * the queue, calling finish actions only for paths whose flags ask for it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class AnimPath : MonoBehaviour
	{
		[Flags]
		public enum PathFlags
		{
			/// <summary>
			/// A path started while another runs is queued after it; the finish action runs only when
			/// the path completes.
			/// </summary>
			Default = 0,
			/// <summary>
			/// The CallFinishOn flags choose which early endings still call the finish action:
			/// replacement by a non-appending path, Cancel without finish, destruction and disable.
			/// </summary>
			CallFinishOnAppend = 1 << 0,
			CallFinishOnCancel = 1 << 1,
			CallFinishOnDestroy = 1 << 2,
			CallFinishOnDisable = 1 << 3,
			/// <summary>
			/// On disable only the running path is dropped, and queued paths stay.
			/// </summary>
			DestroyOnDisable = 1 << 4,
			/// <summary>
			/// Set on either the new path or the running one, this clears the whole queue before
			/// the new path is added.
			/// </summary>
			DisallowAppend = 1 << 5,
			/// <summary>
			/// Easing spans the whole path, not each segment. EaseIn and EaseOut together give a
			/// smoothstep curve.
			/// </summary>
			EaseIn = 1 << 6,
			EaseOut = 1 << 7,
			/// <summary>
			/// The local flags choose local or world space both when capturing the start and when
			/// applying values.
			/// </summary>
			PositionLocal = 1 << 8,
			RotationLocal = 1 << 9,
		}

		[Flags]
		public enum FieldFlags
		{
			None = 0,
			/// <summary>
			/// Position follows a smooth curve through the neighbouring nodes instead of straight lines.
			/// </summary>
			CubicPos = 1 << 0,
		}

		/// <summary>
		/// Marks which values a node sets. Fields a node doesn't set are skipped when blending, so
		/// a node can move an object without touching its colour.
		/// </summary>
		[Flags]
		internal enum Fields
		{
			Position = 1 << 0,
			Rotation = 1 << 1,
			Scale = 1 << 2,
			Color = 1 << 3,
			Texture = 1 << 4,
		}

		/// <summary>
		/// A point of a path: the values the object has at Time seconds after the path starts.
		/// </summary>
		public struct Node
		{
			public Vector3 position;
			public Quaternion rotation;
			public Vector3 scale;
			public Color color;
			public Vector2 textureOffset;
			public Vector2 textureScale;
			/// <summary>
			/// Seconds from the path start, not from the previous node. The last node's time is the
			/// length of the path, so nodes need rising times.
			/// </summary>
			public float time;
			/// <summary>
			/// Runs once, when the path's elapsed time reaches this node's time.
			/// </summary>
			public Action action;
			public FieldFlags flags;
			internal Fields fields;

			public Node(Vector3 position, float time) : this(position, time, FieldFlags.None) { }

			public Node(Vector3 position, float time, FieldFlags flags) : this()
			{
				this.position = position;
				this.time = time;
				this.flags = flags;
				fields = Fields.Position;
			}

			public Node(Vector3 position, Quaternion rotation, float time) : this(position, rotation, time, FieldFlags.None) { }

			public Node(Vector3 position, Quaternion rotation, float time, FieldFlags flags) : this(position, time, flags)
			{
				this.rotation = rotation;
				fields |= Fields.Rotation;
			}

			public Node(Vector3 position, Quaternion rotation, Action action, float time) : this(position, rotation, time)
			{
				this.action = action;
			}

			public Node(Vector3 position, Quaternion rotation, Vector3 scale, float time) : this(position, rotation, time)
			{
				this.scale = scale;
				fields |= Fields.Scale;
			}

			/// <summary>
			/// Without a time the node sits at zero seconds, so its values are reached at once.
			/// </summary>
			public Node(Vector3 position, Quaternion rotation, Vector3 scale, Vector2 textureOffset, Vector2 textureScale) : this(position, rotation, scale, textureOffset, textureScale, 0f) { }

			public Node(Vector3 position, Quaternion rotation, Vector3 scale, Vector2 textureOffset, Vector2 textureScale, float time) : this(position, rotation, scale, time)
			{
				this.textureOffset = textureOffset;
				this.textureScale = textureScale;
				fields |= Fields.Texture;
			}

			/// <summary>
			/// Sets only colour and scale, so position and rotation keep blending from other nodes.
			/// </summary>
			public Node(Color color, Vector3 scale, float time) : this()
			{
				this.color = color;
				this.scale = scale;
				this.time = time;
				fields = Fields.Color | Fields.Scale;
			}

			/// <summary>
			/// The node as a one-node path.
			/// </summary>
			public IEnumerable<Node> AsEnmerable()
			{
				yield return this;
			}
		}

		/// <summary>
		/// Start holds the values captured when the path first runs, Elapsed accumulates time, and
		/// NextAction indexes the first node whose action hasn't run yet.
		/// </summary>
		private class Path
		{
			public Node[] Nodes;
			public Action OnFinish;
			public PathFlags Flags;
			public Node Start;
			public float Elapsed;
			public int NextAction;
			public bool Started;
		}

		private readonly List<Path> paths = new List<Path>();

		public static void Animate(GameObject gameObject, IEnumerable<Node> path, Action onFinish = null, PathFlags flags = PathFlags.Default)
		{
			if (!XDebug.Verify(gameObject != null && path != null))
				return;
			// The sequence is enumerated once here and copied, so later changes to it don't affect
			// the path.
			Node[] nodes = new List<Node>(path).ToArray();
			AnimPath player = gameObject.GetComponent<AnimPath>();
			if (player == null)
				player = gameObject.AddComponent<AnimPath>();
			player.add(new Path { Nodes = nodes, OnFinish = onFinish, Flags = flags });
		}

		public static void Animate(GameObject gameObject, Vector3 position, Quaternion rotation, float time, Action onFinish = null, PathFlags flags = PathFlags.Default)
		{
			Animate(gameObject, new Node(position, rotation, time).AsEnmerable(), onFinish, flags);
		}

		public static void Animate(GameObject gameObject, Vector3 position, Quaternion rotation, Vector3 scale, float time, Action onFinish = null, PathFlags flags = PathFlags.Default)
		{
			Animate(gameObject, new Node(position, rotation, scale, time).AsEnmerable(), onFinish, flags);
		}

		/// <summary>
		/// Stops every path of the object where it is; with finish, each path instead jumps to its
		/// end, runs its remaining node actions and its finish action.
		/// </summary>
		public static void Cancel(GameObject gameObject, bool finish = false)
		{
			if (gameObject == null)
				return;
			AnimPath player = gameObject.GetComponent<AnimPath>();
			if (player == null)
				return;
			if (finish)
				player.finishAll();
			else
				player.cancelAll(PathFlags.CallFinishOnCancel);
		}

		public static bool IsAnimating(GameObject gameObject)
		{
			if (gameObject == null)
				return false;
			AnimPath player = gameObject.GetComponent<AnimPath>();
			return player != null && player.paths.Count > 0;
		}

		private void add(Path path)
		{
			if (paths.Count > 0 && ((path.Flags & PathFlags.DisallowAppend) != 0 || (paths[0].Flags & PathFlags.DisallowAppend) != 0))
				cancelAll(PathFlags.CallFinishOnAppend);
			paths.Add(path);
			enabled = true;
			// A path added to an empty queue steps by zero at once, capturing its start and
			// applying its time-zero values and actions in the same frame. A path added behind a
			// running one waits.
			if (paths.Count == 1)
				step(0f);
		}

		private void Update()
		{
			step(Time.deltaTime);
		}

		private void OnDisable()
		{
			if (paths.Count == 0)
				return;
			// Only the running path is examined. Queued paths remain and resume once Update runs
			// again.
			Path path = paths[0];
			if ((path.Flags & PathFlags.DestroyOnDisable) != 0)
			{
				paths.RemoveAt(0);
				if ((path.Flags & PathFlags.CallFinishOnDisable) != 0 && path.OnFinish != null)
					path.OnFinish();
			}
		}

		private void OnDestroy()
		{
			// The queue is copied and cleared before any finish action runs, so a finish action
			// that adds or cancels paths doesn't disturb this loop.
			List<Path> remaining = new List<Path>(paths);
			paths.Clear();
			foreach (Path path in remaining)
			{
				if ((path.Flags & PathFlags.CallFinishOnDestroy) != 0 && path.OnFinish != null)
					path.OnFinish();
			}
		}

		private void cancelAll(PathFlags finishFlag)
		{
			// Cleared before the callbacks for the same reason as on destroy.
			List<Path> removed = new List<Path>(paths);
			paths.Clear();
			foreach (Path path in removed)
			{
				if ((path.Flags & finishFlag) != 0 && path.OnFinish != null)
					path.OnFinish();
			}
		}

		private void finishAll()
		{
			List<Path> removed = new List<Path>(paths);
			paths.Clear();
			foreach (Path path in removed)
			{
				// A path that never ran still captures its start, so apply has values to blend
				// from.
				if (!path.Started)
				{
					path.Started = true;
					path.Start = capture(path.Flags);
				}
				float total = path.Nodes.Length > 0 ? path.Nodes[path.Nodes.Length - 1].time : 0f;
				// Applying at the total time puts every field at its last keyed value.
				apply(path, total, total);
				while (path.NextAction < path.Nodes.Length)
				{
					Action action = path.Nodes[path.NextAction].action;
					++path.NextAction;
					if (action != null)
						action();
				}
				if (path.OnFinish != null)
					path.OnFinish();
				// A finish action may destroy the component, and Unity's null comparison then ends
				// the loop before this object is touched again.
				if (this == null)
					return;
			}
		}

		// Advances the first path by dt; a finished path hands the rest of the frame's time on.
		private void step(float dt)
		{
			while (paths.Count > 0)
			{
				Path path = paths[0];
				if (!path.Started)
				{
					path.Started = true;
					path.Start = capture(path.Flags);
				}
				// Elapsed may overshoot the last node, and the overshoot carries over. For
				// example, a 0.5 s path at 0.45 s with a 0.1 s frame finishes, and the next path
				// starts at 0.05 s.
				path.Elapsed += dt;

				float total = path.Nodes.Length > 0 ? path.Nodes[path.Nodes.Length - 1].time : 0f;
				// Clamped so that values are never extrapolated past the last node.
				apply(path, Mathf.Min(path.Elapsed, total), total);

				while (path.NextAction < path.Nodes.Length && path.Nodes[path.NextAction].time <= path.Elapsed)
				{
					Action action = path.Nodes[path.NextAction].action;
					++path.NextAction;
					if (action != null)
						action();
					// An action that cancels or replaces the running path ends this step at once.
					if (paths.Count == 0 || paths[0] != path)
						return;
				}

				if (path.Elapsed < total)
					return;

				paths.RemoveAt(0);
				dt = path.Elapsed - total;
				if (path.OnFinish != null)
					path.OnFinish();
				if (this == null)
					return;
			}
		}

		private Node capture(PathFlags flags)
		{
			Node start = new Node();
			start.position = (flags & PathFlags.PositionLocal) != 0 ? transform.localPosition : transform.position;
			start.rotation = (flags & PathFlags.RotationLocal) != 0 ? transform.localRotation : transform.rotation;
			start.scale = transform.localScale;
			start.color = getColor();
			Material material = getMaterial();
			if (material != null)
			{
				start.textureOffset = material.mainTextureOffset;
				start.textureScale = material.mainTextureScale;
			}
			return start;
		}

		private void apply(Path path, float time, float total)
		{
			// The range check on total keeps u finite within zero to one. For example, EaseIn at
			// half time gives u = 0.25, so the fields sit a quarter of the way along the path's
			// timeline.
			if ((path.Flags & (PathFlags.EaseIn | PathFlags.EaseOut)) != 0 && total > 0f && total < float.MaxValue)
			{
				float u = time / total;
				bool easeIn = (path.Flags & PathFlags.EaseIn) != 0;
				bool easeOut = (path.Flags & PathFlags.EaseOut) != 0;
				if (easeIn && easeOut)
					u = u * u * (3f - 2f * u);
				else if (easeIn)
					u = u * u;
				else
					u = 1f - (1f - u) * (1f - u);
				time = u * total;
			}

			// Each field blends from the last earlier node that set it (or the start) to the next one.
			applyField(path, time, Fields.Position);
			applyField(path, time, Fields.Rotation);
			applyField(path, time, Fields.Scale);
			applyField(path, time, Fields.Color);
			applyField(path, time, Fields.Texture);
		}

		/// <summary>
		/// Picks the first node keying this field at or after time, or the last keying node if all
		/// are earlier. It then finds the keying node before it, or the path start, and blends
		/// between them. For example, position keyed at 1 s and 3 s with time 2 gives from = the 1
		/// s node, to = the 3 s node and t = 0.5.
		/// </summary>
		private void applyField(Path path, float time, Fields field)
		{
			Node[] nodes = path.Nodes;
			int next = -1;
			for (int i = 0; i < nodes.Length; ++i)
			{
				if ((nodes[i].fields & field) != 0 && (next < 0 || nodes[next].time < time))
					next = i;
				if (next >= 0 && nodes[next].time >= time)
					break;
			}
			// A field no node keys is left untouched.
			if (next < 0)
				return;

			int prev = -1;
			for (int i = next - 1; i >= 0; --i)
			{
				if ((nodes[i].fields & field) != 0)
				{
					prev = i;
					break;
				}
			}
			Node from = prev >= 0 ? nodes[prev] : path.Start;
			float fromTime = prev >= 0 ? nodes[prev].time : 0f;
			Node to = nodes[next];
			float span = to.time - fromTime;
			// A zero-length span, such as a first node at time zero, snaps straight to the target
			// value.
			float t = span > 0f ? Mathf.Clamp01((time - fromTime) / span) : 1f;

			switch (field)
			{
				case Fields.Position:
					Vector3 position;
					// The flag is read from the destination node. The outer control points are the
					// keyed positions before from and after to. When from is the first node or the
					// start, from's position is reused, and at the last node to's position is
					// reused.
					if ((to.flags & FieldFlags.CubicPos) != 0)
					{
						Vector3 before = prev > 0 ? previousPosition(nodes, prev, path.Start) : from.position;
						Vector3 after = nextPosition(nodes, next, to.position);
						position = catmullRom(before, from.position, to.position, after, t);
					}
					else
					{
						position = Vector3.Lerp(from.position, to.position, t);
					}
					if ((path.Flags & PathFlags.PositionLocal) != 0)
						transform.localPosition = position;
					else
						transform.position = position;
					break;
				case Fields.Rotation:
					Quaternion rotation = Quaternion.Slerp(from.rotation, to.rotation, t);
					if ((path.Flags & PathFlags.RotationLocal) != 0)
						transform.localRotation = rotation;
					else
						transform.rotation = rotation;
					break;
				case Fields.Scale:
					// Scale is always local.
					transform.localScale = Vector3.Lerp(from.scale, to.scale, t);
					break;
				case Fields.Color:
					setColor(Color.Lerp(from.color, to.color, t));
					break;
				case Fields.Texture:
					Material material = getMaterial();
					if (material != null)
					{
						material.mainTextureOffset = Vector2.Lerp(from.textureOffset, to.textureOffset, t);
						material.mainTextureScale = Vector2.Lerp(from.textureScale, to.textureScale, t);
					}
					break;
			}
		}

		private static Vector3 previousPosition(Node[] nodes, int index, Node start)
		{
			for (int i = index - 1; i >= 0; --i)
			{
				if ((nodes[i].fields & Fields.Position) != 0)
					return nodes[i].position;
			}
			return start.position;
		}

		private static Vector3 nextPosition(Node[] nodes, int index, Vector3 fallback)
		{
			for (int i = index + 1; i < nodes.Length; ++i)
			{
				if ((nodes[i].fields & Fields.Position) != 0)
					return nodes[i].position;
			}
			return fallback;
		}

		private static Vector3 catmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
		{
			float t2 = t * t;
			float t3 = t2 * t;
			// Catmull-Rom returns p1 at t = 0 and p2 at t = 1, passing through both.
			return 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
		}

		/// <summary>
		/// Colour source order is UI Graphic, then TextMeshPro text, then the renderer's material,
		/// else white. setColor writes to the same first match, so reads and writes hit one target.
		/// </summary>
		private Color getColor()
		{
			Graphic graphic = GetComponent<Graphic>();
			if (graphic != null)
				return graphic.color;
			TMP_Text text = GetComponent<TMP_Text>();
			if (text != null)
				return text.color;
			Material material = getMaterial();
			return material != null ? material.color : Color.white;
		}

		private void setColor(Color color)
		{
			Graphic graphic = GetComponent<Graphic>();
			if (graphic != null)
			{
				graphic.color = color;
				return;
			}
			TMP_Text text = GetComponent<TMP_Text>();
			if (text != null)
			{
				text.color = color;
				return;
			}
			Material material = getMaterial();
			if (material != null)
				material.color = color;
		}

		private Material getMaterial()
		{
			Renderer renderer = GetComponent<Renderer>();
			// Reading renderer.material gives the renderer its own material instance, so the
			// shared asset is not tweened. The sharedMaterial check avoids creating one for a
			// renderer with no material.
			return renderer != null && renderer.sharedMaterial != null ? renderer.material : null;
		}
	}
}
