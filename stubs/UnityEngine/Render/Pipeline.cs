// Stand-in for UnityEngine.Rendering and URP's volumes, pipeline asset and camera data (Unity is not available here): plain state.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }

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
        /// <summary>
        /// The hdr, showAlpha and showEyeDropper flags are dropped here; Unity keeps them as fields
        /// that only shape the editor's color picker.
        /// </summary>
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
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
        public bool Has(Type type) => components.Exists(c => c.GetType() == type);
    }

    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// This is empty here and only names the pipeline; URP's asset holds its renderer and quality
    /// settings.
    /// </summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
    }

    /// <summary>
    /// Only three of URP's bloom settings are here; tint, clamp and lens dirt are absent.
    /// </summary>
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    /// <summary>
    /// URP's ColorAdjustments also has contrast, hue shift and saturation, which are absent here.
    /// </summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }
}
