/*
 * Tints the campfire's current model toward a hit colour when its Health reports damage, then
 * fades back over the set duration. On each hit and each fading frame, RefreshSurfaces rebuilds
 * its list of renderer material slots whenever the model instance changes, saving each slot's
 * property block so Restore can put it back. ApplyFlash writes a blended colour through per-slot
 * property blocks, leaving shared materials untouched, and Restore or OnDisable undo it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Кратко подкрашивает текущую визуальную модель костра цветом попадания при получении урона.</summary>
    [DisallowMultipleComponent]
    public sealed class CampfireDamageFlash : MonoBehaviour
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        [SerializeField] private Health health;
        [SerializeField] private CampfireVisual visual;
        [SerializeField, Min(0.01f)] private float duration = 0.22f;
        [SerializeField] private Color hitColor = new Color(1f, 0.05f, 0.02f, 1f);

        private readonly List<Surface> surfaces = new();
        private GameObject cachedModel;
        private float remaining;

        private void OnEnable()
        {
            if (health != null) health.Damaged += OnDamaged;
        }

        private void OnDamaged(float damage)
        {
            // Each hit restarts the fade at full strength instead of stacking, and the floor keeps
            // the countdown positive.
            remaining = Mathf.Max(0.01f, duration);
            RefreshSurfaces();
            ApplyFlash(1f);
        }

        private void Update()
        {
            if (remaining <= 0f) return;
            // Checked on every fading frame, so a model replaced mid-flash gets its old surfaces
            // restored and the new ones collected.
            RefreshSurfaces();
            remaining = Mathf.Max(0f, remaining - Time.deltaTime);
            // Strength falls linearly with the time left: with duration 0.22 and 0.11 left, the
            // colour sits halfway between the saved colour and hitColor.
            if (remaining > 0f) ApplyFlash(remaining / Mathf.Max(0.01f, duration));
            else Restore();
        }

        private void RefreshSurfaces()
        {
            var model = visual != null ? visual.ModelInstance : null;
            if (model == cachedModel) return;
            // Restore runs before Clear so the outgoing model gets its saved blocks back before
            // they are dropped.
            Restore(); surfaces.Clear(); cachedModel = model;
            if (model == null) return;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (material == null) continue;
                    // Prefers _BaseColor and falls back to _Color; a slot with neither is skipped.
                    var property = material.HasProperty(BaseColorId) ? BaseColorId : ColorId;
                    if (!material.HasProperty(property)) continue;
                    var original = new MaterialPropertyBlock();
                    var flash = new MaterialPropertyBlock();
                    // Takes two copies of the current block. One stays untouched for Restore; the
                    // other is edited for the flash, so other properties already in the block
                    // survive.
                    renderer.GetPropertyBlock(original, i);
                    renderer.GetPropertyBlock(flash, i);
                    surfaces.Add(new Surface {
                        Renderer = renderer, Index = i, ColorId = property,
                        Color = original.HasColor(property) ? original.GetColor(property) : material.GetColor(property),
                        Original = original, Flash = flash
                    });
                }
            }
        }

        private void ApplyFlash(float amount)
        {
            foreach (var surface in surfaces)
            {
                if (surface.Renderer == null) continue;
                surface.Flash.SetColor(surface.ColorId, Color.Lerp(surface.Color, hitColor, amount));
                surface.Renderer.SetPropertyBlock(surface.Flash, surface.Index);
            }
        }

        private void Restore()
        {
            foreach (var surface in surfaces)
                if (surface.Renderer != null) surface.Renderer.SetPropertyBlock(surface.Original, surface.Index);
        }

        private void OnDisable()
        {
            if (health != null) health.Damaged -= OnDamaged;
            Restore(); remaining = 0f;
        }

        private sealed class Surface
        {
            public Renderer Renderer;
            public int Index;
            public int ColorId;
            public Color Color;
            public MaterialPropertyBlock Original;
            public MaterialPropertyBlock Flash;
        }
    }
}
