using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Easter eggs: the main menu's donut button, its snow and ornament show with the support pack, which only a login
// (here the test, as a successful login would) can grant.
public class EasterEggTests
{
    static Scene MainMenu(params string[] products)
    {
        Scene scene = TestScene.Build();
        scene.SignIn(products);
        return scene;
    }

    static Sprite Shown(GameObject egg, string image) => ((UnityEngine.UI.Image)SceneBuilder.FieldValue(egg.GetComponent<MonoBehaviour>(), image)).sprite;

    [Fact]
    public void SupportPackDropsDonutsThatAreChompedAndMeltsTheSnow()
    {
        Scene scene = MainMenu("batc_support");
        GameObject snow = scene.Find("Snow");
        Assert.StartsWith("ornament", Shown(scene.Find("ChristmasOrnament"), "ornamentImage").name);
        scene.Ui("DonutButton OnPointerClick");
        GameObject donut = scene.Find("donutPrefab(Clone)");
        string kind = Shown(donut, "donutImage").name.TrimEnd('0');
        // A quick press and release is a chomp: the next sprite and the chomp sound; the third chomp eats it.
        string log = DebugToolTests.Log(() =>
        {
            for (int chomp = 1; chomp <= 3; chomp++)
            {
                Assert.True(StartProgram.UiEvent(scene, "donutPrefab(Clone) OnPointerDown"));
                scene.Ui("donutPrefab(Clone) OnPointerUp");
                if (chomp < 3) Assert.Equal(kind + chomp, Shown(donut, "donutImage").name);
            }
        });
        Assert.True(donut == null);
        Assert.Equal(3, Regex.Matches(log, "plays 'chomp'").Count);
        // The snow lies 10 s, then melts away in 5 s.
        Assert.True(snow != null);
        PlayerLoop.RunSeconds(11f);
        Assert.True(snow == null);
    }

    [Fact]
    public void WithoutTheSupportPackTheDonutButtonStaysHidden()
    {
        Scene scene = MainMenu("batc_base");
        Assert.False(scene.Find("DonutButton").activeInHierarchy);
        Assert.False(StartProgram.UiEvent(scene, "DonutButton OnPointerClick"));
        Assert.Null(scene.Find("donutPrefab(Clone)"));
    }
}
