/*
 * Plain mutable data for the star map. StarMapBody holds a drawn body's look, ring and orbit
 * settings. StarMapMoon holds a routable moon's pricing, risk, weather, loot and placement. Only
 * one derived property carries any logic, so every other field means whatever the filling code
 * stores, starting from the defaults declared here.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using MrovLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace ZenlaVex
{
    internal sealed class StarMapBody
    {
        internal string Name;
        internal string Label;
        internal string Subtitle;
        internal string Group;
        /// <summary>
        /// HasCustomPosition goes with CustomX and CustomY because float fields default to zero and
        /// cannot show on their own whether a position was set. HasLane and HasPhase work the same
        /// way for Lane and Phase.
        /// </summary>
        internal bool HasCustomPosition;
        internal float CustomX;
        internal float CustomY;
        internal bool HasRing;
        internal string IconPath;
        internal Sprite DirectSprite;
        internal bool IsBuiltInLore;
        internal bool IsModSystemBody;
        /// <summary>
        /// A body flagged as neither built-in lore nor a mod system body counts as user custom. A
        /// body with both flags false gives true, and setting either flag gives false.
        /// </summary>
        internal bool IsUserCustom { get { return !IsBuiltInLore && !IsModSystemBody; } }
        internal float SizeScale = 2.2f;
        internal string Style = "gas";
        /// <summary>
        /// Unity Color components run from 0 to 1 in RGBA order. The defaults here give an opaque
        /// orange fill with a darker shade and a lighter accent.
        /// </summary>
        internal Color Color = new Color(0.85f, 0.56f, 0.25f, 1f);
        internal Color ColorDark = new Color(0.42f, 0.22f, 0.08f, 1f);
        internal Color Accent = new Color(1f, 0.84f, 0.55f, 1f);
        /// <summary>
        /// An alpha of 0.62 makes the default ring partly see-through, unlike the opaque body
        /// colors.
        /// </summary>
        internal Color RingColor = new Color(0.95f, 0.74f, 0.44f, 0.62f);
        internal float RingTilt = 0.26f;
        internal string OrbitName;
        internal Color OrbitColor = new Color(0.55f, 0.9f, 0.68f, 1f);
        internal bool HasLane;
        internal int Lane;
        internal bool HasPhase;
        internal float Phase;
        internal float Speed = 1f;
        internal float FakeSize = 0.8f;
        internal float OrbitDistance = 1f;
        internal bool HideOrbit;
    }

    internal sealed class StarMapMoon
    {
        internal SelectableLevel Level;
        internal int LevelId;
        internal string FullName;
        internal string ShortName;
        internal string RiskGrade;
        /// <summary>
        /// SizeScale, OrbitSpeedMult, OrbitDistance and the two scrap multipliers start at 1, so a
        /// moon nobody configures keeps an unscaled value.
        /// </summary>
        internal float SizeScale = 1f;
        internal float OrbitSpeedMult = 1f;
        internal int Price;
        internal int OriginalPrice;
        internal int FuelDiscountPct;
        internal int CardScrapBonusPct;
        internal int ClearSkiesDays;
        internal float OrbitDistance = 1f;
        internal float ScrapValueMult = 1f;
        internal float ScrapAmountMult = 1f;
        internal bool IsCompany;
        internal bool IsSellingMoon;
        internal bool IsGaletry;
        internal bool IsCurrent;
        internal bool IsLocked;
        internal bool IsVanilla;
        internal int Tier;
        internal string TierLabel;
        internal Color TierColor;
        internal int ClusterGroup;
        internal string ClusterLabel;
        /// <summary>
        /// As on StarMapBody, each Has flag marks whether its paired value field holds a real
        /// setting.
        /// </summary>
        internal bool HasCustomPosition;
        internal float CustomX;
        internal float CustomY;
        internal string OrbitBody;
        internal string SameBodyAs;
        internal string Subtitle;
        internal bool HasLane;
        internal int Lane;
        internal bool HasPhase;
        internal float Phase;
        internal bool HideOrbit;
        internal bool HasOrbitColor;
        internal Color OrbitColor;
        /// <summary>
        /// These explicit false initializers match the default a bool field already has.
        /// </summary>
        internal bool HiddenUntilRouted = false;
        internal bool HasCustomOrbit = false;
        internal bool HasCustomGroup = false;
        internal string ModKey;
        internal string ModDisplayName;
        internal TerminalNode RouteAskNode;
        internal string WeatherName;
        internal LevelWeatherType VanillaWeather;
        internal Color WeatherColor;
        internal bool IsClearWeather;
        internal string LootSummary;
        internal string DayLength;
        internal string InteriorsSummary;
        internal string ThreatsSummary;
        internal string Description;
        internal string WeatherDanger;
        internal string SellingNote;
        internal bool WeatherHidden;
    }
}
