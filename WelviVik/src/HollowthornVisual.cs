/*
 * Replaces the largest visible mesh of a staff prefab with a mesh and texture read from an
 * embedded resource, laid along the original mesh's longest axis at its size. Apply then gives the
 * mesh a fresh material, turns off other renderers, lights and particles, adds a fire effect
 * point, and returns an icon sprite from an embedded PNG.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class HollowthornVisual {
    internal static Sprite Apply(GameObject prefab) {
        // The search uses the "attach" child when it exists, otherwise the prefab root.
        Transform visual = prefab.transform.Find("attach") ?? prefab.transform;
        // First throws if no child has both a mesh and a MeshRenderer.
        var filter = visual.GetComponentsInChildren<MeshFilter>(true)
            .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null)
            .OrderByDescending(f => f.sharedMesh.bounds.size.sqrMagnitude).First();
        var renderer = filter.GetComponent<MeshRenderer>(); Mesh original = filter.sharedMesh;
        Bounds bounds = original.bounds; Vector3 size = bounds.size;
        // The longest bounds dimension is chosen, with ties going to x, then y.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        float length = size[axis]; int positive=0,negative=0;
        // Vertices more than a quarter-length from the center are counted on each side to find the
        // heavier end. For example, with length 2, a vertex at +0.6 counts as positive. An
        // unreadable mesh leaves both counts at zero, so the positive direction is used.
        if (original.isReadable) foreach(var v in original.vertices){float d=v[axis]-bounds.center[axis];if(d>length*.25f)positive++;if(d<-length*.25f)negative++;}
        // The rotation maps the resource's forward (+z) onto the chosen axis direction.
        Vector3 direction=Vector3.zero; direction[axis]=positive>=negative?1:-1; Quaternion rotation=Quaternion.FromToRotation(Vector3.forward,direction);
        using (var reader = new BinaryReader(typeof(HollowthornVisual).Assembly.GetManifestResourceStream("07_hollowthorn.staff")))
        {
            // The first integer is the triangle count, tripled to get vertices; checked throws on
            // overflow. The second is the byte length of the texture stored after the vertex data.
            int vertices = checked(reader.ReadInt32() * 3), textureSize = reader.ReadInt32();
            Vector3[] positions = new Vector3[vertices], normals = new Vector3[vertices];
            Vector2[] uvs = new Vector2[vertices];
            int[] triangles = new int[vertices];
            // Each triangle is indexed as 0,2,1, which reverses the winding that the y negation in
            // Read mirrors.
            for (int i = 0; i < vertices; i++) { positions[i] = bounds.center + rotation*Read(reader)*length; normals[i]=rotation*Read(reader); uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle()); triangles[i] = i%3==1?i+1:i%3==2?i-1:i; }
            Mesh replacement = new Mesh { name = "Hollowthorn forked wood", vertices=positions, normals=normals, uv=uvs, triangles=triangles };
            replacement.RecalculateBounds(); filter.sharedMesh = replacement;
            // The material is copied so the prefab's shader is kept. The texture bytes are read
            // only after all vertex data, so this order must stay.
            Material material = new Material(renderer.sharedMaterial) { name = "Hollowthorn wood", mainTexture = Texture(reader.ReadBytes(textureSize), true), mainTextureScale=Vector2.one, mainTextureOffset=Vector2.zero, color=Color.white };
            // The original staff's normal, metallic and emission maps are removed so they do not
            // show on the new mesh's UVs.
            foreach (string keyword in new[]{"_NORMALMAP","_METALLICGLOSSMAP","_EMISSION"}) material.DisableKeyword(keyword);
            foreach (string name in new[]{"_BumpMap","_MetallicGlossMap","_EmissionMap"}) if (material.HasProperty(name)) material.SetTexture(name, null);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            renderer.sharedMaterials = new[]{material};
        }
        foreach (var child in prefab.GetComponentsInChildren<Renderer>(true)) if (child != renderer) child.enabled = false;
        foreach (var light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true)) { var main=particles.main; main.playOnAwake=false; var emission=particles.emission; emission.enabled=false; particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
        // The fire point uses the same center, rotation and length mapping as the vertices, so it
        // stays on the same spot of the model.
        Transform fire = new GameObject("Hollowthorn poisonfire").transform; fire.SetParent(filter.transform, false); fire.localPosition = bounds.center + rotation * new Vector3(-0.034f,-0.018f,0.391f)*length; fire.localRotation = rotation * Quaternion.FromToRotation(Vector3.up, Vector3.forward);
        HollowthornFx.StaffFire(fire);
        using (var png = typeof(HollowthornVisual).Assembly.GetManifestResourceStream("07_hollowthorn.png"))
        using (var ms = new MemoryStream()) { png.CopyTo(ms); Texture2D texture = Texture(ms.ToArray(), false); texture.wrapMode = TextureWrapMode.Clamp; return Sprite.Create(texture, new Rect(0,0,texture.width,texture.height), new Vector2(.5f,.5f), 100f, 0, SpriteMeshType.FullRect); }
    }
    /// <summary>
    /// The y component is negated on read.
    /// </summary>
    private static Vector3 Read(BinaryReader r) { return new Vector3(r.ReadSingle(), -r.ReadSingle(), r.ReadSingle()); }
    /// <summary>
    /// The 2x2 texture is resized by LoadImage. Passing true frees its CPU copy, and unreadable
    /// image data throws.
    /// </summary>
    private static Texture2D Texture(byte[] bytes, bool mip) { Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, mip); if(!ImageConversion.LoadImage(t, bytes, true)) throw new InvalidDataException("Invalid Hollowthorn texture."); return t; }
}
