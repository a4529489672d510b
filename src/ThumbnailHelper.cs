/*
 * Draws a flat-shaded preview of a glTF or GLB model into a square PNG without a browser.
 * ReadTriangles loads the JSON (and, for .glb, the embedded binary chunk) and resolves every
 * buffer. It then walks the node tree from the scene roots, multiplying each node's local matrix
 * into its parent's, and turns indexed POSITION data into world-space triangles. GenerateThumbnail
 * rotates those triangles into a fixed view, fits their 2D extent into the image and fills each
 * one with a colour scaled by its angle to a fixed light. Any exception on the way is swallowed,
 * so a model that cannot be read leaves no file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace SimpleGLB;

// Szybka miniatura bez silnika przeglądarki: trójkąty modelu glTF rysowane przez System.Drawing.
public static class ThumbnailHelper
{
    /// <summary>
    /// size is both width and height in pixels. The larger of the model's two on-screen extents
    /// fills 84% of it, centred. For example, with size 64 and an extent 4 wide and 2 tall, scale
    /// is 64*0.84/4 = 13.44 and the model spans about 54 by 27 pixels.
    /// </summary>
    public static void GenerateThumbnail(string modelPath, string outputPath, int size)
    {
        try
        {
            // Widok z trzech czwartych, dalsze trójkąty najpierw.
            var view = Matrix4x4.CreateRotationY(-0.785f) * Matrix4x4.CreateRotationX(0.52f);
            // Triangles are sorted by the sum of their three view-space Z values, ascending.
            // Lower-Z triangles are filled first and later ones paint over them; this is a
            // per-triangle painter's order, with no depth buffer.
            var triangles = ReadTriangles(modelPath)
                .Select(t => t.Select(v => Vector3.Transform(v, view)).ToArray())
                .OrderBy(t => t.Sum(v => v.Z)).ToList();
            // Returns before any bitmap is made when no primitive yielded triangles, so no PNG is
            // written.
            if (triangles.Count == 0) return;

            var points = triangles.SelectMany(t => t).ToList();
            float minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            // The 1e-6 floor keeps a model that projects to a single point from dividing by zero.
            // A flat face seen edge-on still scales by its one non-zero extent.
            float scale = size * 0.84f / Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-6f);
            var light = Vector3.Normalize(new Vector3(0.4f, 0.6f, 1f));

            // A new 32bppArgb bitmap starts fully transparent, so pixels no triangle covers keep
            // alpha 0 while filled ones get alpha 255.
            using var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (var t in triangles)
                {
                    var normal = Vector3.Cross(t[1] - t[0], t[2] - t[0]);
                    // A repeated or collinear vertex gives a zero cross product, and Normalize of
                    // it would yield NaN, so such triangles are skipped.
                    if (normal.LengthSquared() == 0) continue;
                    // Abs makes both windings shade alike, so no face turns black. shade runs from
                    // 0.3 (edge-on to the light) to 1.0 (facing it): a face square to the light
                    // gets 150,175,210 and an edge-on one gets 45,52,63.
                    float shade = 0.3f + 0.7f * Math.Abs(Vector3.Dot(Vector3.Normalize(normal), light));
                    using var brush = new SolidBrush(Color.FromArgb((int)(150 * shade), (int)(175 * shade), (int)(210 * shade)));
                    // Centres the bounding box on the image and flips Y, because image rows grow
                    // downward while model Y grows upward.
                    g.FillPolygon(brush, t.Select(v => new PointF(
                        size / 2f + (v.X - (minX + maxX) / 2) * scale,
                        size / 2f - (v.Y - (minY + maxY) / 2) * scale)).ToArray());
                }
            }

            // GetFullPath gives a bare file name a real folder, and creating that folder first
            // lets Save write into a path that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
            bitmap.Save(outputPath, ImageFormat.Png);
        }
        catch
        {
            // Nieczytelny model: brak miniatury, bez wyjątku (to zdarzenie timera ukrytego okna).
        }
    }

    /// <summary>
    /// Returns world-space triangles of every reachable mesh node. Anything malformed throws here
    /// and is caught in GenerateThumbnail.
    /// </summary>
    private static List<Vector3[]> ReadTriangles(string modelPath)
    {
        byte[] file = File.ReadAllBytes(modelPath);
        byte[] bin = Array.Empty<byte>();
        var json = new ReadOnlyMemory<byte>(file);
        if (file.Length >= 20 && BitConverter.ToUInt32(file, 0) == 0x46546C67) // .glb: nagłówek, kawałek JSON, kawałek BIN
        {
            // binStart is the offset of the second chunk header: a 12-byte file header, an 8-byte
            // JSON chunk header, then the JSON. With 100 bytes of JSON it is 120.
            int jsonLength = BitConverter.ToInt32(file, 12), binStart = 20 + jsonLength;
            json = json.Slice(20, jsonLength);
            // The BIN chunk is copied only when its 8-byte header fits in the file and its type
            // matches; otherwise bin stays empty.
            if (binStart + 8 <= file.Length && BitConverter.ToUInt32(file, binStart + 4) == 0x004E4942)
            {
                bin = new byte[BitConverter.ToInt32(file, binStart)];
                Array.Copy(file, binStart + 8, bin, 0, bin.Length);
            }
        }

        // A .gltf file, or any file without the GLB magic, is parsed whole as JSON; text that is
        // not JSON throws here.
        using var doc = JsonDocument.Parse(json);
        var gltf = doc.RootElement;
        string dir = Path.GetDirectoryName(modelPath) ?? "";
        // Buffers keep glTF order so bufferView indices line up. A buffer without uri means the
        // GLB chunk. A data: URI is decoded from the base64 after its first comma. Anything else
        // is a file beside the model, with percent-escapes undone.
        var buffers = Items(gltf, "buffers").Select(b =>
        {
            if (!b.TryGetProperty("uri", out var uri)) return bin;
            string u = uri.GetString() ?? "";
            return u.StartsWith("data:") ? Convert.FromBase64String(u.Substring(u.IndexOf(',') + 1)) : File.ReadAllBytes(Path.Combine(dir, Uri.UnescapeDataString(u)));
        }).ToList();
        var nodes = Items(gltf, "nodes");
        var triangles = new List<Vector3[]>();

        void Visit(int index, Matrix4x4 parent)
        {
            // Local times parent, because System.Numerics composes row-vector transforms left to
            // right: the node's own transform applies first, then its ancestors'.
            var world = LocalMatrix(nodes[index]) * parent;
            if (nodes[index].TryGetProperty("mesh", out var mesh))
            {
                foreach (var primitive in Items(gltf.GetProperty("meshes")[mesh.GetInt32()], "primitives"))
                {
                    // Tylko zwykłe trójkąty z POSITION; inne tryby i dane skompresowane pomijamy.
                    if (Int(primitive, "mode", 4) != 4 || primitive.TryGetProperty("extensions", out _) ||
                        !primitive.GetProperty("attributes").TryGetProperty("POSITION", out var position)) continue;
                    var positions = ReadAccessor(gltf, buffers, position.GetInt32(), 3);
                    // Without indices, every three consecutive vertices form a triangle. The Where
                    // keeps one entry per vertex (positions holds three doubles per vertex) and
                    // the Select numbers them 0..n-1. For example, 18 doubles give indices 0..5,
                    // which make two triangles.
                    var indices = primitive.TryGetProperty("indices", out var idx)
                        ? ReadAccessor(gltf, buffers, idx.GetInt32(), 1)
                        : positions?.Where((_, i) => i % 3 == 0).Select((_, i) => (double)i).ToArray();
                    // ReadAccessor returns null for component types or layouts it does not handle,
                    // and the whole primitive is then skipped.
                    if (positions == null || indices == null) continue;
                    // Stops at the last full group of three, so one or two trailing indices are
                    // ignored.
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        triangles.Add(new[] { indices[i], indices[i + 1], indices[i + 2] }.Select(n => Vector3.Transform(new Vector3(
                            (float)positions[(int)n * 3], (float)positions[(int)n * 3 + 1], (float)positions[(int)n * 3 + 2]), world)).ToArray());
                    }
                }
            }
            // Children inherit this node's world matrix, not its local one.
            foreach (var child in Items(nodes[index], "children")) Visit(child.GetInt32(), world);
        }

        // Scena domyślna, a bez niej wszystkie węzły bez rodzica.
        var roots = gltf.TryGetProperty("scene", out var scene)
            ? Items(gltf.GetProperty("scenes")[scene.GetInt32()], "nodes").Select(n => n.GetInt32())
            : Enumerable.Range(0, nodes.Count).Except(nodes.SelectMany(n => Items(n, "children")).Select(n => n.GetInt32()));
        // Without a default scene, the roots are every node index that no node lists as a child;
        // Except also drops duplicates. Each root starts from the identity matrix.
        foreach (int root in roots.ToList()) Visit(root, Matrix4x4.Identity);
        return triangles;
    }

    // POSITION: float VEC3; indeksy: unsigned byte, short lub int. Inne: null.
    private static double[]? ReadAccessor(JsonElement gltf, List<byte[]> buffers, int index, int components)
    {
        var accessor = gltf.GetProperty("accessors")[index];
        int type = accessor.GetProperty("componentType").GetInt32();
        // components 3 means POSITION and accepts only float. components 1 means indices and
        // accepts the three unsigned widths. An accessor without a bufferView, or with sparse
        // data, gives null.
        if (!(components == 3 ? type == 5126 : type is 5121 or 5123 or 5125) ||
            !accessor.TryGetProperty("bufferView", out var viewIndex) || accessor.TryGetProperty("sparse", out _)) return null;

        var view = gltf.GetProperty("bufferViews")[viewIndex.GetInt32()];
        byte[] data = buffers[view.GetProperty("buffer").GetInt32()];
        int size = type == 5121 ? 1 : type == 5123 ? 2 : 4;
        // Tightly packed data has no byteStride, so the stride defaults to one element: 12 bytes
        // for a float VEC3, 2 for a ushort index. The view's and the accessor's byte offsets add
        // up.
        int stride = Int(view, "byteStride", size * components), offset = Int(view, "byteOffset") + Int(accessor, "byteOffset");
        var values = new double[accessor.GetProperty("count").GetInt32() * components];
        for (int i = 0; i < values.Length; i++)
        {
            // Element i/components begins that many strides past offset, and component
            // i%components lies size bytes further in. For a float VEC3 with stride 12 and offset
            // 0, i = 4 gives element 1, component 1, at byte 16.
            int at = offset + i / components * stride + i % components * size;
            // Every width is widened to double, so one array serves float positions and all three
            // index types.
            values[i] = type == 5126 ? BitConverter.ToSingle(data, at) : type == 5121 ? data[at] : type == 5123 ? BitConverter.ToUInt16(data, at) : BitConverter.ToUInt32(data, at);
        }
        return values;
    }

    private static Matrix4x4 LocalMatrix(JsonElement node)
    {
        // Reads a float array property, or returns the fallback when the node lacks it.
        float[] Floats(string name, params float[] fallback) =>
            node.TryGetProperty(name, out var p) ? p.EnumerateArray().Select(e => e.GetSingle()).ToArray() : fallback;

        // glTF zapisuje kolumnami, System.Numerics mnoży wektor-wiersz: kolejność się zgadza.
        var m = Floats("matrix");
        // Any other length, including an absent matrix (an empty array), falls through to the
        // separate scale, rotation and translation.
        if (m.Length == 16) return new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        var s = Floats("scale", 1, 1, 1);
        var r = Floats("rotation", 0, 0, 0, 1);
        var t = Floats("translation", 0, 0, 0);
        // In row-vector order this applies scale first, then rotation, then translation. Any
        // missing part defaults to its identity value.
        return Matrix4x4.CreateScale(s[0], s[1], s[2]) * Matrix4x4.CreateFromQuaternion(new Quaternion(r[0], r[1], r[2], r[3])) * Matrix4x4.CreateTranslation(t[0], t[1], t[2]);
    }

    /// <summary>
    /// A missing property yields an empty list, so optional glTF arrays can be iterated without
    /// checks.
    /// </summary>
    private static List<JsonElement> Items(JsonElement element, string name) =>
        element.TryGetProperty(name, out var array) ? array.EnumerateArray().ToList() : new List<JsonElement>();

    private static int Int(JsonElement element, string name, int fallback = 0) =>
        element.TryGetProperty(name, out var value) ? value.GetInt32() : fallback;
}
