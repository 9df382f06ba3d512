// Stand-in for the host game's UI (assembly Mafi.Unity), written from the mod's calls; not the game's code.
using System;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Library
{
    public class Label : UiComponent, IComponentWithText
    {
        public Label(LocStrFormatted text) : base(new UnityEngine.UIElements.Label(UiText.Of(text))) { }

        public Label Value(LocStrFormatted text)
        {
            ((UnityEngine.UIElements.Label)RootElement).text = UiText.Of(text);
            return this;
        }

        void IComponentWithText.SetValue(LocStrFormatted text) => Value(text);
    }

    /// <summary>A button style: its colours, normal and selected.</summary>
    public sealed class Button
    {
        public static readonly Button General = new(new UnityEngine.Color(0.25f, 0.28f, 0.32f, 1f), new UnityEngine.Color(0.2f, 0.45f, 0.3f, 1f));
        public static readonly Button ToggleGroup = new(new UnityEngine.Color(0.17f, 0.19f, 0.22f, 1f), new UnityEngine.Color(0.25f, 0.55f, 0.35f, 1f));

        internal readonly UnityEngine.Color Normal, SelectedColor;

        private Button(UnityEngine.Color normal, UnityEngine.Color selected)
        {
            Normal = normal;
            SelectedColor = selected;
        }
    }

    /// <summary>A text button: runs its action on a click at its root.</summary>
    public class ButtonText : UiComponent, IComponentWithText
    {
        private readonly Button m_style;

        public ButtonText(Button style, LocStrFormatted text, Action onClick)
            : base(new UnityEngine.UIElements.Label(UiText.Of(text)))
        {
            m_style = style;
            RootElement.style.height = 30f;
            RootElement.style.paddingLeft = RootElement.style.paddingRight = 6f;
            RootElement.style.unityTextAlign = TextAnchor.MiddleCenter;
            RootElement.style.backgroundColor = style.Normal;
            RootElement.RegisterCallback<ClickEvent>(_ => onClick?.Invoke());
        }

        public ButtonText Selected(bool selected)
        {
            RootElement.style.backgroundColor = selected ? m_style.SelectedColor : m_style.Normal;
            return this;
        }

        void IComponentWithText.SetValue(LocStrFormatted text)
            => ((UnityEngine.UIElements.Label)RootElement).text = UiText.Of(text);
    }

    /// <summary>An icon button: runs its action on a click at its root. The stand-in loads no icon, it keeps the path.</summary>
    public class ButtonIconGlow : UiComponent
    {
        public string IconPath { get; }
        internal override string DumpText => IconPath;

        public ButtonIconGlow(string iconPath, Action onClick)
        {
            IconPath = iconPath;
            RootElement.style.width = 32f;
            RootElement.style.height = 32f;
            RootElement.RegisterCallback<ClickEvent>(_ => onClick?.Invoke());
        }
    }

    public class Row : UiComponent
    {
        public Row(Px? gap = null, Px? padding = null, Px? height = null)
        {
            RootElement.style.flexDirection = FlexDirection.Row;
            SetGap(gap, horizontal: true);
            if (padding is Px p) SetPadding(RootElement, p.Pixels);
            if (height is Px h) RootElement.style.height = h.Pixels;
        }
    }

    public class Column : UiComponent
    {
        public Column(Px? gap = null)
        {
            RootElement.style.flexDirection = FlexDirection.Column;
            SetGap(gap, horizontal: false);
        }
    }

    /// <summary>A column that scrolls: its root is a ScrollView, children go to its content.</summary>
    public class ScrollColumn : UiComponent
    {
        public ScrollColumn() : base(new ScrollView()) { }
    }

    /// <summary>A padded, framed column.</summary>
    public class Panel : Column
    {
        public Panel()
        {
            SetPadding(RootElement, 6f);
            RootElement.style.backgroundColor = new UnityEngine.Color(0.13f, 0.15f, 0.17f, 0.9f);
        }

        public Panel BodyGap(Px gap)
        {
            SetGap(gap, horizontal: false);
            return this;
        }
    }

    /// <summary>A panel with a title line above its content.</summary>
    public class PanelWithHeader : Panel
    {
        private readonly Label m_title = new(default);

        public PanelWithHeader(params UiComponent[] content)
        {
            m_title.FontSize(15);
            Add(m_title);
            foreach (UiComponent c in content) Add(c);
        }

        public PanelWithHeader Title(LocStrFormatted title)
        {
            m_title.Value(title);
            return this;
        }
    }

    /// <summary>A labelled slider over a range; a click on its track sets the value at that point.</summary>
    public class Slider : UiComponent
    {
        private readonly UnityEngine.UIElements.Label m_label = new(""), m_valueText = new("");
        private readonly VisualElement m_track = new(), m_fill = new();
        private float m_min, m_max = 1f, m_value;
        private Option<Func<Percent, LocStrFormatted>> m_formatter;
        private Action<float, float> m_onValueChanged;

        public Slider()
        {
            RootElement.style.flexDirection = FlexDirection.Row;
            RootElement.style.height = 28f;
            m_track.style.flexGrow = 1f;
            m_track.style.height = 16f;
            m_track.style.backgroundColor = new UnityEngine.Color(0.1f, 0.1f, 0.1f, 1f);
            m_fill.style.height = 16f;
            m_fill.style.backgroundColor = new UnityEngine.Color(0.3f, 0.6f, 0.4f, 1f);
            m_valueText.style.width = 60f;
            m_track.Add(m_fill);
            RootElement.Add(m_label);
            RootElement.Add(m_track);
            RootElement.Add(m_valueText);
            m_track.RegisterCallback<MouseDownEvent>(evt =>
            {
                Rect r = m_track.worldBound;
                if (r.width > 0f) Value(m_min + Mathf.Clamp01((evt.mousePosition.x - r.x) / r.width) * (m_max - m_min));
            });
            refresh();
        }

        public Slider Range(float min, float max)
        {
            m_min = min;
            m_max = max;
            Value(m_value, false);
            return this;
        }

        public Slider Label(LocStrFormatted label)
        {
            m_label.text = UiText.Of(label);
            return this;
        }

        public Slider LabelWidth(Px width)
        {
            m_label.style.width = width.Pixels;
            return this;
        }

        /// <summary>The formatter gets the value's position in the range (0% at min, 100% at max).</summary>
        public Slider ValueFormatter(Option<Func<Percent, LocStrFormatted>> formatter)
        {
            m_formatter = formatter;
            refresh();
            return this;
        }

        public Slider OnValueChanged(Action<float, float> onChanged)
        {
            m_onValueChanged += onChanged;
            return this;
        }

        /// <summary>Sets the value (clamped to the range); a change calls the OnValueChanged callbacks when notify.</summary>
        public void Value(float value, bool notify = true)
        {
            float old = m_value;
            m_value = Mathf.Clamp(value, Math.Min(m_min, m_max), Math.Max(m_min, m_max));
            refresh();
            if (notify && m_value != old) m_onValueChanged?.Invoke(old, m_value);
        }

        private float fraction() => m_max == m_min ? 0f : (m_value - m_min) / (m_max - m_min);

        private void refresh()
        {
            m_fill.style.width = new Length(fraction() * 100f, LengthUnit.Percent);
            m_valueText.text = m_formatter.HasValue
                ? UiText.Of(m_formatter.Value(Percent.FromFloat(fraction())))
                : m_value.ToString("0.##");
        }
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A bar whose inner bar (m_bar) fills the given share of its width.</summary>
    public class ProgressBar : UiComponent
    {
        private readonly UiComponent m_bar = new();

        public ProgressBar()
        {
            RootElement.style.height = 16f;
            RootElement.style.backgroundColor = new UnityEngine.Color(0.1f, 0.1f, 0.1f, 1f);
            m_bar.RootElement.style.height = new Length(100f, LengthUnit.Percent);
            m_bar.RootElement.style.backgroundColor = new UnityEngine.Color(0.3f, 0.6f, 0.4f, 1f);
            Add(m_bar);
            Value(default);
        }

        public ProgressBar Value(Percent value)
        {
            m_bar.RootElement.style.width = new Length(Mathf.Clamp01(value.ToFloat()) * 100f, LengthUnit.Percent);
            return this;
        }
    }
}
