// Stand-in for the game's inventory and crafting window (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_player, m_container, m_crafting, m_infoPanel, m_recipeListRoot, m_qualityPanel;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_armor, m_weight, m_playerName, m_containerName, m_recipeName, m_recipeDecription, m_itemCraftType,
        m_upgradeItemName, m_upgradeItemQuality, m_upgradeItemNextQuality, m_upgradeItemIndex, m_minStationLevelText;
    public Button m_tabCraft, m_tabUpgrade, m_repairButton, m_craftButton, m_craftCancelButton, m_variantButton;
    public Scrollbar m_recipeListScroll;
    public Image m_recipeIcon, m_upgradeItemIcon, m_minStationLevelIcon;
    public GameObject m_craftProgressPanel, m_upgradeItemQualityArrow;
    public GameObject[] m_recipeRequirementList;
    public GuiBar m_craftProgressBar, m_upgradeItemDurability;
    public UIGroupHandler[] m_uiGroups;
    public float m_craftDuration = 2f;

    public List<Recipe> m_availableRecipes = new();
    public List<GameObject> m_recipeList = new();
    public Recipe m_selectedRecipe;
    public ItemDrop.ItemData m_selectedUpgradeItem;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public float m_craftTimer = -1f;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public int m_craftBonusAmount;
    public int m_activeGroup = 1;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        if (!m_inventoryRoot) BuildDefaultUi();
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_craftCancelButton.onClick.AddListener(OnCraftCancelPressed);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void BuildDefaultUi()
    {
        m_inventoryRoot = StandInUi.Rect("root", transform);
        m_player = StandInUi.Rect("Player", m_inventoryRoot);
        m_container = StandInUi.Rect("Container", m_inventoryRoot);
        m_crafting = StandInUi.Rect("Crafting", m_inventoryRoot);
        m_infoPanel = StandInUi.Rect("Info", m_inventoryRoot);
        m_playerGrid = StandInUi.Make<InventoryGrid>("PlayerGrid", m_player);
        m_containerGrid = StandInUi.Make<InventoryGrid>("ContainerGrid", m_container);
        m_playerName = StandInUi.Text("Name", m_player);
        m_armor = StandInUi.Text("Armor", m_player);
        m_weight = StandInUi.Text("Weight", m_player);
        m_containerName = StandInUi.Text("ContainerName", m_container);
        m_tabCraft = StandInUi.Button("TabCraft", m_crafting, "$inventory_craftbutton");
        m_tabUpgrade = StandInUi.Button("TabUpgrade", m_crafting, "$inventory_upgradebutton");
        var tabs = StandInUi.Make<TabHandler>("Tabs", m_crafting);
        tabs.m_tabs.Add(new TabHandler.Tab { m_button = m_tabCraft, m_default = true, m_onClick = new UnityEvent() });
        tabs.m_tabs.Add(new TabHandler.Tab { m_button = m_tabUpgrade, m_onClick = new UnityEvent() });
        tabs.m_tabs[0].m_onClick.AddListener(OnTabCraftPressed);
        tabs.m_tabs[1].m_onClick.AddListener(OnTabUpgradePressed);
        tabs.Bind();
        var list = StandInUi.Make<ScrollRect>("RecipeList", m_crafting);
        m_recipeListRoot = list.content = StandInUi.Rect("Content", list.transform);
        m_recipeListScroll = StandInUi.Make<Scrollbar>("RecipeScroll", m_crafting);
        var description = StandInUi.Rect("Description", m_crafting);
        m_recipeName = StandInUi.Text("RecipeName", description);
        m_recipeDecription = StandInUi.Text("RecipeDescription", description);
        m_recipeIcon = StandInUi.Make<Image>("RecipeIcon", description);
        m_itemCraftType = StandInUi.Text("CraftType", description);
        m_qualityPanel = StandInUi.Rect("Quality", description);
        m_minStationLevelIcon = StandInUi.Make<Image>("MinStationLevelIcon", description);
        m_minStationLevelText = StandInUi.Text("MinStationLevel", description);
        m_upgradeItemIcon = StandInUi.Make<Image>("UpgradeIcon", description);
        m_upgradeItemDurability = StandInUi.Make<GuiBar>("UpgradeDurability", description);
        m_upgradeItemName = StandInUi.Text("UpgradeName", description);
        m_upgradeItemQuality = StandInUi.Text("UpgradeQuality", description);
        m_upgradeItemQualityArrow = StandInUi.Rect("UpgradeArrow", description).gameObject;
        m_upgradeItemNextQuality = StandInUi.Text("UpgradeNextQuality", description);
        m_upgradeItemIndex = StandInUi.Text("UpgradeIndex", description);
        m_recipeRequirementList = Enumerable.Range(0, 4).Select(i => StandInUi.Make<Image>("Requirement" + i, description).gameObject).ToArray();
        m_craftButton = StandInUi.Button("Craft", m_crafting, "$inventory_craftbutton");
        m_craftCancelButton = StandInUi.Button("CraftCancel", m_crafting, "$inventory_cancel");
        m_variantButton = StandInUi.Button("Variant", m_crafting, "$inventory_changevariant");
        m_repairButton = StandInUi.Button("Repair", m_crafting, "$inventory_repair");
        m_craftProgressPanel = StandInUi.Rect("CraftProgress", m_crafting).gameObject;
        m_craftProgressBar = StandInUi.Make<GuiBar>("Bar", m_craftProgressPanel.transform);
        m_uiGroups = new[] { m_container, m_player, m_infoPanel, m_crafting }.Select(r => r.gameObject.AddComponent<UIGroupHandler>()).ToArray();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_inventoryRoot && instance.m_inventoryRoot.gameObject.activeSelf;

    public void Show(Container container, int activeGroup = 1)
    {
        m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container);
        SetActiveGroup(activeGroup, false);
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!IsVisible()) return;
        m_inventoryRoot.gameObject.SetActive(false);
        // The container reference is simply dropped here, whereas the game first marks the open
        // container as no longer in use.
        m_currentContainer = null;
        m_craftTimer = -1f;
        SetupDragItem(null, null, 1);
        UITooltip.HideTooltip();
    }

    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = index;
        for (int i = 0; i < m_uiGroups.Length; i++) m_uiGroups[i].SetActive(i == index);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible() || !player) return;
        UpdateCharacterStats(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer)
        {
            m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        }
        UpdateRecipe(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCharacterStats(Player player)
    {
        m_playerName.text = player.GetPlayerName();
        var inventory = player.GetInventory();
        m_armor.text = Mathf.RoundToInt(inventory.GetEquippedItems().Sum(i => i.GetArmor())).ToString();
        m_weight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
    }

    public bool InUpradeTab() => !m_tabUpgrade.interactable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (!player || !ObjectDB.instance) return;
        var upgrade = InUpradeTab();
        var inventory = player.GetInventory();
        // Every enabled recipe that has an item is listed, unlike the game, which only offers
        // recipes the player knows and the current crafting station allows.
        m_availableRecipes = ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item && (!upgrade ||
            inventory.GetAllItems().Any(i => i.m_shared.m_name == r.m_item.m_itemData.m_shared.m_name && i.m_quality < i.m_shared.m_maxQuality))).ToList();
        foreach (var go in m_recipeList) Destroy(go);
        m_recipeList.Clear();
        foreach (var recipe in m_availableRecipes)
        {
            var element = StandInUi.Button(recipe.m_item.name, m_recipeListRoot, recipe.m_item.m_itemData.m_shared.m_name);
            var selected = recipe;
            element.onClick.AddListener(() => SetRecipe(selected));
            m_recipeList.Add(element.gameObject);
        }
        if (!m_availableRecipes.Contains(m_selectedRecipe)) SetRecipe(m_availableRecipes.FirstOrDefault());
    }

    public void SetRecipe(Recipe recipe)
    {
        m_selectedRecipe = recipe;
        m_selectedUpgradeItem = recipe && InUpradeTab() && Player.m_localPlayer
            ? Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && i.m_quality < i.m_shared.m_maxQuality)
            : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (!m_selectedRecipe) return;
        m_craftRecipe = m_selectedRecipe;
        m_craftUpgradeItem = m_selectedUpgradeItem;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    public void OnCraftPointerExit() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        var recipe = m_selectedRecipe;
        if (recipe)
        {
            var item = m_selectedUpgradeItem ?? recipe.m_item.m_itemData;
            var quality = m_selectedUpgradeItem != null ? m_selectedUpgradeItem.m_quality + 1 : 1;
            m_recipeName.text = Localization.instance.Localize(item.m_shared.m_name);
            m_recipeDecription.text = ItemDrop.ItemData.GetTooltip(item, quality, true, Game.m_worldLevel);
            m_recipeIcon.sprite = item.GetIcon();
            for (int i = 0; i < m_recipeRequirementList.Length; i++)
                m_recipeRequirementList[i].SetActive(i < recipe.m_resources.Length && recipe.m_resources[i].m_resItem);
        }
        m_craftProgressPanel.SetActive(m_craftTimer >= 0f);
        m_craftButton.gameObject.SetActive(m_craftTimer < 0f);
        m_craftCancelButton.gameObject.SetActive(m_craftTimer >= 0f);
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        m_craftProgressBar.SetValue(m_craftTimer / m_craftDuration);
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (!recipe) return;
        var quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        var multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        var inventory = player.GetInventory();
        var free = player.NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(recipe, false, quality, multiplier)) return;
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)) return;
        if (m_craftUpgradeItem == null && !inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount * multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        var variant = m_craftVariant;
        if (m_craftUpgradeItem != null)
        {
            variant = m_craftUpgradeItem.m_variant;
            player.UnequipItem(m_craftUpgradeItem, false);
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        var amount = recipe.GetAmount(quality, out _, out _, multiplier) + m_craftBonusAmount;
        var crafted = inventory.AddItem(recipe.m_item.gameObject.name, amount, quality, variant, player.GetPlayerID(), player.GetPlayerName(),
            new Vector2i(-1, -1), false, false, true);
        if (crafted == null) return;
        if (!free)
            foreach (var resource in recipe.m_resources)
                if (resource.m_resItem)
                    inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.GetAmount(quality) * multiplier);
        UpdateCraftingPanel();
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new();

    private void Awake()
    {
        if (!m_gridRoot) m_gridRoot = transform as RectTransform;
        if (!m_elementPrefab) m_elementPrefab = StandInUi.ElementPrefab("InventoryElement", transform);
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (var old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var element = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>();
                    element.gameObject.SetActive(true);
                    ((RectTransform)element.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    element.m_pos = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
        foreach (var element in m_elements)
        {
            element.m_used = false;
            element.m_icon.enabled = false;
            element.m_amount.enabled = false;
            element.m_quality.enabled = false;
            element.m_durability.gameObject.SetActive(false);
            element.m_equiped.SetActive(false);
            element.m_tooltip.Set("", "");
        }
        foreach (var item in m_inventory.GetAllItems())
        {
            var element = m_elements.FirstOrDefault(e => e.m_pos == item.m_gridPos);
            if (!element) continue;
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.grey : Color.white;
            element.m_equiped.SetActive(item.m_equipped);
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                element.m_durability.gameObject.SetActive(true);
                element.m_durability.SetValue(item.m_durability / item.GetMaxDurability());
            }
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            element.m_quality.text = item.m_quality.ToString();
            CreateItemTooltip(item, element.m_tooltip);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.GetTooltip());
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public GuiBar m_durability;
        public TMP_Text m_amount;
        public GameObject m_equiped;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<ElementData> m_elements = new();
    public List<ItemDrop.ItemData> m_items = new();

    private void Awake()
    {
        if (!m_elementPrefab) m_elementPrefab = StandInUi.ElementPrefab("HotkeyElement", transform);
    }

    private void Update()
    {
        if (Player.m_localPlayer) UpdateIcons(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        if (!player || player.IsDead())
        {
            foreach (var element in m_elements) Destroy(element.m_go);
            m_elements.Clear();
            return;
        }
        m_items.Clear();
        m_items.AddRange(player.GetInventory().GetAllItems().Where(i => i.m_gridPos.y == 0 && i.m_gridPos.x < 8).OrderBy(i => i.m_gridPos.x));
        while (m_elements.Count < 8)
        {
            var go = Instantiate(m_elementPrefab, transform);
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            var source = go.GetComponent<InventoryElement>();
            m_elements.Add(new ElementData { m_go = go, m_icon = source.m_icon, m_durability = source.m_durability, m_amount = source.m_amount, m_equiped = source.m_equiped });
        }
        foreach (var element in m_elements)
        {
            element.m_used = false;
            element.m_icon.enabled = false;
            element.m_amount.enabled = false;
            element.m_durability.gameObject.SetActive(false);
            element.m_equiped.SetActive(false);
        }
        foreach (var item in m_items)
        {
            var element = m_elements[item.m_gridPos.x];
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_equiped.SetActive(item.m_equipped);
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item.m_stack.ToString();
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                element.m_durability.gameObject.SetActive(true);
                element.m_durability.SetValue(item.m_durability / item.GetMaxDurability());
            }
        }
    }
}
