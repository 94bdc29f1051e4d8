/*
 * Bends a TextMeshPro label along a circular arc by moving and rotating each visible character's
 * quad after TMP builds its flat mesh. It also runs in edit mode. It re-bends when the text mesh
 * is rebuilt, when inspector values change, and when SetArcAmount or SetDirection is called.
 * During a bend it drops its TEXT_CHANGED subscription, because its own ForceMeshUpdate raises
 * that event.
 */
using TMPro;
using UnityEngine;

[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(TMP_Text))]
public class TMPArcBend : MonoBehaviour
{
    public enum BendDirection { Up, Down }

    [Header("弯曲")]
    [Range(0f, 1f)]
    [Tooltip("0 = 平，1 = 弯成半圆")]
    public float arcAmount = 0f;

    public BendDirection direction = BendDirection.Up;

    TMP_Text _text;
    /// <summary>
    /// Set for the whole of ApplyBend, so a nested call returns at once instead of bending twice.
    /// </summary>
    bool _applying;

    void OnEnable()
    {
        _text = GetComponent<TMP_Text>();
        SubscribeToTextChanged();
        RequestBend();
    }

    void OnDisable()
    {
        UnsubscribeFromTextChanged();
    }

    void OnDestroy()
    {
        UnsubscribeFromTextChanged();
    }

    void SubscribeToTextChanged()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
    }

    void UnsubscribeFromTextChanged()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
    }

    void OnValidate()
    {
        RequestBend();
    }

    /// 文字变化后 TMP 会重建 mesh，需要重新弯曲；
    /// 弯曲期间会取消订阅，避免重入死循环。
    void OnTextChanged(Object obj)
    {
        // !this is true once the Unity object is destroyed. Events for other texts are ignored.
        if (!this || _text == null) return;
        if (obj == _text)
        {
            RequestBend();
        }
    }

    /// 设置弯曲程度并立即重新弯曲
    public void SetArcAmount(float value)
    {
        arcAmount = Mathf.Clamp01(value);
        RequestBend();
    }

    public void SetDirection(BendDirection dir)
    {
        direction = dir;
        RequestBend();
    }

    void RequestBend()
    {
        if (!this)
        {
            return;
        }

        if (_text == null)
        {
            _text = GetComponent<TMP_Text>();
        }

        if (_text == null)
        {
            return;
        }

        ApplyBend();
    }

    void ApplyBend()
    {
        if (!this || _applying || _text == null) return;
        _applying = true;
        UnsubscribeFromTextChanged();
        try
        {
            // Rebuilding first restores the flat layout, so bends never stack on an already bent
            // mesh. An arcAmount near 0 returns here and leaves that flat mesh in place.
            _text.ForceMeshUpdate(ignoreActiveState: true);

            if (arcAmount <= 0.0001f) return;

            var info = _text.textInfo;
            if (info.characterCount == 0) return;

            // 文字横向范围（--文字 bounding box 的中心就是圆心 X）
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            for (int i = 0; i < info.characterCount; i++)
            {
                if (!info.characterInfo[i].isVisible) continue;
                var ch = info.characterInfo[i];
                minX = Mathf.Min(minX, ch.bottomLeft.x);
                maxX = Mathf.Max(maxX, ch.topRight.x);
            }
            // With no visible characters, such as text of only spaces, minX stays at
            // float.MaxValue and this return applies.
            if (maxX <= minX) return;

            float width = maxX - minX;
            float centerX = (minX + maxX) * 0.5f;

            // 弯曲：半径 = (width/2) / sin(angle)
            float maxAngle = arcAmount * Mathf.PI * 0.5f; // 0 ~ 90°
            float halfSin = Mathf.Sin(maxAngle);

            if (halfSin < 0.0001f) return;

            // Example: width 200 and arcAmount 0.5 give maxAngle 45° and radius 100 / 0.707 ≈
            // 141.4. A character at the very edge would sit at centerX ± 100, offset by 0.293 ×
            // 141.4 ≈ 41.4 in y. At arcAmount 1 the radius is 100 and the edges rise by 100.
            float radius = (width * 0.5f) / halfSin;

            float dir = direction == BendDirection.Up ? 1f : -1f;

            for (int i = 0; i < info.characterCount; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible) continue;

                int matIdx = ch.materialReferenceIndex;
                int vertIdx = ch.vertexIndex;
                Vector3[] verts = info.meshInfo[matIdx].vertices;

                // 字符中心
                float charCenterX = (ch.bottomLeft.x + ch.topRight.x) * 0.5f;
                float charCenterY = (ch.bottomLeft.y + ch.topRight.y) * 0.5f;

                // 按字符中心在弧上的角度
                float normX = Mathf.Clamp((charCenterX - centerX) / (width * 0.5f), -1f, 1f);
                float angle = normX * maxAngle; // -max .. +max

                Vector3 angleOrigin = new(charCenterX, charCenterY, 0f);

                // 弧线上的位置
                Vector3 newPos = new(
                    centerX + Mathf.Sin(angle) * radius,
                    charCenterY + dir * (1f - Mathf.Cos(angle)) * radius,
                    0f
                );

                // The curve's slope at this angle is dir * angle, so each glyph turns along it.
                Quaternion rot = Quaternion.Euler(0f, 0f, dir * angle * Mathf.Rad2Deg);

                // 移动字符到弧线上，并应用旋转
                for (int v = 0; v < 4; v++)
                {
                    // Each of the quad's four corners is rotated about the character's centre and
                    // then moved with it to newPos, so the glyph keeps its shape.
                    Vector3 rel = verts[vertIdx + v] - angleOrigin;
                    verts[vertIdx + v] = newPos + rot * rel;
                }

                info.meshInfo[matIdx].mesh.vertices = verts;
            }

            // 顶点画上去
            for (int i = 0; i < info.meshInfo.Length; i++)
            {
                var mesh = info.meshInfo[i];
                mesh.mesh.RecalculateBounds();
                _text.UpdateGeometry(mesh.mesh, i);
            }
        }
        finally
        {
            // The early returns above also pass through here, so the flag is always cleared. The
            // subscription is restored unless the component was destroyed.
            if (this != null)
            {
                SubscribeToTextChanged();
            }
            _applying = false;
        }
    }
}
