// Stand-in for the Unity engine: plain objects, components and the few engine services the plugin and the host call.
namespace UnityEngine {
    /// <summary>
    /// Imitates the Unity types the plugin and tests touch: a GameObject keeps its components in a
    /// list that GetComponent searches, and Awake runs when a component is added.
    /// </summary>
    public class Object {
        public string name;
        public HideFlags hideFlags;
        /// <summary>
        /// Only a null check here; Unity's conversion also gives false for a destroyed object.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// A shallow MemberwiseClone that ignores parent, unlike Unity, which makes a full copy
        /// placed under parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.MemberwiseClone();
        public static void DontDestroyOnLoad(Object target) { }
    }
    public enum HideFlags { HideAndDontSave = 61 }
    public class Component : Object {
        public GameObject gameObject;
    }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public class Animator : Behaviour {
        public float speed = 1f;
    }
    public class GameObject : Object {
        readonly List<Component> components = new();
        public Transform transform;
        public bool activeSelf = true;
        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // As the engine does, Awake runs as soon as the component is added.
            type.GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public void SetActive(bool value) => activeSelf = value;
    }
    public class Texture2D : Object {
        public int width, height;
        public Texture2D(int width, int height) {
            this.width = width;
            this.height = height;
        }
    }
    public static class ImageConversion {
        // Takes the size from a PNG's IHDR header; other data is refused.
        public static bool LoadImage(this Texture2D tex, byte[] data) {
            // Unlike Unity, JPG data is refused and no pixels are decoded.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return false;
            tex.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
    public class Sprite : Object {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
    public record struct Rect(float x, float y, float width, float height);
    public record struct Vector2(float x, float y);
    public record struct Vector3(float x, float y, float z) {
        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }
    public record struct Ray(Vector3 origin, Vector3 direction);
    public struct Color { }
    public enum KeyCode { None }
    public static class Input {
        public static HashSet<KeyCode> held = new(), pressed = new();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }
    public static class Mathf {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }
    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
    }
    public static class Time {
        public static float fixedDeltaTime = 1f / 60f;
    }
}
namespace UnityEngine.AddressableAssets {
    using UnityEngine.ResourceManagement.AsyncOperations;
    public static class Addressables {
        // The game fills it with its assets by key.
        public static Dictionary<string, Object> catalogue = new();
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            catalogue.TryGetValue((string)key, out var asset) && asset is T result ? new(result, AsyncOperationStatus.Succeeded) : new(default, AsyncOperationStatus.Failed);
    }
}
namespace UnityEngine.ResourceManagement.AsyncOperations {
    public enum AsyncOperationStatus { None, Succeeded, Failed }
    // Every load here has finished when the handle is made.
    public readonly struct AsyncOperationHandle<T>(T result, AsyncOperationStatus status) {
        public T Result => result;
        public AsyncOperationStatus Status => status;
        public Task<T> Task => System.Threading.Tasks.Task.FromResult(result);
        public event Action<AsyncOperationHandle<T>> Completed { add => value(this); remove { } }
        public void Release() { }
    }
}
namespace UnityEngine.Networking {
    public static class NetworkServer {
        public static bool active;
    }
}
namespace TMPro {
    public class TMP_InputField {
        public enum LineType { SingleLine }
    }
}
