using UnityEngine;
using UnityEngine.EventSystems;
using Weldero.Host;
using Xunit;
using Xunit.Abstractions;

namespace Weldero.Tests.Plugin;

[Collection("Plugin")]
public class PanelsTests
{
    readonly ITestOutputHelper _out;
    public PanelsTests(ITestOutputHelper output) => _out = output;

    [Fact]
    public void Explore()
    {
        var player = HostWorld.LocalPlayer;
        var gui = InventoryGui.instance;
        _out.WriteLine("gui " + (bool)gui);
        gui.Show(null);
        HostWorld.Frames(2);
        gui.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_SwordIron");
        gui.DoCrafting(player);
        HostWorld.Frames(30);
        foreach (var i in player.GetInventory().GetAllItems())
            _out.WriteLine(i.m_shared.m_name + " " + i.m_gridPos.x + "," + i.m_gridPos.y + " " + string.Join(";", i.m_customData.Keys));
        var sword = player.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == "$item_sworditron" || i.m_shared.m_name == "$item_swordiron");
        _out.WriteLine("fate: " + Weldero.Items.ItemFate.Read(sword));
        var el = gui.m_playerGrid.m_elements.First(e => e.m_pos == sword.m_gridPos);
        foreach (var t in el.GetComponentsInChildren<TMPro.TMP_Text>(true)) _out.WriteLine($"el text {t.name} '{t.text}' active={t.gameObject.activeInHierarchy}");
        _out.WriteLine("stats: " + string.Join(" | ", gui.m_player.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.name + "=" + t.text)));
        Input.mousePosition = el.transform.position;
        el.m_tooltip.OnPointerEnter(new PointerEventData(EventSystem.current) { position = Input.mousePosition });
        HostWorld.Frames(2);
        _out.WriteLine("hover visible " + Weldero.UI.FateHoverController.IsVisible + " root " + Weldero.UI.FateHoverController.Root);
        if (Weldero.UI.FateHoverController.Root)
            foreach (var t in Weldero.UI.FateHoverController.Root.GetComponentsInChildren<TMPro.TMP_Text>(true)) _out.WriteLine($"hover {t.name} '{t.text}'");
        Input.SetKey(KeyCode.F6, true); HostWorld.Frames(); Input.SetKey(KeyCode.F6, false); HostWorld.Frames();
        _out.WriteLine("cmp visible " + Weldero.UI.EquipmentComparisonController.IsVisible);
        var cmp = gui.transform.root.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(r => r.name == "WelderoEquipmentComparison");
        _out.WriteLine("cmp root " + cmp);
        if (cmp) foreach (var t in cmp.GetComponentsInChildren<TMPro.TMP_Text>()) _out.WriteLine($"cmp {t.name} '{t.text}'");
        var scroll = cmp.GetComponentInChildren<UnityEngine.UI.ScrollRect>();
        _out.WriteLine($"scroll content h={scroll.content.rect.height} vp={scroll.viewport.rect.height} y={scroll.content.anchoredPosition.y}");
        Input.SetKey(KeyCode.PageDown, true); HostWorld.Frames(10); Input.SetKey(KeyCode.PageDown, false);
        _out.WriteLine($"after pgdn y={scroll.content.anchoredPosition.y}");
        Input.SetKey(KeyCode.Escape, true); HostWorld.Frames(); Input.SetKey(KeyCode.Escape, false); HostWorld.Frames();
        _out.WriteLine("cmp visible after esc " + Weldero.UI.EquipmentComparisonController.IsVisible);
        // shift
        Input.SetKey(KeyCode.LeftShift, true); HostWorld.Frames(2);
        foreach (var t in Weldero.UI.FateHoverController.Root.GetComponentsInChildren<TMPro.TMP_Text>()) _out.WriteLine($"shift {t.name} '{t.text}'");
        Input.SetKey(KeyCode.LeftShift, false); HostWorld.Frames(2);
        var content = Weldero.UI.FateHoverController.Root.GetComponentInChildren<UnityEngine.UI.ScrollRect>().content;
        _out.WriteLine($"hover content y={content.anchoredPosition.y} pointer={Input.mousePosition} root={Weldero.UI.FateHoverController.Root.position}");
        Input.mouseScrollDelta = new Vector2(0, -1); HostWorld.Frames();
        _out.WriteLine($"hover content y after wheel={content.anchoredPosition.y}");
        foreach (var l in HostWorld.Command("weldero inspect")) _out.WriteLine("inspect: " + l);
    }
}
