/*
 * Loads a platform-specific Unity asset bundle embedded in the assembly, takes two shaders from it
 * and hands out shared materials built on them. EnsureLoaded runs the load once, and each material
 * factory calls it first, returning null when it fails. One surface material is shared, with
 * per-item variation applied through ApplySurfaceStyle on a MaterialPropertyBlock. Particle
 * materials are cached per element and accent pair. Shutdown destroys the cached materials,
 * unloads the bundle and clears the attempt flag so the next call loads again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
namespace Weldero.Visuals;

/// <summary>
/// Loads the authored VFX bundle only through its embedded DLL manifest resource.
/// </summary>
public static class AuthoredVfxAssets {
  /// <summary>
  /// Keyed by element * 2 plus 1 for accent, so element 3 flow is key 6 and element 3 sparks is key
  /// 7.
  /// </summary>
  private static readonly Dictionary<int, Material> ParticleMaterials = [];
  private static AssetBundle bundle;
  private static Shader surfaceShader;
  private static Shader particleShader;
  private static Material surfaceMaterial;
  /// <summary>
  /// Set before the load body runs, so a failed load is not retried until Shutdown resets it.
  /// </summary>
  private static bool attempted;
  private static Texture flameAtlas;

  public static string Diagnostic { get; private set; } = "Not loaded";
  public static bool IsReady => EnsureLoaded();
  public static int SharedMaterialCount =>
      (surfaceMaterial ? 1 : 0) + ParticleMaterials.Count;
  public static int SharedTextureCount => flameAtlas ? 1 : 0;
  public static string SelectedShader => !surfaceShader || !particleShader
      ? Diagnostic
      : surfaceShader.name + "; " + particleShader.name;

  public static int[] DominantChannels(FateVisualStyle style) =>
      [.. style.VisibleChannels];

  /// <summary>
  /// After the first attempt this only reports whether both shaders exist. When
  /// FateVisuals.Available is false, attempted stays false so a later call can still try.
  /// </summary>
  private static bool EnsureLoaded() {
    if (attempted) {
      return surfaceShader && particleShader;
    }
    if (!FateVisuals.Available) {
      return false;
    }
    attempted = true;
    try {
      // The Windows editor maps to "windows" but any other editor or platform gets an empty name
      // and throws below.
      var platform = Application.platform == RuntimePlatform.LinuxPlayer
          ? "linux"
          : Application.platform is RuntimePlatform.WindowsPlayer
              or RuntimePlatform.WindowsEditor
              ? "windows" : "";
      if (platform.Length == 0) {
        throw new NotSupportedException(
            "Authored VFX currently support Windows and Linux players.");
      }

      using (var resource = typeof(AuthoredVfxAssets).Assembly
          .GetManifestResourceStream("Weldero.Vfx." + platform + ".bundle")) {
        if (resource == null) {
          throw new FileNotFoundException("The authored " + platform +
              " VFX bundle is missing from this build.");
        }
        // The resource stream is copied whole because LoadFromMemory takes a byte array.
        using var copy = new MemoryStream();
        resource.CopyTo(copy);
        bundle = AssetBundle.LoadFromMemory(copy.ToArray());
      }
      if (!bundle) {
        throw new InvalidDataException("Unity could not load the authored VFX bundle.");
      }
      surfaceShader = bundle.LoadAsset<Shader>(
          "Assets/Weldero/Shaders/ElementalSurface.shader");
      particleShader = bundle.LoadAsset<Shader>(
          "Assets/Weldero/Shaders/ElementalParticle.shader");
      if (!surfaceShader || !particleShader || !surfaceShader.isSupported ||
          !particleShader.isSupported) {
        throw new NotSupportedException("The authored VFX shaders are unavailable for " +
            SystemInfo.graphicsDeviceType + " (surface=" + (
                !surfaceShader ? "missing" : surfaceShader.isSupported.ToString()) +
            ", particles=" + (!particleShader ? "missing" : particleShader.isSupported.ToString()) +
            ").");
      }
      Diagnostic = "Authored VFX ready: " + platform + " / " +
          SystemInfo.graphicsDeviceType;
    } catch (Exception ex) {
      // The shaders are nulled and the bundle unloaded with its objects, so every later
      // EnsureLoaded call returns false while Diagnostic keeps the failure message.
      Diagnostic = ex.Message;
      Plugin.LogWarning("Equipment VFX: " + Diagnostic);
      particleShader = null;
      surfaceShader = null;
      if (bundle) {
        bundle.Unload(true);
      }
      bundle = null;
      return false;
    }
    return true;
  }

  public static Material CreateSurfaceMaterial(FateVisualStyle style, int seed,
      bool armor) {
    if (!EnsureLoaded()) {
      return null;
    }
    // Unity's bool check also catches a destroyed material and recreates it. style, seed and armor
    // do not change the result here.
    if (!surfaceMaterial) {
      surfaceMaterial = new Material(surfaceShader) {
        name = "Weldero authored equipment surface",
        hideFlags = HideFlags.DontSave
      };
    }
    return surfaceMaterial;
  }

  public static void ApplySurfaceStyle(MaterialPropertyBlock block,
      FateVisualStyle style, int seed, bool armor) {
    var channels = DominantChannels(style);
    // With no visible channels, element 5 serves as both primary and secondary.
    int primary = channels.Length > 0 ? channels[0] : 5;
    int secondary = channels.Length > 1 ? channels[1] : primary;
    block.SetColor("_Tint", style.ElementColor(primary));
    block.SetColor("_SecondaryTint", style.ElementColor(secondary));
    block.SetFloat("_Element", primary);
    block.SetFloat("_SecondaryElement", secondary);
    block.SetFloat("_Strength", style.ElementStrength(primary));
    // With one channel the secondary strength is zero even though secondary equals primary.
    block.SetFloat("_SecondaryStrength", channels.Length > 1
        ? style.ElementStrength(secondary) : 0f);
    block.SetFloat("_AccentWeight", (float)style.Composition.SecondaryWeight);
    // The uint cast keeps negative seeds non-negative before the modulo, so the value stays
    // between 0 and about 137; seed 10010 gives 3 * 0.0137 = 0.0411.
    block.SetFloat("_Seed", (uint)seed % 10007u * 0.0137f);
    block.SetFloat("_SurfaceMode", armor ? 1 : 0);
  }

  public static Material CreateParticleMaterial(int element, bool accent) {
    if (!EnsureLoaded()) {
      return null;
    }
    int key = element * 2 + (accent ? 1 : 0);
    // A destroyed cached entry fails the check and is rebuilt. _Reduced is refreshed on reuse so a
    // change to FateVisuals.Reduced reaches existing materials.
    if (ParticleMaterials.TryGetValue(key, out var material) && material) {
      material.SetFloat("_Reduced", FateVisuals.Reduced ? 1 : 0);
      return material;
    }
    material = new Material(particleShader) {
      name = "Weldero authored " + element + (accent ? " sparks" : " flow"),
      hideFlags = HideFlags.DontSave
    };
    material.SetFloat("_Element", element);
    material.SetFloat("_Accent", accent ? 1 : 0);
    material.SetFloat("_Reduced", FateVisuals.Reduced ? 1 : 0);
    // If the prefab, child path, renderer or texture is absent, the material keeps the shader's
    // own texture and _NativeFlame stays unset.
    if (element == 0 && !accent) {
      // Reuse the game's native torch flame atlas.
      var sword = ObjectDB.instance
          ? ObjectDB.instance.GetItemPrefab("SwordDyrnwyn") : null;
      var flame = sword ? sword.transform.Find("attach/Burny vfx/fx_Torch_Basic") : null;
      var nativeMaterial = flame
          ? flame.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null;
      if (nativeMaterial && nativeMaterial.mainTexture) {
        flameAtlas = nativeMaterial.mainTexture;
        material.SetTexture("_MainTex", flameAtlas);
        material.SetFloat("_NativeFlame", 1f);
      }
    }
    ParticleMaterials[key] = material;
    return material;
  }

  /// <summary>
  /// flameAtlas is only dropped, not destroyed, because it comes from the game's own material.
  /// </summary>
  public static void Shutdown() {
    if (surfaceMaterial) {
      UnityEngine.Object.Destroy(surfaceMaterial);
    }
    foreach (var material in ParticleMaterials.Values) {
      if (material) {
        UnityEngine.Object.Destroy(material);
      }
    }
    ParticleMaterials.Clear();
    surfaceMaterial = null;
    flameAtlas = null;
    if (bundle) {
      bundle.Unload(true);
    }
    bundle = null;
    particleShader = null;
    surfaceShader = null;
    attempted = false;
    Diagnostic = "Not loaded";
  }
}
