/*
 * Swaps between two image objects each frame according to the current screen width.
 */
using UnityEngine;

public class ImageChange : MonoBehaviour
{
    public GameObject ImageSmall;
    public GameObject ImageBig;

    void Update()
    {
        // A width of exactly 1000 shows ImageSmall.
        if (Screen.width > 1000)
        {
            ImageSmall.SetActive(false);
            ImageBig.SetActive(true);
        }
        else
        {
            ImageSmall.SetActive(true);
            ImageBig.SetActive(false);
        }
    }

}
