// 启动程序的场景:用代码搭建 Unity 场景(双手骨骼、两个驱动、两个面板),启动程序与测试共用
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class MocapScene
{
    //骨骼名(加 L / R 后缀),与驱动字段同名
    static readonly string[] fingerNames = { "thumb1", "thumb2", "indexFinger", "middleFinger", "ringFinger", "littleFinger" };
    //按钮文字
    static readonly Dictionary<string, string> buttonLabels = new Dictionary<string, string>
    {
        { "socketConnectBtn", "连接MS广播" }, { "portConnectBtn", "连接设备" }, { "autoShowBtn", "自动展示" }, { "restartBtn", "重启控制器" },
    };

    /// <summary>
    /// Keyed by bone name with its side suffix, e.g. "thumb1L"; Build adds 14 bones, a hand and six
    /// fingers per side.
    /// </summary>
    public Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    public MotionSourceManager sourceManager;
    public Driver_OY driverOY;
    public Driver_Lannorix driverLannorix;
    public UIManager_OY panelOY;
    public UIManager_Lannorix panelLannorix;

    public static MocapScene Build()
    {
        MocapScene scene = new MocapScene();
        // Created first: AddComponent runs Awake at once, setting Loom.Instance, which Program and
        // MotionSourceManager use to queue work for the main thread.
        new GameObject("Loom").AddComponent<Loom>();

        Dictionary<string, TransformProperty> properties = new Dictionary<string, TransformProperty>();
        foreach (string side in new[] { "L", "R" })
        {
            // Hands are roots and every finger hangs directly under its hand, so thumb2L is a
            // sibling of thumb1L, not its child.
            Transform hand = scene.Bone("hand" + side, null, properties);
            foreach (string finger in fingerNames)
            {
                scene.Bone(finger + side, hand, properties);
            }
        }
        scene.sourceManager = new GameObject("MotionSourceManager").AddComponent<MotionSourceManager>();
        scene.sourceManager.bones = new List<Transform>(scene.bones.Values).ToArray();

        // Both drivers get the same property map, so same-named bone fields in each point at one
        // shared TransformProperty.
        scene.driverOY = Fill(new GameObject("Driver_OY").AddComponent<Driver_OY>(), properties);
        string motionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets", "DexterousHandMotions.json");
        // A missing or malformed motions file throws here, so Build fails before any panel exists.
        scene.driverOY.dexterousHandMotions = JsonConvert.DeserializeObject<DexterousHandMotion[]>(File.ReadAllText(motionsFile));
        scene.driverLannorix = Fill(new GameObject("Driver_Lannorix").AddComponent<Driver_Lannorix>(), properties);

        scene.panelOY = Panel<UIManager_OY>(scene.sourceManager);
        // Index 4 selects "30" and raises onValueChanged because it differs from the initial 0;
        // the mode dropdown's value 0 equals the current index and raises nothing.
        Options(scene.panelOY.frameRateDropdown, 4, "1", "5", "10", "20", "30", "60");
        Options(scene.panelOY.driverModelDropdown, 0, "实时", "录制");
        scene.panelLannorix = Panel<UIManager_Lannorix>(scene.sourceManager);
        return scene;
    }

    Transform Bone(string name, Transform parent, Dictionary<string, TransformProperty> properties)
    {
        GameObject bone = new GameObject(name);
        bone.transform.SetParent(parent);
        properties[name] = bone.AddComponent<TransformProperty>();
        bones[name] = bone.transform;
        return bone.transform;
    }

    //按字段名填入骨骼
    static T Fill<T>(T driver, Dictionary<string, TransformProperty> properties)
    {
        // Only public fields are listed; a field is set when its name exactly matches a bone, and
        // the others keep their values.
        foreach (FieldInfo field in typeof(T).GetFields())
        {
            if (properties.TryGetValue(field.Name, out TransformProperty property))
            {
                field.SetValue(driver, property);
            }
        }
        return driver;
    }

    //面板:UIManager 所在对象常显,控件在其下的 totalPanel 中,提示文字默认隐藏
    static T Panel<T>(MotionSourceManager sourceManager) where T : MonoBehaviour
    {
        // Fields are filled by type: GameObject fields get totalPanel, MotionSourceManager fields
        // get the shared manager, and any other field gets a child named after it carrying a
        // component of its type, so such fields must be Component types.
        GameObject root = new GameObject(typeof(T).Name);
        T panel = root.AddComponent<T>();
        GameObject totalPanel = Child("totalPanel", root);
        foreach (FieldInfo field in typeof(T).GetFields())
        {
            if (field.FieldType == typeof(GameObject))
            {
                field.SetValue(panel, totalPanel);
            }
            else if (field.FieldType == typeof(MotionSourceManager))
            {
                field.SetValue(panel, sourceManager);
            }
            else
            {
                // Text fields go under root, outside totalPanel, so showing or hiding totalPanel
                // does not reach them.
                GameObject widget = Child(field.Name, field.FieldType == typeof(Text) ? root : totalPanel);
                Component component = (Component)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(field.FieldType).Invoke(widget, null);
                if (component is Button)
                {
                    // Program.Print reads this label back as the button's child 0; a button field
                    // missing from buttonLabels throws KeyNotFoundException.
                    Child("Text", widget).AddComponent<Text>().text = buttonLabels[field.Name];
                }
                else if (component is Dropdown dropdown)
                {
                    dropdown.captionText = Child("Label", widget).AddComponent<Text>();
                }
                else if (component is Text)
                {
                    widget.SetActive(false);
                }
                field.SetValue(panel, component);
            }
        }
        return panel;
    }

    static GameObject Child(string name, GameObject parent)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>
    /// Options are appended, not replaced; RefreshShownValue first shows the option at the current
    /// index, then setting value moves to the requested one.
    /// </summary>
    static void Options(Dropdown dropdown, int value, params string[] texts)
    {
        foreach (string text in texts)
        {
            dropdown.options.Add(new Dropdown.OptionData { text = text });
        }
        dropdown.RefreshShownValue();
        dropdown.value = value;
    }
}
