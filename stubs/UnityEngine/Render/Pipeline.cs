// Stand-in for UnityEngine.Rendering and URP's volumes, pipeline asset and camera data (Unity is not available here): plain state.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    // The project is built for the Universal Render Pipeline, so that is the pipeline in use unless set otherwise.
    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;
        static bool set;
        public static RenderPipelineAsset defaultRenderPipeline
        {
            get
            {
                if (!set) { pipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>(); set = true; }
                return pipeline;
            }
            set { pipeline = value; set = true; }
        }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { }
    }
    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields())
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) => components.Exists(c => c.GetType() == type);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c.GetType() == typeof(T));
            return component != null;
        }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public float blendDistance;
        public VolumeProfile sharedProfile;
        VolumeProfile instanced;

        public VolumeProfile profile
        {
            get
            {
                if (instanced == null && sharedProfile != null)
                {
                    instanced = ScriptableObject.CreateInstance<VolumeProfile>();
                    foreach (var c in sharedProfile.components) instanced.components.Add(Instantiate(c));
                }
                return instanced ?? sharedProfile;
            }
            set => instanced = value;
        }
        public bool HasInstantiatedProfile() => instanced != null;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public bool supportsHDR { get; set; } = true;
        public int msaaSampleCount { get; set; } = 1;
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white, false, false, true);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }
}

namespace UnityEngine.Rendering
{
    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }
}
