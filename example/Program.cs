// 启动程序:扮演 Unity 的部分——搭建场景,运行帧循环,把输入的每一行在下一帧变成操作
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static void Main()
    {
        // UTF-8 without a byte order mark, so the output starts with no BOM bytes.
        Console.OutputEncoding = new UTF8Encoding(false);
        MocapScene scene = MocapScene.Build();
        // Console.ReadLine blocks, so input is read on a background thread and each line is queued
        // to Loom, which runs Execute inside a frame of Application.Run.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A fresh local for each line; a lambda that captured line itself could see a
                // later line by the time it runs.
                string command = line;
                Loom.Instance.AddEventOnMainThread(() => Execute(scene, command));
            }
            // End of input stops the frame loop the same way the quit command does.
            Loom.Instance.AddEventOnMainThread(Application.Quit);
        }) { IsBackground = true }.Start();
        Console.WriteLine("命令: type|click|select|toggle <面板>.<字段> [值], key <KeyCode>, ui, quit");
        Application.Run();
    }

    static void Execute(MocapScene scene, string line)
    {
        // Split into at most three parts, so the value keeps its spaces: "type P.f a b" gives the
        // value "a b".
        string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        string value = words.Length > 2 ? words[2] : "";
        object widget = words.Length > 1 ? Widget(scene, words[1]) : null;
        switch (words.FirstOrDefault())
        {
            case null:
                return;
            case "quit" when words.Length == 1:
                Application.Quit();
                return;
            case "ui" when words.Length == 1:
                Print(scene.panelOY);
                Print(scene.panelLannorix);
                return;
            case "key" when words.Length == 2 && Enum.TryParse(words[1], out KeyCode key):
                Input.PressKey(key);
                return;
            case "type" when widget is InputField inputField:
                inputField.text = value;
                return;
            case "click" when widget is Button button && words.Length == 2:
                button.onClick.Invoke();
                return;
            // The range is checked here because the Dropdown setter would silently clamp an
            // out-of-range index.
            case "select" when widget is Dropdown dropdown && int.TryParse(value, out int index) && index >= 0 && index < dropdown.options.Count:
                dropdown.value = index;
                return;
            case "toggle" when widget is Toggle toggle && (value == "on" || value == "off"):
                toggle.isOn = value == "on";
                return;
        }
        // Reached whenever no guard matches: an unknown verb, a wrong word count, a missing or
        // wrongly typed widget, or a bad value.
        Console.WriteLine("无法识别: " + line);
    }

    //<面板>.<字段>
    static object Widget(MocapScene scene, string path)
    {
        string[] parts = path.Split('.');
        MonoBehaviour panel = parts[0] == "UIManager_OY" ? scene.panelOY : parts[0] == "UIManager_Lannorix" ? (MonoBehaviour)scene.panelLannorix : null;
        // Needs exactly one dot and a known panel name; GetField finds only public fields, and an
        // unknown name yields null, which no widget case matches.
        return parts.Length == 2 && panel != null ? panel.GetType().GetField(parts[1])?.GetValue(panel) : null;
    }

    static void Print(MonoBehaviour panel)
    {
        GameObject totalPanel = (GameObject)panel.GetType().GetField("totalPanel").GetValue(panel);
        Console.WriteLine(panel.name + (totalPanel.activeInHierarchy ? " (显示)" : " (隐藏)"));
        foreach (FieldInfo field in panel.GetType().GetFields())
        {
            string text;
            switch (field.GetValue(panel))
            {
                case InputField inputField: text = "\"" + inputField.text + "\""; break;
                case Dropdown dropdown:
                    // The selected option is starred and the caption follows, e.g. "[1, 5, 10, 20,
                    // *30, 60] 显示: 30" for the frame-rate dropdown.
                    text = "[" + string.Join(", ", dropdown.options.Select((o, i) => (i == dropdown.value ? "*" : "") + o.text)) + "] 显示: " + dropdown.captionText.text;
                    break;
                case Button button: text = button.transform.GetChild(0).GetComponent<Text>().text; break;
                case Toggle toggle: text = toggle.isOn ? "on" : "off"; break;
                // Hidden tips are skipped, and so are fields of other types such as totalPanel or
                // the manager.
                case Text tips when tips.gameObject.activeInHierarchy: text = tips.text; break;
                default: continue;
            }
            Console.WriteLine("  " + field.Name + ": " + text);
        }
    }
}
