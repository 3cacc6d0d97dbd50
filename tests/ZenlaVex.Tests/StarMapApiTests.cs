using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ZenlaVex.Tests;

// Acts as another mod: each StarMapApi call is made while the map shows and read back from the
// objects the map builds under the terminal's MainContainer.
[Collection("ship")]
public class StarMapApiTests
{
    private readonly ShipFixture _fixture;
    public StarMapApiTests(ShipFixture fixture) => _fixture = fixture;

    [Fact]
    public void EachCallChangesTheShownMap()
    {
        var map = new MapView(_fixture);
        GameNetworkManager.Instance.currentSaveFileName = "api-" + Guid.NewGuid();
        _fixture.Ship.Round.ChangeLevel(1); // orbiting Experimentation, as at the start
        _fixture.Ship.Type("starmap group auto");
        map.Open();

        // Look and size.
        var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        StarMapApi.SetMoonLook("Vow", customIcon: icon);
        Assert.Same(icon, map.Node("Moon_Vow").Find("Planet").GetComponent<Image>().sprite);
        float size = map.Rect("Moon_Assurance").sizeDelta.x;
        StarMapApi.SetMoonSize("Assurance", 3f);
        Assert.True(map.Rect("Moon_Assurance").sizeDelta.x > size * 1.5f);

        // A body: a moon's orbit brings it in, AddCelestialBody names it, and its orbit options
        // (still, at 0° or 180°) put it right or left of its star.
        Assert.Null(map.Node("Body_Api Giant"));
        StarMapApi.SetMoonOrbit("Experimentation", "Api Giant");
        Assert.NotNull(map.Node("Body_Api Giant"));
        StarMapApi.AddCelestialBody("Api Giant", "GAS GIANT: API GIANT");
        Assert.Equal("API GIANT", map.Node("Body_Api Giant").GetComponentInChildren<TMP_Text>().text);
        StarMapApi.SetBodyOrbitOptions("Api Giant", phaseDegrees: 0f, speed: 0f);
        Assert.True(map.X("Body_Api Giant") > map.X("Body_STAR"));
        StarMapApi.SetBodyOrbitOptions("Api Giant", phaseDegrees: 180f);
        Assert.True(map.X("Body_Api Giant") < map.X("Body_STAR"));

        // The moon on it stops with speed 0 and moves to the side its phase says.
        StarMapApi.SetMoonSpeed("Experimentation", 0f);
        var still = map.Rect("Moon_Experimentation").anchoredPosition;
        _fixture.Ship.Frames(20);
        Assert.Equal(still, map.Rect("Moon_Experimentation").anchoredPosition);
        StarMapApi.SetMoonOrbitOptions("Experimentation", phaseDegrees: 0f);
        Assert.True(map.X("Moon_Experimentation") > map.X("Body_Api Giant"));
        _fixture.Ship.Type("starmap reload"); // a call after a reload still shows
        StarMapApi.SetMoonOrbitOptions("Experimentation", phaseDegrees: 180f);
        Assert.True(map.X("Moon_Experimentation") < map.X("Body_Api Giant"));

        // Same body, then hidden until routed; both cleared again.
        StarMapApi.SetSameBodyAs("Assurance", "Experimentation");
        Assert.Equal(0f, map.Node("Moon_Assurance").GetComponent<CanvasGroup>().alpha);
        Assert.NotNull(map.Node("Moon_Experimentation").Find("SitePin_1"));
        StarMapApi.SetSameBodyAs("Assurance", null);
        Assert.Equal(1f, map.Node("Moon_Assurance").GetComponent<CanvasGroup>().alpha);
        // A chain, its first site named before its host names the root: all three on the root.
        StarMapApi.SetSameBodyAs("Assurance", "Vow");
        StarMapApi.SetSameBodyAs("Vow", "Offense");
        Assert.NotNull(map.Node("Moon_Offense").Find("SitePin_2"));
        StarMapApi.SetSameBodyAs("Assurance", null);
        StarMapApi.SetSameBodyAs("Vow", null);
        StarMapApi.SetHiddenUntilRouted("Assurance");
        Assert.Null(map.Node("Moon_Assurance"));
        StarMapApi.SetHiddenUntilRouted("Assurance", false);
        Assert.NotNull(map.Node("Moon_Assurance"));

        // A group of its own (shown with custom grouping), its system's look, a fake moon in it,
        // and a link.
        _fixture.Ship.Type("starmap group custom");
        StarMapApi.SetMoonGroup("Assurance", "Api Sector", new Color(1f, 0.5f, 0f), 0);
        Assert.Contains("<color=#FF8000><b>API SECTOR", _fixture.Seen);
        StarMapApi.SetSystemLook("Api Sector", starLabel: "Api Star");
        Assert.Contains("API STAR", _fixture.Seen);
        StarMapApi.AddFakeMoon("Api Rock", "Api Sector");
        Assert.NotNull(map.Node("Body_Api Rock"));
        StarMapApi.AddConnection("Vow", "Assurance", new Color(0f, 1f, 1f));
        Assert.Contains(new Color32(0, 255, 255, 36), map.LineColours());

        // A fixed place.
        StarMapApi.SetMoonPosition("Vow", 0.5f, 0.5f);
        Assert.True(map.X("Moon_Vow") > 0f && map.Rect("Moon_Vow").anchoredPosition.y > 0f);
        StarMapApi.SetMoonPosition("Vow", -0.5f, -0.5f);
        Assert.True(map.X("Moon_Vow") < 0f && map.Rect("Moon_Vow").anchoredPosition.y < 0f);
        _fixture.Ship.Type("starmap group auto");
    }
}

// The map's own objects under the terminal's MainContainer, found by name (a prefix for the star).
public sealed class MapView
{
    private readonly ShipFixture _fixture;
    public MapView(ShipFixture fixture) => _fixture = fixture;

    // Opens the full map, closing a briefing or opening a closed map as the player would.
    public void Open()
    {
        for (int i = 0; i < 2 && !_fixture.Seen.Contains("MOONS ("); i++) _fixture.Ship.Type("starmap");
    }

    private IEnumerable<Transform> All(Transform t) => new[] { t }.Concat(t.Cast<Transform>().SelectMany(All));

    // Read once the frame has ended, as a redraw destroys the objects it replaces then.
    public Transform Node(string name)
    {
        _fixture.Ship.Frames(1);
        return All(_fixture.Ship.Terminal.terminalUIScreen.transform.Find("MainContainer"))
            .FirstOrDefault(t => t.gameObject.activeInHierarchy && (t.name == name || name == "Body_STAR" && t.name.StartsWith("Body_STAR::")));
    }

    public RectTransform Rect(string name) => (RectTransform)Node(name);
    public float X(string name) => Rect(name).anchoredPosition.x;

    // The colours of the map's vector lines (orbits, links) as last drawn.
    public List<Color32> LineColours() =>
        Node("MainContainer").GetComponentsInChildren<Graphic>().First(g => g.GetType().Name == "StarMapVectorLayer")
            .mesh.Vertices.Select(v => v.color).ToList();
}
