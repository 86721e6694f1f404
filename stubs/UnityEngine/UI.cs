// Unity 替身(stand-in for Unity):UnityEngine.UI 控件与 UnityEngine.Events 事件
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class InputField : MonoBehaviour
    {
        /// <summary>
        /// Setting text raises no event here; Unity's InputField raises onValueChanged when its
        /// text changes.
        /// </summary>
        public string text { get; set; } = "";
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Toggle : MonoBehaviour
    {
        private bool on;
        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();
        /// <summary>值改变时触发 onValueChanged</summary>
        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public string text { get; set; }
        }

        private int current;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public Text captionText { get; set; }
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();
        /// <summary>值改变时刷新标题并触发 onValueChanged</summary>
        public int value
        {
            get => current;
            set
            {
                int next = Math.Max(0, Math.Min(value, options.Count - 1));
                if (options.Count == 0 || next == current) return;
                current = next;
                RefreshShownValue();
                onValueChanged.Invoke(next);
            }
        }
        public void RefreshShownValue()
        {
            // There is no null check on captionText here, so a dropdown without a caption throws,
            // while Unity's RefreshShownValue skips an unset caption.
            captionText.text = options.Count > 0 ? options[current].text : "";
        }
    }
}
