/*
 * Lets custom title bar buttons minimize, maximize, restore or quit the application, using native
 * functions from the izzo library. MaximizeButton and SmallButton are shown one at a time, and
 * which one is visible serves as the record of whether the window was maximized.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

public class UnityTitleBar : MonoBehaviour
{

    [SerializeField] private GameObject MaximizeButton;
    [SerializeField] private GameObject SmallButton;

    [DllImport("izzo")]
    private static extern void CallTest();


    [DllImport("izzo")]
    private static extern void RemoveTitleBar();
    [DllImport("izzo")]
    private static extern void MinimizeWindow();       // 최소화
    [DllImport("izzo")]
    private static extern void MaximizeWindow();       // 최대화
    [DllImport("izzo")]
    private static extern void RestoreWindow();        // 창 복원

    void Start()
    {
        // Assumes the window opens restored, so only MaximizeButton shows.
        MaximizeButton.SetActive(true);
        SmallButton.SetActive(false);
    }
    public void OnMinimizeClick()
    {
        MinimizeWindow();
    }
    public void OnMaximizeClick()
    {
        MaximizeButton.SetActive(false);
        SmallButton.SetActive(true);
        MaximizeWindow();
    }
    public void OnSmallClick()
    {
        MaximizeButton.SetActive(true);
        SmallButton.SetActive(false);
        RestoreWindow();
    }


    public void ToggleMaximizeRestore()
    {
        // Reuses the click handlers so buttons and window state change together.
        if (MaximizeButton.activeSelf)
        {
            OnMaximizeClick();
        }
        else
        {
            OnSmallClick();
        }
    }

    public void OnCloseClick()
    {
        Application.Quit();
    }
}
