/*
 * Darkens the scene while the dungeon is active and puts it back afterwards. Enter saves the
 * render ambient settings and each enabled directional light's intensity, then switches to a flat
 * ambient colour, dims those lights and adds a global post-process fog volume. SetBrightness
 * rescales the ambient and fog colours from stored base values, and Exit restores the saved values
 * and destroys the volume and profile. The _active flag lets Enter and Exit each run once per
 * cycle, and SetBrightness does nothing outside an Enter–Exit pair.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Endgame;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace UltimateCombatArena.Endgame
{
    internal sealed class DungeonAtmosphere
    {
        public bool Active => _active;

        private GameObject _volumeObject;
        private PostProcessProfile _profile;
        private RampFog _fog;
        private bool _active;
        private AmbientMode _ambientMode;
        private Color _ambientLight;
        private Color _ambientSky;
        private Color _ambientEquator;
        private Color _ambientGround;
        private float _ambientIntensity;
        /// <summary>
        /// Each dimmed light paired with its intensity before dimming, so Exit can restore it
        /// exactly.
        /// </summary>
        private readonly List<(Light Light, float Intensity)> _suns = new();

        /// <summary>
        /// Base colours for the chosen variant; SetBrightness always scales from these, so repeated
        /// calls do not compound.
        /// </summary>
        private Color _baseAmbient;
        private Color _fogStart;
        private Color _fogMid;
        private Color _fogEnd;

        public void Enter(DungeonVariant variant, int fogPercent)
        {
            if (_active)
                return;
            _active = true;

            // Everything is saved before any change so Exit can put back what the scene had,
            // including the sky, equator and ground colours.
            _ambientMode = RenderSettings.ambientMode;
            _ambientLight = RenderSettings.ambientLight;
            _ambientSky = RenderSettings.ambientSkyColor;
            _ambientEquator = RenderSettings.ambientEquatorColor;
            _ambientGround = RenderSettings.ambientGroundColor;
            _ambientIntensity = RenderSettings.ambientIntensity;

            _baseAmbient = variant == DungeonVariant.Dark
                ? new Color(0.100f, 0.110f, 0.170f)
                : new Color(0.130f, 0.100f, 0.085f);

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = _baseAmbient;

            _suns.Clear();
            // Only enabled directional lights are touched, each cut to 8% of its intensity, e.g.
            // 1.25 becomes 0.1.
            var lights = Object.FindObjectsOfType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                var l = lights[i];
                if (!l || l.type != LightType.Directional || !l.enabled)
                    continue;
                _suns.Add((l, l.intensity));
                l.intensity *= 0.08f;
            }

            // Fog alpha rises 0, 0.55, 0.95 along the ramp; SetBrightness keeps these alphas and
            // scales only RGB.
            _fogStart = variant == DungeonVariant.Dark
                ? new Color(0.070f, 0.080f, 0.140f, 0f)
                : new Color(0.090f, 0.065f, 0.050f, 0f);
            _fogMid = variant == DungeonVariant.Dark
                ? new Color(0.090f, 0.080f, 0.180f, 0.55f)
                : new Color(0.120f, 0.080f, 0.060f, 0.55f);
            _fogEnd = variant == DungeonVariant.Dark
                ? new Color(0.050f, 0.050f, 0.100f, 0.95f)
                : new Color(0.060f, 0.040f, 0.035f, 0.95f);

            // On failure the warning is logged and the lighting changes above stay; Exit still
            // removes whatever object or profile was created.
            try
            {
                _volumeObject = new GameObject("UCA_DungeonAtmosphere") { layer = LayerIndex.postProcess.intVal };
                // The object stays inactive while being configured; DontDestroyOnLoad keeps it
                // across scene loads, so only Exit removes it.
                _volumeObject.SetActive(false);
                Object.DontDestroyOnLoad(_volumeObject);

                var volume = _volumeObject.AddComponent<PostProcessVolume>();
                _profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                _profile.name = "UCA_DungeonProfile";

                _fog = _profile.AddSettings<RampFog>();
                // For fogPercent 60, s is 0.6, giving intensity 0.55 + 0.24 = 0.79 and fogOne 0.18
                // - 0.048 = 0.132; at 0 they are 0.55 and 0.18, at 100 they are 0.95 and 0.10, and
                // values outside 0..100 act like the nearest end.
                float s = Mathf.Clamp01(fogPercent / 100f);
                Set(_fog.fogIntensity, 0.55f + 0.40f * s);
                Set(_fog.fogPower, 1.4f);
                Set(_fog.fogZero, -0.020f);
                Set(_fog.fogOne, 0.18f - 0.08f * s);
                Set(_fog.fogHeightStart, 0f);
                Set(_fog.fogHeightEnd, 60f);
                Set(_fog.fogHeightIntensity, 0.15f);
                Set(_fog.skyboxStrength, 0f);
                SetColor(_fog.fogColorStart, _fogStart);
                SetColor(_fog.fogColorMid, _fogMid);
                SetColor(_fog.fogColorEnd, _fogEnd);

                volume.sharedProfile = _profile;
                volume.isGlobal = true;
                // Global with priority 500 and full weight, so it applies everywhere and outranks
                // lower-priority volumes setting the same fog.
                volume.priority = 500f;
                volume.weight = 1f;

                _volumeObject.SetActive(true);
            }
            catch (System.Exception e)
            {
                UltimateCombatArena.Diagnostics.Log.Warning(
                    "[Dungeon] Fog volume could not be created (" + e.Message
                    + "); the dungeon has no extra fog.");
            }
        }

        public void SetBrightness(float k)
        {
            if (!_active)
                return;
            // For example k = 2 is clamped to 1.5, turning the dark ambient into (0.15, 0.165,
            // 0.255).
            k = Mathf.Clamp(k, 0.05f, 1.5f);
            RenderSettings.ambientLight = _baseAmbient * k;
            if (_fog != null)
            {
                SetColor(_fog.fogColorStart, Scale(_fogStart, k));
                SetColor(_fog.fogColorMid, Scale(_fogMid, k));
                SetColor(_fog.fogColorEnd, Scale(_fogEnd, k));
            }
        }

        public void Exit()
        {
            if (!_active)
                return;
            _active = false;

            RenderSettings.ambientMode = _ambientMode;
            RenderSettings.ambientLight = _ambientLight;
            RenderSettings.ambientSkyColor = _ambientSky;
            RenderSettings.ambientEquatorColor = _ambientEquator;
            RenderSettings.ambientGroundColor = _ambientGround;
            RenderSettings.ambientIntensity = _ambientIntensity;

            // Lights destroyed since Enter fail the Unity null check and are skipped.
            foreach (var (light, intensity) in _suns)
                if (light)
                    light.intensity = intensity;
            _suns.Clear();

            if (_volumeObject != null)
                Object.Destroy(_volumeObject);
            // The profile came from CreateInstance rather than living on the object, so it needs
            // its own Destroy.
            if (_profile != null)
                Object.Destroy(_profile);
            _volumeObject = null;
            _profile = null;
            _fog = null;
        }

        /// <summary>
        /// Alpha is left as set in Enter; only RGB follows brightness.
        /// </summary>
        private static Color Scale(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        /// <summary>
        /// overrideState must be true or the volume leaves the parameter at its default; SetColor
        /// follows the same rule.
        /// </summary>
        private static void Set(FloatParameter parameter, float value)
        {
            parameter.overrideState = true;
            parameter.value = value;
        }

        private static void SetColor(ColorParameter parameter, Color value)
        {
            parameter.overrideState = true;
            parameter.value = value;
        }
    }
}
