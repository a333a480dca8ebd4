// Stand-in for the Unity engine, which can't be had here: objects, components and the frame loop,
// with only the members that the plugin, the game's stand-in and the example host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public class Object {
    internal bool destroyed;
    public string name;

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b) {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => base.Equals(other);
    public override int GetHashCode() => base.GetHashCode();

    // Destroys at once rather than at the end of the frame.
    public static void Destroy(Object obj) {
        if (obj == null) return;
        if (obj is GameObject go) {
            foreach (var child in GameObject.all.Where(o => o.transform.parent == go.transform).ToList()) Destroy(child);
            foreach (var component in go.components.ToList()) Destroy(component);
            GameObject.all.Remove(go);
        } else if (obj is Component component) {
            if (component is Behaviour behaviour && behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
            if (component is MonoBehaviour mono) mono.Send("OnDestroy");
            component.gameObject.components.Remove(component);
        }
        obj.destroyed = true;
    }
    public static void DontDestroyOnLoad(Object target) {
        if (target is GameObject go) go.persistent = true;
        else if (target is Component component) component.gameObject.persistent = true;
    }
    public static T FindFirstObjectByType<T>() where T : Object =>
        GameObject.all.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().FirstOrDefault();
}

public sealed class GameObject : Object {
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    internal bool persistent;
    bool activeSelf = true;
    public int layer;
    public readonly Transform transform;

    public GameObject(string name = "New Game Object") { this.name = name; all.Add(this); transform = AddComponent<Transform>(); }
    public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    // Deactivating calls OnDisable on the behaviours of this object and its children that were active.
    public void SetActive(bool value) {
        var before = all.Where(o => o.activeInHierarchy).ToList();
        activeSelf = value;
        foreach (var go in before.Where(o => !o.activeInHierarchy))
            foreach (var behaviour in go.components.OfType<Behaviour>().Where(b => b.enabled).ToList()) behaviour.Send("OnDisable");
    }
    public T AddComponent<T>() where T : Component {
        var component = (T)Activator.CreateInstance(typeof(T), true);
        component.gameObject = this;
        components.Add(component);
        if (component is MonoBehaviour mono) mono.Send("Awake");
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInParent<T>() {
        for (var t = transform; t != null; t = t.parent) {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    // Calls a Unity message (Awake, Update, OnGUI...) by name, as the engine does.
    internal void Send(string message) {
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

public class Behaviour : Component {
    public bool enabled = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour {
    public bool useGUILayout = true;
}

// Positions only: no rotation or scale.
public class Transform : Component {
    public Transform parent;
    public Vector3 localPosition;
    public Vector3 position {
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }
    public Vector3 TransformPoint(Vector3 point) => position + point;
    public Vector3 InverseTransformPoint(Vector3 point) => point - position;
}

// An orthographic camera looking down the z axis over the whole screen.
public class Camera : Behaviour {
    public float orthographicSize = 5f;
    public static Camera main => FindFirstObjectByType<Camera>();
    public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
    public Vector3 WorldToScreenPoint(Vector3 world) {
        Vector3 offset = world - transform.position;
        float pixelsPerUnit = Screen.height / (2f * orthographicSize);
        return new Vector3(Screen.width / 2f + offset.x * pixelsPerUnit, Screen.height / 2f + offset.y * pixelsPerUnit, offset.z);
    }
}

public static class Time {
    public static float time, unscaledTime, timeScale = 1f;
    public static int frameCount;
}

public static class Screen {
    public static int width = 1920, height = 1080;
}

// The engine's player loop, which a host runs one frame at a time.
public static class EngineLoop {
    // Advances time, runs Update, LateUpdate and a Repaint OnGUI on active enabled behaviours, and
    // returns what OnGUI drew.
    public static List<GUI.Drawn> Frame(float seconds) {
        Time.frameCount++;
        Time.time += seconds * Time.timeScale;
        Time.unscaledTime += seconds;
        GUI.drawn.Clear();
        foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" }) {
            Event.current = new Event { type = EventType.Repaint };
            foreach (var behaviour in GameObject.all.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
                if (behaviour != null && behaviour.isActiveAndEnabled) behaviour.Send(message);
        }
        return GUI.drawn.ToList();
    }
}
}

namespace UnityEngine.SceneManagement {
public struct Scene {
    public string name;
}

public static class SceneManager {
    static Scene active = new Scene { name = "Main" };
    public static event Action<Scene> sceneUnloaded;

    // Replaces the scene: every object not kept with DontDestroyOnLoad is destroyed.
    public static void LoadScene(string sceneName) {
        foreach (var go in GameObject.all.Where(o => !o.persistent && o.transform.parent == null).ToList()) Object.Destroy(go);
        var unloaded = active;
        active = new Scene { name = sceneName };
        sceneUnloaded?.Invoke(unloaded);
    }
}
}
