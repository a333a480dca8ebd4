// Stand-in for the Unity engine's IMGUI, 2D physics, sprite and animation modules, with only the
// members that the plugin, the game's stand-in and the example host use. Nothing is rendered: GUI
// records what each frame draws, so that a host can print its screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
public enum EventType { Repaint }
public enum TextAnchor { UpperLeft, MiddleCenter }
public enum FontStyle { Normal, Bold }
public enum TextClipping { Overflow, Clip }
public enum TextureFormat { RGBA32 }

public class Event {
    /// <summary>
    /// current is always this one object here, and its type is always Repaint. In Unity it is set
    /// for each GUI event and is null outside OnGUI.
    /// </summary>
    public static Event current = new Event();
    public EventType type;
}

public static class GUI {
    // One label or texture drawn this frame.
    public sealed record Drawn(Rect Rect, Color Color, string Text, GUIStyle Style, Texture Texture);
    internal static readonly List<Drawn> drawn = new List<Drawn>();

    public static GUISkin skin = new GUISkin();
    public static Color color = Color.white;
    public static int depth;
    public static Matrix4x4 matrix;
    public static void Label(Rect position, GUIContent content, GUIStyle style) => drawn.Add(new Drawn(position, color, content.text, style, null));
    public static void DrawTexture(Rect position, Texture image) => drawn.Add(new Drawn(position, color, null, null, image));
}

public class GUISkin {
    public GUIStyle label = new GUIStyle();
}

public class GUIStyleState {
    public Color textColor;
}

public class GUIStyle {
    public TextAnchor alignment;
    public FontStyle fontStyle;
    public int fontSize = 12;
    public bool wordWrap, richText;
    public TextClipping clipping;
    public RectOffset padding = new RectOffset(), margin = new RectOffset();
    public GUIStyleState normal = new GUIStyleState();

    public GUIStyle() { }
    public GUIStyle(GUIStyle other) {
        alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; wordWrap = other.wordWrap;
        richText = other.richText; clipping = other.clipping; padding = other.padding; margin = other.margin;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }
    // Every character is taken as 0.6 of the font size wide; a line is 1.2 of it high.
    public Vector2 CalcSize(GUIContent content) => new Vector2(0.6f * fontSize * content.text.Length, 1.2f * fontSize);
}

public class GUIContent {
    public string text;
    public GUIContent() { }
    public GUIContent(string text) { this.text = text; }
}

public class RectOffset {
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
}

public class Texture : Object { }

public class Texture2D : Texture {
    public static Texture2D whiteTexture { get; } = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "white" };
    // Nothing is rendered, so the pixels are not kept.
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
    public void SetPixels(Color[] colors) { }
    public void Apply() { }
}

// An axis-aligned box of the given size around the object's position.
public class Collider2D : Behaviour {
    public Vector2 size = new Vector2(1f, 1f), offset;
    public Bounds bounds => new Bounds(transform.position + (Vector3)offset, size);
    public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
}

public class Rigidbody2D : Component { }

public struct RaycastHit2D {
    public Collider2D collider;
    public float distance;
}

public static class Physics2D {
    // Casts against the bounds of the enabled colliders on active objects in the layer mask and
    // fills results with the nearest hits first.
    public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask) {
        var hits = new List<RaycastHit2D>();
        foreach (var go in GameObject.all.Where(o => o.activeInHierarchy && (layerMask & 1 << o.layer) != 0))
            foreach (var collider in go.components.OfType<Collider2D>().Where(c => c.enabled)) {
                Bounds box = collider.bounds;
                float near = 0f, far = distance;
                for (int axis = 0; axis < 2; axis++) {
                    if (direction[axis] == 0f) {
                        if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) near = float.PositiveInfinity;
                        continue;
                    }
                    float enter = (box.min[axis] - origin[axis]) / direction[axis], exit = (box.max[axis] - origin[axis]) / direction[axis];
                    near = Math.Max(near, Math.Min(enter, exit)); far = Math.Min(far, Math.Max(enter, exit));
                }
                if (near <= far) hits.Add(new RaycastHit2D { collider = collider, distance = near });
            }
        int count = Math.Min(hits.Count, results.Length);
        hits.OrderBy(h => h.distance).Take(count).ToList().CopyTo(results);
        return count;
    }
}

public class Sprite : Object {
    public Vector2[] vertices;
}

public class SpriteRenderer : Behaviour {
    public Sprite sprite;
    public Color color = Color.white;
    public bool forceRenderingOff, flipX, flipY;
    public Matrix4x4 localToWorldMatrix => new Matrix4x4 { translation = transform.position };
}

public class AnimationEvent {
    public string functionName;
    public float time;
}

public class AnimationClip : Object {
    public float length;
    public AnimationEvent[] events = new AnimationEvent[0];
}

public class RuntimeAnimatorController : Object { }

public class AnimatorOverrideController : RuntimeAnimatorController {
    readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
    public AnimationClip this[string name] { get => clips.GetValueOrDefault(name); set => clips[name] = value; }
}

public struct AnimatorStateInfo {
    public int shortNameHash;
    public float normalizedTime, speed, speedMultiplier;
}

// Holds the state it was told to play; it neither advances time nor blends between states.
public class Animator : Behaviour {
    public float speed = 1f;
    public RuntimeAnimatorController runtimeAnimatorController;
    AnimatorStateInfo state;
    readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

    /// <summary>
    /// Uses string.GetHashCode, which modern .NET seeds afresh in each process, so the same name
    /// hashes differently between runs. Unity's hash of a name is fixed.
    /// </summary>
    public static int StringToHash(string name) => name.GetHashCode();
    public void Play(string stateName, int layer = 0, float normalizedTime = 0f) =>
        state = new AnimatorStateInfo { shortNameHash = StringToHash(stateName), normalizedTime = normalizedTime, speed = 1f, speedMultiplier = 1f };
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => state;
    public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
    public bool IsInTransition(int layer) => false;
    public void SetFloat(string name, float value) => parameters[name] = value;
    public float GetFloat(string name) => parameters.GetValueOrDefault(name);
    public bool GetBool(string name) => GetFloat(name) != 0f;
}
}
