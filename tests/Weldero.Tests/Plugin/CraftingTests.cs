using Weldero.Host;
using Weldero.Items;
using Xunit;
using Xunit.Abstractions;

namespace Weldero.Tests.Plugin;

[Collection("Plugin")]
public class CraftingTests
{
    readonly ITestOutputHelper output;
    public CraftingTests(ITestOutputHelper output) => this.output = output;

    [Fact]
    public void Explore()
    {
        var gui = InventoryGui.instance ? InventoryGui.instance : new UnityEngine.GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.Show(null);
        var player = HostWorld.LocalPlayer;
        gui.m_selectedRecipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_SwordIron");
        gui.OnCraftPressed();
        HostWorld.Frames(200);
        foreach (var item in player.GetInventory().GetAllItems())
            output.WriteLine(item.m_shared.m_name + " x" + item.m_stack + " " + string.Join(",", item.m_customData.Select(kv => kv.Key + "=" + (kv.Value.Length > 40 ? kv.Value[..40] : kv.Value))));
        output.WriteLine(MessageHud.instance.m_messageCenterText?.text);
        foreach (var m in MessageHud.instance.m_msgQeue) output.WriteLine("TL: " + m.m_text);
        output.WriteLine(MessageHud.instance.m_messageText?.text);
        output.WriteLine(Weldero.Networking.NetworkAuthority.StatusMessage);
    }
}
