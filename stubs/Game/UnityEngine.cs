// Stand-in for UnityEngine, the game's engine: plain objects with the members the plug-in and
// the start use. Nothing of the engine runs.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class MonoBehaviour : Object { }

    public sealed class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }
}
