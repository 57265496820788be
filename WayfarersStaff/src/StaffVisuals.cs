/*
 * Written for this build from its caller, WayfarersStaff.RegisterVariant, and from
 * HollowthornVisual, which does the same job for the Hollowthorn staff. Replaces the largest
 * visible mesh of a staff prefab with the mesh and texture of an embedded "<asset>.staff"
 * resource, laid along the original mesh's longest axis at its size, gives it a fresh material,
 * turns off other renderers, lights and particles, and gives spell staffs a StaffTipEffect at the
 * tip. LoadIcon reads the embedded "<asset>.png" as an icon sprite.
 */
using System.IO;
using System.Linq;
using UnityEngine;

internal static class StaffVisuals {
    internal static void Apply(GameObject prefab, string asset, bool darkRing, bool spellStaff, bool rimewood) {
        Transform visual = prefab.transform.Find("attach") ?? prefab.transform;
        var mesh = visual.GetComponentsInChildren<MeshFilter>(true)
            .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null)
            .OrderByDescending(f => f.sharedMesh.bounds.size.sqrMagnitude).First();
        var renderer = mesh.GetComponent<MeshRenderer>();
        Bounds bounds = mesh.sharedMesh.bounds; Vector3 size = bounds.size;
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        float length = size[axis];
        Vector3 up = Vector3.zero; up[axis] = 1; Quaternion rotation = Quaternion.FromToRotation(Vector3.forward, up);
        using (var stream = new BinaryReader(Resource(asset + ".staff"))) {
            int vertices = checked(stream.ReadInt32() * 3), textureSize = stream.ReadInt32();
            Vector3[] positions = new Vector3[vertices], normals = new Vector3[vertices];
            Vector2[] uvs = new Vector2[vertices]; int[] triangles = new int[vertices];
            for (int i = 0; i < vertices; i++) { positions[i] = bounds.center + rotation*Read(stream)*length; normals[i] = rotation*Read(stream); uvs[i] = new Vector2(stream.ReadSingle(), stream.ReadSingle()); triangles[i] = i%3==1?i+1:i%3==2?i-1:i; }
            Mesh replacement = new Mesh { name = asset, vertices = positions, normals = normals, uv = uvs, triangles = triangles };
            replacement.RecalculateBounds(); mesh.sharedMesh = replacement;
            renderer.sharedMaterials = new[] { new Material(renderer.sharedMaterial) { name = asset, mainTexture = Texture(stream.ReadBytes(textureSize), true), color = Color.white } };
        }
        foreach (var child in prefab.GetComponentsInChildren<Renderer>(true)) if (child != renderer) child.enabled = false;
        foreach (var light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true)) { var emission = particles.emission; emission.enabled = false; particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
        if (!spellStaff) return;
        // The tip sits at the far end of the new mesh; Cinderwing glows as cinder, Rimewood as
        // frost and Galebreak as lightning. The Cinderwing tip carries
        // the name DarkRingEffects looks for to anchor the Windstep ribbon.
        Transform tip = new GameObject(darkRing ? DarkRingEffects.TipName : "tip").transform; tip.SetParent(mesh.transform, false);
        tip.localPosition = bounds.center + rotation * new Vector3(0f, 0f, 0.5f) * length;
        var effect = tip.gameObject.AddComponent<StaffTipEffect>();
        effect.Frost = rimewood; effect.Lightning = !darkRing && !rimewood; effect.enabled = false;
    }
    internal static Sprite LoadIcon(string asset) {
        using (var png = Resource(asset + ".png")) using (var ms = new MemoryStream()) {
            png.CopyTo(ms); Texture2D texture = Texture(ms.ToArray(), false); texture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
    private static Stream Resource(string name) { return typeof(StaffVisuals).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException(name); }
    private static Vector3 Read(BinaryReader r) { return new Vector3(r.ReadSingle(), -r.ReadSingle(), r.ReadSingle()); }
    private static Texture2D Texture(byte[] bytes, bool mip) { Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, mip); if (!ImageConversion.LoadImage(t, bytes, true)) throw new InvalidDataException("Invalid staff texture."); return t; }
}
