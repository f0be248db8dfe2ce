/*
 * Recolours one forge completion effect instance once the networked object reports the expected
 * variant. Initialize stores the ZNetView and the expected variant. ReadVariant then polls from
 * Update until the object's ZDO carries that variant as an int, applies the tint a single time and
 * disables the component. TintEffect recolours child lights and a fixed set of named particle
 * systems. It gives their renderers per-instance material copies, so the shared materials keep
 * their colours, and OnDestroy destroys those copies.
 */
namespace ForgeOfDestiny.Upgrades;

using System.Collections.Generic;
using UnityEngine;

/// <summary>Applies the server-selected completion effect once without rewriting the shared prefab.
/// Stosuje wybrany przez serwer efekt jednorazowo bez przepisywania wspólnego prefabrykatu.</summary>
internal sealed class ForgeEffectDecoration : MonoBehaviour
{
    private static readonly Color GreenLightning = new(0.10f, 1.0f, 0.18f);
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int EmissionProperty = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Assigned by Initialize and dereferenced without a null check, so Initialize must run before
    /// ReadVariant.
    /// </summary>
    private ZNetView? _view;
    private ForgeEffectVariant _expected;
    /// <summary>
    /// Set once the tint is applied; together with disabling the component, it makes the recolour
    /// happen at most once.
    /// </summary>
    private bool _applied;
    /// <summary>
    /// Maps each original shared material to its tinted copy, so a material used by several
    /// renderers is copied and tinted only once.
    /// </summary>
    private Dictionary<Material, Material>? _materialCopies;

    internal void Initialize(ZNetView view, ForgeEffectVariant expected)
    {
        _view = view;
        _expected = expected;
        ReadVariant();
    }

    private void Update() => ReadVariant();

    internal void ReadVariant()
    {
        if (_applied || !_view!.IsValid()
            || _view.GetZDO().GetInt(ForgeCompletionEffects.VariantKey) != (int)_expected) return;
        _applied = true;
        // Disabling stops Update from polling after the effect has been tinted.
        enabled = false;
        // Only GoldWard takes the gold accent and keeps grey materials as they are; every other
        // expected variant uses the green accent.
        var gold = _expected == ForgeEffectVariant.GoldWard;
        TintEffect(gold ? Items.WardAppearance.GoldGlow : GreenLightning, gold);
    }

    private void TintEffect(Color accent, bool preserveNeutralMaterials)
    {
        foreach (var light in GetComponentsInChildren<Light>(true))
            light.color = Tint(light.color, accent);
        foreach (var system in GetComponentsInChildren<ParticleSystem>(true))
        {
            var name = system.name;
            // Only particle systems whose names exactly match one of these are recoloured; all
            // others keep their colours.
            if (name is not ("Lighting" or "lightning" or "Lighting_rod" or "glow" or "Sparcs" or "shockwave"))
                continue;
            var main = system.main;
            main.startColor = Tint(main.startColor, accent);
            var colorOverLifetime = system.colorOverLifetime;
            // The lifetime gradient is replaced only when that module is enabled.
            if (colorOverLifetime.enabled) colorOverLifetime.color = Tint(colorOverLifetime.color, accent);
            TintMaterials(system.GetComponent<ParticleSystemRenderer>(), accent, preserveNeutralMaterials);
        }
    }

    private void TintMaterials(ParticleSystemRenderer? renderer, Color accent, bool preserveNeutral)
    {
        if (!renderer) return;
        _materialCopies ??= new Dictionary<Material, Material>();
        var materials = renderer!.sharedMaterials;
        for (var i = 0; i < materials.Length; i++)
        {
            var material = materials[i];
            // Null materials, and those with neither a main colour nor an emission colour, are
            // left in place.
            if (!material || (!material.HasColor(ColorProperty) && !material.HasColor(EmissionProperty)))
                continue;
            if (!_materialCopies.TryGetValue(material, out var copy))
            {
                copy = new Material(material);
                _materialCopies.Add(material, copy);
                TintColor(copy, ColorProperty, accent, preserveNeutral);
                TintColor(copy, EmissionProperty, accent, preserveNeutral);
            }
            // The copy replaces the entry in the array taken from sharedMaterials, and that array
            // is written back below, so the renderer points at the copy instead of the original
            // material.
            materials[i] = copy;
        }
        renderer.sharedMaterials = materials;
    }

    private static void TintColor(Material material, int property, Color accent, bool preserveNeutral)
    {
        if (!material.HasColor(property)) return;
        var color = material.GetColor(property);
        // With preserveNeutral, a colour whose three channels are approximately equal, such as
        // white or grey, is kept; any coloured value is tinted.
        if (!preserveNeutral || !Mathf.Approximately(color.r, color.g)
            || !Mathf.Approximately(color.g, color.b))
            material.SetColor(property, Tint(color, accent));
    }

    private static Color Tint(Color color, Color accent)
    {
        // The strongest channel of the original becomes the brightness applied to the accent, and
        // alpha is kept. For example, (0.2, 0.5, 0.8) has brightness 0.8 and, with the green
        // accent, becomes (0.08, 0.8, 0.144).
        var brightness = color.maxColorComponent;
        return new Color(accent.r * brightness, accent.g * brightness, accent.b * brightness, color.a);
    }

    private static Gradient Tint(Gradient gradient, Color accent)
    {
        var colorKeys = gradient.colorKeys;
        for (var i = 0; i < colorKeys.Length; i++) colorKeys[i].color = Tint(colorKeys[i].color, accent);
        // The tinted colour keys go into a new Gradient with the same mode, colour space and alpha
        // keys, which is returned.
        var result = new Gradient { mode = gradient.mode, colorSpace = gradient.colorSpace };
        result.SetKeys(colorKeys, gradient.alphaKeys);
        return result;
    }

    private static ParticleSystem.MinMaxGradient Tint(
        ParticleSystem.MinMaxGradient value, Color accent)
    {
        // MinMaxGradient is a struct, so the tinted value is returned for the caller to assign
        // back; Gradient and RandomColor both keep their colours in the single gradient field.
        switch (value.mode)
        {
            case ParticleSystemGradientMode.Color:
                value.color = Tint(value.color, accent);
                break;
            case ParticleSystemGradientMode.TwoColors:
                value.colorMin = Tint(value.colorMin, accent);
                value.colorMax = Tint(value.colorMax, accent);
                break;
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                value.gradient = Tint(value.gradient, accent);
                break;
            case ParticleSystemGradientMode.TwoGradients:
                value.gradientMin = Tint(value.gradientMin, accent);
                value.gradientMax = Tint(value.gradientMax, accent);
                break;
        }
        return value;
    }

    private void OnDestroy()
    {
        if (_materialCopies == null) return;
        // Destroys only the copies made here; the original shared materials are left alone.
        foreach (var copy in _materialCopies.Values) Destroy(copy);
    }
}
