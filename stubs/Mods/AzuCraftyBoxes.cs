// Stand-in for the AzuCraftyBoxes mod (Azumatt.AzuCraftyBoxes); not the real mod.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public enum Toggle { On = 1, Off = 0 }
        internal static AzuCraftyBoxesPlugin Instance;
        public static ConfigEntry<float> mRange;
        public static ConfigEntry<Toggle> leaveOne;
        public static ConfigEntry<Toggle> preventPulling;
        public static ConfigEntry<string> excludedContainers;
        public static ConfigEntry<string> excludedItems;

        void Awake()
        {
            Instance = this;
            mRange = Config.Bind("General", "ContainerRange", 20f, "Range in metres within which chests are pulled from.");
            leaveOne = Config.Bind("General", "LeaveOne", Toggle.Off, "Leave one of each item in the chest.");
            preventPulling = Config.Bind("General", "PreventPulling", Toggle.Off, "Turn pulling from chests off for this character.");
            excludedContainers = Config.Bind("Restrictions", "ExcludedContainers", "", "Container prefabs never pulled from, comma separated.");
            excludedItems = Config.Bind("Restrictions", "ExcludedItems", "", "Item prefabs never pulled, comma separated; container:item limits one to a container.");
        }
    }

    public static class API
    {
        public static List<IContainers.IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            var result = new List<IContainers.IContainer>();
            if (!gameObject) return result;
            var centre = gameObject.transform.position;
            foreach (var container in UnityEngine.Object.FindObjectsOfType<Container>())
                if ((container.transform.position - centre).sqrMagnitude <= rangeToUse * rangeToUse
                    && !Util.Functions.MiscFunctions.ShouldSkipContainer(container) && Util.Functions.MiscFunctions.HasAccessToContainer(container))
                    result.Add(new IContainers.VanillaContainer(container));
            return result;
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        Inventory GetInventory();
        string GetPrefabName();
        void Save();
    }

    public class VanillaContainer : IContainer
    {
        readonly Container _container;
        public VanillaContainer(Container container) => _container = container;
        public Inventory GetInventory() => _container.GetInventory();
        public string GetPrefabName() => Utils.GetPrefabName(_container.gameObject);
        // The game stores a chest's items in its ZDO whenever its inventory reports a change.
        public void Save() => _container.GetInventory().Changed();
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        static bool Listed(ConfigEntry<string> list, string name) =>
            list.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(name);

        public static bool ShouldPrevent() => !AzuCraftyBoxesPlugin.Instance || AzuCraftyBoxesPlugin.preventPulling.Value == AzuCraftyBoxesPlugin.Toggle.On;

        public static bool ShouldSkipContainer(Container container) =>
            !container.m_nview || !container.m_nview.IsValid() || Listed(AzuCraftyBoxesPlugin.excludedContainers, Utils.GetPrefabName(container.gameObject));

        public static bool HasAccessToContainer(Container container) => PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
    }

    public static class Boxes
    {
        public static bool CanItemBePulled(string container, string prefab, string station)
        {
            foreach (var entry in AzuCraftyBoxesPlugin.excludedItems.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var pair = entry.Split(':', 2);
                if (pair.Length == 1 ? pair[0] == prefab : pair[0] == container && pair[1] == prefab) return false;
            }
            return true;
        }
    }
}
