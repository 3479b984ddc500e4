/*
 * Starts a native window drag when this UI element gets a left-button press.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class DragWindow : MonoBehaviour, IPointerDownHandler
{
    [DllImport("privedex")]
    private static extern void StartWindowDrag();

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only mouse button 0 starts a drag; other buttons do nothing.
        if (Input.GetMouseButtonDown(0))
        {
            StartWindowDrag(); // Native 플러그인으로 드래그 시작
        }
    }
}
