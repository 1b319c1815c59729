// Stand-in for the Unity engine (not Unity's code): 2D physics: colliders (circle, box, polygon), rigidbodies that
// move by their velocity, overlap / circle-cast queries, and trigger / collision messages sent once per fixed step.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        /// <summary>
        /// Only useTriggers is read by the queries in this stub. useLayerMask and useDepth are
        /// ignored, so no layer or depth filtering happens, unlike Unity.
        /// </summary>
        public bool useLayerMask;
        public bool useDepth;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collision2D
    {
        public GameObject gameObject { get; }
        internal Collision2D(Collider2D other)
        {
            Rigidbody2D rb = other.attachedRigidbody;
            gameObject = rb != null ? rb.gameObject : other.gameObject;
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
        bool fittedToSprite; // copied by Instantiate, so copies keep the original's shape

        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        public bool OverlapPoint(Vector2 point) => Participates && Physics2D.Contains(WorldShape(), point.x, point.y);

        internal bool Participates =>
            !isDestroyed && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal override void OnAttached()
        {
            base.OnAttached();
            if (!fittedToSprite)
            {
                fittedToSprite = true;
                SpriteRenderer sr = GetComponent<SpriteRenderer>();
                if (sr != null && sr.sprite != null) FitTo(sr.sprite.bounds);
            }
            Physics2D.Register(this);
        }

        internal override void OnDetached()
        {
            Physics2D.Unregister(this);
            base.OnDetached();
        }

        // Unity sizes a 2D collider added next to a SpriteRenderer to the sprite.
        internal virtual void FitTo(Bounds b) { }

        internal abstract Physics2D.Shape WorldShape();

        internal Physics2D.Shape PolygonThrough(float[] xs, float[] ys)
        {
            Transform t = transform;
            int n = xs.Length;
            var s = new Physics2D.Shape { px = new float[n], py = new float[n] };
            for (int i = 0; i < n; i++)
            {
                Vector3 w = t.TransformPoint(new Vector3(xs[i] + offset.x, ys[i] + offset.y, 0f));
                s.px[i] = w.x; s.py[i] = w.y;
            }
            s.ComputeBox();
            return s;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal override void FitTo(Bounds b)
        {
            offset = new Vector2(b.center.x, b.center.y);
            radius = Math.Max(b.extents.x, b.extents.y);
        }

        internal override Physics2D.Shape WorldShape()
        {
            Transform t = transform;
            Vector3 c = t.TransformPoint(new Vector3(offset.x, offset.y, 0f));
            Vector3 ls = t.lossyScale;
            return Physics2D.Shape.Circle(c.x, c.y, radius * Math.Max(Math.Abs(ls.x), Math.Abs(ls.y)));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1f, 1f);

        internal override void FitTo(Bounds b)
        {
            offset = new Vector2(b.center.x, b.center.y);
            size = new Vector2(b.size.x, b.size.y);
        }

        internal override Physics2D.Shape WorldShape()
        {
            float hx = size.x * 0.5f, hy = size.y * 0.5f;
            return PolygonThrough(new[] { -hx, hx, hx, -hx }, new[] { -hy, -hy, hy, hy });
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        float[] xs = { -0.5f, 0.5f, 0.5f, -0.5f };
        float[] ys = { -0.5f, -0.5f, 0.5f, 0.5f };

        internal override void FitTo(Bounds b)
        {
            float x0 = b.center.x - b.extents.x, x1 = b.center.x + b.extents.x;
            float y0 = b.center.y - b.extents.y, y1 = b.center.y + b.extents.y;
            xs = new[] { x0, x1, x1, x0 };
            ys = new[] { y0, y0, y1, y1 };
        }

        internal override Physics2D.Shape WorldShape() => PolygonThrough(xs, ys);
    }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType = RigidbodyType2D.Dynamic;
        public float gravityScale = 1f;
        public Vector2 linearVelocity;

        public Vector2 position
        {
            get { Vector3 p = transform.position; return new Vector2(p.x, p.y); }
            set { Vector3 p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); }
        }

        internal bool Active => !isDestroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override void OnAttached() { base.OnAttached(); Physics2D.Register(this); }
        internal override void OnDetached() { Physics2D.Unregister(this); base.OnDetached(); }
    }

    public static class Physics2D
    {
        const float GravityY = -9.81f;

        static readonly List<Collider2D> colliders = new List<Collider2D>();
        static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        static HashSet<Pair> touching = new HashSet<Pair>();

        internal static void Register(Collider2D c) { if (IndexOf(colliders, c) < 0) colliders.Add(c); }
        internal static void Unregister(Collider2D c) { int i = IndexOf(colliders, c); if (i >= 0) colliders.RemoveAt(i); }
        internal static void Register(Rigidbody2D b) { if (IndexOf(bodies, b) < 0) bodies.Add(b); }
        internal static void Unregister(Rigidbody2D b) { int i = IndexOf(bodies, b); if (i >= 0) bodies.RemoveAt(i); }

        static int IndexOf<T>(List<T> list, T item) where T : class
        {
            for (int i = list.Count - 1; i >= 0; i--) if (ReferenceEquals(list[i], item)) return i;
            return -1;
        }

        // ---- queries (they include trigger colliders, as Unity's queriesHitTriggers = true) ----

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius)
        {
            var found = new List<Collider2D>();
            OverlapCircle(point, radius, found, int.MaxValue);
            return found.ToArray();
        }

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results)
        {
            if (results == null) return 0;
            var found = new List<Collider2D>();
            OverlapCircle(point, radius, found, results.Length);
            found.CopyTo(results);
            return found.Count;
        }

        static void OverlapCircle(Vector2 point, float radius, List<Collider2D> found, int max)
        {
            Shape q = Shape.Circle(point.x, point.y, radius);
            for (int i = 0; i < colliders.Count && found.Count < max; i++)
            {
                Collider2D c = colliders[i];
                if (c.Participates && Overlaps(q, c.WorldShape())) found.Add(c);
            }
        }

        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results)
        {
            if (collider == null || results == null || !collider.Participates) return 0;
            Shape q = collider.WorldShape();
            int n = 0;
            for (int i = 0; i < colliders.Count && n < results.Length; i++)
            {
                Collider2D c = colliders[i];
                if (ReferenceEquals(c, collider) || !c.Participates) continue;
                if (c.isTrigger && !contactFilter.useTriggers) continue;
                if (Overlaps(q, c.WorldShape())) results[n++] = c;
            }
            return n;
        }

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter,
            RaycastHit2D[] results, float distance)
        {
            if (results == null) return 0;
            float dx = direction.x, dy = direction.y, len = MathF.Sqrt(dx * dx + dy * dy);
            if (len > 0f) { dx /= len; dy /= len; } else { dx = dy = 0f; }
            float maxT = Math.Max(0f, distance);
            var hits = new List<(float t, int i)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider2D c = colliders[i];
                if (!c.Participates || (c.isTrigger && !contactFilter.useTriggers)) continue;
                float t = Sweep(origin.x, origin.y, radius, dx, dy, maxT, c.WorldShape());
                if (t >= 0f) hits.Add((t, i));
            }
            hits.Sort(); // nearest first, ties in registry order
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = new RaycastHit2D { collider = colliders[hits[i].i], distance = hits[i].t };
            return n;
        }

        /// <summary>
        /// This is empty here because every query rebuilds shapes from the current transforms, so
        /// nothing is left pending. Unity uses this call to push changed transforms into its
        /// physics world.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- simulation, called by the core once per fixed step ----

        internal static void Simulate(float dt)
        {
            // Bodies only move by velocity and gravity. Contacts never push them apart or alter
            // their velocity, so a dynamic body passes through colliders that Unity would stop it
            // at.
            foreach (Rigidbody2D rb in bodies.ToArray())
            {
                if (!rb.Active || rb.bodyType == RigidbodyType2D.Static) continue;
                Vector2 v = rb.linearVelocity;
                if (rb.bodyType == RigidbodyType2D.Dynamic && rb.gravityScale != 0f)
                    rb.linearVelocity = v = new Vector2(v.x, v.y + GravityY * rb.gravityScale * dt);
                if (v.x == 0f && v.y == 0f) continue;
                Vector3 p = rb.transform.position;
                rb.transform.position = new Vector3(p.x + v.x * dt, p.y + v.y * dt, p.z);
            }

            var live = new List<Collider2D>();
            var shapes = new List<Shape>();
            var rbs = new List<Rigidbody2D>();
            foreach (Collider2D c in colliders)
            {
                if (!c.Participates) continue;
                live.Add(c); shapes.Add(c.WorldShape()); rbs.Add(c.attachedRigidbody);
            }

            var now = new HashSet<Pair>();
            var order = new List<Pair>();
            for (int i = 0; i < live.Count; i++)
            {
                if (rbs[i] == null) continue;
                for (int j = 0; j < live.Count; j++)
                {
                    // Body types are never consulted when pairing, so kinematic–static and
                    // kinematic–kinematic pairs also get collision messages. Unity sends those
                    // only when full kinematic contacts are enabled.
                    if (j == i || ReferenceEquals(rbs[i], rbs[j])) continue;
                    if (rbs[j] != null && j < i) continue; // already seen from j's side
                    if (!Overlaps(shapes[i], shapes[j])) continue;
                    var pair = new Pair(live[i], live[j]);
                    if (now.Add(pair)) order.Add(pair);
                }
            }

            // No exit messages are sent. A pair that stops touching simply drops out of the set,
            // so OnTriggerExit2D and OnCollisionExit2D, which Unity sends, never fire.
            HashSet<Pair> before = touching;
            touching = now;
            foreach (Pair p in order)
            {
                if (!p.a.Participates || !p.b.Participates) { now.Remove(p); continue; }
                bool stay = before.Contains(p);
                bool trigger = p.a.isTrigger || p.b.isTrigger;
                string msg = trigger ? (stay ? "OnTriggerStay2D" : "OnTriggerEnter2D")
                                     : (stay ? "OnCollisionStay2D" : "OnCollisionEnter2D");
                SendTo(p.a, p.b, msg, trigger);
                SendTo(p.b, p.a, msg, trigger);
            }
        }

        static void SendTo(Collider2D self, Collider2D other, string msg, bool trigger)
        {
            if (!self.Participates || !other.Participates) return;
            object arg = trigger ? other : (object)new Collision2D(other);
            GameObject go = self.gameObject;
            Rigidbody2D rb = self.attachedRigidbody;
            go.SendPhysicsMessage(msg, arg);
            if (rb != null && !ReferenceEquals(rb.gameObject, go) && self.Participates && other.Participates)
                rb.gameObject.SendPhysicsMessage(msg, arg);
        }

        readonly struct Pair : IEquatable<Pair>
        {
            public readonly Collider2D a, b;
            public Pair(Collider2D a, Collider2D b) { this.a = a; this.b = b; }
            public bool Equals(Pair o) =>
                (ReferenceEquals(a, o.a) && ReferenceEquals(b, o.b)) || (ReferenceEquals(a, o.b) && ReferenceEquals(b, o.a));
            public override bool Equals(object o) => o is Pair p && Equals(p);
            public override int GetHashCode() => RuntimeHelpers.GetHashCode(a) ^ RuntimeHelpers.GetHashCode(b);
        }

        // ---- geometry: a world shape is a circle or a convex polygon ----

        internal sealed class Shape
        {
            public bool circle;
            public float cx, cy, r;
            public float[] px, py;
            public float minX, minY, maxX, maxY;

            public static Shape Circle(float x, float y, float r)
            {
                r = Math.Abs(r);
                return new Shape { circle = true, cx = x, cy = y, r = r, minX = x - r, maxX = x + r, minY = y - r, maxY = y + r };
            }

            public void ComputeBox()
            {
                minX = minY = float.MaxValue; maxX = maxY = float.MinValue;
                float sx = 0f, sy = 0f;
                for (int i = 0; i < px.Length; i++)
                {
                    minX = Math.Min(minX, px[i]); maxX = Math.Max(maxX, px[i]);
                    minY = Math.Min(minY, py[i]); maxY = Math.Max(maxY, py[i]);
                    sx += px[i]; sy += py[i];
                }
                cx = sx / px.Length; cy = sy / py.Length; // centroid of the corners (used for outward normals)
            }
        }

        internal static bool Contains(Shape s, float x, float y)
        {
            if (s.circle) { float dx = x - s.cx, dy = y - s.cy; return dx * dx + dy * dy <= s.r * s.r; }
            return InsidePolygon(s, x, y);
        }

        static bool Overlaps(Shape a, Shape b)
        {
            if (a.maxX < b.minX || b.maxX < a.minX || a.maxY < b.minY || b.maxY < a.minY) return false;
            if (a.circle && b.circle)
            {
                float dx = a.cx - b.cx, dy = a.cy - b.cy, rr = a.r + b.r;
                return dx * dx + dy * dy <= rr * rr;
            }
            if (a.circle) return PolygonDistSq(b, a.cx, a.cy) <= a.r * a.r;
            if (b.circle) return PolygonDistSq(a, b.cx, b.cy) <= b.r * b.r;
            return !SeparatedAlongEdges(a, b) && !SeparatedAlongEdges(b, a);
        }

        static bool SeparatedAlongEdges(Shape a, Shape b)
        {
            int n = a.px.Length;
            for (int i = 0; i < n; i++)
            {
                int k = (i + 1) % n;
                float ax = -(a.py[k] - a.py[i]), ay = a.px[k] - a.px[i];
                if (ax == 0f && ay == 0f) continue;
                Project(a, ax, ay, out float amin, out float amax);
                Project(b, ax, ay, out float bmin, out float bmax);
                if (amax < bmin || bmax < amin) return true;
            }
            return false;
        }

        static void Project(Shape s, float ax, float ay, out float min, out float max)
        {
            min = float.MaxValue; max = float.MinValue;
            for (int i = 0; i < s.px.Length; i++)
            {
                float d = s.px[i] * ax + s.py[i] * ay;
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }

        static bool InsidePolygon(Shape s, float x, float y)
        {
            int n = s.px.Length;
            bool pos = false, neg = false;
            for (int i = 0; i < n; i++)
            {
                int k = (i + 1) % n;
                float cr = (s.px[k] - s.px[i]) * (y - s.py[i]) - (s.py[k] - s.py[i]) * (x - s.px[i]);
                if (cr > 0f) pos = true; else if (cr < 0f) neg = true;
                if (pos && neg) return false;
            }
            return true;
        }

        static float PolygonDistSq(Shape s, float x, float y)
        {
            if (InsidePolygon(s, x, y)) return 0f;
            float best = float.MaxValue;
            int n = s.px.Length;
            for (int i = 0; i < n; i++)
            {
                int k = (i + 1) % n;
                best = Math.Min(best, SegmentDistSq(x, y, s.px[i], s.py[i], s.px[k], s.py[k]));
            }
            return best;
        }

        static float SegmentDistSq(float x, float y, float ax, float ay, float bx, float by)
        {
            float ex = bx - ax, ey = by - ay, len = ex * ex + ey * ey;
            float t = len > 0f ? Math.Clamp(((x - ax) * ex + (y - ay) * ey) / len, 0f, 1f) : 0f;
            float dx = ax + ex * t - x, dy = ay + ey * t - y;
            return dx * dx + dy * dy;
        }

        // Distance along the unit direction (dx,dy) at which a circle of radius r starting at (ox,oy) first touches s,
        // 0 when it starts overlapping, -1 when it does not touch within maxT.
        static float Sweep(float ox, float oy, float r, float dx, float dy, float maxT, Shape s)
        {
            if (s.circle) return RayCircle(ox, oy, dx, dy, s.cx, s.cy, r + s.r, maxT);
            if (PolygonDistSq(s, ox, oy) <= r * r) return 0f;
            float best = -1f;
            int n = s.px.Length;
            for (int i = 0; i < n; i++)
            {
                int k = (i + 1) % n;
                Keep(ref best, RayCircle(ox, oy, dx, dy, s.px[i], s.py[i], r, maxT));
                float ex = s.px[k] - s.px[i], ey = s.py[k] - s.py[i], el = MathF.Sqrt(ex * ex + ey * ey);
                if (el == 0f) continue;
                float nx = ey / el, ny = -ex / el;
                if (nx * ((s.px[i] + s.px[k]) * 0.5f - s.cx) + ny * ((s.py[i] + s.py[k]) * 0.5f - s.cy) < 0f) { nx = -nx; ny = -ny; }
                float p0x = s.px[i] + nx * r, p0y = s.py[i] + ny * r;
                float den = dx * ey - dy * ex;
                if (den == 0f) continue;
                float wx = p0x - ox, wy = p0y - oy;
                float t = (wx * ey - wy * ex) / den;
                float u = (wx * dy - wy * dx) / den;
                if (u >= 0f && u <= 1f && t >= 0f && t <= maxT) Keep(ref best, t);
            }
            return best;
        }

        static void Keep(ref float best, float t) { if (t >= 0f && (best < 0f || t < best)) best = t; }

        static float RayCircle(float ox, float oy, float dx, float dy, float cx, float cy, float rr, float maxT)
        {
            float fx = ox - cx, fy = oy - cy, c = fx * fx + fy * fy - rr * rr;
            if (c <= 0f) return 0f;
            float b = fx * dx + fy * dy, disc = b * b - c;
            if (disc < 0f) return -1f;
            float t = -b - MathF.Sqrt(disc);
            return t >= 0f && t <= maxT ? t : -1f;
        }
    }
}
