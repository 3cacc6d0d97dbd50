/*
 * Gives other mods an in-code way to shape the star map alongside the custom JSON file. The four
 * spec classes are plain data holders in which most optional values come in pairs: a Has flag
 * marking the value as set, plus the value itself. Each StarMapApi method rejects a blank name and
 * fetches the spec StarMapCustom returns for that moon, body or group name. It then trims strings,
 * clamps numbers into fixed ranges and writes only the fields it was given. Methods that change
 * art clear StarMapArt's planet cache, and every setter finishes with Redraw, which marks the
 * layout changed and redraws a shown map; calls must come after the star map has loaded.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZenlaVex;

/// <summary>Optional in-memory additions to the map. Prefer starmap_custom.json when you do not
/// compile against this DLL.</summary>
public sealed class CustomGroupSpec {
    public string Name;
    /// <summary>
    /// HasColor marks Color as set; until then Color holds white.
    /// </summary>
    public bool HasColor;
    public Color Color = Color.white;
    /// <summary>
    /// SetSystemLook clamps StarSize to 0.3 to 3 and Speed to 0 to 10; these two carry no Has flag,
    /// and 1 is their starting value.
    /// </summary>
    public float StarSize = 1f;
    public float Speed = 1f;   // orbit multiplier for the whole system (0 = still)
    /// <summary>
    /// -1 is the starting value of both counts, and SetSystemLook's clamps (-1 to 4 for Belts, -1
    /// to 8 for ExtraPlanets) still allow -1 to be written back.
    /// </summary>
    public int Belts = -1;        // asteroid belts
    public int ExtraPlanets = -1; // decorative planets
    public string System;         // centre the group's moons on this system's star
    public string SystemLabel;    // label for that system's star (e.g. BigGrin)
    public bool HasStarColor;
    public Color StarColor;       // that system's star colour (e.g. yellow for Big Grin)
    public string StarLabel;      // custom star name
    public string StarStyle;      // bright | red | cool | plasma
    /// <summary>
    /// Default 50, the same value SetMoonGroup writes when no order is passed.
    /// </summary>
    public int Order = 50;
}

/// <summary>
/// Per-moon overrides filled by StarMapApi; the Has flags record which paired values were set, so a
/// zero, false or white value can still be a deliberate choice.
/// </summary>
public sealed class CustomMoonSpec {
    public string Group;
    public string OrbitBody;  // a hub-only body / gas giant the moon circles
    public string SameBodyAs; // put this moon's label+price on that moon's planet (no orbit line, no duplicate price)
    public string Subtitle;
    /// <summary>
    /// HasPosition pairs with X and Y, which SetMoonPosition clamps to -1 to 1.
    /// </summary>
    public bool HasPosition;
    public float X;
    public float Y;
    /// <summary>
    /// Starts at 1; the API clamps Size to 0.35 to 3 and sets HasSize with it.
    /// </summary>
    public float Size = 1f;
    public bool HasSize;
    /// <summary>
    /// Speed and OrbitDistance start at 1 and are marked set by HasSpeed and HasOrbitDistance.
    /// SetMoonSpeed allows -10 to 10, and SetMoonOrbitOptions clamps distance to 0.25 to 4.
    /// </summary>
    public float Speed = 1f;
    public float OrbitDistance = 1f; // > 1 pushes the moon outward on its lane
    public bool HasSelling;
    public bool IsSelling;
    public bool HasColor;
    public Color Color;
    public bool HasColorDark;
    public Color ColorDark;
    public bool HasAccent;
    public Color Accent;
    public string Style;
    public bool HasRing;
    public bool Ring;
    public bool HasRingColor;
    public Color RingColor;
    public bool HasRingTilt;
    public float RingTilt;
    public string IconPath;
    public Sprite DirectSprite;  // runtime sprite from an API caller (e.g. BaconTalk)
    public bool HasSpeed;
    public bool HasLane;
    public int Lane;             // shape friend: give each moon its own orbital lane (0..64)
    public bool HasPhase;
    /// <summary>
    /// SetMoonOrbitOptions stores the phase as given, without wrapping it into 0 to 360.
    /// </summary>
    public float Phase;          // shape friend: starting angle on the lane, in degrees (0..360)
    public bool HasOrbitDistance;
    public bool HasHideOrbit;
    public bool HideOrbit;       // shape friend: don't draw this moon's orbit line
    public bool HasOrbitColor;
    public Color OrbitColor;     // shape friend: draw the orbit line in this colour
    public bool HasHiddenUntilRouted;
    public bool HiddenUntilRouted; // shape friend: only appears on the map once its line is in BaconRoute
}

/// <summary>
/// Describes a body without a route, such as a gas giant, decorative planet or fake moon;
/// AddCelestialBody and AddFakeMoon fill it, and SetBodyOrbitOptions tunes its orbit.
/// </summary>
public sealed class CustomBodySpec {
    public string Name;
    public string Label;
    public string Subtitle;
    public string Group;
    public bool HasPosition;
    public float X;
    public float Y;
    /// <summary>
    /// The 2.2 default matches AddCelestialBody's default size; that method clamps to 0.4 to 4.5,
    /// while AddFakeMoon clamps to 0.2 to 3.
    /// </summary>
    public float Size = 2.2f;
    public bool HasSize;
    public bool HasColor;
    public Color Color;
    public bool HasColorDark;
    public Color ColorDark;
    public bool HasAccent;
    public Color Accent;
    public string Style;
    public bool HasRing;
    public bool Ring;
    public bool HasRingColor;
    public Color RingColor;
    public bool HasRingTilt;
    public float RingTilt;
    public bool HasOrbitColor;
    public Color OrbitColor;
    public bool Hidden;          // don't draw this body (e.g. to replace a vanilla gas giant)
    public string Orbit;         // moon this decorative body circles (e.g. an asteroid field)
    public string IconPath;
    public Sprite DirectSprite;  // runtime sprite from an API caller
    public bool HasSpeed;
    /// <summary>
    /// AddFakeMoon clamps Speed to 0 to 10, while SetBodyOrbitOptions allows -10 to 10.
    /// </summary>
    public float Speed = 1f;
    public bool HasLane;
    public int Lane;             // shape friend: put this body on its own lane (0..64)
    public bool HasPhase;
    public float Phase;          // shape friend: starting angle on the lane, in degrees
    public bool HasOrbitDistance;
    public float OrbitDistance = 1f;
    public bool HasHideOrbit;
    public bool HideOrbit;       // shape friend: don't draw this body's orbit line
}

/// <summary>
/// One link between two moons by name; AddConnection fills it with trimmed names and uses white
/// when no colour is given.
/// </summary>
public sealed class CustomConnectionSpec {
    public string FromMoon;
    public string ToMoon;
    public bool HasColor;
    public Color Color;
}

/// <summary>Static API for other mods; must be called after the star map finishes loading, i.e. the mod that calls
/// this needs a hard dependency so the order is guaranteed.</summary>
public static class StarMapApi {
    // Redraws a shown map in place, as a settings change does; while Mode is Off that would close
    // a map opened by 'starmap', so the change then shows when the map next opens.
    private static void Redraw() {
        if (StarMap.AutoOpen) StarMapUi.OnSettingsChanged();
        else StarMapUi.MarkLayoutChanged();
    }

    public static void SetMoonPosition(string moonName, float normalizedX, float normalizedY) {
        if (string.IsNullOrWhiteSpace(moonName)) return;

        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        spec.HasPosition = true;
        // Example: (1.7, -0.2) is stored as (1, -0.2).
        spec.X = Mathf.Clamp(normalizedX, -1f, 1f);
        spec.Y = Mathf.Clamp(normalizedY, -1f, 1f);
        Redraw();
    }

    /// <summary>
    /// The moon's group is stored trimmed. Order is written on every call, so calling without an
    /// order resets the group to 50, while the colour changes only when one is passed.
    /// </summary>
    public static void SetMoonGroup(string moonName, string groupName, Color? groupColor = null, int order = 50) {
        if (string.IsNullOrWhiteSpace(moonName) || string.IsNullOrWhiteSpace(groupName)) return;

        CustomMoonSpec moon = StarMapCustom.GetOrCreateApiMoon(moonName);
        moon.Group = groupName.Trim();

        CustomGroupSpec group = StarMapCustom.GetOrCreateApiGroup(groupName);
        group.Order = order;
        if (groupColor.HasValue) {
            group.HasColor = true;
            group.Color = groupColor.Value;
        }
        Redraw();
    }

    /// <summary>
    /// Shorter overload for callers without a size; it forwards null, so any size set earlier is
    /// kept.
    /// </summary>
    public static void SetMoonLook(string moonName, Color? color = null, string style = null,
        bool? hasRing = null, Color? ringColor = null, Sprite customIcon = null) {
        SetMoonLook(moonName, color, style, hasRing, ringColor, customIcon, null);
    }

    /// <summary>
    /// Only arguments that carry a value are written, so null leaves earlier settings in place. A
    /// blank style is ignored, and a given one is stored trimmed and lower case. Size is clamped to
    /// 0.35 to 3, so 5 becomes 3.
    /// </summary>
    public static void SetMoonLook(string moonName, Color? color, string style,
        bool? hasRing, Color? ringColor, Sprite customIcon, float? size) {
        if (string.IsNullOrWhiteSpace(moonName)) return;

        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        if (color.HasValue) {
            spec.HasColor = true;
            spec.Color = color.Value;
        }

        if (!string.IsNullOrWhiteSpace(style)) spec.Style = style.Trim().ToLowerInvariant();
        if (hasRing.HasValue) {
            spec.HasRing = true;
            spec.Ring = hasRing.Value;
        }

        if (ringColor.HasValue) {
            spec.HasRingColor = true;
            spec.RingColor = ringColor.Value;
        }

        if (customIcon != null) spec.DirectSprite = customIcon;
        if (size.HasValue) {
            spec.HasSize = true;
            spec.Size = Mathf.Clamp(size.Value, 0.35f, 3f);
        }
        // The planet cache is cleared and the map redrawn after every call, even one that
        // changed nothing.
        StarMapArt.ClearPlanetCache();
        Redraw();
    }

    public static void SetMoonSize(string moonName, float sizeScale) {
        if (string.IsNullOrWhiteSpace(moonName)) return;
        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        // Same 0.35 to 3 clamp as SetMoonLook; a scale of 0.1 is stored as 0.35.
        spec.HasSize = true;
        spec.Size = Mathf.Clamp(sizeScale, 0.35f, 3f);
        Redraw();
    }

    public static void SetMoonOrbit(string moonName, string celestialBodyName) {
        if (string.IsNullOrWhiteSpace(moonName)) return;
        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        // A blank or whitespace body name clears the orbit body to null instead of storing
        // whitespace.
        spec.OrbitBody = string.IsNullOrWhiteSpace(celestialBodyName) ? null : celestialBodyName.Trim();
        Redraw();
    }

    /// <summary>
    /// Unlike the moon setters, some fields are written on every call: size (clamped 0.4 to 4.5),
    /// ring on or off, and ring tilt. A second call using the defaults therefore turns a ring off
    /// and resets the tilt to 0.25.
    /// </summary>
    public static void AddCelestialBody(string name, string label = null, string group = null,
        float? normalizedX = null, float? normalizedY = null, float size = 2.2f,
        string style = "gas", Color? color = null, bool hasRing = false, Color? ringColor = null,
        float ringTilt = 0.25f, Color? orbitColor = null, Sprite customIcon = null) {
        if (string.IsNullOrWhiteSpace(name)) return;
        CustomBodySpec spec = StarMapCustom.GetOrCreateApiBody(name);
        if (!string.IsNullOrWhiteSpace(label)) spec.Label = label.Trim();
        if (!string.IsNullOrWhiteSpace(group)) spec.Group = group.Trim();
        // Position is set only when both coordinates are given; one on its own is ignored.
        if (normalizedX.HasValue && normalizedY.HasValue) {
            spec.HasPosition = true;
            spec.X = Mathf.Clamp(normalizedX.Value, -1f, 1f);
            spec.Y = Mathf.Clamp(normalizedY.Value, -1f, 1f);
        }

        spec.HasSize = true;
        spec.Size = Mathf.Clamp(size, 0.4f, 4.5f);
        if (!string.IsNullOrWhiteSpace(style)) spec.Style = style.Trim().ToLowerInvariant();
        if (color.HasValue) {
            spec.HasColor = true;
            spec.Color = color.Value;
        }

        // HasRing is set even when hasRing is false, so the body is recorded as explicitly
        // ringless.
        spec.HasRing = true;
        spec.Ring = hasRing;
        if (ringColor.HasValue) {
            spec.HasRingColor = true;
            spec.RingColor = ringColor.Value;
        }

        spec.HasRingTilt = true;
        spec.RingTilt = ringTilt;
        if (orbitColor.HasValue) {
            spec.HasOrbitColor = true;
            spec.OrbitColor = orbitColor.Value;
        }

        if (customIcon != null) spec.DirectSprite = customIcon;
        StarMapArt.ClearPlanetCache();
        Redraw();
    }

    public static void SetMoonSpeed(string moonName, float speedMultiplier) {
        if (string.IsNullOrWhiteSpace(moonName)) return;
        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        spec.HasSpeed = true;
        // Negative multipliers pass through the clamp; 25 becomes 10 and -25 becomes -10.
        spec.Speed = Mathf.Clamp(speedMultiplier, -10f, 10f);
        Redraw();
    }

    /// <summary>Shape friends: give a moon its own lane/phase/orbit look. All optional — omit anything
    /// you don't care about and the map picks a sensible default. This exists so moons can get
    /// real, non-stacked orbits instead of every moon sitting on the same circle; it's safe for
    /// any mod to call.</summary>
    public static void SetMoonOrbitOptions(string moonName, int? lane = null, float? phaseDegrees = null,
        float? orbitDistance = null, bool? hideOrbit = null, Color? orbitColor = null) {
        if (string.IsNullOrWhiteSpace(moonName)) return;
        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        // Each option is written only when given. Lane is clamped to 0 to 64 (so 70 becomes 64),
        // distance to 0.25 to 4 (so 0.1 becomes 0.25), and phase is stored unchanged.
        if (lane.HasValue) {
            spec.HasLane = true;
            spec.Lane = Mathf.Clamp(lane.Value, 0, 64);
        }
        if (phaseDegrees.HasValue) {
            spec.HasPhase = true;
            spec.Phase = phaseDegrees.Value;
        }
        if (orbitDistance.HasValue) {
            spec.HasOrbitDistance = true;
            spec.OrbitDistance = Mathf.Clamp(orbitDistance.Value, 0.25f, 4f);
        }
        if (hideOrbit.HasValue) {
            spec.HasHideOrbit = true;
            spec.HideOrbit = hideOrbit.Value;
        }
        if (orbitColor.HasValue) {
            spec.HasOrbitColor = true;
            spec.OrbitColor = orbitColor.Value;
        }
        Redraw();
    }

    /// <summary>Put a second moon on the SAME planet as another moon (instead of treating it as a separate
    /// decorative body). Its label, risk colour and price are shown on the host moon's planet spot, and no
    /// second orbit line/planet is drawn. Pass <c>null</c> (or leave plain) to clear this again.</summary>
    public static void SetSameBodyAs(string moonName, string hostMoonName) {
        if (string.IsNullOrWhiteSpace(moonName)) return;
        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        // A host name made only of whitespace clears the link as well.
        spec.SameBodyAs = string.IsNullOrWhiteSpace(hostMoonName) ? null : hostMoonName.Trim();
        Redraw();
    }

    /// <summary>Only show <paramref name="moonName"/> on the map while its line is in BaconRoute.
    /// <c>hiddenUntilRouted = false</c> clears this.</summary>
    public static void SetHiddenUntilRouted(string moonName, bool hiddenUntilRouted = true) {
        if (string.IsNullOrWhiteSpace(moonName)) return;
        CustomMoonSpec spec = StarMapCustom.GetOrCreateApiMoon(moonName);
        // The flag is set even when clearing, so false is recorded as an explicit choice rather
        // than left unset.
        spec.HasHiddenUntilRouted = true;
        spec.HiddenUntilRouted = hiddenUntilRouted;
        Redraw();
    }

    /// <summary>Shape friends: give a non-moon celestial body (a gas giant, asteroid field, etc.) the same
    /// kind of orbit treatment as <see cref="SetMoonOrbitOptions"/>.</summary>
    public static void SetBodyOrbitOptions(string bodyName, int? lane = null, float? phaseDegrees = null,
        float? orbitDistance = null, bool? hideOrbit = null, float? speed = null, string subtitle = null) {
        if (string.IsNullOrWhiteSpace(bodyName)) return;
        CustomBodySpec spec = StarMapCustom.GetOrCreateApiBody(bodyName);
        // Lane, phase and distance follow the same rules as SetMoonOrbitOptions, and speed is
        // clamped to -10 to 10.
        if (lane.HasValue) {
            spec.HasLane = true;
            spec.Lane = Mathf.Clamp(lane.Value, 0, 64);
        }
        if (phaseDegrees.HasValue) {
            spec.HasPhase = true;
            spec.Phase = phaseDegrees.Value;
        }
        if (orbitDistance.HasValue) {
            spec.HasOrbitDistance = true;
            spec.OrbitDistance = Mathf.Clamp(orbitDistance.Value, 0.25f, 4f);
        }
        if (hideOrbit.HasValue) {
            spec.HasHideOrbit = true;
            spec.HideOrbit = hideOrbit.Value;
        }
        if (speed.HasValue) {
            spec.HasSpeed = true;
            spec.Speed = Mathf.Clamp(speed.Value, -10f, 10f);
        }
        // A null subtitle keeps the old one, but any other string, even a blank one, replaces it
        // after trimming.
        if (subtitle != null) spec.Subtitle = subtitle.Trim();
        Redraw();
    }

    /// <summary>Style an orbital system (shape friends). <paramref name="groupName"/> is the name of the
    /// group whose system is styled. All optional—pass only what you want changed.</summary>
    public static void SetSystemLook(string groupName, string system = null, Color? starColor = null,
        float? starSize = null, string starLabel = null, float? speed = null, int? belts = null,
        int? extraPlanets = null) {
        if (string.IsNullOrWhiteSpace(groupName)) return;
        CustomGroupSpec spec = StarMapCustom.GetOrCreateApiGroup(groupName);
        // A blank system or star label leaves the stored value unchanged, while starSize and speed
        // overwrite their fields directly because they have no Has flag.
        if (!string.IsNullOrWhiteSpace(system)) spec.System = system.Trim();
        if (starColor.HasValue) {
            spec.HasStarColor = true;
            spec.StarColor = starColor.Value;
        }
        if (starSize.HasValue) spec.StarSize = Mathf.Clamp(starSize.Value, 0.3f, 3f);
        if (!string.IsNullOrWhiteSpace(starLabel)) spec.StarLabel = starLabel.Trim();
        if (speed.HasValue) spec.Speed = Mathf.Clamp(speed.Value, 0f, 10f);
        // Example: belts 9 becomes 4, extraPlanets 12 becomes 8, and -1 stays -1.
        if (belts.HasValue) spec.Belts = Mathf.Clamp(belts.Value, -1, 4);
        if (extraPlanets.HasValue) spec.ExtraPlanets = Mathf.Clamp(extraPlanets.Value, -1, 8);
        Redraw();
    }

    public static void AddFakeMoon(string name, string group, string orbit = null, float size = 0.8f,
        string style = "cratered", Color? color = null, bool hasRing = false, Color? ringColor = null,
        float speed = 1f, string label = null, Sprite customIcon = null) {
        // Needs both a name and a group; the fake moon is kept as a body spec, not a moon spec.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(group)) return;
        CustomBodySpec spec = StarMapCustom.GetOrCreateApiBody(name);
        spec.Group = group.Trim();
        // A blank orbit clears to null. A blank label is stored as an empty string, not null, so
        // any label from an earlier call is replaced.
        spec.Orbit = string.IsNullOrWhiteSpace(orbit) ? null : orbit.Trim();
        spec.Label = string.IsNullOrWhiteSpace(label) ? "" : label.Trim();
        spec.HasSize = true;
        spec.Size = Mathf.Clamp(size, 0.2f, 3f);
        if (!string.IsNullOrWhiteSpace(style)) spec.Style = style.Trim().ToLowerInvariant();
        if (color.HasValue) {
            spec.HasColor = true;
            spec.Color = color.Value;
        }

        spec.HasRing = true;
        spec.Ring = hasRing;
        if (ringColor.HasValue) {
            spec.HasRingColor = true;
            spec.RingColor = ringColor.Value;
        }

        // Speed is always marked set and clamped to 0 to 10, so a fake moon cannot get a negative
        // speed: -2 becomes 0.
        spec.HasSpeed = true;
        spec.Speed = Mathf.Clamp(speed, 0f, 10f);
        if (customIcon != null) spec.DirectSprite = customIcon;
        StarMapArt.ClearPlanetCache();
        Redraw();
    }

    public static void AddConnection(string moonA, string moonB, Color? color = null) {
        // Both names must be non-blank and are stored trimmed. Each call hands a new spec to
        // StarMapCustom.AddApiConnection without checking for an existing link, and it uses white
        // when no colour is given.
        if (string.IsNullOrWhiteSpace(moonA) || string.IsNullOrWhiteSpace(moonB)) return;
        StarMapCustom.AddApiConnection(new CustomConnectionSpec {
            FromMoon = moonA.Trim(),
            ToMoon = moonB.Trim(),
            HasColor = color.HasValue,
            Color = color ?? Color.white
        });
        Redraw();
    }
}
