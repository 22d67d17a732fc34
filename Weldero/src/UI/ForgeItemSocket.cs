using System;
using Weldero.Items;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>
/// Native Forge drag source and drop target. The visible cursor is a child of
/// the root canvas, so it reuses the game's native slot frame art while
/// staying above the grid. It is not the drag carrier and therefore does not
/// create a second invisible GameObject under the pointer.
/// </summary>
internal sealed class ForgeItemSocket : MonoBehaviour,
    IDropHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private Action _drop;
    private Func<ItemDrop.ItemData> _source;
    private Action<Vector2, Camera> _return;
    private RectTransform _cursor;

    internal bool IsDragging => (bool)_cursor;

    internal void Initialize(Action drop, Func<ItemDrop.ItemData> source,
        Action<Vector2, Camera> returned)
    {
        _drop = drop;
        _source = source;
        _return = returned;
    }

    public void OnDrop(PointerEventData eventData) => _drop?.Invoke();

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Clears any cursor left by an interrupted drag, so a new drag never leaves an orphaned
        // cursor on the root canvas.
        CancelDrag();
        if (eventData.button != PointerEventData.InputButton.Left) return;

        var item = _source?.Invoke();
        var canvas = GetComponentInParent<Canvas>();
        if (item == null || !canvas || canvas.rootCanvas.transform is not RectTransform root) return;

        // Stops the pointer release that ends this drag from also counting as a click on the
        // socket.
        eventData.eligibleForClick = false;
        _cursor = NornWidgets.Rect("WelderoForgeDragCursor", root);
        _cursor.anchorMin = _cursor.anchorMax = _cursor.pivot = new Vector2(.5f, .5f);
        _cursor.sizeDelta = new Vector2(64, 64);
        var cursorImage = _cursor.gameObject.AddComponent<Image>();
        // The cursor sits under the pointer, so it must ignore raycasts or it would hide the real
        // drop target below and OnDrop would never reach it.
        cursorImage.raycastTarget = false;
        FateIcon.StyleNativeSlotBackground(_cursor.gameObject);

        // Fit inside the same slot border at every packaged resolution. The
        // native icon has a wide preserve-aspect envelope under that frame.
        var icon = NornWidgets.Rect("ItemIcon", _cursor);
        NornWidgets.Fill(icon, 7, 7, 7, 7);
        var image = icon.gameObject.AddComponent<Image>();
        image.sprite = item.GetIcon();
        image.preserveAspect = true;
        image.raycastTarget = false;

        var group = _cursor.gameObject.AddComponent<CanvasGroup>();
        // The group also covers the icon and any badges added below, so the whole cursor stays
        // transparent to drops.
        group.blocksRaycasts = false;
        group.interactable = false;
        FateIcon.ShowSlot(_cursor.gameObject, image, ItemFate.Read(item));
        GearScoreIcon.HideSlot(_cursor.gameObject, image, item);
        // Drawn last on the root canvas so it stays above the grid and the other windows.
        _cursor.SetAsLastSibling();
        // Places the cursor at the pointer on the first frame instead of at the canvas centre.
        OnDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!_cursor || _cursor.parent is not RectTransform root) return;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            root, eventData.position, eventData.pressEventCamera, out var local))
        {
            _cursor.anchoredPosition = local;
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Read before CancelDrag, which nulls the cursor; the return callback runs only for drags
        // that actually created one.
        bool wasDragging = IsDragging;
        CancelDrag();
        if (wasDragging) _return?.Invoke(eventData.position, eventData.pressEventCamera);
    }

    internal void CancelDrag()
    {
        if (_cursor)
        {
            // Destroy takes effect only at the end of the frame, so the cursor is hidden right
            // away.
            _cursor.gameObject.SetActive(false);
            Destroy(_cursor.gameObject);
        }
        _cursor = null;
    }

    /// <summary>
    /// A socket that is disabled or destroyed mid-drag gets no OnEndDrag, so its cursor is removed
    /// here.
    /// </summary>
    private void OnDisable() => CancelDrag();
    private void OnDestroy() => CancelDrag();
}
