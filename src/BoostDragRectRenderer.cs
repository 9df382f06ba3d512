using UnityEngine;

namespace BoostPP;

/// <summary>
/// Draws the drag-select rectangle (translucent fill and a border) on screen while shown.
/// Corners come in top-left screen coordinates, the same origin OnGUI draws in.
/// </summary>
public class BoostDragRectRenderer : MonoBehaviour
{
    private const float BORDER = 2f;
    private static Texture2D? s_fill;
    private static Texture2D? s_border;
    private bool _shown;
    private Rect _rect;

    public void Show()
    {
        // A new drag starts empty; nothing is drawn until the first SetRect.
        _rect = new Rect(0, 0, 0, 0);
        _shown = true;
    }

    public void Hide() => _shown = false;

    public void SetRect(Vector2 start, Vector2 end)
    {
        _rect = new Rect(Mathf.Min(start.x, end.x), Mathf.Min(start.y, end.y),
            Mathf.Abs(end.x - start.x), Mathf.Abs(end.y - start.y));
    }

    private void OnGUI()
    {
        if (!_shown || (_rect.width <= 0f && _rect.height <= 0f)) return;
        s_fill ??= MakeTexture("BoostPP drag rect fill", new Color(0.35f, 0.75f, 1f, 0.15f));
        s_border ??= MakeTexture("BoostPP drag rect border", new Color(0.35f, 0.75f, 1f, 0.9f));
        GUI.DrawTexture(_rect, s_fill);
        GUI.DrawTexture(new Rect(_rect.x, _rect.y, _rect.width, BORDER), s_border);
        GUI.DrawTexture(new Rect(_rect.x, _rect.yMax - BORDER, _rect.width, BORDER), s_border);
        GUI.DrawTexture(new Rect(_rect.x, _rect.y, BORDER, _rect.height), s_border);
        GUI.DrawTexture(new Rect(_rect.xMax - BORDER, _rect.y, BORDER, _rect.height), s_border);
    }

    private static Texture2D MakeTexture(string name, Color color)
    {
        var tex = new Texture2D(1, 1) { name = name };
        tex.SetPixel(0, 0, color);
        tex.Apply();
        return tex;
    }
}
