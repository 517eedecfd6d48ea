// Stand-ins for Unity's UI packages (UnityEngine.Events, UnityEngine.UI, TextMeshPro's TMPro): controls that keep
// their values and, as Unity's do, fire onValueChanged when a value that differs is set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> _listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg) => _listeners.ToList().ForEach(listener => listener(arg));
    }
}

namespace UnityEngine.UI
{
    public class Toggle : Component
    {
        /// <summary>
        /// A plain field here, so setting isOn fires nothing, unlike Unity's Toggle, whose isOn
        /// setter invokes onValueChanged.
        /// </summary>
        public bool isOn;

        public void SetIsOnWithoutNotify(bool value) => isOn = value;
    }

    public class Slider : Component
    {
        private float _value;

        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        public float value
        {
            get => _value;
            set
            {
                // No clamping here, unlike Unity's Slider, which keeps value between minValue and
                // maxValue.
                if (_value == value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text = string.Empty;
    }

    public class TMP_InputField : UnityEngine.Component
    {
        public string text = string.Empty;
    }

    public class TMP_Dropdown : UnityEngine.Component
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        private int _value;

        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        public int value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
        }

        public void AddOptions(List<string> options) => this.options.AddRange(options.Select(text => new OptionData(text)));
    }
}
