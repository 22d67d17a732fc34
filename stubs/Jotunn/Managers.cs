// Stand-in for Jotunn's GUI and prefab managers (Jotunn.dll); not the real library.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        static GUIManager _instance;
        public static GUIManager Instance => _instance ??= new GUIManager();

        // Open BlockInput(true) requests; the plug-in reads this private counter by reflection.
        static int InputBlockRequests;
        public static void BlockInput(bool state) => InputBlockRequests = state ? InputBlockRequests + 1 : Math.Max(0, InputBlockRequests - 1);

        static GameObject _front;
        public static GameObject CustomGUIFront => _front ? _front : _front = CreateCanvas("CustomGUIFront", 1);
        static GameObject CreateCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            go.GetComponent<Canvas>().sortingOrder = order;
            Object.DontDestroyOnLoad(go);
            return go;
        }

        public ColorBlock ValheimButtonColorBlock { get; } = new()
        {
            normalColor = new Color(0.824f, 0.824f, 0.824f), highlightedColor = new Color(1f, 0.786f, 0.088f), pressedColor = new Color(0.537f, 0.556f, 0.556f),
            selectedColor = new Color(1f, 0.786f, 0.088f), disabledColor = new Color(0.566f, 0.566f, 0.566f, 0.502f), colorMultiplier = 1f, fadeDuration = 0.1f
        };

        TMP_FontAsset _averia, _norse;
        public TMP_FontAsset TMP_AveriaSansLibre => _averia ? _averia : _averia = Font("Valheim-AveriaSansLibre");
        public TMP_FontAsset TMP_Norse => _norse ? _norse : _norse = Font("Valheim-Norse");
        // The game's font asset when one is loaded, else an empty one under the game's name.
        static TMP_FontAsset Font(string name)
        {
            var font = PrefabManager.Cache.GetPrefab<TMP_FontAsset>(name);
            if (font) return font;
            font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = name;
            return font;
        }

        readonly Dictionary<string, Sprite> _sprites = new();
        // A loaded sprite of that name, else a blank placeholder (the game's UI atlas is not here).
        public Sprite GetSprite(string spriteName)
        {
            if (_sprites.TryGetValue(spriteName, out var sprite) && sprite) return sprite;
            sprite = PrefabManager.Cache.GetPrefab<Sprite>(spriteName);
            if (!sprite)
            {
                sprite = Sprite.Create(new Texture2D(4, 4) { name = spriteName }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                sprite.name = spriteName;
            }
            return _sprites[spriteName] = sprite;
        }
    }

    public static class PrefabManager
    {
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }
    }
}
