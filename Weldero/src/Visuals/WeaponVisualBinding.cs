/*
 * Ties a fate snapshot to the exact weapon model it was made for. FateVisualModelIdentity records
 * the prefab hash, variant, quality and back-attach state stamped on an attached model.
 * WeaponVisualBinding encodes a snapshot as "1|hash|rank|seed|signature" and decodes it again. It
 * applies a surface glow only when the model's stamped hash, the snapshot's hash and the caller's
 * current hash all agree, and otherwise strips any glow from the model.
 */
using System.Globalization;
using UnityEngine;

namespace Weldero.Visuals;

public sealed class FateVisualModelIdentity : MonoBehaviour
{
    public int PrefabHash;
    public int Variant;
    public int Quality;
    public bool Back;
}

public static class WeaponVisualBinding
{
    /// <summary>
    /// rank is clamped to 0..12, which keeps encoded snapshots within the range TryDecode accepts.
    /// </summary>
    public static string Encode(int prefabHash, int rank, int seed, FateVisualStyle style) =>
        "1|" + prefabHash.ToString(CultureInfo.InvariantCulture) + "|" + Mathf.Clamp(rank, 0, 12).ToString(CultureInfo.InvariantCulture) + "|" +
        seed.ToString(CultureInfo.InvariantCulture) + "|" + style.Signature;

    public static bool TryDecode(string? snapshot, out int hash, out int rank, out int seed, out FateVisualStyle style)
    {
        // All outputs are reset before parsing. On failure they may hold partially parsed values,
        // so callers should rely only on the return value.
        hash = rank = seed = 0; style = FateVisualStyle.FromFate(null);
        if (snapshot == null || snapshot.Length > 128) return false;
        string[] parts = snapshot.Split('|');
        // rank uses NumberStyles.None, so negative ranks fail to parse. The hash and seed may be
        // signed.
        return parts.Length == 5 && parts[0] == "1" && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out hash) &&
            int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out rank) && rank <= 12 &&
            int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out seed) &&
            FateVisualStyle.TryDecode(parts[4], out style);
    }

    public static bool TryApply(GameObject? model, int currentPrefabHash, string? snapshot, FateVisualStyle? setPalette = null, int? setKey = null)
    {
        if (!model) return false;
        FateVisualModelIdentity? identity = model.GetComponent<FateVisualModelIdentity>();
        // A missing identity or a PrefabHash of 0 counts as an unstamped model. Any mismatch
        // strips the visuals, so a snapshot for a replaced weapon never paints the new model.
        if (!identity || identity.PrefabHash == 0 || identity.PrefabHash != currentPrefabHash ||
            !TryDecode(snapshot, out int hash, out int rank, out int seed, out FateVisualStyle style) || hash != currentPrefabHash)
        {
            Clear(model); return false;
        }
        FateGlow? old = model.GetComponent<FateGlow>();
        // The older FateGlow is torn down first so it does not coexist with the surface glow
        // attached next.
        if (old) { old.ClearVisual(); UnityEngine.Object.Destroy(old); }
        WeaponSurfaceGlow.Attach(model, rank, seed, setPalette == null ? style : style.WithSetPalette(setPalette), setKey);
        return true;
    }

    /// <summary>
    /// Removes both kinds of glow. Null or destroyed models are ignored.
    /// </summary>
    public static void Clear(GameObject? model)
    {
        if (!model) return;
        model.GetComponent<WeaponSurfaceGlow>()?.ClearSurface();
        FateGlow? old = model.GetComponent<FateGlow>();
        if (old) { old.ClearVisual(); UnityEngine.Object.Destroy(old); }
    }
}
