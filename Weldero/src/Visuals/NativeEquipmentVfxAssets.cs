/*
 * Builds stripped, standalone particle channels by copying particle systems found under item
 * prefabs registered in ObjectDB, for attaching to a caller's transform. Resolve walks a
 * per-element list of "prefab/child path" candidates and caches the first usable template, and
 * CreateChannel clones that template and removes everything but its particle system and renderer.
 * Each renderer material is swapped for a shared copy from OwnedMaterial, which is keyed by the
 * original's instance ID and rebuilt for transparent rendering. Shutdown destroys those material
 * copies and clears every cache, so later calls re-resolve from ObjectDB.
 */
using Weldero.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace Weldero.Visuals {
public static class NativeEquipmentVfxAssets {
    /// <summary>
    /// Template is a particle system inside an item prefab; Path records the candidate string that
    /// located it, for TemplateInfo.
    /// </summary>
    private sealed class Source { internal ParticleSystem Template; internal string Path=""; }
    /// <summary>
    /// Keyed by the slot number computed in Resolve; only successful lookups are stored.
    /// </summary>
    private static readonly Dictionary<int,Source> Sources=new();
    private static readonly Dictionary<int,Material> Materials=new();
    /// <summary>
    /// Textures referenced by the copied materials are counted here but never destroyed, since they
    /// still belong to the original assets.
    /// </summary>
    private static readonly HashSet<Texture> BorrowedTextures=new();
    public static int SharedMaterialCount => Materials.Count;
    public static int SharedTextureCount => BorrowedTextures.Count;
    /// <summary>
    /// Distinct shader names across the live cached materials, joined with "; ".
    /// </summary>
    public static string SelectedShader => string.Join("; ",Materials.Values.Where(m=>m&&m.shader).Select(m=>m.shader.name).Distinct());
    public static string TemplateInfo(int element,bool accent)=>Resolve(element,accent)?.Path??"Native template unavailable";
    /// <summary>
    /// Returns a stopped, cleared particle system parented at the origin of parent, or null when
    /// parent is missing, no template resolves, or the copy lacks a particle system or renderer.
    /// The caller must start it.
    /// </summary>
    public static ParticleSystem CreateChannel(Transform parent,int element,bool accent){
        if(!parent)return null;var source=Resolve(element,accent);if(source==null)return null;
        // Instantiating under an inactive parent keeps the copy from running Awake or playing
        // before it is stripped; the staging object is destroyed in finally once the copy has been
        // moved out.
        var staging=new GameObject("Weldero VFX staging");staging.SetActive(false);GameObject copy=null;
        try{
            copy=UnityEngine.Object.Instantiate(source.Template.gameObject,staging.transform,false);copy.SetActive(false);
            // Iterates from the last child down because each DestroyImmediate shifts the remaining
            // child indices.
            for(int index=copy.transform.childCount-1;index>=0;--index)
                UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(index).gameObject);
            // Drops every other component on the copy, so only the Transform, ParticleSystem and
            // ParticleSystemRenderer remain.
            foreach(var c in copy.GetComponents<Component>()){
                if(c&&!(c is Transform)&&!(c is ParticleSystem)&&!(c is ParticleSystemRenderer))
                    UnityEngine.Object.DestroyImmediate(c);
            }
            var channel=copy.GetComponent<ParticleSystem>();var renderer=copy.GetComponent<ParticleSystemRenderer>();
            if(!channel||!renderer){UnityEngine.Object.DestroyImmediate(copy);return null;}
            channel.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            // stopAction None keeps a stopped channel alive instead of letting it disable or
            // destroy itself; AlwaysSimulate keeps it updating while off screen.
            var main=channel.main;main.playOnAwake=false;main.stopAction=ParticleSystemStopAction.None;main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
            var collision=channel.collision;collision.enabled=false;var trigger=channel.trigger;trigger.enabled=false;
            var subEmitters=channel.subEmitters;subEmitters.enabled=false;var forces=channel.externalForces;forces.enabled=false;
            // Read before the sharedMaterials swap so the trail material is replaced with its own
            // cached copy as well.
            var trail=renderer.trailMaterial;
            // Null entries pass through OwnedMaterial unchanged, so the array length matches the
            // original.
            renderer.sharedMaterials=renderer.sharedMaterials.Select(OwnedMaterial).ToArray();
            if(trail)renderer.trailMaterial=OwnedMaterial(trail);
            renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
            copy.name="Weldero native "+element+(accent?" accent":" body");
            copy.transform.SetParent(parent,false);copy.transform.localPosition=Vector3.zero;
            copy.transform.localRotation=Quaternion.identity;copy.transform.localScale=Vector3.one;copy.layer=parent.gameObject.layer;
            return channel;
        }catch{if(copy)UnityEngine.Object.DestroyImmediate(copy);throw;}
        finally{UnityEngine.Object.DestroyImmediate(staging);}
    }
    /// <summary>
    /// Returns one shared copy per original material, reused while it still exists and rebuilt if
    /// it has been destroyed. The original is never modified, and a null input is returned as is.
    /// </summary>
    private static Material OwnedMaterial(Material original){
        if(!original)return original;int id=original.GetInstanceID();
        if(Materials.TryGetValue(id,out var existing)&&existing)return existing;
        var material=new Material(original){name="Weldero native "+original.name};
        if(original.shader&&original.shader.name.StartsWith("Lux Lit Particles",StringComparison.Ordinal)){
            // Move the template into Valheim's transparent unlit particle shader and queue.
            var unlit=Shader.Find("Particles/Standard Unlit2");
            // Element 5 has no case of its own in Candidates, so this falls back to the shader of
            // one of the shared fallback templates.
            if(!unlit)unlit=Resolve(5,false)?.Template.GetComponent<ParticleSystemRenderer>().sharedMaterial.shader;
            if(!unlit)unlit=Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(shader=>shader&&shader.name=="Particles/Standard Unlit2"&&shader.isSupported);
            if(unlit&&unlit.isSupported){
                // Captured before the shader swap so they can be reapplied under the new shader's
                // texture and colour properties.
                var particleTexture=original.mainTexture;
                Color particleColor=original.HasProperty("_Color")?original.color:Color.white;
                material.shader=unlit;
                // Valheim's particle pool keeps keywords configured by its original
                // shader. Installing a different shader must not retain old ones.
                material.shaderKeywords=System.Array.Empty<string>();
                // Alpha-blended, unlit and soft: carried fate particles
                // should read as lightweight colored vapour.
                material.EnableKeyword("_ALPHABLEND_ON");
                material.EnableKeyword("_FADING_ON");
                material.mainTexture=particleTexture;material.color=particleColor;
                // Set skips properties the new shader lacks, so the same calls work whichever
                // shader ends up installed.
                Set(material,"_Mode",2);Set(material,"_ColorMode",0);Set(material,"_LightingEnabled",0);
                Set(material,"_SrcBlend",(float)BlendMode.SrcAlpha);Set(material,"_DstBlend",(float)BlendMode.OneMinusSrcAlpha);Set(material,"_Cull",0);
                Set(material,"_SoftParticlesEnabled",1);Set(material,"_CameraFadingEnabled",0);
                if(material.HasProperty("_SoftParticleFadeParams"))material.SetVector("_SoftParticleFadeParams",new Vector4(0,10,0,0));
                if(material.HasProperty("_CameraFadeParams"))material.SetVector("_CameraFadeParams",new Vector4(0,float.PositiveInfinity,0,0));
                // Transparent is queue 3000, so these particles draw after opaque geometry.
                material.renderQueue=(int)RenderQueue.Transparent;
            }
        }
        // Only the Custom/LitParticles shader gets this fixed emission colour, and only when it
        // exposes the property.
        if(original.shader&&original.shader.name=="Custom/LitParticles"&&material.HasProperty("_EmissionColor"))
            material.SetColor("_EmissionColor",new Color(.35f,.6f,.8f,1));
        // Let particles use Valheim's height-based fog like vanilla Prefab.Cloud.
        // Native templates inherit sky-masked Standard shaders, and another mod's
        // depth-pass particle can fail that mask and remove the whole channel.
        material.DisableKeyword("_SKYMASK_ON");material.DisableKeyword("SKYMASK_ON");
        Set(material,"_SkyMask",0);Set(material,"_UseSkyMask",0);Set(material,"_FejdFog",0);
        // Transparent particles write no depth and keep the regular depth test.
        Set(material,"_ZWrite",0);Set(material,"_ZTest",(float)CompareFunction.LessEqual);
        // Every texture still referenced after the rebuild is recorded, whether or not the shader
        // was swapped.
        foreach(var propertyName in material.GetTexturePropertyNames()){
            var texture=material.GetTexture(propertyName);if(texture)BorrowedTextures.Add(texture);
        }
        // Stored under the original's ID, so every renderer that shares the original also shares
        // this copy.
        Materials[id]=material;return material;
    }
    private static void Set(Material material,string property,float value){if(material.HasProperty(property))material.SetFloat(property,value);}
    /// <summary>
    /// Key example: element 3 with accent gives (3+1)*2+1 = 9. Elements outside -1..7 are clamped
    /// first. A cached template is reused only while its object still exists. Nothing is cached
    /// when ObjectDB is absent or no candidate qualifies, so later calls try again.
    /// </summary>
    private static Source Resolve(int element,bool accent){
        int key=(Mathf.Clamp(element,-1,7)+1)*2+(accent?1:0);
        if(Sources.TryGetValue(key,out var cached)&&cached.Template)return cached;
        if(!ObjectDB.instance)return null;
        foreach(var candidate in Candidates(element,accent)){
            // Text before the first '/' is the item prefab name, and the rest is the child path
            // passed to transform.Find.
            int slash=candidate.IndexOf('/');
            var prefab=ObjectDB.instance.GetItemPrefab(candidate[..slash]);
            var child=prefab?prefab.transform.Find(candidate[(slash+1)..]):null;
            var source=child?.GetComponent<ParticleSystem>();
            var renderer=source?.GetComponent<ParticleSystemRenderer>();
            // The first candidate whose renderer has a material with a supported shader wins, so
            // the order of the candidates is their priority.
            if(source&&renderer&&renderer.sharedMaterial&&renderer.sharedMaterial.shader&&renderer.sharedMaterial.shader.isSupported){
                var found=new Source{Template=source,Path=candidate};Sources[key]=found;return found;
            }
        }
        return null;
    }
    /// <summary>
    /// Yields the element's own candidates first, then two shared fallbacks that every element ends
    /// with, including elements that have no case.
    /// </summary>
    private static IEnumerable<string> Candidates(int element,bool accent){
        switch(element){
            case 0:
                if(accent){yield return "StaffFireball/attach/equiped/embers";
                    yield return "Torch/attach/equiped/fx_Torch_Carried/Embers";}
                else {yield return "SwordDyrnwyn/attach/Burny vfx/fx_Torch_Basic";
                    yield return "Torch/attach/equiped/fx_Torch_Carried/Local Flames";
                    yield return "StaffFireball/attach/equiped/flames";}break;
            case 1:
                yield return accent?"StaffIceShards/attach/default (1)/effects/embers (1)":"MaceSilver/attach/effects/soft cloud";
                yield return "SwordMistwalker/attach/Mistwalker/Particle System";break;
            case 2:
                yield return accent?"AtgeirHimminAfl/attach/equiped/Sparcs":"SwordNiedhoggLightning/attach/default/glow/Lightning";
                yield return "AtgeirHimminAfl/attach/equiped/Sparcs";break;
            case 3:
                yield return accent?"SwordNiedhoggNature/attach/default/glow/Spores":"BowDraugrFang/attach/DraugrFangBow/Particle System";
                yield return "AxeJotunBane/attach/Glow";break;
            case 4:
                yield return accent?"StaffSpiritCaller/attach/fi_vil_combs_props_bone_skull/equiped/embers":
                    "StaffSpiritCaller/attach/fi_vil_combs_props_bone_skull/equiped/flames";
                yield return "StaffSkeleton/attach/equiped/flames";break;
            default:break;
        }
        yield return "SwordMistwalker/attach/Mistwalker/Particle System";
        yield return "BowDraugrFang/attach/DraugrFangBow/Particle System";
    }
    /// <summary>
    /// Materials are destroyed with the deferred Destroy; textures are only forgotten.
    /// </summary>
    public static void Shutdown(){
        foreach(var material in Materials.Values)if(material)UnityEngine.Object.Destroy(material);
        Materials.Clear();BorrowedTextures.Clear();Sources.Clear();
    }
}
}
