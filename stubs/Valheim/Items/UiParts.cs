// Stand-in for the game's small UI parts: tooltip, tabs, groups, bars, button colours (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = topic;
        m_text = text;
        if (anchor) m_anchor = anchor;
        if (m_current == this) UpdateTextElements();
    }

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(gameObject);

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHoverStart(GameObject go)
    {
        if (m_current) HideTooltip();
        if (m_tooltip || m_text == "" && m_topic == "") return;
        var canvas = GetComponentInParent<Canvas>();
        var parent = canvas ? canvas.transform : transform.root;
        m_tooltip = m_tooltipPrefab ? Instantiate(m_tooltipPrefab, parent) : StandInUi.Tooltip(parent);
        m_current = this;
        UpdateTextElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_current != this || !m_tooltip) return;
        if (!gameObject.activeInHierarchy) { HideTooltip(); return; }
        ((RectTransform)m_tooltip.transform).position = ZInput.pointerPosition;
    }

    private void UpdateTextElements()
    {
        if (!m_tooltip) return;
        var topic = m_tooltip.transform.Find("Topic")?.GetComponent<TMP_Text>();
        var text = m_tooltip.transform.Find("Text")?.GetComponent<TMP_Text>();
        if (topic) topic.text = Localization.instance.Localize(m_topic);
        if (text) text.text = Localization.instance.Localize(m_text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideTooltip()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_used;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public GuiBar m_durability;
    public GameObject m_equiped;
    public Button m_button;
    public UITooltip m_tooltip;

    public Vector2i Position => m_pos;
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new();
    public int m_selected = -1;
    public event Action<int> ActiveTabChanged;

    public void Bind()
    {
        foreach (var tab in m_tabs)
        {
            var button = tab.m_button;
            button.onClick.AddListener(() => SetActiveTab(m_tabs.FindIndex(t => t.m_button == button)));
        }
        SetActiveTab(Mathf.Max(0, m_tabs.FindIndex(t => t.m_default)));
    }

    public int GetActiveTab() => m_selected;

    public void SetActiveTab(int index, bool forceSelect = false, bool invokeOnClick = true)
    {
        if (index < 0 || index >= m_tabs.Count || m_selected == index && !forceSelect) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            if (m_tabs[i].m_page) m_tabs[i].m_page.gameObject.SetActive(i == index);
            if (m_tabs[i].m_button) m_tabs[i].m_button.interactable = i != index;
        }
        if (invokeOnClick) m_tabs[index].m_onClick?.Invoke();
        ActiveTabChanged?.Invoke(index);
    }
}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    public GameObject m_rightStickSelectable;
    public bool m_active;

    /// <summary>
    /// This stub only stores the flag; the game's handler also moves gamepad selection into the
    /// group when it becomes active.
    /// </summary>
    public void SetActive(bool active) => m_active = active;
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_defaultMeshColor = Color.white;
    public Color m_disabledColor = Color.grey;
    private Button m_button;
    private TMP_Text m_text;

    private void Awake()
    {
        m_button = GetComponent<Button>();
        m_text = GetComponentInChildren<TMP_Text>(true);
        if (m_text) m_defaultMeshColor = m_text.color;
    }

    private void Update()
    {
        if (m_button && m_text) m_text.color = m_button.interactable ? m_defaultMeshColor : m_disabledColor;
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = 100f;
    private float m_value = 1f;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        if (m_bar) m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }

    public float GetValue() => m_value;
}

/// <summary>
/// Empty in this stub; the game's component shows gamepad button hints and triggers its button from
/// gamepad input.
/// </summary>
public class UIGamePad : MonoBehaviour { }

// Builds the default UI children that the game's prefabs would hold, for objects added bare by the host.
internal static class StandInUi
{
    public static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static T Make<T>(string name, Transform parent) where T : Component => Rect(name, parent).gameObject.AddComponent<T>();

    public static TMP_Text Text(string name, Transform parent, string text = "")
    {
        var label = Make<TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }

    public static Button Button(string name, Transform parent, string caption)
    {
        var background = Make<Image>(name, parent);
        var button = background.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        Text("Text", background.transform, Localization.instance.Localize(caption));
        background.gameObject.AddComponent<ButtonTextColor>();
        return button;
    }

    public static GameObject ElementPrefab(string name, Transform parent)
    {
        var background = Make<Image>(name, parent);
        var element = background.gameObject.AddComponent<InventoryElement>();
        element.m_button = background.gameObject.AddComponent<Button>();
        element.m_button.targetGraphic = background;
        element.m_tooltip = background.gameObject.AddComponent<UITooltip>();
        element.m_icon = Make<Image>("icon", background.transform);
        element.m_amount = Text("amount", background.transform);
        element.m_quality = Text("quality", background.transform);
        element.m_durability = Make<GuiBar>("durability", background.transform);
        element.m_durability.m_bar = Rect("bar", element.m_durability.transform);
        element.m_equiped = Make<Image>("equiped", background.transform).gameObject;
        background.gameObject.SetActive(false);
        return background.gameObject;
    }

    public static GameObject Tooltip(Transform parent)
    {
        var root = Make<Image>("Tooltip", parent);
        Text("Topic", root.transform);
        Text("Text", root.transform);
        return root.gameObject;
    }
}
