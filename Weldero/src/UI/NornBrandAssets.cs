/*
 * Loads brand PNGs embedded in the assembly as sprites on first request and caches them by name
 * until Clear destroys them. Dedicated servers get null, and a failed load is logged and cached as
 * null so callers can fall back to text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Weldero.UI;

/// <summary>Embedded Weldero brand artwork.</summary>
internal static class NornBrandAssets
{
    private static readonly Dictionary<string, Sprite> Sprites = new();

    internal static Sprite Lockup => Load("lockup");
    internal static Sprite Emblem => Load("emblem");
    internal static Sprite KeyArt => Load("keyart");

    private static Sprite Load(string asset)
    {
        if (ZNet.instance && ZNet.instance.IsDedicated()) return null;
        if (Sprites.TryGetValue(asset, out Sprite cached)) return cached;
        // Reserving the slot first leaves a cached null after a failure, so later requests return
        // null at once instead of retrying and logging again.
        Sprites[asset] = null;

        Texture2D texture = null;
        try
        {
            string resource = "Weldero.Brand." + asset + ".png";
            using Stream stream = typeof(NornBrandAssets).Assembly.GetManifestResourceStream(resource);
            if (stream == null) throw new InvalidDataException("Missing embedded brand asset: " + asset);
            using MemoryStream data = new();
            stream.CopyTo(data);
            // The 2x2 size is only a placeholder: LoadImage replaces it with the decoded image's
            // size, and its true argument makes the texture non-readable afterwards.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "Weldero " + asset, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.DontSave
            };
            if (!texture.LoadImage(data.ToArray(), true)) throw new InvalidDataException("Invalid embedded brand image: " + asset);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = "Weldero " + asset;
            sprite.hideFlags = HideFlags.DontSave;
            Sprites[asset] = sprite;
            return sprite;
        }
        catch (Exception exception)
        {
            // Destroys the half-built texture so a failed decode leaves no texture behind.
            if (texture) UnityEngine.Object.Destroy(texture);
            Plugin.LogWarning("Brand artwork unavailable; using text fallback. " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Destroys each cached sprite with its texture and empties the cache, so the next property
    /// access loads again, including names that failed before.
    /// </summary>
    internal static void Clear()
    {
        foreach (Sprite sprite in Sprites.Values)
            if (sprite)
            {
                Texture2D texture = sprite.texture;
                UnityEngine.Object.Destroy(sprite);
                if (texture) UnityEngine.Object.Destroy(texture);
            }
        Sprites.Clear();
    }
}
