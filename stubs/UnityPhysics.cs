// Stand-in for the Unity engine physics (colliders, rigidbodies, scene queries): simple sphere/box/capsule geometry answered by signed distances, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity-style physics queries from per-collider signed distances: collider shapes
    /// report a distance, a centre and a bounding radius, and StubSweep marches a point or capsule
    /// core along a direction until that distance drops under a small epsilon. Casts and linecasts
    /// are built on StubSweep, and overlaps on the same distance test. StubSimulate moves awake,
    /// non-kinematic rigidbodies by their velocity and, with StubGravity on, lets them land on
    /// colliders below, with no other contact handling.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider m_Collider;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Unlike Unity, which gives the tight world-space box of the shape, these bounds are a
        /// cube of side twice the bounding radius around the centre, so a box or capsule gets a
        /// looser box than in Unity.
        /// </summary>
        public Bounds bounds { get { float r = StubRadius(); var c = StubCenter(); return new Bounds(c, Vector3.one * 2f * r); } }
        // Signed distance from a world point to the collider surface (negative inside).
        public virtual float StubDistance(Vector3 p) => float.PositiveInfinity;
        public virtual Vector3 StubCenter() => transform.position;
        public virtual float StubRadius() => 0f; // bounding radius around StubCenter
        public Vector3 ClosestPoint(Vector3 p) { float d = StubDistance(p); return d <= 0f ? p : p - Physics.StubNormal(this, p) * d; }
    }
    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Vector3 StubCenter() => transform.TransformPoint(center);
        public override float StubRadius() => WorldRadius;
        public override float StubDistance(Vector3 p) => (p - StubCenter()).magnitude - WorldRadius;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public Vector3 StubHalf() { var s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f; }
        public override Vector3 StubCenter() => transform.TransformPoint(center);
        public override float StubRadius() => StubHalf().magnitude;
        public override float StubDistance(Vector3 p) => Physics.BoxDistance(Quaternion.Inverse(transform.rotation) * (p - StubCenter()), StubHalf());
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        public void StubSegment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale; s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            r = radius * across; float half = Mathf.Max(0f, height * along * 0.5f - r);
            var axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            var c = StubCenter(); a = c - axis * half; b = c + axis * half;
        }
        public override Vector3 StubCenter() => transform.TransformPoint(center);
        public override float StubRadius() { StubSegment(out var a, out var b, out float r); return (b - a).magnitude * 0.5f + r; }
        public override float StubDistance(Vector3 p) { StubSegment(out var a, out var b, out float r); return Physics.SegmentDistance(p, a, b) - r; }
    }
    // A mesh collider answers as the box of its mesh bounds (a plane or quad gives a thin slab).
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh; public bool convex;
        Bounds B => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        Vector3 Half { get { var s = transform.lossyScale; var e = B.extents; return new Vector3(Mathf.Abs(e.x * s.x), Mathf.Abs(e.y * s.y), Mathf.Abs(e.z * s.z)); } }
        public override Vector3 StubCenter() => transform.TransformPoint(B.center);
        public override float StubRadius() => Half.magnitude;
        public override float StubDistance(Vector3 p) => Physics.BoxDistance(Quaternion.Inverse(transform.rotation) * (p - StubCenter()), Half);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 7f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool isKinematic, useGravity = true, detectCollisions = true, freezeRotation;
        public bool stubSleeping;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        /// <summary>
        /// Interpolation and collision detection mode are stored but have no effect in this stub;
        /// in Unity they smooth rendered motion and, in the continuous modes, keep fast bodies from
        /// passing through thin colliders.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 centerOfMass;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        /// <summary>
        /// MovePosition and MoveRotation set the transform at once here, while Unity applies them
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return; stubSleeping = false;
            float dt = Time.fixedDeltaTime, m = Mathf.Max(1E-6f, mass);
            // Velocity changes immediately in this stub; Unity accumulates added forces and
            // applies them in the next simulation step.
            linearVelocity += mode == ForceMode.Force ? f * dt / m : mode == ForceMode.Acceleration ? f * dt : mode == ForceMode.Impulse ? f / m : f;
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        /// <summary>
        /// Torque ignores mass and inertia here, and Impulse acts like VelocityChange; Unity
        /// divides Force and Impulse torque by the body's inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += mode == ForceMode.VelocityChange || mode == ForceMode.Impulse ? t : t * Time.fixedDeltaTime; }
        public void WakeUp() => stubSleeping = false;
        public void Sleep() => stubSleeping = true;
        public bool IsSleeping() => stubSleeping;
        public Vector3 GetPointVelocity(Vector3 p) => linearVelocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);
        // Sweeps the colliders of this body (as their bounding spheres) and returns what they would touch.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal)
        {
            var own = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
            var hits = new List<RaycastHit>();
            foreach (var c in own)
            {
                Vector3 a, b; float r;
                if (c is CapsuleCollider cap) cap.StubSegment(out a, out b, out r); else { a = b = c.StubCenter(); r = c.StubRadius(); }
                foreach (var h in Physics.CapsuleCastAll(a, b, r, direction, maxDistance, Physics.AllLayers, qti)) if (!own.Contains(h.collider) && h.collider.attachedRigidbody != this) hits.Add(h);
            }
            return hits.GroupBy(h => h.collider).Select(g => g.OrderBy(h => h.distance).First()).ToArray();
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true, autoSyncTransforms;
        // Frame loop options: integrate rigidbody velocities (and gravity, landing on colliders below).
        public static bool StubIntegrate = true, StubGravity = false;
        const float Eps = 1E-4f;

        public static float BoxDistance(Vector3 q, Vector3 half)
        {
            var d = new Vector3(Mathf.Abs(q.x) - half.x, Mathf.Abs(q.y) - half.y, Mathf.Abs(q.z) - half.z);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f);
        }
        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b) { var ab = b - a; float l = ab.sqrMagnitude; if (l < 1E-12f) return a; return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        public static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b) => (p - ClosestOnSegment(p, a, b)).magnitude;
        public static Vector3 StubNormal(Collider c, Vector3 p)
        {
            const float h = 1E-3f;
            var n = new Vector3(c.StubDistance(p + new Vector3(h, 0, 0)) - c.StubDistance(p - new Vector3(h, 0, 0)), c.StubDistance(p + new Vector3(0, h, 0)) - c.StubDistance(p - new Vector3(0, h, 0)), c.StubDistance(p + new Vector3(0, 0, h)) - c.StubDistance(p - new Vector3(0, 0, h)));
            return n.sqrMagnitude > 1E-12f ? n.normalized : Vector3.up;
        }
        // Distance from a segment (a capsule core) to a convex collider: the distance is convex along the segment, so a ternary search finds the nearest spot.
        static float SegmentToCollider(Collider c, Vector3 a, Vector3 b, out Vector3 at)
        {
            if ((b - a).sqrMagnitude < 1E-10f) { at = a; return c.StubDistance(a); }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++) { float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f; if (c.StubDistance(Vector3.Lerp(a, b, m1)) < c.StubDistance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1; }
            at = Vector3.Lerp(a, b, (lo + hi) * 0.5f); return c.StubDistance(at);
        }

        public static IEnumerable<Collider> StubColliders(int mask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var go in StubEngine.GameObjects.ToList())
            {
                if (go.stubDestroyed || !go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (var comp in go.stubComponents) if (comp is Collider c && !c.stubDestroyed && c.enabled && (triggers || !c.isTrigger)) yield return c;
            }
        }

        // Sweeps a capsule (segment a-b, radius r; a ray when r is 0 and a equals b) along dir; hits sorted by distance.
        // Colliders that already overlap at the start give distance 0 and point zero (and are left out when skipStartOverlap).
        public static List<RaycastHit> StubSweep(Vector3 a, Vector3 b, float r, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction qti, bool skipStartOverlap)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1E-12f) return hits;
            dir = dir.normalized; if (float.IsInfinity(maxDistance) || maxDistance > 1E6f) maxDistance = 1E6f;
            foreach (var c in StubColliders(mask, qti))
            {
                // cheap bounding reject
                var mid = (a + b) * 0.5f; float reach = (b - a).magnitude * 0.5f + r + c.StubRadius();
                var cc = c.StubCenter(); float along = Mathf.Clamp(Vector3.Dot(cc - mid, dir), 0f, maxDistance);
                if ((mid + dir * along - cc).magnitude > reach + 1E-3f) continue;
                float d0 = SegmentToCollider(c, a, b, out _) - r;
                if (d0 <= 0f) { if (!skipStartOverlap) hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, m_Collider = c }); continue; }
                float t = 0f; bool hit = false; Vector3 at = a;
                for (int i = 0; i < 512 && t <= maxDistance; i++)
                {
                    var off = dir * t; float d = SegmentToCollider(c, a + off, b + off, out at) - r;
                    if (d < Eps) { hit = true; break; }
                    t += Mathf.Max(d, Eps * 0.5f);
                }
                if (!hit || t > maxDistance) continue;
                var n = StubNormal(c, at);
                var p = r > 0f ? at - n * (r + c.StubDistance(at) - r) : at - n * c.StubDistance(at);
                hits.Add(new RaycastHit { point = p, normal = n, distance = t, m_Collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }
        // Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => First(StubSweep(origin, origin, 0f, direction, maxDistance, layerMask, qti, true), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, qti);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, qti);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, qti);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => StubSweep(origin, origin, 0f, direction, maxDistance, layerMask, qti, true).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, qti);
        // Linecast
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, qti);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, qti);
        // Sphere / capsule casts
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => First(StubSweep(origin, origin, radius, direction, maxDistance, layerMask, qti, true), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, qti);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => StubSweep(origin, origin, radius, direction, maxDistance, layerMask, qti, false).ToArray();
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => First(StubSweep(point1, point2, radius, direction, maxDistance, layerMask, qti, true), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, qti);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => StubSweep(point1, point2, radius, direction, maxDistance, layerMask, qti, false).ToArray();
        // Overlaps
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => StubColliders(layerMask, qti).Where(c => SegmentToCollider(c, point0, point1, out _) <= radius).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(position, position, radius, layerMask, qti);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) { var all = OverlapSphere(position, radius, layerMask, qti); int n = Mathf.Min(all.Length, results.Length); Array.Copy(all, results, n); return n; }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(start, end, radius, layerMask, qti).Length > 0;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction qti = QueryTriggerInteraction.UseGlobal) => CheckCapsule(position, position, radius, layerMask, qti);
        public static void SyncTransforms() { }
        /// <summary>
        /// IgnoreCollision has an empty body in this stub, while in Unity it stops collisions
        /// between the two colliders.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        // Called by the frame loop each fixed step: moves non-kinematic bodies by their velocity; with StubGravity they fall and land on colliders below.
        public static void StubSimulate(float dt)
        {
            if (!StubIntegrate) return;
            foreach (var rb in StubEngine.FindAll<Rigidbody>(false).ToList())
            {
                if (rb.isKinematic || rb.stubSleeping) continue;
                var v = rb.linearVelocity;
                if (StubGravity && rb.useGravity) v += gravity * dt;
                if (rb.linearDamping > 0f) v *= Mathf.Max(0f, 1f - rb.linearDamping * dt);
                var c = rb.constraints;
                if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                var p = rb.position; var next = p + v * dt;
                // Apart from this landing check, bodies here pass through each other, whereas
                // Unity resolves contacts between all colliding bodies.
                if (StubGravity && rb.useGravity && v.y < 0f)
                {
                    var own = rb.GetComponentsInChildren<Collider>();
                    foreach (var h in StubSweep(p + Vector3.up * 0.05f, p + Vector3.up * 0.05f, 0f, Vector3.down, 0.05f - v.y * dt, AllLayers, QueryTriggerInteraction.Ignore, true))
                        if (!own.Contains(h.collider)) { next.y = Mathf.Max(next.y, h.point.y); v.y = 0f; break; }
                }
                rb.linearVelocity = v;
                if (next != p) rb.position = next;
                // Rotation here stops only when all three FreezeRotation flags are set, and
                // angularDamping and maxAngularVelocity are not applied; Unity honours each axis
                // flag on its own, damps angular velocity and clamps it to maxAngularVelocity.
                if (rb.angularVelocity.sqrMagnitude > 0f && (c & RigidbodyConstraints.FreezeRotation) != RigidbodyConstraints.FreezeRotation && !rb.freezeRotation)
                    rb.rotation = Quaternion.AngleAxis(rb.angularVelocity.magnitude * Mathf.Rad2Deg * dt, rb.angularVelocity.normalized) * rb.rotation;
            }
        }
    }
}
