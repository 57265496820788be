// Stand-in for the Unity particle system (ParticleSystem, its modules, ParticleSystemRenderer): settings as plain data plus a tiny particle list (emit, age, move), not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemRingBufferMode { Disabled = 0, PauseUntilReplaced = 1, LoopUntilReplaced = 2 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode; public float velocityScale, lengthScale = 2f, cameraVelocityScale, maxParticleSize = 0.5f, minParticleSize, normalDirection = 1f, sortingFudge;
        public ParticleSystemRenderSpace alignment; public ParticleSystemSortMode sortMode; public Material trailMaterial; public Mesh mesh; public Vector3 pivot; public bool allowRoll = true;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))] // as in Unity, a particle system comes with its renderer
    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position, velocity, rotation3D, startSize3D; public float startLifetime, remainingLifetime, rotation; public Color32 startColor; public uint randomSeed;
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
        }
        public struct EmitParams
        {
            public bool stubPos, stubVel, stubSize, stubLife, stubColor, stubRot;
            Vector3 pos, vel; float size, life, rot; Color32 col;
            public Vector3 position { get => pos; set { pos = value; stubPos = true; } }
            public Vector3 velocity { get => vel; set { vel = value; stubVel = true; } }
            public float startSize { get => size; set { size = value; stubSize = true; } }
            public float startLifetime { get => life; set { life = value; stubLife = true; } }
            public Color32 startColor { get => col; set { col = value; stubColor = true; } }
            public float rotation { get => rot; set { rot = value; stubRot = true; } }
            public bool applyShapeToPosition;
        }
        public struct Burst
        {
            public float time, repeatInterval, probability; public MinMaxCurve count; public int cycleCount;
            public Burst(float time, short count) : this(time, (float)count) { }
            public Burst(float time, float count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float time, short minCount, short maxCount) { this.time = time; count = new MinMaxCurve(minCount, maxCount); cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public short minCount => (short)count.constantMin; public short maxCount => (short)count.constantMax;
        }
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curveMin = curveMax = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curveMin = curveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; curveMin = null; constantMin = constantMax = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; constantMin = constantMax = 0f; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => Evaluate(time, 0.5f);
            public float Evaluate(float time, float lerp) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerp),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerp) * curveMultiplier,
            };
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode; public Color colorMin, colorMax; public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradientMin = gradientMax = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; gradientMin = null; colorMin = colorMax = Color.white; }
            public MinMaxGradient(Gradient min, Gradient max) { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; colorMin = colorMax = Color.white; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
            public Color Evaluate(float time) => Evaluate(time, 0.5f);
            public Color Evaluate(float time, float lerp) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerp),
                ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
                ParticleSystemGradientMode.TwoGradients => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerp),
                _ => gradientMax?.Evaluate(lerp) ?? Color.white,
            };
        }

        // Modules are reference holders here: a copy taken from the system writes through, as in the engine.
        public class MainModule
        {
            public float duration = 5f, gravityModifierMultiplier = 1f, simulationSpeed = 1f, startDelayMultiplier = 1f, flipRotation;
            public bool loop = true, playOnAwake = true, prewarm, startSize3D, startRotation3D, useUnscaledTime;
            public int maxParticles = 1000; public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode; public ParticleSystemEmitterVelocityMode emitterVelocityMode; public ParticleSystemStopBehavior stopAction; public Transform customSimulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startRotation = 0f, startRotationX, startRotationY, startRotationZ, gravityModifier = 0f, startDelay = 0f;
            public MinMaxGradient startColor = Color.white;
            public float startLifetimeMultiplier { get => Mul(startLifetime); set => startLifetime = SetMul(startLifetime, value); }
            public float startSpeedMultiplier { get => Mul(startSpeed); set => startSpeed = SetMul(startSpeed, value); }
            public float startSizeMultiplier { get => Mul(startSize); set => startSize = SetMul(startSize, value); }
            public float startRotationMultiplier { get => Mul(startRotation); set => startRotation = SetMul(startRotation, value); }
            static float Mul(MinMaxCurve c) => c.mode == ParticleSystemCurveMode.Constant ? c.constantMax : c.mode == ParticleSystemCurveMode.TwoConstants ? c.constantMax : c.curveMultiplier;
            static MinMaxCurve SetMul(MinMaxCurve c, float v)
            {
                if (c.mode == ParticleSystemCurveMode.Constant) c.constantMin = c.constantMax = v;
                else if (c.mode == ParticleSystemCurveMode.TwoConstants) { float r = c.constantMax == 0f ? 0f : c.constantMin / c.constantMax; c.constantMax = v; c.constantMin = v * r; }
                else c.curveMultiplier = v;
                return c;
            }
        }
        public class EmissionModule
        {
            public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; public Burst[] stubBursts = new Burst[0];
            public float rateOverTimeMultiplier { get => rateOverTime.mode == ParticleSystemCurveMode.Curve ? rateOverTime.curveMultiplier : rateOverTime.constantMax; set { if (rateOverTime.mode == ParticleSystemCurveMode.Curve) rateOverTime.curveMultiplier = value; else rateOverTime = value; } }
            /// <summary>
            /// This setter swaps any curve for a single constant, unlike Unity, where the
            /// multiplier setter of a curve-mode property only scales the curve and keeps it.
            /// </summary>
            public float rateOverDistanceMultiplier { get => rateOverDistance.constantMax; set => rateOverDistance = value; }
            public int burstCount { get => stubBursts.Length; set => Array.Resize(ref stubBursts, value); }
            public void SetBursts(Burst[] bursts) => stubBursts = (Burst[])bursts.Clone();
            public void SetBursts(Burst[] bursts, int size) => stubBursts = bursts.Take(size).ToArray();
            public int GetBursts(Burst[] bursts) { Array.Copy(stubBursts, bursts, Math.Min(bursts.Length, stubBursts.Length)); return stubBursts.Length; }
            public void SetBurst(int index, Burst b) => stubBursts[index] = b; public Burst GetBurst(int index) => stubBursts[index];
        }
        public class ShapeModule
        {
            public bool enabled = true, alignToDirection; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f, length = 5f, randomDirectionAmount, sphericalDirectionAmount, randomPositionAmount, donutRadius = 0.2f;
            public Vector3 position, rotation, scale = Vector3.one, boxThickness; public Mesh mesh; public MeshRenderer meshRenderer; public SkinnedMeshRenderer skinnedMeshRenderer; public Sprite sprite;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public class SizeOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve size = 1f, x = 1f, y = 1f, z = 1f; public float sizeMultiplier { get => size.curveMultiplier; set => size.curveMultiplier = value; } }
        public class VelocityOverLifetimeModule
        {
            public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x = 0f, y = 0f, z = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f, speedModifier = 1f;
            /// <summary>
            /// Each of these multiplier setters replaces the whole MinMaxCurve with a constant, so
            /// any Curve, TwoCurves or TwoConstants setting is lost; in Unity, setting the
            /// multiplier of a curve-mode value only changes its curve multiplier.
            /// </summary>
            public float xMultiplier { get => x.constantMax; set => x = value; } public float yMultiplier { get => y.constantMax; set => y = value; } public float zMultiplier { get => z.constantMax; set => z = value; }
            public float radialMultiplier { get => radial.constantMax; set => radial = value; } public float orbitalYMultiplier { get => orbitalY.constantMax; set => orbitalY = value; }
        }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit = 1f; public float dampen, drag; }
        public class RotationOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve z = 0f, x = 0f, y = 0f; public float zMultiplier { get => z.constantMax; set => z = value; } }
        public class ForceOverLifetimeModule { public bool enabled, randomized; public MinMaxCurve x = 0f, y = 0f, z = 0f; public ParticleSystemSimulationSpace space; }
        /// <summary>
        /// As with the velocity multipliers, setting strengthMultiplier replaces a curve strength
        /// with a constant, which Unity does not do.
        /// </summary>
        public class NoiseModule { public bool enabled, separateAxes, damping = true; public MinMaxCurve strength = 1f, scrollSpeed = 0f; public float frequency = 0.5f; public int octaveCount = 1; public float strengthMultiplier { get => strength.constantMax; set => strength = value; } }
        public class TrailModule { public bool enabled, worldSpace, dieWithParticles = true, inheritParticleColor = true, sizeAffectsWidth = true; public float ratio = 1f, minVertexDistance = 0.2f; public MinMaxCurve lifetime = 1f, widthOverTrail = 1f; public MinMaxGradient colorOverLifetime = Color.white, colorOverTrail = Color.white; }
        public class TextureSheetAnimationModule
        {
            public bool enabled; public ParticleSystemAnimationMode mode; public ParticleSystemAnimationType animation; public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public MinMaxCurve frameOverTime = 0f, startFrame = 0f;
            public readonly List<Sprite> stubSprites = new List<Sprite>(); public int spriteCount => stubSprites.Count;
            public void AddSprite(Sprite s) => stubSprites.Add(s); public void SetSprite(int i, Sprite s) => stubSprites[i] = s; public Sprite GetSprite(int i) => stubSprites[i]; public void RemoveSprite(int i) => stubSprites.RemoveAt(i);
        }
        public class CollisionModule { public bool enabled, enableDynamicColliders = true, sendCollisionMessages; public ParticleSystemCollisionType type; public ParticleSystemCollisionMode mode; public LayerMask collidesWith = -1; public MinMaxCurve bounce = 1f, dampen = 0f, lifetimeLoss = 0f; public float radiusScale = 1f; }
        public class InheritVelocityModule { public bool enabled; public MinMaxCurve curve = 0f; }
        public class SizeBySpeedModule { public bool enabled; public MinMaxCurve size = 1f; public Vector2 range = new Vector2(0f, 1f); }
        public class ColorBySpeedModule { public bool enabled; public MinMaxGradient color = Color.white; public Vector2 range = new Vector2(0f, 1f); }
        public class LightsModule { public bool enabled; public Light light; public float ratio; public bool useParticleColor = true, sizeAffectsRange = true; public MinMaxCurve range = 1f, intensity = 1f; public int maxLights = 20; }
        public class SubEmittersModule { public bool enabled; }
        public class TriggerModule { public bool enabled; }

        public MainModule main = new MainModule(); public EmissionModule emission = new EmissionModule(); public ShapeModule shape = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule(); public SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule(); public LimitVelocityOverLifetimeModule limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime = new RotationOverLifetimeModule(); public ForceOverLifetimeModule forceOverLifetime = new ForceOverLifetimeModule();
        public NoiseModule noise = new NoiseModule(); public TrailModule trails = new TrailModule(); public TextureSheetAnimationModule textureSheetAnimation = new TextureSheetAnimationModule();
        public CollisionModule collision = new CollisionModule(); public InheritVelocityModule inheritVelocity = new InheritVelocityModule(); public SizeBySpeedModule sizeBySpeed = new SizeBySpeedModule();
        public ColorBySpeedModule colorBySpeed = new ColorBySpeedModule(); public LightsModule lights = new LightsModule(); public SubEmittersModule subEmitters = new SubEmittersModule(); public TriggerModule trigger = new TriggerModule();

        // Runtime state: playing/emitting flags, system time, live particles, fractional emission carry.
        public float time; public bool stubPlaying, stubEmitting, stubStartedOnce; public float stubEmitCarry; public int stubBurstIndex; public Vector3 stubLastPos;
        public readonly List<Particle> stubParticles = new List<Particle>(); public bool useAutoRandomSeed = true; public uint randomSeed;
        public int stubEmittedTotal;
        public bool isPlaying => stubPlaying; public bool isEmitting => stubEmitting; public bool isStopped => !stubPlaying && stubParticles.Count == 0; public bool isPaused => false;
        public int particleCount => stubParticles.Count; public float totalTime => time;
        public ParticleSystemRenderer stubRenderer => GetComponent<ParticleSystemRenderer>();

        public override void StubAfterClone(Component copy)
        {
            var p = (ParticleSystem)copy;
            foreach (var f in typeof(ParticleSystem).GetFields().Where(f => f.FieldType.IsClass && f.FieldType.DeclaringType == typeof(ParticleSystem)))
            {
                var src = f.GetValue(this); if (src == null) continue;
                var dst = Activator.CreateInstance(f.FieldType);
                foreach (var mf in f.FieldType.GetFields()) if (!mf.IsInitOnly) mf.SetValue(dst, mf.GetValue(src));
                f.SetValue(p, dst);
            }
            p.stubParticles.Clear(); p.stubPlaying = p.stubEmitting = false; p.time = 0f;
        }
        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var ps in Tree(withChildren)) ps.StubPlay(); }
        public void StubPlay() { if (!stubPlaying) { time = 0f; stubBurstIndex = 0; stubEmitCarry = 0f; } stubPlaying = stubEmitting = true; stubLastPos = transform.position; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { foreach (var ps in Tree(withChildren)) { ps.stubEmitting = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.stubParticles.Clear(); ps.stubPlaying = false; } } }
        /// <summary>
        /// Pause here only stops new emission, while StubAdvance keeps aging and moving the
        /// particles, and isPaused always stays false; Unity's Pause freezes the whole simulation
        /// and makes isPaused true.
        /// </summary>
        public void Pause(bool withChildren = true) { foreach (var ps in Tree(withChildren)) ps.stubEmitting = false; }
        public void Clear(bool withChildren = true) { foreach (var ps in Tree(withChildren)) ps.stubParticles.Clear(); }
        public bool IsAlive(bool withChildren = true) => Tree(withChildren).Any(ps => ps.stubEmitting || ps.stubParticles.Count > 0);
        /// <summary>
        /// The fixedTimeStep argument is ignored, and t is applied as a single step, whereas Unity
        /// with fixedTimeStep true advances in fixed-delta steps; afterwards Unity leaves the
        /// system paused, but here it is only marked as not playing.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { foreach (var ps in Tree(withChildren)) { if (restart) { ps.stubParticles.Clear(); ps.time = 0f; ps.stubPlaying = ps.stubEmitting = true; } ps.StubAdvance(t); ps.stubPlaying = false; } }
        public int GetParticles(Particle[] particles) { int n = Math.Min(particles.Length, stubParticles.Count); stubParticles.CopyTo(0, particles, 0, n); return n; }
        public void SetParticles(Particle[] particles, int size) { stubParticles.Clear(); stubParticles.AddRange(particles.Take(size)); }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        bool World => main.simulationSpace == ParticleSystemSimulationSpace.World;
        Vector3 ShapeDirection(out Vector3 offset)
        {
            var rot = Quaternion.Euler(shape.rotation); offset = shape.position; Vector3 dir = Vector3.forward;
            if (shape.enabled)
            {
                float r = shape.radius * Mathf.Lerp(1f, Random.value, shape.radiusThickness);
                switch (shape.shapeType)
                {
                    case ParticleSystemShapeType.Sphere: case ParticleSystemShapeType.Hemisphere: dir = Random.onUnitSphere; if (shape.shapeType == ParticleSystemShapeType.Hemisphere) dir.z = Mathf.Abs(dir.z); offset += Vector3.Scale(dir * r, shape.scale); break;
                    case ParticleSystemShapeType.Circle: { float a = Random.Range(0f, shape.arc) * Mathf.Deg2Rad; dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f); offset += Vector3.Scale(dir * r, shape.scale); break; }
                    case ParticleSystemShapeType.Box: offset += Vector3.Scale(new Vector3(Random.Range(-.5f, .5f), Random.Range(-.5f, .5f), Random.Range(-.5f, .5f)), shape.scale); break;
                    // Mesh, Donut, edge, rectangle, sprite and renderer shapes all fall to this
                    // cone-like default, and length, alignToDirection and the random or spherical
                    // direction amounts are not used; Unity emits from the shape that is actually
                    // chosen.
                    default: { var c = Random.insideUnitCircle; offset += Vector3.Scale(new Vector3(c.x, c.y, 0f) * r, shape.scale); float t = Mathf.Tan(shape.angle * Mathf.Deg2Rad); dir = new Vector3(c.x * t, c.y * t, 1f).normalized; break; }
                }
                dir = rot * dir; offset = rot * offset;
            }
            return dir;
        }
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
            {
                var dir = ShapeDirection(out var off); float nt = main.duration > 0f ? time / main.duration : 0f;
                var p = new Particle { position = off, velocity = dir * main.startSpeed.Evaluate(nt, Random.value), startLifetime = main.startLifetime.Evaluate(nt, Random.value), startSize = main.startSize.Evaluate(nt, Random.value), startColor = main.startColor.Evaluate(nt, Random.value), rotation = main.startRotation.Evaluate(nt, Random.value) * Mathf.Rad2Deg };
                if (World) { p.position = transform.TransformPoint(p.position); p.velocity = transform.TransformDirection(p.velocity); }
                Add(p);
            }
        }
        public void Emit(EmitParams e, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var dir = ShapeDirection(out var off); float nt = main.duration > 0f ? time / main.duration : 0f;
                var p = new Particle
                {
                    position = e.stubPos ? e.position + (e.applyShapeToPosition ? off : Vector3.zero) : off,
                    velocity = e.stubVel ? e.velocity : dir * main.startSpeed.Evaluate(nt, Random.value),
                    startLifetime = e.stubLife ? e.startLifetime : main.startLifetime.Evaluate(nt, Random.value), startSize = e.stubSize ? e.startSize : main.startSize.Evaluate(nt, Random.value),
                    startColor = e.stubColor ? e.startColor : (Color32)main.startColor.Evaluate(nt, Random.value), rotation = e.stubRot ? e.rotation : main.startRotation.Evaluate(nt, Random.value) * Mathf.Rad2Deg,
                };
                if (World && !e.stubPos) p.position = transform.TransformPoint(p.position);
                Add(p);
            }
        }
        void Add(Particle p) { if (stubParticles.Count >= main.maxParticles) return; p.remainingLifetime = p.startLifetime; stubEmittedTotal++; stubParticles.Add(p); }

        // Called by the frame loop: emits by rate and bursts while emitting, ages and moves particles.
        public void StubAdvance(float dt)
        {
            if (!stubPlaying && main.playOnAwake && !stubStartedOnce && gameObject.activeInHierarchy) { stubStartedOnce = true; StubPlay(); }
            stubStartedOnce = true;
            dt *= main.simulationSpeed;
            // Gravity is the only force applied here, and its modifier is read only at time 0;
            // velocity, limit, force, noise, collision, rotation, colour and size over lifetime
            // are never applied, and startDelay and prewarm are ignored, all of which Unity
            // applies.
            float g = main.gravityModifier.Evaluate(0f) * Physics.gravity.y;
            for (int i = stubParticles.Count - 1; i >= 0; i--)
            {
                var p = stubParticles[i]; p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { stubParticles.RemoveAt(i); continue; }
                p.velocity.y += g * dt; p.position += p.velocity * dt; stubParticles[i] = p;
            }
            if (!stubPlaying) return;
            if (stubEmitting && emission.enabled)
            {
                float before = time, after = time + dt;
                // Each burst fires at most once per loop here, and its cycleCount, repeatInterval
                // and probability go unused, whereas Unity repeats a burst cycleCount times and
                // skips it by probability.
                for (; stubBurstIndex < emission.stubBursts.Length; stubBurstIndex++)
                {
                    var b = emission.stubBursts[stubBurstIndex]; if (b.time > after) break;
                    if (b.time >= before - 1E-6f) Emit(Mathf.RoundToInt(b.count.Evaluate(0f, Random.value)));
                }
                stubEmitCarry += emission.rateOverTime.Evaluate(main.duration > 0f ? time / main.duration : 0f) * dt;
                if (emission.rateOverDistance.constantMax > 0f) stubEmitCarry += emission.rateOverDistance.constantMax * (transform.position - stubLastPos).magnitude;
                int n = Mathf.FloorToInt(stubEmitCarry); stubEmitCarry -= n; if (n > 0) Emit(n);
            }
            stubLastPos = transform.position;
            time += dt;
            if (time >= main.duration)
            {
                if (main.loop) { time -= main.duration; stubBurstIndex = 0; }
                else { time = main.duration; stubEmitting = false; if (stubParticles.Count == 0) stubPlaying = false; }
            }
            if (!stubEmitting && stubParticles.Count == 0) stubPlaying = false;
        }
    }
}
