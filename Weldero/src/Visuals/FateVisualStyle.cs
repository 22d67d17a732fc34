/*
 * Holds an immutable per-channel power array clamped to 0..10001, where a power p above 1 means
 * strength (p-1)/10000 and 0 or 1 means inactive. Instances come from perk evaluation (FromFate),
 * raw channel values, per-channel maximums across styles (Combine), or decoding a Signature
 * string. Derived views, namely active channels, the element subset, composition layers, peak
 * strength and tier, are computed once in the constructor. WithSetPalette yields a copy that keeps
 * its own geometry data but reports a second style's signature as PaletteSignature. ColorAt and
 * EnergyAt sample gradients across the visible or active channels.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Weldero.Visuals;
using Core;

/// <summary>Elemental composition used by visual surfaces.</summary>
public sealed class FateVisualStyle
{
    /// <summary>
    /// Twelve colors indexed by channel number. Entry 5 doubles as the fallback for out-of-range
    /// channels and for styles with no visible layers.
    /// </summary>
    private static readonly Color[] Colors =
    {
        new(1f, .28f, .035f), new(.35f, .76f, 1f), new(.52f, .65f, 1f),
        new(.46f, .8f, .22f), new(.7f, .89f, 1f), new(.82f, .85f, .9f),
        new(1f, .78f, .34f), new(.44f, .76f, .53f), new(.62f, .88f, .85f), new(.86f, .12f, .2f), new(.64f, .43f, 1f), new(.14f, .65f, .76f)
    };
    /// <summary>
    /// powers holds one entry per PerkVisualPalette.ChannelCount; channels lists the indexes whose
    /// power exceeds 1; elements keeps only those indexes below 5.
    /// </summary>
    private readonly int[] powers, elements, channels;
    /// <summary>
    /// This is set only by the copy constructor, so it is null for every style built from raw
    /// values.
    /// </summary>
    private readonly FateVisualStyle? setPalette;
    public string Signature { get; }
    /// <summary>Geometry remains perk-driven while surface paint may follow an equipped set.</summary>
    public string PaletteSignature => setPalette?.Signature ?? Signature;
    public int ElementCount => elements.Length;
    public System.Collections.Generic.IReadOnlyList<int> ActiveElements => elements;
    public System.Collections.Generic.IReadOnlyList<int> ActiveChannels => channels;
    public PerkVisualComposition Composition { get; }
    public System.Collections.Generic.IReadOnlyList<int> VisibleChannels { get; }
    public float PeakStrength { get; }
    public bool IsVisible => channels.Length > 0;
    /// <summary>Discrete intensity tier derived from the peak channel strength.</summary>
    public int Tier => !IsVisible ? 0 : PeakStrength >= .9f ? 4 : PeakStrength >= .65f ? 3 : PeakStrength >= .33f ? 2 : 1;
    public string ProfileName => Tier switch { 4 => "Exceptional essence", 3 => "Intense essence", 2 => "Awakened essence", 1 => "Kindled essence", _ => "Dormant" };

    /// <summary>
    /// A power of 5001 gives (5001-1)/10000 = 0.5, and a power of 1 gives 0. Negative or
    /// out-of-range channels also return 0.
    /// </summary>
    public float ElementStrength(int channel) => channel >= 0 && channel < powers.Length && powers[channel] > 0 ? (powers[channel] - 1) / 10000f : 0f;
    public Color ElementColor(int channel) => channel < 0 || channel >= Colors.Length ? Colors[5] : Colors[channel];

    /// <summary>
    /// Essence goes to channel 5, 6 or 7 according to fallbackTheme 0, 1 or 2; any other theme
    /// drops it. For example, theme 1 with essence 3000 puts 3000 at index 6 and 0 at indexes 5 and
    /// 7.
    /// </summary>
    public FateVisualStyle(int fire = 0, int frost = 0, int lightning = 0, int poison = 0, int spirit = 0, int fallbackTheme = 0, int essence = 0)
        : this(new[] { fire, frost, lightning, poison, spirit, fallbackTheme == 0 ? essence : 0, fallbackTheme == 1 ? essence : 0, fallbackTheme == 2 ? essence : 0 }) { }

    private FateVisualStyle(int[] values)
    {
        // Inputs shorter than ChannelCount are padded with zeros, entries beyond it are ignored,
        // and each value is clamped into 0..10001.
        powers = Enumerable.Range(0, PerkVisualPalette.ChannelCount).Select(i => i < values.Length ? Math.Max(0, Math.Min(10001, values[i])) : 0).ToArray();
        // The strict "> 1" means a power of 1, which is strength 0, never counts as active or
        // visible.
        channels = Enumerable.Range(0, powers.Length).Where(i => powers[i] > 1).ToArray();
        elements = channels.Where(i => i < 5).ToArray();
        Composition = PerkVisualComposition.FromEncoded(powers);
        VisibleChannels = Composition.Layers.Select(layer => layer.Channel).ToArray();
        // The peak is taken only over active channels; with none, it is 0 and the tier is 0.
        PeakStrength = channels.Length == 0 ? 0 : channels.Max(ElementStrength);
        // The "3:" form always lists every channel's power. TryDecode accepts a "3:" string only
        // when it has exactly 12 values.
        Signature = "3:" + string.Join(",", powers.Select(x => x.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The arrays are shared by reference with own rather than copied. Signature joins both
    /// signatures with "~", so a paletted style never matches its unpaletted source by Signature.
    /// </summary>
    private FateVisualStyle(FateVisualStyle own, FateVisualStyle palette)
    {
        powers = own.powers; elements = own.elements; channels = own.channels; PeakStrength = own.PeakStrength;
        Composition = own.Composition; VisibleChannels = own.VisibleChannels;
        setPalette = palette; Signature = own.Signature + "~" + palette.Signature;
    }

    public FateVisualStyle WithSetPalette(FateVisualStyle palette) => new(this, palette);

    /// <summary>
    /// Keeps the largest power per channel. For example, [3000, 0, …] and [1000, 5000, …] give
    /// [3000, 5000, …]. An empty sequence yields an all-zero, invisible style.
    /// </summary>
    public static FateVisualStyle Combine(System.Collections.Generic.IEnumerable<FateVisualStyle> styles)
    {
        int[] acc = new int[PerkVisualPalette.ChannelCount];
        foreach (FateVisualStyle style in styles)
            for (int i = 0; i < acc.Length; i++) acc[i] = Math.Max(acc[i], style.powers[i]);
        return new FateVisualStyle(acc);
    }

    /// <summary>
    /// On any decode failure this returns the all-zero default style rather than throwing.
    /// </summary>
    public static FateVisualStyle Decode(string? value)
    {
        TryDecode(value, out FateVisualStyle style);
        return style;
    }

    /// <summary>
    /// style starts as the all-zero default and stays that way on every failure path. Strings over
    /// 80 characters are rejected. "2:" carries 8 values and the constructor pads the rest with
    /// zeros. NumberStyles.None rejects signs and whitespace, and each value must lie within
    /// 0..10001.
    /// </summary>
    public static bool TryDecode(string? value, out FateVisualStyle style)
    {
        style = new FateVisualStyle();
        if (string.IsNullOrEmpty(value) || value!.Length > 80) return false;
        int count = value.StartsWith("3:", StringComparison.Ordinal) ? 12 : value.StartsWith("2:", StringComparison.Ordinal) ? 8 : 0;
        if (count == 0) return false;
        string[] parts = value.Substring(2).Split(',');
        if (parts.Length != count) return false;
        int[] values = new int[count];
        for (int i = 0; i < values.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]) || values[i] < 0 || values[i] > 10001) return false;
        style = new FateVisualStyle(values);
        return true;
    }

    public static FateVisualStyle FromChannels(params int[] strengths) => new(strengths);

    /// <summary>
    /// A null fate yields the all-zero style. With an item, an element counts in the damage mask
    /// when its base damage plus its per-level damage is positive. Only perks that EffectRuntime
    /// reports as implemented are evaluated.
    /// </summary>
    public static FateVisualStyle FromFate(Fateprint? fate, ItemDrop.ItemData? item = null)
    {
        if (fate == null) return new FateVisualStyle();
        PerkVisualElements damageMask = default;
        if (item != null)
        {
            var damage = item.m_shared.m_damages; var per = item.m_shared.m_damagesPerLevel;
            if (damage.m_fire + per.m_fire > 0) damageMask |= PerkVisualElements.Fire;
            if (damage.m_frost + per.m_frost > 0) damageMask |= PerkVisualElements.Frost;
            if (damage.m_lightning + per.m_lightning > 0) damageMask |= PerkVisualElements.Lightning;
            if (damage.m_poison + per.m_poison > 0) damageMask |= PerkVisualElements.Poison;
            if (damage.m_spirit + per.m_spirit > 0) damageMask |= PerkVisualElements.Spirit;
        }
        PerkVisualPower power = PerkVisualPower.Evaluate(fate.Perks.Where(Effects.EffectRuntime.IsImplemented), damageMask);
        return new FateVisualStyle(Enumerable.Range(0, PerkVisualPalette.ChannelCount).Select(power.EncodedStrength).ToArray());
    }

    /// <summary>
    /// t is clamped to 0..1 and spread across the visible channels, and neighbours are blended with
    /// a smoothstep. For example, with 3 visible channels and t=0.75, scaled is 1.5, so a=1, b=2
    /// and the blend is SmoothStep(0.5)=0.5.
    /// </summary>
    public Color ColorAt(float t, int rank = 0)
    {
        var visible = VisibleChannels;
        if (visible.Count == 0) return Colors[5];
        float scaled = Mathf.Clamp01(t) * Math.Max(0, visible.Count - 1);
        int a = Mathf.FloorToInt(scaled), b = Math.Min(visible.Count - 1, a + 1);
        return Color.Lerp(Colors[visible[a]], Colors[visible[b]], Mathf.SmoothStep(0, 1, scaled - a));
    }

    /// <summary>
    /// This works like ColorAt but walks the active channels and interpolates their strengths
    /// linearly. With one channel, a and b are both 0 and the result is that channel's strength for
    /// any t.
    /// </summary>
    public float EnergyAt(float t)
    {
        if (channels.Length == 0) return 0;
        float scaled = Mathf.Clamp01(t) * Math.Max(0, channels.Length - 1);
        int a = Mathf.FloorToInt(scaled), b = Math.Min(channels.Length - 1, a + 1);
        return Mathf.Lerp(ElementStrength(channels[a]), ElementStrength(channels[b]), scaled - a);
    }
}
