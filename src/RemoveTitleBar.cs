/*
 * Sets a windowed windowWidth by windowHeight resolution at start, by default 764 by 538.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class RemoveTitleBar : MonoBehaviour
{
    public int windowWidth = 764;
    public int windowHeight = 538;
    private void Start()
    {
        Screen.SetResolution(windowWidth, windowHeight, false);
    }

}
