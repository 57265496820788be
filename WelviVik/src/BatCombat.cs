/*
 * Runs the bat's two rider attacks and the short-lived scene objects they create. An echo spends
 * stamina, spawns an expanding ring and hands the nearest hostile characters within 30 m, up to
 * eight, to a marks object. That object draws distance labels and, through a command buffer on the
 * main camera, tinted silhouettes once the ring has reached each target. A spit spends stamina and
 * launches a venom projectile that sphere-casts forward each physics step; on impact it asks the
 * combat object to consume a mark on the struck character, and a marked hit widens the splash and
 * its effect. The combat object holds both cooldown deadlines and the latest marks, which each new
 * echo replaces.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds cooldown deadlines and the latest echo marks; it passes itself to every venom shot it
/// fires so that impacts can look up marks.
/// </summary>
internal sealed class BatCombat
{
    /// <summary>
    /// Obstacle layer mask, handed to each shot for its sphere casts and for the line-of-sight test
    /// on splash victims.
    /// </summary>
    private readonly int terrain;
    /// <summary>
    /// Time.time values before which an echo or spit is refused; both start at zero so the first
    /// use is not blocked.
    /// </summary>
    private float nextEcho, nextSpit;
    /// <summary>
    /// Replaced by each echo, so marks from an earlier echo stop counting once a new one is cast;
    /// after Unity destroys the object, its overloaded null comparison makes this read as null.
    /// </summary>
    private BatEchoMarks activeMarks;

    internal BatCombat(int obstacleMask) => terrain = obstacleMask;

    /// <summary>
    /// True only if the current marks still list this character and remove it, so each mark boosts
    /// at most one hit.
    /// </summary>
    internal bool ConsumeMark(Character direct)
        => activeMarks != null && activeMarks.Consume(direct);

    /// <summary>
    /// Shared filter for echo targets, spit collisions and splash damage: excludes players, the
    /// dead and tamed creatures, then defers to the game's faction check.
    /// </summary>
    internal static bool Hostile(Player rider, Character c)
        => rider != null && c != null && c is not Player && !c.IsDead()
           && !c.IsTamed() && BaseAI.IsEnemy(rider, c);

    internal void TryEcho(RavenModel model, Player rider)
    {
        // The cooldown must have passed and 10 stamina must be available; a refused call costs
        // nothing and does not restart the cooldown.
        if (Time.time < nextEcho || !rider.HaveStamina(10f)) return;
        // Example: an echo at t=12 blocks further echoes until t=17.
        nextEcho = Time.time + 5f;
        rider.UseStamina(10f);

        List<Character> targets = new();
        Vector3 origin = model.Mouth;
        model.BatAttackPose(true);
        BatSonarWave.Create(origin);
        // Gathers characters within 30 m of the mouth, the same radius as the default wave created
        // just above.
        Character.GetCharactersInRange(origin, 30f, targets);
        targets.RemoveAll(c => !Hostile(rider, c));
        // Sorts by squared distance, which orders the same as true distance without square roots,
        // so the cut below keeps the nearest.
        targets.Sort((a, b) => (a.GetCenterPoint() - origin).sqrMagnitude
            .CompareTo((b.GetCenterPoint() - origin).sqrMagnitude));
        // Example: 11 hostiles leave 8, removing the three farthest at indices 8 to 10.
        if (targets.Count > 8) targets.RemoveRange(8, targets.Count - 8);
        // Falls back through three sound prefabs and takes the first that resolves.
        NativeMountAudio.Play(
            NativeMountAudio.FromPrefab("sfx_bat_alerted")
            ?? NativeMountAudio.FromPrefab("sfx_bat_attack")
            ?? NativeMountAudio.FromPrefab("sfx_wishbone_ping_closer"),
            origin, "Echo Call", 4f, 44f, 0.72f);
        rider.Message(MessageHud.MessageType.TopLeft,
            targets.Count == 0 ? "Echo Call found no enemies."
            : "Echo Call  •  " + targets.Count);

        // AddComponent runs BatEchoMarks.Awake at once, stamping the start time and adding the
        // silhouette projection before Targets and Origin are set below; both components read them
        // only in later frames.
        BatEchoMarks marks = new GameObject("Echo Call marks").AddComponent<BatEchoMarks>();
        activeMarks = marks;
        marks.Targets = targets;
        marks.Origin = origin;
        // The lifetime matches the 5 s window that Consume checks.
        Object.Destroy(marks.gameObject, 5f);
    }

    internal void TrySpit(RavenModel model, Player rider, Vector3 dir)
    {
        // Refuses during the 1.25 s cooldown, below 12 stamina, or when the direction is near zero
        // and has no meaningful heading to normalize.
        if (Time.time < nextSpit || !rider.HaveStamina(12f) || dir.sqrMagnitude < .001f) return;
        nextSpit = Time.time + 1.25f;
        rider.UseStamina(12f);
        model.BatAttackPose(false);
        // The shot lives on its own GameObject and destroys itself on impact, after 40 m of
        // travel, or when the rider is gone.
        BatVenomShot shot = new GameObject("Venom Spit").AddComponent<BatVenomShot>();
        shot.Begin(rider, model.Mouth, dir.normalized, terrain, this);
        NativeMountAudio.Play(
            NativeMountAudio.FromPrefab("sfx_blob_attack")
            ?? NativeMountAudio.WeaponCast("BombOoze"),
            model.Mouth, "Venom Spit cast", 3f, 32f, .55f);
    }
}

/// <summary>
/// Record of one echo's marked characters: draws a distance label over each as the wave reaches it,
/// and lets one venom hit per character consume its mark.
/// </summary>
internal sealed class BatEchoMarks : MonoBehaviour
{
    /// <summary>
    /// A nearest-first list from TryEcho; consuming a mark removes the entry, which also ends its
    /// label and silhouette.
    /// </summary>
    internal List<Character> Targets;
    internal Vector3 Origin;
    private float started;
    private GUIStyle marker;

    /// <summary>
    /// Requires the echo to be under 5 s old; List.Remove returns false for a character that was
    /// never marked or was already consumed.
    /// </summary>
    internal bool Consume(Character direct)
        => direct != null && Time.time - started < 5f && Targets.Remove(direct);

    private void Awake()
    {
        started = Time.time;
        gameObject.AddComponent<BatEchoProjection>();
    }

    /// <summary>
    /// A target counts as revealed once a front spreading from the origin at 62 m/s would have
    /// reached it. Example: a target 31 m away is revealed 0.5 s after the echo.
    /// </summary>
    internal bool Revealed(Character c)
        => c != null && !c.IsDead()
           && Time.time - started >= Vector3.Distance(Origin, c.GetCenterPoint()) / 62f;

    private void OnGUI()
    {
        Camera cam = Camera.main;
        // Draws only on the repaint event, because OnGUI also runs for layout and input events.
        if (Targets == null || cam == null || Event.current.type != EventType.Repaint) return;
        // Built lazily because GUI.skin can only be read inside OnGUI.
        if (marker == null)
            marker = new GUIStyle(GUI.skin.label) { fontSize = 15 };
        Color oldGui = GUI.color;
        GUI.color = new Color(.65f, 1f, .84f, .92f);
        foreach (Character c in Targets)
        {
            // Unity's overloaded bool check skips characters whose objects have been destroyed
            // since the echo.
            if (!c || c.IsDead()) continue;
            Vector3 p = cam.WorldToScreenPoint(c.GetTopPoint() + Vector3.up * .15f);
            // A non-positive z means the point is behind the camera, where the projected x and y
            // would be mirrored.
            if (p.z <= 0f || !Revealed(c)) continue;
            // Screen y grows upward while GUI y grows downward, so p.y is flipped against
            // Screen.height; the box sits slightly left of and above the point.
            Rect r = new(p.x - 15f, Screen.height - p.y - 18f, 54f, 24f);
            // Distance is measured from the camera rather than the echo origin, so the label
            // follows the rider's movement.
            string text = Mathf.RoundToInt(Vector3.Distance(cam.transform.position,
                c.GetCenterPoint())) + " m";
            // The black copy is drawn first and the tinted copy 2 px higher, giving a drop shadow.
            GUI.color = Color.black;
            GUI.Label(r, text, marker);
            r.y -= 2f;
            GUI.color = new Color(.55f, 1f, .87f);
            GUI.Label(r, text, marker);
        }
        // Restores the GUI colour so other OnGUI code is unaffected.
        GUI.color = oldGui;
    }
}

/// <summary>
/// A projectile stepped by hand, with no rigidbody or collider: each physics step it sphere-casts
/// ahead along a fixed straight heading.
/// </summary>
internal sealed class BatVenomShot : MonoBehaviour
{
    private Player rider;
    private Vector3 direction;
    private BatCombat combat;
    private int terrain;
    /// <summary>
    /// Metres of travel left; the shot is destroyed when this reaches zero.
    /// </summary>
    private float remaining = 40f;

    internal void Begin(Player owner, Vector3 origin, Vector3 heading, int obstacleMask,
        BatCombat source)
    {
        rider = owner;
        direction = heading;
        combat = source;
        terrain = obstacleMask;
        // Faces the heading so the child effects and the glob's stretched z axis point along the
        // flight path.
        transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
        AddVenomGlob();

        // Use the poison arrow projectile's particle bodies, without its
        // collider or network view.
        GameObject arrow = ZNetScene.instance.GetPrefab("ArrowPoison");
        ItemDrop drop = arrow != null ? arrow.GetComponent<ItemDrop>() : null;
        GameObject projectile = drop != null
            ? drop.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        if (projectile != null)
            foreach (ParticleSystem particles in projectile
                         .GetComponentsInChildren<ParticleSystem>(true))
            {
                // Skips systems that have children, because copying them would duplicate those
                // children a second time, and any system carrying a ZNetView.
                if (particles.transform.childCount != 0
                    || particles.GetComponent<ZNetView>() != null) continue;
                // Parented to the shot so the particles travel and die with it.
                ParticleSystem burst = Object.Instantiate(particles, transform.position,
                    transform.rotation, transform);
                burst.transform.localScale *= 1.6f;
                burst.gameObject.SetActive(true);
                burst.Play();
            }
    }

    private void AddVenomGlob()
    {
        // Reuse the ooze bomb's authored mesh and materials only, not its components.
        GameObject prefab = ZNetScene.instance.GetPrefab("BombOoze");
        if (prefab == null) return;
        // Takes the mesh from the prefab's "attach" child when present, otherwise from anywhere in
        // the prefab, inactive objects included.
        Transform attach = prefab.transform.Find("attach");
        MeshFilter source = (attach != null ? attach.gameObject : prefab)
            .GetComponentInChildren<MeshFilter>(true);
        if (source == null || source.sharedMesh == null) return;
        MeshRenderer renderer = source.GetComponent<MeshRenderer>();
        if (renderer == null) return;

        GameObject core = new("Ooze projectile core");
        core.transform.SetParent(transform, false);
        core.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        core.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        // Divides by the bounding-box diagonal so the glob's size does not depend on the source
        // mesh's scale; the floor avoids dividing by zero. Example: a diagonal of 2 gives a scale
        // of (0.23, 0.23, 0.41).
        float diagonal = Mathf.Max(.001f, source.sharedMesh.bounds.size.magnitude);
        core.transform.localScale = new Vector3(.46f, .46f, .82f) / diagonal;
        // Offsets by the scaled bounds centre so the mesh sits centred on the shot's position.
        core.transform.localPosition = -Vector3.Scale(source.sharedMesh.bounds.center,
            core.transform.localScale);
    }

    private void FixedUpdate()
    {
        // Without its rider there is no one to decide hostility or to be credited with the damage,
        // so the shot ends.
        if (rider == null)
        {
            Destroy(gameObject);
            return;
        }
        // Moves at 31 m/s, clamped so the last step ends exactly at the range limit. Example: with
        // a 0.02 s step each cast covers 0.62 m, so 40 m takes 65 steps.
        float step = Mathf.Min(remaining, 31f * Time.fixedDeltaTime);
        Vector3 origin = transform.position;
        // A venom glob is a solid projectile, not a piercing arrow: cast terrain
        // and characters together and stop on whichever layer is struck first.
        RaycastHit[] hits = Physics.SphereCastAll(origin, .2f, direction, step,
            terrain | LayerMask.GetMask("character", "character_net", "character_noenv"),
            QueryTriggerInteraction.Ignore);
        // SphereCastAll returns hits in no guaranteed order, so they are sorted nearest first.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            Character c = hit.collider.GetComponentInParent<Character>();
            // Anything that is not a character counts as a wall; non-hostile characters, including
            // the rider, are flown through.
            if (c == null || BatCombat.Hostile(rider, c))
            {
                // The impact point lies on the cast's centre line at the hit distance, not on the
                // struck surface.
                Impact(origin + direction * hit.distance, c);
                return;
            }
        }
        transform.position = origin + direction * step;
        remaining -= step;
        if (remaining <= 0f) Destroy(gameObject);
    }

    private void Impact(Vector3 point, Character direct)
    {
        List<Character> victims = new();
        // Only the first venom hit on a marked character gets the larger splash; a terrain hit
        // passes null and never matches a mark.
        bool marked = combat.ConsumeMark(direct);
        if (marked) BatSonarWave.Create(point, 4f, .28f);
        // A marked hit splashes 4 m instead of 2.5 m.
        Character.GetCharactersInRange(point, marked ? 4f : 2.5f, victims);
        // Adds the struck character in case the range query did not return it.
        if (direct != null && !victims.Contains(direct)) victims.Add(direct);
        foreach (Character c in victims)
        {
            if (!BatCombat.Hostile(rider, c)) continue;
            // Splash victims behind terrain are skipped, but the direct target is not; the ray
            // starts 5 cm back along the flight path so it does not begin inside the surface just
            // struck.
            if (c != direct && Physics.Linecast(point - direction * .05f,
                    c.GetCenterPoint(), terrain, QueryTriggerInteraction.Ignore))
                continue;
            // Every victim takes the same 12 pierce and 30 poison, and the hit remains dodgeable
            // and blockable.
            HitData hit = new()
            {
                m_point = c.GetCenterPoint(),
                m_dir = direction,
                m_dodgeable = true,
                m_blockable = true,
                m_damage = { m_pierce = 12f, m_poison = 30f }
            };
            hit.SetAttacker(rider);
            c.Damage(hit);
        }

        // Spawn the splash effect only when it carries no Aoe of its own.
        GameObject effect = ZNetScene.instance.GetPrefab("vfx_blob_hit")
            ?? ZNetScene.instance.GetPrefab("vfx_blob_attack");
        if (effect != null && effect.GetComponentInChildren<Aoe>(true) == null)
        {
            GameObject burst = Object.Instantiate(effect, point, Quaternion.identity);
            // A marked splash is drawn larger, in step with its wider damage radius.
            burst.transform.localScale *= marked ? 1.85f : 1.25f;
            NativeMountAudio.Play(NativeMountAudio.FromPrefab("sfx_blob_hit"), point,
                "Venom splash", 2.5f, 25f, .42f);
        }
        // The shot is destroyed whether or not the effect spawned. Destroy waits for the frame's
        // end, so the shot is also disabled: a later physics step in this frame must not strike again.
        enabled = false;
        Destroy(gameObject);
    }
}

/// <summary>
/// A self-destroying expanding ring drawn with a LineRenderer, used for the 30 m echo pulse and for
/// the 4 m burst on marked hits.
/// </summary>
internal sealed class BatSonarWave : MonoBehaviour
{
    private const int Segments = 96;
    /// <summary>
    /// Shared by all waves and created by the first one.
    /// </summary>
    private static Material echoMaterial;
    private LineRenderer wave;
    /// <summary>
    /// Awake's first Update runs with these defaults before Create overwrites them; this has no
    /// effect because at zero elapsed time the radius is 0.45 whatever maxRadius is.
    /// </summary>
    private float started, maxRadius = 30f, duration = .49f;

    internal static void Create(Vector3 origin, float radius = 30f, float seconds = .49f)
    {
        GameObject go = new("Echo Call wave");
        go.transform.position = origin;
        BatSonarWave w = go.AddComponent<BatSonarWave>();
        w.maxRadius = radius;
        w.duration = seconds;
    }

    private void Awake()
    {
        started = Time.time;
        wave = gameObject.AddComponent<LineRenderer>();
        if (echoMaterial == null)
            echoMaterial = new Material(Shader.Find("Sprites/Default"));
        wave.sharedMaterial = echoMaterial;
        // Points are in local space, so scaling the transform scales the unit ring to the current
        // radius.
        wave.useWorldSpace = false;
        wave.loop = true;
        wave.positionCount = Segments;
        // A flat ring with a slight vertical ripple.
        for (int i = 0; i < Segments; i++)
        {
            // Example: 96 segments place the points 3.75 degrees apart, and the 3t ripple gives
            // three crests around the ring.
            float t = Mathf.PI * 2f * i / Segments;
            wave.SetPosition(i, new Vector3(Mathf.Cos(t), .026f * Mathf.Sin(3f * t),
                Mathf.Sin(t)));
        }
        // Sets scale, colour and width at once so the first rendered frame does not show the unit
        // ring at default width.
        Update();
    }

    private void Update()
    {
        float a = (Time.time - started) / duration;
        if (a >= 1f) { Destroy(gameObject); return; }
        // The radius grows linearly from 0.45 m, while alpha fades as 1 - a², slowly at first and
        // then fast. Example: at a=0.5 the 30 m wave has a radius of 15.2 m and an alpha of 0.585.
        float radius = Mathf.Lerp(.45f, maxRadius, a);
        transform.localScale = Vector3.one * radius;
        Color c = new Color(.36f, .94f, .88f, .78f * (1f - a * a));
        wave.startColor = wave.endColor = c;
        wave.startWidth = wave.endWidth = Mathf.Lerp(.08f, .19f, a);
    }
}

// Draws the revealed targets' renderers as tinted silhouettes through a
// command buffer on the main camera.
internal sealed class BatEchoProjection : MonoBehaviour
{
    /// <summary>
    /// BatEchoMarks adds this component from its Awake, so the marks read here are on the same
    /// object.
    /// </summary>
    private BatEchoMarks marks;
    /// <summary>
    /// The camera that currently holds the command buffer, tracked so the buffer can move when
    /// Camera.main changes.
    /// </summary>
    private Camera view;
    private UnityEngine.Rendering.CommandBuffer pass;
    private Material tint;
    /// <summary>
    /// Drawable renderers cached per character on its first reveal, so the hierarchy is searched
    /// only once.
    /// </summary>
    private readonly Dictionary<Character, Renderer[]> geometry = new();
    /// <summary>
    /// The built-in sphere, stretched and drawn for a character that has no drawable renderer.
    /// </summary>
    private Mesh fallback;

    private void Awake()
    {
        marks = GetComponent<BatEchoMarks>();
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        // Without the shader nothing else is set up and Draw is never subscribed.
        if (!shader) return;
        tint = new Material(shader)
        {
            name = "Echo Call spectral overlay",
            hideFlags = HideFlags.HideAndDontSave
        };
        // Alpha-blended, back faces culled, drawn regardless of depth.
        tint.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        tint.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        tint.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        tint.SetInt("_ZWrite", 0);
        tint.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        fallback = Resources.GetBuiltinResource<Mesh>("Sphere.fbx");
        pass = new UnityEngine.Rendering.CommandBuffer { name = "Echo Call creature silhouettes" };
        // Camera.onPreCull fires for every camera each frame; Draw filters out all but the main
        // camera.
        Camera.onPreCull += Draw;
    }

    private void Draw(Camera camera)
    {
        if (camera != Camera.main) return;
        // Moves the buffer when the main camera changes, so at most one camera holds it.
        if (view != camera)
        {
            if (view) view.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterForwardAlpha, pass);
            view = camera;
            view.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterForwardAlpha, pass);
        }
        // Rebuilt every frame, because reveal state, enabled renderers and the pulsing colour all
        // change.
        pass.Clear();
        if (marks.Targets == null) return;
        // Alpha pulses between 0.28 and 0.40 at about one cycle per second (6 rad/s).
        tint.SetColor("_Color", new Color(.18f, .95f, .82f,
            .34f + .06f * Mathf.Sin(Time.time * 6f)));
        foreach (Character c in marks.Targets)
        {
            if (!marks.Revealed(c)) continue;
            if (!geometry.TryGetValue(c, out Renderer[] parts))
            {
                List<Renderer> list = new();
                HashSet<Renderer> lowerLodOnly = new();
                foreach (LODGroup group in c.GetComponentsInChildren<LODGroup>())
                {
                    LOD[] lods = group.GetLODs();
                    // Collects renderers used by LOD levels 1 and up, then removes any that LOD 0
                    // also uses, leaving those unique to lower levels.
                    for (int d = 1; d < lods.Length; d++)
                        foreach (Renderer r in lods[d].renderers) lowerLodOnly.Add(r);
                    if (lods.Length > 0)
                        foreach (Renderer r in lods[0].renderers) lowerLodOnly.Remove(r);
                }
                // Keep every mesh renderer except those used only by lower LOD levels.
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
                    if ((r is MeshRenderer || r is SkinnedMeshRenderer) && !lowerLodOnly.Contains(r))
                        list.Add(r);
                // Cached for the life of this marks object; renderers the character gains later
                // are not included.
                geometry.Add(c, parts = list.ToArray());
            }
            bool drawn = false;
            foreach (Renderer r in parts)
            {
                // Skips destroyed, disabled or inactive renderers so hidden parts produce no
                // silhouette.
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                MeshFilter filter = skin ? null : r.GetComponent<MeshFilter>();
                Mesh mesh = skin ? skin.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh) continue;
                // One draw per submesh, so meshes with several materials are covered fully.
                for (int s = 0; s < mesh.subMeshCount; s++)
                    pass.DrawRenderer(r, tint, s, 0);
                drawn = true;
            }
            if (!drawn && fallback)
            {
                // Sized from twice the centre-to-top distance, with a 0.4 floor. Example: a centre
                // 1 m below the top gives a scale of 2, an ellipsoid 0.92 wide, 2 tall and 1.12
                // deep.
                float scale = Mathf.Max(.4f, 2f * (c.GetTopPoint() - c.GetCenterPoint()).magnitude);
                Matrix4x4 silhouette = Matrix4x4.TRS(c.GetCenterPoint(),
                    c.transform.rotation,
                    new Vector3(.46f * scale, 1.0f * scale, .56f * scale));
                pass.DrawMesh(fallback, silhouette, tint, 0, 0);
            }
        }
    }

    private void OnDestroy()
    {
        // Runs when the marks object is destroyed after 5 s, removing the handler from the static
        // event and the buffer from the camera.
        Camera.onPreCull -= Draw;
        if (view && pass != null)
            view.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterForwardAlpha, pass);
        pass?.Release();
        if (tint) Destroy(tint);
    }
}
