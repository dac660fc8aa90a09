/*
 * Holds every animated part of the ceremony hall and turns normalised inputs, mostly 0 to 1, into
 * transforms, light intensities and per-renderer tints. Each Set method maps only its arguments,
 * so the caller can drive a timeline by calling them every frame in any order. The only state kept
 * between calls is the master light level, AltarActive and CageOpened. Update adds time-based
 * motion by itself: the crystal's spin and the flicker of lit fires.
 */
using System.Collections.Generic;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Players;
using UnityEngine;

namespace UltimateCombatArena.Endgame
{
    /// <summary>The instrument panel of a ceremony: every moving part and light in the
    /// dungeon, named and set from outside. Nothing in here decides anything; it only
    /// stores the parts and applies what it is told.</summary>
    internal sealed class DungeonScene : MonoBehaviour
    {
        private readonly MaterialPropertyBlock _block = new();
        /// <summary>
        /// Global dimmer in 0..1; most light formulas take Mathf.Max with a floor, so a master of 0
        /// dims the hall rather than blacking it out.
        /// </summary>
        private float _master = 1f;

        public Transform GateLeft, GateRight, NorthDoorLeft, NorthDoorRight;
        public Transform Throne;
        public float ThroneHiddenY, ThroneY;
        public Light ThroneLight;
        public Light ChamberLight;
        public Renderer ChamberGlow;
        public Transform AltarCrystal;
        public Renderer AltarFloorRing, AltarTopRing;
        public Light AltarLight;
        public Transform AwardSlab;
        public Renderer AwardIcon;
        public ParticleSystem Dust, FloorFog;

        public readonly List<Fire> Torches = new();
        public readonly List<Fire> Braziers = new();
        public readonly List<Renderer> WallSymbols = new();
        public readonly List<Platform> Platforms = new();
        public readonly List<Light> PodiumLights = new();
        public readonly List<(Renderer r, Color c)> PodiumRunes = new();

        public Transform Cage, CageDoor, CageLock;
        public Renderer CageRunes;
        public Light CageLight;
        public readonly List<Transform> CageChains = new();
        public readonly List<Collider> CageDoorColliders = new();
        public float CageHiddenY = 15f;
        public bool CageHanging = true;
        public bool CageOpened;

        internal sealed class Fire
        {
            public Light Light;
            public ParticleSystem Flames;
            public Renderer Glow;
            /// <summary>
            /// Intensity is the light's full strength. Order places the fire in the lighting
            /// sequence for SetTorches and seeds its noise in Flicker.
            /// </summary>
            public float Intensity, Order;
            public Color Color;
            public bool Corridor;
        }

        internal sealed class Platform
        {
            public ParticipantId Id;
            public Transform Root;
            public Renderer Ring, Rune;
            public Light Light;
            public float BaseY;
            public Vector3 Top;
        }

        /// <summary>The altar's last set activity.</summary>
        public float AltarActive { get; private set; }

        public void SetMasterLight(float k) => _master = Mathf.Clamp01(k);

        public void SetGate(float open)
        {
            // SmoothStep eases both ends, and the two leaves turn in opposite directions up to 88
            // degrees; open 0.5 gives 44 degrees each.
            float a = Mathf.SmoothStep(0f, 1f, open) * 88f;
            GateLeft.localRotation = Quaternion.Euler(0f, a, 0f);
            GateRight.localRotation = Quaternion.Euler(0f, -a, 0f);
        }

        /// <summary>The far door slides apart and the chamber behind it lights up with it.</summary>
        public void SetNorthDoor(float open)
        {
            float slide = Mathf.SmoothStep(0f, 1f, open) * 5.6f;
            // Each leaf starts 2.55 from the centre and moves out by up to 5.6, ending 8.15 away;
            // only X changes.
            NorthDoorLeft.localPosition = new Vector3(-2.55f - slide, NorthDoorLeft.localPosition.y, NorthDoorLeft.localPosition.z);
            NorthDoorRight.localPosition = new Vector3(2.55f + slide, NorthDoorRight.localPosition.y, NorthDoorRight.localPosition.z);
            if (ChamberLight != null)
            {
                // Example: open 1 with master 0 gives 6 × 1 × 0.4 = 2.4, so the chamber stays lit
                // when the hall is dimmed.
                ChamberLight.intensity = 6f * open * Mathf.Max(0.4f, _master);
            }
            if (ChamberGlow != null)
            {
                Tint(ChamberGlow, new Color(1.0f, 0.72f, 0.30f, 0.75f * open));
            }
        }

        public void SetThrone(float rise)
        {
            float e = Mathf.SmoothStep(0f, 1f, rise);
            Vector3 p = Throne.localPosition;
            Throne.localPosition = new Vector3(p.x, Mathf.Lerp(ThroneHiddenY, ThroneY, e), p.z);
            if (ThroneLight != null)
            {
                ThroneLight.intensity = 5f * e;
            }
        }

        public void SetTorches(float corridor, float hall)
        {
            foreach (Fire t in Torches)
            {
                // Each torch ramps up over one eighth of progress past its Order. With Order 0.5
                // it is dark at 0.5, at 0.8 strength at 0.6 and full from 0.625.
                float k = t.Corridor
                    ? Mathf.Clamp01((corridor - t.Order) * 8f)
                    : Mathf.Clamp01((hall - t.Order) * 8f);
                SetFire(t, k, t.Color, 1f);
            }
        }

        public void SetBraziers(float lit, float gold)
        {
            foreach (Fire b in Braziers)
            {
                // gold 0 keeps each brazier's own colour and 1 shifts it fully to gold. The same
                // value raises boost up to 2.6, enlarging the flames and brightening the light.
                Color c = Color.Lerp(b.Color, new Color(1.00f, 0.82f, 0.32f), gold);
                SetFire(b, lit, c, 1f + 1.6f * gold);
            }
        }

        public void SetAltar(float active, float pulse, Color color)
        {
            AltarActive = active;
            // Pulse swings activity between 65 and 100 per cent: active 1 with pulse 0 gives k
            // 0.65, so the floor ring's alpha is 0.3575.
            float k = active * (0.65f + 0.35f * pulse);
            Tint(AltarFloorRing, new Color(color.r, color.g, color.b, 0.55f * k));
            Tint(AltarTopRing, new Color(color.r, color.g, color.b, 0.90f * k));
            if (AltarLight != null)
            {
                AltarLight.color = color;
                // The trailing 0.2 keeps a faint light even when active is 0.
                AltarLight.intensity = (1.5f + 4.0f * pulse) * active * _master + 0.2f;
            }
            // Scale runs from 0.6 when idle to 1.15 at full activity and pulse.
            AltarCrystal.localScale = Vector3.one * (0.6f + 0.4f * active + 0.15f * pulse);
        }

        public void SetAwardIcon(Texture icon, float visible)
        {
            if (AwardIcon == null)
            {
                return;
            }
            AwardIcon.enabled = icon != null && visible > 0.01f;
            if (icon != null)
            {
                // Sets the texture on the shared material, so every renderer using that material
                // shows this icon.
                AwardIcon.sharedMaterial.mainTexture = icon;
            }
            Tint(AwardIcon, new Color(1f, 1f, 1f, visible));
        }

        public void SetWallSymbols(float lit, Color color)
        {
            foreach (Renderer r in WallSymbols)
            {
                Tint(r, new Color(color.r, color.g, color.b, 0.85f * lit));
            }
        }

        public void SetPlatforms(float lit, Color color)
        {
            foreach (Platform p in Platforms)
            {
                SetPlatform(p, lit, color);
            }
        }

        public void SetPlatform(Platform p, float lit, Color color)
        {
            Tint(p.Ring, new Color(color.r, color.g, color.b, 0.75f * lit));
            Tint(p.Rune, new Color(color.r, color.g, color.b, 0.90f * lit));
            if (p.Light != null)
            {
                p.Light.color = color;
                p.Light.intensity = 1.6f * lit * Mathf.Max(0.3f, _master);
            }
        }

        /// <summary>
        /// Returns the first platform with that id, or null when none matches.
        /// </summary>
        public Platform PlatformOf(ParticipantId id) => Platforms.Find(p => p.Id == id);

        /// <summary>The winning column rises.</summary>
        public void RaisePlatform(ParticipantId id, float rise)
        {
            Platform p = PlatformOf(id);
            if (p == null)
            {
                return;
            }
            Vector3 q = p.Root.localPosition;
            p.Root.localPosition = new Vector3(q.x, p.BaseY + 1.4f * Mathf.SmoothStep(0f, 1f, rise), q.z);
        }

        public void SetPodiumLights(float lit)
        {
            foreach (Light l in PodiumLights)
            {
                l.intensity = 3.2f * lit;
            }
            foreach ((Renderer r, Color c) in PodiumRunes)
            {
                Tint(r, new Color(c.r, c.g, c.b, 0.8f * lit));
            }
        }

        public void SetCage(float drop, float locked, float lift, float runes)
        {
            if (Cage == null)
            {
                return;
            }
            // A drop of 1 or more lands directly. Smaller values follow the bounce curve, which
            // reaches the floor and rebounds three times before settling.
            float fall = drop >= 1f ? 1f : EaseOutBounce(Mathf.Clamp01(drop));
            // With CageHiddenY 15, the cage starts 15 up and lands at 0. A hanging cage then rises
            // by up to 0.8 with lift, while a standing cage ignores lift.
            float y = Mathf.Lerp(CageHiddenY, 0f, fall) + (CageHanging ? 0.8f * Mathf.SmoothStep(0f, 1f, lift) : 0f);
            Vector3 p = Cage.localPosition;
            Cage.localPosition = new Vector3(p.x, y, p.z);
            if (CageLock != null)
            {
                CageLock.localRotation = Quaternion.Euler(0f, 0f, 90f * (1f - Mathf.Clamp01(locked)));
            }
            foreach (Transform c in CageChains)
            {
                c.gameObject.SetActive(CageHanging);
            }
            if (CageRunes != null)
            {
                Tint(CageRunes, new Color(1f, 0.15f, 0.10f, 0.85f * runes));
            }
            if (CageLight != null)
            {
                // The light takes the larger of the rune glow and 60 per cent of the fall, so a
                // landed cage with runes at 0 still gets intensity 2.1.
                CageLight.intensity = 3.5f * Mathf.Max(runes, fall * 0.6f);
            }
        }

        /// <summary>Swings the door open; its colliders stop blocking once it is half
        /// open, so a door that looks open is open.</summary>
        public void OpenCage(float open)
        {
            if (CageDoor == null)
            {
                return;
            }
            CageDoor.localRotation = Quaternion.Euler(0f, -110f * Mathf.SmoothStep(0f, 1f, open), 0f);
            // Colliders switch at exactly half open, so OpenCage(0.5) already unblocks the door.
            bool block = open < 0.5f;
            foreach (Collider c in CageDoorColliders)
            {
                // Skips colliders Unity has destroyed.
                if (c) c.enabled = block;
            }
            CageOpened = !block;
        }

        private void Update()
        {
            if (AltarCrystal != null)
            {
                AltarCrystal.Rotate(0f, 25f * Time.deltaTime, 0f, Space.Self);
            }
            float t = Time.time;
            foreach (Fire f in Torches)
            {
                Flicker(f, t);
            }
            foreach (Fire f in Braziers)
            {
                // Braziers flicker on a slower clock than torches.
                Flicker(f, t * 0.8f);
            }
        }

        private void SetFire(Fire f, float lit, Color color, float boost)
        {
            if (f.Flames != null)
            {
                var emission = f.Flames.emission;
                // Particles stop emitting below 5 per cent lit, but the light turns off only below
                // 1 per cent.
                emission.enabled = lit > 0.05f;
                var main = f.Flames.main;
                var t = color;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(t.r, t.g, t.b, 0.9f), new Color(t.r * 1.1f, t.g * 0.7f, t.b * 0.4f, 0.6f));
                // Size runs from 20 to 100 per cent of the start size, then scales by boost.
                main.startSizeMultiplier = Mathf.Lerp(0.2f, 1.0f, lit) * boost;
            }
            if (f.Light != null)
            {
                f.Light.color = color;
                f.Light.intensity = f.Intensity * lit * boost * Mathf.Max(0.25f, _master);
                f.Light.enabled = lit > 0.01f;
            }
            if (f.Glow != null)
            {
                Tint(f.Glow, new Color(color.r, color.g, color.b, 0.5f * lit));
            }
        }

        private static void Flicker(Fire f, float t)
        {
            if (f.Light == null || !f.Light.enabled)
            {
                return;
            }
            // Order offsets the noise so neighbouring fires flicker out of step.
            float n = Mathf.PerlinNoise(f.Order * 17.3f + t * 3.1f, f.Order * 3.7f);
            // The target range is 9 for corridor fires and 13 for the rest, varied by about ±10
            // per cent. Moving a fifth of the way each frame smooths the change, so its speed
            // follows the frame rate.
            f.Light.range = Mathf.Lerp(f.Light.range, (f.Corridor ? 9f : 13f) * (0.9f + 0.2f * n), 0.2f);
        }

        private void Tint(Renderer r, Color c)
        {
            if (r == null)
            {
                return;
            }
            DungeonMaterials.Tint(r, c, _block);
        }

        /// <summary>
        /// Ease-out bounce over 0..1 with four parabolic segments, split at 1/2.75, 2/2.75 and
        /// 2.5/2.75. Example: x = 0.2 falls in the first segment and gives 7.5625 × 0.04 = 0.3025,
        /// and x = 1 gives exactly 1.
        /// </summary>
        private static float EaseOutBounce(float x)
        {
            const float d = 2.75f;
            if (x < 1f / d)
            {
                return 7.5625f * x * x;
            }
            if (x < 2f / d)
            {
                x -= 1.5f / d;
                return 7.5625f * x * x + 0.75f;
            }
            if (x < 2.5f / d)
            {
                x -= 2.25f / d;
                return 7.5625f * x * x + 0.9375f;
            }
            x -= 2.625f / d;
            return 7.5625f * x * x + 0.984375f;
        }
    }
}
