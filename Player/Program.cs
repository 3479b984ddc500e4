// The start: does the part of Unity's player and the main scene. It creates the scene's objects with the
// src/ components, fills their fields as a scene load would, and runs frames until Application.Quit.
// The screen is shown as text; each line of standard input clicks a button or presses a key.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds the scene objects in Main, then runs a frame loop on the main thread, with one other
/// thread that only reads the console. Scene sets a component's fields by reflection from an
/// anonymous object whose property names match the field names, and activates the object only
/// afterwards, so Awake and OnEnable already see those values. A command runs its handler only
/// while its button's GameObject is active. Each pass of the loop handles the queued commands, runs
/// one PlayerLoop frame, and redraws the text screen only when it has changed.
/// </summary>
static class Program
{
    /// <summary>
    /// Creates the object already active with the component, unlike Scene; it serves widgets whose
    /// values are only read or set afterwards.
    /// </summary>
    static T Widget<T>(string name) where T : Component
    {
        return new GameObject(name).AddComponent<T>();
    }

    // Adds a component to an inactive object, fills its fields, then activates it (Awake, OnEnable).
    static T Scene<T>(object fields) where T : Component
    {
        var gameObject = new GameObject(typeof(T).Name);
        gameObject.SetActive(false);
        T component = gameObject.AddComponent<T>();
        // Each property of the anonymous object is looked up by name as a field of T, then of each
        // base class in turn, because GetField on a derived type does not return a base class's
        // private fields; the first match wins, and a name with no such field anywhere is skipped
        // silently.
        foreach (var property in fields.GetType().GetProperties())
        {
            for (var type = typeof(T); type != null; type = type.BaseType)
            {
                var field = type.GetField(property.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    field.SetValue(component, property.GetValue(fields));
                    break;
                }
            }
        }
        gameObject.SetActive(true);
        return component;
    }

    static string Plain(string text)
    {
        // Strips anything between angle brackets, such as rich-text tags: "<b>Ready</b>" gives
        // "Ready", and null gives an empty string.
        return Regex.Replace(text ?? "", "<[^>]*>", "");
    }

    static void Main()
    {
        PlayerLoop.MainThread = Thread.CurrentThread;
        new GameObject("Logger").AddComponent<Logger>();
        new GameObject("RemoveTitleBar").AddComponent<RemoveTitleBar>();
        var title = Widget<TextMeshProUGUI>("VersionTextLabel");
        Scene<VersionText>(new { VersionTextLabel = title });
        var maximize = new GameObject("MaximizeButton");
        var small = new GameObject("SmallButton");
        var titleBar = Scene<UnityTitleBar>(new { MaximizeButton = maximize, SmallButton = small });
        var drag = new GameObject("DragWindow").AddComponent<DragWindow>();
        var imageSmall = new GameObject("ImageSmall");
        var imageBig = new GameObject("ImageBig");
        Scene<ImageChange>(new { ImageSmall = imageSmall, ImageBig = imageBig });

        var rows = new[] { Widget<TextMeshProUGUI>("FirmwareVerText"), Widget<TextMeshProUGUI>("IMGVerText"), Widget<TextMeshProUGUI>("CourseVerText") };
        var icon = Widget<Image>("Icon");
        var progressBar = Widget<Image>("ProgressBar");
        progressBar.fillAmount = 0;
        var infoText = Widget<TextMeshProUGUI>("InfoText");
        var buttons = new[] { "Update", "ReUpdate", "DisUpdate", "Stop", "Finish", "FinishCenter" }.ToDictionary(n => n, n => new GameObject(n + "Button"));
        var ui = Scene<UIManager>(new
        {
            targetImage1 = icon,
            targetImage2 = Widget<Image>("Icon2"),
            targetImage3 = Widget<Image>("Icon3"),
            FirmwareVerText = rows[0],
            IMGVerText = rows[1],
            CourseVerText = rows[2],
            UpdateButton = buttons["Update"],
            ReUpdateButton = buttons["ReUpdate"],
            DisUpdateButton = buttons["DisUpdate"],
            StopButton = buttons["Stop"],
            FinishButton = buttons["Finish"],
            FinishCenterButton = buttons["FinishCenter"],
            ProgressBar = progressBar,
            InfoText = infoText,
            Top = new GameObject("Top")
        });
        // Maximize and Small are added only after UIManager is built, so they appear in the
        // buttons line of the screen without being passed to UIManager.
        buttons["Maximize"] = maximize;
        buttons["Small"] = small;

        bool Finishing() => buttons["Finish"].activeSelf || buttons["FinishCenter"].activeSelf;
        // Each command pairs a visibility check with the click it performs, and the loop refuses
        // the click while the check is false; typing stop while the Stop button is hidden prints a
        // message instead of calling OnClickStop.
        var commands = new Dictionary<string, (Func<bool> showing, Action click)>
        {
            ["update"] = (() => buttons["Update"].activeSelf, ui.OnClickUpdate),
            ["reupdate"] = (() => buttons["ReUpdate"].activeSelf, ui.OnClickReUpdate),
            ["stop"] = (() => buttons["Stop"].activeSelf, ui.OnClickStop),
            ["finish"] = (Finishing, ui.OnClickQuit),
            ["quit"] = (() => true, Application.Quit),
            ["esc"] = (() => true, () => Input.Press(KeyCode.Escape)),
            ["minimize"] = (() => true, titleBar.OnMinimizeClick),
            ["maximize"] = (() => maximize.activeSelf, titleBar.OnMaximizeClick),
            ["restore"] = (() => small.activeSelf, titleBar.OnSmallClick),
            ["toggle"] = (() => true, titleBar.ToggleMaximizeRestore),
            ["close"] = (() => true, titleBar.OnCloseClick),
            ["drag"] = (() => true, () =>
            {
                // Button 0 is held before the pointer-down event, so Input reports it as pressed
                // when the drag starts.
                Input.PressMouseButton(0);
                drag.OnPointerDown(new PointerEventData());
            })
        };

        var input = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so it runs on its own thread that feeds the queue; that thread
        // ends at end of input, and because it is a background thread it does not keep the process
        // alive. Lines are trimmed and lowercased, so " Update" matches update.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                input.Enqueue(line.Trim().ToLowerInvariant());
            }
        }) { IsBackground = true }.Start();

        string shown = "";
        while (!PlayerLoop.Quitting)
        {
            // Every queued command is handled before the frame runs, so several lines typed at
            // once all take effect before the same frame.
            while (input.TryDequeue(out var command))
            {
                if (!commands.TryGetValue(command, out var button))
                {
                    Console.WriteLine($"> {command}: unknown command; one of {string.Join(", ", commands.Keys)}");
                }
                else if (!button.showing())
                {
                    Console.WriteLine($"> {command}: that button is not showing");
                }
                else
                {
                    button.click();
                }
            }
            PlayerLoop.Frame();

            // The screen is rebuilt every frame but printed only when its text differs from the
            // last one printed, so idle frames write nothing.
            var screen = new StringBuilder();
            screen.AppendLine($"| {Plain(title.text)}   [window {UnityEngine.Screen.width}x{UnityEngine.Screen.height}, {(imageSmall.activeSelf ? "small" : "big")} image]");
            foreach (var row in rows)
            {
                screen.AppendLine("| " + Plain(row.text));
            }
            foreach (var line in Plain(infoText.text).Split('\n'))
            {
                screen.AppendLine("| " + line);
            }
            var texture = icon.sprite?.texture;
            // F0 rounds the percentage: a fillAmount of 0.456 prints 46%.
            screen.AppendLine($"| progress {progressBar.fillAmount * 100:F0}%   icon {(texture == null ? "none" : $"{texture.width}x{texture.height}")}");
            screen.AppendLine("| buttons: " + string.Join(" ", buttons.Where(b => b.Value.activeSelf).Select(b => b.Key)));
            if (screen.ToString() != shown)
            {
                shown = screen.ToString();
                Console.Write("+--------\n" + shown);
            }
            // The sleep limits the loop to about 66 passes a second, and to fewer as the frame
            // work adds time.
            Thread.Sleep(15);
        }
        PlayerLoop.Quit();
        // As a player does, end the process here: Mono's own teardown may wait on threads that src/ left running.
        Environment.Exit(0);
    }
}
