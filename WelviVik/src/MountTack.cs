/*
 * Builds a mount's visible tack, tracks its condition and decides when it swims. MountTack loads a
 * saddle mesh and texture from an embedded binary resource, then draws a headstall loop, two brass
 * cheek rings and two reins as line renderers. The reins stay hidden until UpdateRein bends each
 * one from its cheek anchor to a world-space grip. MountVitals loads health, stamina and a saddle
 * flag from the player's custom data, regenerates and spends them, and stores a wall-clock ready
 * time when health reaches zero. MountWaterMode is a stateless set of rules for swimming,
 * summoning and exit probes, and ReleaseMaterials destroys the assets the constructor creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

sealed class MountTack
{
    /// <summary>
    /// Holds the saddle renderer and every strap made by Strap, so that SetHidden can switch them
    /// all together.
    /// </summary>
    readonly List<Renderer> renderers = new List<Renderer>();
    readonly Material leather, brass;
    readonly Transform head;
    readonly LineRenderer[] reins = new LineRenderer[2];
    /// <summary>
    /// Cheek anchors are in the head's local space, with side 0 on negative x and side 1 on
    /// positive x; the same index selects a rein.
    /// </summary>
    readonly Vector3[] cheek = new Vector3[2];
    /// <summary>
    /// How far the middle of each rein bows sideways away from the neck.
    /// </summary>
    readonly float neckClearance;
    readonly GameObject saddle;
    readonly Mesh saddleMesh;
    readonly Texture2D saddleTexture;
    readonly Material saddleMaterial;
    /// <summary>
    /// Read as stored in the pattern file. The saddle is parented to back with an identity local
    /// transform, so this point is also in back's local space.
    /// </summary>
    internal Vector3 SeatSurface { get; private set; }

    internal MountTack(Transform back, Transform head, bool serpent, bool gryphon, bool bat)
    {
        this.head = head;
        // The serpent gets 0.45 and the gryphon 0.24; the bat and any other mount get 0.22.
        neckClearance = serpent ? 0.45f : gryphon ? 0.24f : 0.22f;
        // The Lox saddle's shader is used only when Shader.Find cannot locate Standard.
        MeshRenderer loxSaddle = ObjectDB.instance.GetItemPrefab("SaddleLox")
            .GetComponentInChildren<MeshFilter>(true).GetComponent<MeshRenderer>();
        Shader shader = Shader.Find("Standard") ?? loxSaddle.sharedMaterial.shader;
        leather = new Material(shader) { name = "Oiled rein leather", color = new Color(.42f, .21f, .095f) };
        brass = new Material(shader) { name = "Brass bridle fittings", color = new Color(.82f, .58f, .24f) };
        // The fallback shader may lack the property, so it is set only when present.
        if (brass.HasProperty("_Metallic")) brass.SetFloat("_Metallic", .62f);
        // The bat flag is checked first, and the pattern names both the embedded
        // "<pattern>.saddle" resource and the generated assets.
        string pattern = bat ? "wayfarer-bat" : serpent ? "cliff-glider"
            : gryphon ? "rimeback-gryphon" : "welvivik";
        saddle = new GameObject("Fitted riding saddle");
        saddle.transform.SetParent(back, false);
        saddleMesh = new Mesh { name = pattern + " molded saddle" };
        // A 2x2 placeholder; LoadImage replaces its size and contents.
        saddleTexture = new Texture2D(2, 2, TextureFormat.RGB24, true);
        // Layout: a tag, the seat point, vertex count, index count and image byte length as Int32,
        // then position and UV per vertex, the indices, and the encoded image. A missing resource
        // gives a null stream, which the BinaryReader constructor rejects.
        using (BinaryReader reader = new BinaryReader(
            typeof(MountTack).Assembly.GetManifestResourceStream(pattern + ".saddle")))
        {
            // The tag is checked before any count read from the file is used to size an array.
            if (reader.ReadUInt32() != 0x31444153U)
                throw new InvalidDataException("Invalid saddle pattern: " + pattern);
            SeatSurface = ReadPoint(reader);
            Vector3[] vertices = new Vector3[reader.ReadInt32()];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[reader.ReadInt32()];
            int textureLength = reader.ReadInt32();
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = ReadPoint(reader);
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
            // Passing true for markNonReadable frees the CPU copy after upload; a false return
            // means the bytes were not a decodable image.
            if (!ImageConversion.LoadImage(saddleTexture, reader.ReadBytes(textureLength), true))
                throw new InvalidDataException("Invalid saddle texture: " + pattern);
            // Vertices are assigned before triangles because Unity checks the indices against the
            // mesh's current vertex count.
            saddleMesh.vertices = vertices;
            saddleMesh.uv = uvs;
            saddleMesh.triangles = triangles;
            saddleMesh.RecalculateNormals();
            saddleMesh.RecalculateBounds();
        }
        saddleTexture.filterMode = FilterMode.Point;
        saddleMaterial = new Material(shader)
            { name = pattern + " saddle leather and cloth", mainTexture = saddleTexture };
        if (saddleMaterial.HasProperty("_Glossiness"))
            saddleMaterial.SetFloat("_Glossiness", .18f);
        saddle.AddComponent<MeshFilter>().sharedMesh = saddleMesh;
        MeshRenderer modelRenderer = saddle.AddComponent<MeshRenderer>();
        modelRenderer.sharedMaterial = saddleMaterial;
        renderers.Add(modelRenderer);
        // Stays hidden until SetSaddled(true).
        saddle.SetActive(false);
        // Eight radii per species; the headstall loop averages neighbours to get sixteen. For the
        // raven, i=1 gives .012+.5*(.22+.28)=.262, and i=15 wraps to widths[7] and widths[0].
        float[] widths = serpent ? new[]{.27f,.29f,.23f,.29f,.27f,.31f,.33f,.31f}
            : gryphon ? new[]{.31f,.34f,.34f,.34f,.31f,.38f,.53f,.38f}
            : new[]{.22f,.28f,.30f,.28f,.22f,.24f,.25f,.24f};
        // The bat supplies all sixteen radii directly, so its loop needs no averaging.
        float[] batStripWidths = bat
            ? new[]{.140f,.125f,.203f,.159f,.144f,.158f,.180f,.222f,
                    .181f,.260f,.256f,.292f,.307f,.250f,.202f,.205f}
            : null;
        Vector3 center = bat ? new Vector3(0f, -.035f, .58f)
            : new Vector3(0f, serpent ? .23f : .045f, .15f);
        LineRenderer headstall = Strap("Leather headstall", head, leather, .047f, 16, true);
        for (int i = 0; i < 16; i++)
        {
            // Steps of 22.5 degrees in the head's local XY plane, so point 0 lies on positive x
            // and point 8 on negative x.
            float angle = i * Mathf.PI / 8f;
            float width = .012f + (bat ? batStripWidths[i]
                : .5f * (widths[i / 2] + widths[(i + 1) / 2 % 8]));
            headstall.SetPosition(i, center + new Vector3(Mathf.Cos(angle),
                Mathf.Sin(angle), 0f) * width);
        }
        for (int side = 0; side < 2; side++)
        {
            float sideSign = side == 0 ? -1f : 1f;
            // Side 0 takes point 8 (the left) and side 1 takes point 0 (the right), moved .013
            // outward and .024 backward.
            Vector3 ring = headstall.GetPosition(side == 0 ? 8 : 0)
                + new Vector3(sideSign * .013f, 0f, -.024f);
            // The ring lies in the YZ plane with radius .044, so it faces sideways.
            LineRenderer circle = Strap("Cheek ring", head, brass, .012f, 12, true);
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI / 6f;
                circle.SetPosition(i, ring + new Vector3(0f, Mathf.Sin(angle),
                    Mathf.Cos(angle)) * .044f);
            }
            // The anchor sits .042 behind the ring centre; UpdateRein converts it from head space
            // each time.
            cheek[side] = ring - Vector3.forward * .042f;
            // Reins belong to back rather than head, and remain off until the first UpdateRein.
            reins[side] = Strap("Leather rein", back, leather, .026f, 12, false);
            reins[side].enabled = false;
        }
    }

    static Vector3 ReadPoint(BinaryReader reader)
        => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    /// <summary>
    /// Each strap gets its own child object drawn in the parent's local space, so it follows the
    /// parent; the caller must fill all count positions.
    /// </summary>
    LineRenderer Strap(string name, Transform parent, Material material,
        float width, int count, bool loop)
    {
        LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
        line.transform.SetParent(parent, false);
        line.sharedMaterial = material;
        line.useWorldSpace = false;
        line.loop = loop;
        line.widthMultiplier = width;
        line.generateLightingData = true;
        line.numCornerVertices = 2;
        line.numCapVertices = 2;
        line.positionCount = count;
        renderers.Add(line);
        return line;
    }

    /// <summary>
    /// Both ends are converted into the rein's local space, and 4q(1-q) is 0 at the ends and 1 at
    /// the midpoint. The ends therefore stay on the cheek and grip while the middle moves fully by
    /// lead. Sag is 9% of the length capped at .12, so a length of 1 sags .09 and a length of 2
    /// sags .12.
    /// </summary>
    internal void UpdateRein(int index, Vector3 grip)
    {
        LineRenderer line = reins[index];
        Vector3 start = line.transform.InverseTransformPoint(head.TransformPoint(cheek[index]));
        Vector3 end = line.transform.InverseTransformPoint(grip);
        float sag = Mathf.Min(.12f, Vector3.Distance(start, end) * .09f);
        Vector3 lead = new Vector3(index == 0 ? -neckClearance : neckClearance, -sag, 0f);
        for (int i = 0; i < line.positionCount; i++)
        {
            float q = (float)i / (line.positionCount - 1);
            line.SetPosition(i, Vector3.Lerp(start, end, q) + lead * (4f * q * (1f - q)));
        }
        line.enabled = true;
    }

    internal void SetSaddled(bool fitted)
    {
        // Skips SetActive when the state already matches.
        if (saddle.activeSelf != fitted) saddle.SetActive(fitted);
    }

    internal void SetHidden(bool hidden)
    {
        // Only forces rendering off; the saddle's active state from SetSaddled is kept.
        foreach (Renderer renderer in renderers) renderer.forceRenderingOff = hidden;
    }

    /// <summary>
    /// Destroys the assets the constructor created; the strap and saddle GameObjects are not
    /// destroyed here.
    /// </summary>
    internal void ReleaseMaterials()
    {
        UnityEngine.Object.Destroy(leather);
        UnityEngine.Object.Destroy(brass);
        UnityEngine.Object.Destroy(saddleMesh);
        UnityEngine.Object.Destroy(saddleMaterial);
        UnityEngine.Object.Destroy(saddleTexture);
    }
}

// Health, stamina and the saddle setting are kept in the player's custom data.  A downed mount
// comes back after a short fixed wait with full health and stamina.
sealed class MountVitals
{
    internal const float MaxStamina = 100f;
    /// <summary>
    /// These four arrays and HealthLimits are parallel, all indexed by Species.
    /// </summary>
    internal static readonly string[] StaffIds = {"Blue_StaffRunic", "Blue_StaffDarkRing",
        "Blue_StaffRimewood", "Blue_StaffHollowthorn"};
    internal static readonly string[] SaddleIds = {"Blue_GalebreakSaddle", "Blue_CinderwingSaddle",
        "Blue_RimebackSaddle", "Blue_WayfarerBatSaddle"};
    internal static readonly string[] SaddleNames = {"Galebreak Saddle", "Cinderwing Saddle",
        "Rimeback Saddle", "Bat Saddle"};
    /// <summary>
    /// This id is treated as the Hollowthorn staff: it shares species 3 and the same stored keys.
    /// </summary>
    internal const string BatId = "WayfarerTestBat";
    const int RecoveryDuration = 60;
    static readonly float[] HealthLimits = {220f, 300f, 360f, 220f};

    readonly Player player;
    readonly string staff;
    internal readonly int Species;
    bool saddleEnabled;
    /// <summary>
    /// Time.time stamps that delay stamina and health regeneration.
    /// </summary>
    float lastFlightUse, lastDamage;
    internal float Health { get; private set; }
    internal float Stamina { get; private set; }
    internal float MaxHealth => HealthLimits[Species];
    internal bool Downed => Health <= 0f;
    internal bool Exhausted => Stamina <= 0f;
    internal bool Saddled { get; private set; }

    internal MountVitals(Player player, string staff)
    {
        this.player = player;
        this.staff = staff;
        // Species must be set before Read("health"), because MaxHealth indexes HealthLimits with
        // it.
        Species = Array.IndexOf(StaffIds,
            staff == BatId ? "Blue_StaffHollowthorn" : staff);
        Health = Read("health", MaxHealth);
        Stamina = Read("stamina", MaxStamina);
        string saddle;
        saddleEnabled = player.m_customData.TryGetValue(
            Key(staff, "saddle"), out saddle) && saddle == "1";
        // A downed mount whose cooldown has passed, or has no readable ready time, comes back
        // full, and its ready key is removed. If the cooldown is still running, it stays Downed.
        if (Health <= 0f && RecoverySeconds(player, staff) == 0)
        {
            Health = MaxHealth;
            Stamina = MaxStamina;
            player.m_customData.Remove(Key(staff, "ready"));
        }
        RefreshSaddle();
    }

    /// <summary>
    /// Both Hollowthorn ids give one record: Key("Blue_StaffHollowthorn", "health") becomes
    /// "Blue.WayfarersMounts.WayfarerTestBat.health".
    /// </summary>
    static string Key(string staff, string field)
        => "Blue.WayfarersMounts." + (staff == "Blue_StaffHollowthorn" ? BatId : staff) + "."
            + field;

    /// <summary>
    /// Returns the remaining whole seconds, clamped to 0..60. A ready time of now+75 gives 60,
    /// now-5 gives 0, and a missing or unparseable value gives 0.
    /// </summary>
    internal static int RecoverySeconds(Player player, string staff)
    {
        string value;
        long readyAt;
        if (!player.m_customData.TryGetValue(Key(staff, "ready"), out value)
            || !long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out readyAt)) return 0;
        return (int)Math.Max(0L, Math.Min(RecoveryDuration,
            readyAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    /// <summary>
    /// The fallback is also the upper bound: for species 0, "500" reads as 220, "-3" as 0, and
    /// "NaN" or a missing value as the fallback.
    /// </summary>
    float Read(string field, float fallback)
    {
        string value;
        float parsed;
        if (!player.m_customData.TryGetValue(Key(staff, field), out value)
            || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
            || float.IsNaN(parsed) || float.IsInfinity(parsed)) return fallback;
        return Mathf.Clamp(parsed, 0f, fallback);
    }

    internal void Save()
    {
        if (player == null) return;
        // The "R" format lets the float be parsed back to the same value.
        player.m_customData[Key(staff, "health")] = Health.ToString("R", CultureInfo.InvariantCulture);
        player.m_customData[Key(staff, "stamina")] = Stamina.ToString("R", CultureInfo.InvariantCulture);
        player.m_customData[Key(staff, "saddle")] = saddleEnabled ? "1" : "0";
    }

    // The owner must carry the respective saddle item.
    internal void RefreshSaddle()
    {
        // Requires both the toggle and the matching item in the inventory. The result is cached,
        // so it must be recomputed when the inventory changes.
        Saddled = Species < SaddleIds.Length && saddleEnabled && player.GetInventory()
            .GetAllItems().Exists(item => item.m_dropPrefab != null
                && item.m_dropPrefab.name == SaddleIds[Species]);
    }

    /// <summary>
    /// The preference flips even without the item; Saddled stays false until the item is carried.
    /// </summary>
    internal void ToggleSaddle() { saddleEnabled = !saddleEnabled; RefreshSaddle(); Save(); }

    /// <summary>
    /// Stamina returns at 24 per second after 1.2 s without spending, so 0 to 100 takes about 4.2
    /// s. Health returns at 4 per second after 8 s without damage. Nothing is saved here.
    /// </summary>
    internal void Recover(float dt)
    {
        if (Downed) return;
        if (Time.time - lastFlightUse >= 1.2f)
            Stamina = Mathf.Min(MaxStamina, Stamina + 24f * dt);
        if (Time.time - lastDamage >= 8f)
            Health = Mathf.Min(MaxHealth, Health + 4f * dt);
    }

    /// <summary>
    /// A saddled cost of 10 becomes 8. With requireFullAmount false, a final partial spend drains
    /// to zero; at zero stamina every call fails.
    /// </summary>
    internal bool Spend(float amount, bool requireFullAmount)
    {
        amount *= Saddled ? .8f : 1f;
        if (Downed || Exhausted || (requireFullAmount && Stamina < amount)) return false;
        Stamina = Mathf.Max(0f, Stamina - amount);
        lastFlightUse = Time.time;
        return true;
    }

    /// <summary>
    /// Saddled damage is scaled by .85, so 100 becomes 85. Crossing to zero starts the cooldown,
    /// and the state is saved at once.
    /// </summary>
    internal void Damage(float amount)
    {
        if (Downed || amount <= 0f) return;
        Health = Mathf.Max(0f, Health - amount * (Saddled ? .85f : 1f));
        lastDamage = Time.time;
        if (Downed) StartCooldown();
        Save();
    }

    void StartCooldown()
    {
        // Unix wall-clock seconds rather than Time.time, so the stored value still counts down
        // across sessions.
        long ready = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + RecoveryDuration;
        player.m_customData[Key(staff, "ready")] = ready.ToString(CultureInfo.InvariantCulture);
    }
}

static class MountWaterMode
{
    internal enum State { Ground, Flight, Swim }

    internal const float EnterDepth = 1.55f;
    internal const float ExitDepth = .82f;
    internal const float BodyImmersion = .16f;
    internal const int ExitProbeCount = 24;

    /// <summary>
    /// Uses two thresholds: entering needs depth 1.55 and immersion .16, while staying only needs
    /// depth above .82. At depth 1.0 a swimming mount keeps swimming and a grounded one stays
    /// grounded. Leaving water turns Swim into Ground.
    /// </summary>
    internal static State Resolve(State current, bool water, float depth, float immersion)
    {
        if (!water) return current == State.Swim ? State.Ground : current;
        if (current == State.Swim) return depth > ExitDepth ? State.Swim : State.Ground;
        return depth >= EnterDepth && immersion >= BodyImmersion ? State.Swim : current;
    }

    /// <summary>
    /// Allowed on ground, or when the player swims in water at least EnterDepth deep (&amp;&amp;
    /// binds before ||).
    /// </summary>
    internal static bool CanSummonHere(bool ground, bool playerSwimming, bool water, float depth)
        => ground || playerSwimming && water && depth >= EnterDepth;

    /// <summary>
    /// The player's own swimming is used unless all three conditions hold.
    /// </summary>
    internal static bool UseNativePlayerSwim(bool thisRider, bool attachedToOurSeat, bool mountedSwim)
        => !thisRider || !attachedToOurSeat || !mountedSwim;

    /// <summary>
    /// Probes 0-7 use radius 1.8, probes 8-15 use 1.0, and probes 16-23 use 2.6.
    /// </summary>
    internal static float ExitProbeRadius(int index)
        => index < 8 ? 1.8f : index < 16 ? 1f : 2.6f;

    /// <summary>
    /// Each ring of eight gets 0 to 315 degrees in 45-degree steps; probe 10 is at radius 1 and 90
    /// degrees.
    /// </summary>
    internal static int ExitProbeAngle(int index) => index % 8 * 45;
}
