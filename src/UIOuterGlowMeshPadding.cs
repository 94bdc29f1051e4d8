/*
 * Enlarges a Simple Image's quad outward so a glow drawn by its material has room beyond the
 * sprite's edges. On enable, and whenever LateUpdate sees a change in the glow radius, extra
 * padding, rect size, sprite or material, it turns on the canvas's TexCoord1 channel and marks the
 * vertices dirty, which leads to a mesh rebuild through ModifyMesh. ModifyMesh pushes each vertex
 * away from the centre and shifts its UV0 by the matching amount, so texels keep their on-screen
 * size. It also stores the original UV rectangle in UV1.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public sealed class UIOuterGlowMeshPadding : BaseMeshEffect
{
    /// <summary>
    /// Extra distance, in sprite pixels, added to the material's glow radius when the quad is
    /// expanded.
    /// </summary>
    [Min(0f)]
    public float ExtraPaddingPixels = 4f;

    /// <summary>
    /// Inputs seen by the last LateUpdate. Starting radius and extra at -1 makes the first check
    /// differ, because GetRadius never returns below 0.
    /// </summary>
    private float _lastRadius = -1f;
    private float _lastExtra = -1f;
    private Vector2 _lastSize;
    private Sprite _lastSprite;
    private Material _lastMaterial;

    protected override void OnEnable()
    {
        base.OnEnable();
        EnableUv1();
        SetDirty();
    }

    /// <summary>
    /// Rebuilding while IsActive() is false makes ModifyMesh return early, so the plain unpadded
    /// quad is restored.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        SetDirty();
    }

    private void SetDirty()
    {
        if (graphic != null)
        {
            graphic.SetVerticesDirty();
        }
    }

    /// <summary>
    /// ORs in TexCoord1 so channels already enabled stay on. Without this flag the canvas does not
    /// pass UV1, and with it the UV bounds, to the shader.
    /// </summary>
    private void EnableUv1()
    {
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1;
        }
    }

    private Image GetImage()
    {
        return GetComponent<Image>();
    }

    /// <summary>
    /// Reads _GlowRadius from the Image's material and clamps negatives to 0. With no Image,
    /// material or property it returns 0, leaving ExtraPaddingPixels as the only padding.
    /// </summary>
    private float GetRadius()
    {
        Image image = GetImage();
        Material material = image != null ? image.material : null;
        if (material != null && material.HasProperty("_GlowRadius"))
        {
            return Mathf.Max(0f, material.GetFloat("_GlowRadius"));
        }

        return 0f;
    }

    /// <summary>
    /// Runs every frame, in the editor too because of ExecuteAlways, but rebuilds only on a change.
    /// Floats go through Mathf.Approximately so tiny drift causes no rebuild.
    /// </summary>
    private void LateUpdate()
    {
        Image image = GetImage();
        if (image == null)
        {
            return;
        }

        Vector2 size = image.rectTransform.rect.size;
        Sprite sprite = image.overrideSprite != null ? image.overrideSprite : image.sprite;
        Material material = image.material;
        float radius = GetRadius();

        if (!Mathf.Approximately(radius, _lastRadius)
            || !Mathf.Approximately(ExtraPaddingPixels, _lastExtra)
            || size != _lastSize
            || sprite != _lastSprite
            || material != _lastMaterial)
        {
            _lastRadius = radius;
            _lastExtra = ExtraPaddingPixels;
            _lastSize = size;
            _lastSprite = sprite;
            _lastMaterial = material;
            EnableUv1();
            SetDirty();
        }
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        if (!IsActive() || vh.currentVertCount < 4)
        {
            return;
        }

        Image image = GetImage();
        // Only Simple images drawn as a plain quad are padded; sliced, tiled, filled and
        // sprite-mesh images keep their mesh unchanged.
        if (image == null || image.type != Image.Type.Simple || image.useSpriteMesh)
        {
            return;
        }

        Sprite sprite = image.overrideSprite != null ? image.overrideSprite : image.sprite;
        if (sprite == null)
        {
            return;
        }

        float spriteWidth = sprite.rect.width;
        float spriteHeight = sprite.rect.height;
        if (spriteWidth < 0.001f || spriteHeight < 0.001f)
        {
            return;
        }

        // The stream is a triangle list, so a quad arrives as six vertices.
        List<UIVertex> verts = new List<UIVertex>(6);
        vh.GetUIVertexStream(verts);
        if (verts.Count < 4)
        {
            return;
        }

        // Quad bounds and UV bounds for the rect.
        float minX = float.PositiveInfinity;
        float minY = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxY = float.NegativeInfinity;
        float minU = float.PositiveInfinity;
        float minV = float.PositiveInfinity;
        float maxU = float.NegativeInfinity;
        float maxV = float.NegativeInfinity;
        foreach (UIVertex v in verts)
        {
            minX = Mathf.Min(minX, v.position.x);
            maxX = Mathf.Max(maxX, v.position.x);
            minY = Mathf.Min(minY, v.position.y);
            maxY = Mathf.Max(maxY, v.position.y);
            minU = Mathf.Min(minU, v.uv0.x);
            maxU = Mathf.Max(maxU, v.uv0.x);
            minV = Mathf.Min(minV, v.uv0.y);
            maxV = Mathf.Max(maxV, v.uv0.y);
        }

        float rectW = maxX - minX;
        float rectH = maxY - minY;
        if (rectW < 0.001f || rectH < 0.001f)
        {
            return;
        }

        // UVs at the corners nearest bottom-left, bottom-right and top-left give the UV change per
        // unit of width and height. For example, a 200-unit-wide quad spanning u 0..1 gives uvPerX
        // = (0.005, 0). Working with vectors keeps this correct for flipped or rotated UV layouts.
        Vector2 uvOrigin = CornerUV(verts, minX, minY);
        Vector2 uvRight = CornerUV(verts, maxX, minY);
        Vector2 uvUp = CornerUV(verts, minX, maxY);
        Vector2 uvPerX = (uvRight - uvOrigin) / rectW;
        Vector2 uvPerY = (uvUp - uvOrigin) / rectH;

        // Padding is measured in sprite pixels and scaled to rect units. Example: radius 6 plus
        // extra 4 gives 10, and a 100-pixel sprite drawn 200 units wide gives padU = 20 units.
        float padding = GetRadius() + ExtraPaddingPixels;
        float padU = padding * rectW / spriteWidth;
        float padV = padding * rectH / spriteHeight;
        float midX = (minX + maxX) * 0.5f;
        float midY = (minY + maxY) * 0.5f;
        // Taken from the unshifted UVs, so every vertex carries the sprite's original UV extent.
        Vector4 bounds = new Vector4(minU, minV, maxU, maxV);

        for (int i = 0; i < verts.Count; i++)
        {
            UIVertex v = verts[i];
            // Vertices left of centre move left by padU, the others right.
            float offsetX = v.position.x < midX ? -padU : padU;
            // Vertically, vertices below centre move down by padV and the others move up.
            float offsetY = v.position.y < midY ? -padV : padV;
            v.position += new Vector3(offsetX, offsetY, 0f);

            // With the example numbers, the left edge moves 20 units and its u goes from 0 to 20 ×
            // -0.005 = -0.1.
            Vector2 deltaUv = uvPerX * offsetX + uvPerY * offsetY;
            v.uv0 += new Vector4(deltaUv.x, deltaUv.y, 0f, 0f);
            v.uv1 = bounds;
            verts[i] = v;
        }

        // The old quad is discarded and replaced by the shifted triangles in their original order.
        vh.Clear();
        vh.AddUIVertexTriangleStream(verts);
    }

    /// <summary>
    /// Returns the uv0 of the vertex nearest to (x, y) by squared distance. Duplicate vertices in
    /// the stream tie, and the first one found is kept.
    /// </summary>
    private static Vector2 CornerUV(List<UIVertex> verts, float x, float y)
    {
        float best = float.PositiveInfinity;
        Vector2 uv = Vector2.zero;
        foreach (UIVertex v in verts)
        {
            float d = (v.position.x - x) * (v.position.x - x) + (v.position.y - y) * (v.position.y - y);
            if (d < best)
            {
                best = d;
                uv = new Vector2(v.uv0.x, v.uv0.y);
            }
        }

        return uv;
    }
}
