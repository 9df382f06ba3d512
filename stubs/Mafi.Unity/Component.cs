// Stand-in for the host game's UI (assembly Mafi.Unity), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library.Color;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component
{
    /// <summary>A UI component: one VisualElement (RootElement) and the child components added to it.</summary>
    public class UiComponent
    {
        private static readonly ConditionalWeakTable<VisualElement, UiComponent> s_byRoot = new();
        private readonly List<UiComponent> m_children = new();
        private Px? m_gap;
        private bool m_gapIsHorizontal;

        public VisualElement RootElement { get; }
        public int ChildrenCount => m_children.Count;
        public IEnumerable<UiComponent> AllChildren => m_children;
        public IVisualElementScheduler Schedule => RootElement.schedule;
        public Rect WorldBound => RootElement.worldBound;

        public UiComponent() : this(new VisualElement()) { }

        public UiComponent(VisualElement root)
        {
            RootElement = root;
            s_byRoot.AddOrUpdate(root, this);
        }

        /// <summary>Stand-in only: the component whose root is the given element, or null.</summary>
        public static UiComponent OfElement(VisualElement element)
            => element != null && s_byRoot.TryGetValue(element, out var c) ? c : null;

        /// <summary>Stand-in only: extra text shown by UiDump for components without a text element.</summary>
        internal virtual string DumpText => null;

        public static implicit operator VisualElement(UiComponent c) => c?.RootElement;

        public void Add(UiComponent child) => InsertAt(m_children.Count, child);

        /// <summary>Adds a plain element (it is not one of the child components).</summary>
        public void Add(VisualElement element)
        {
            RootElement.Add(element);
            applyGap(element);
        }

        /// <summary>Inserts the child at the given index among the child components; hidden adds it not displayed.</summary>
        public void InsertAt(int index, UiComponent child, bool hidden = false)
        {
            index = Math.Clamp(index, 0, m_children.Count);
            if (index < m_children.Count)
                RootElement.Insert(RootElement.IndexOf(m_children[index].RootElement), child.RootElement);
            else
                RootElement.Add(child.RootElement);
            m_children.Insert(index, child);
            if (hidden) child.RootElement.style.display = DisplayStyle.None;
            applyGap(child.RootElement);
        }

        private void applyGap(VisualElement element)
        {
            if (m_gap is not Px gap || RootElement.IndexOf(element) <= 0) return;
            if (m_gapIsHorizontal) element.style.marginLeft = gap.Pixels;
            else element.style.marginTop = gap.Pixels;
        }

        public void Clear()
        {
            m_children.Clear();
            RootElement.Clear();
        }

        protected static void SetPadding(VisualElement e, float padding)
            => e.style.paddingLeft = e.style.paddingRight = e.style.paddingTop = e.style.paddingBottom = padding;

        /// <summary>Space put between the child components added from now on (Row, Column, Panel).</summary>
        protected void SetGap(Px? gap, bool horizontal)
        {
            m_gap = gap;
            m_gapIsHorizontal = horizontal;
        }
    }

    /// <summary>A component that shows a text.</summary>
    public interface IComponentWithText
    {
        void SetValue(LocStrFormatted text);
    }

    /// <summary>A length in UI pixels.</summary>
    public readonly struct Px
    {
        public readonly float Pixels;
        public Px(float pixels) { Pixels = pixels; }
        public static implicit operator Px(int pixels) => new Px(pixels);
        public override string ToString() => Pixels + "px";
    }

    public static class PxExtensions
    {
        public static Px px(this int pixels) => new(pixels);
        public static Px Px(this float pixels) => new(pixels);
    }

    /// <summary>The fluent style calls; each returns the component itself with its own type.</summary>
    public static class UiComponentExtensions
    {
        public static T Width<T>(this T c, Px width) where T : UiComponent
        {
            c.RootElement.style.width = width.Pixels;
            return c;
        }

        public static T Height<T>(this T c, Px height) where T : UiComponent
        {
            c.RootElement.style.height = height.Pixels;
            return c;
        }

        public static T MaxHeight<T>(this T c, Px height) where T : UiComponent
        {
            c.RootElement.style.maxHeight = height.Pixels;
            return c;
        }

        public static T FontSize<T>(this T c, int size) where T : UiComponent
        {
            c.RootElement.style.fontSize = size;
            return c;
        }

        public static T Color<T>(this T c, ColorRgba color) where T : UiComponent
        {
            c.RootElement.style.color = color.ToUnityColor();
            return c;
        }

        /// <summary>The game's extra display options of a tooltip are not kept: the stand-in keeps the text.</summary>
        public static T Tooltip<T>(this T c, LocStrFormatted text, bool option1 = false, bool option2 = false,
            bool option3 = false) where T : UiComponent
        {
            c.RootElement.tooltip = UiText.Of(text);
            return c;
        }

        public static T AlignItemsCenter<T>(this T c) where T : UiComponent
        {
            c.RootElement.style.alignItems = Align.Center;
            return c;
        }

        public static T AlignItemsStart<T>(this T c) where T : UiComponent
        {
            c.RootElement.style.alignItems = Align.FlexStart;
            return c;
        }
    }

    /// <summary>Stand-in only: the one place that turns localized strings into shown text and back.</summary>
    internal static class UiText
    {
        internal static string Of(LocStrFormatted text) => text.Value ?? "";
        internal static LocStrFormatted From(string text) => new LocStrFormatted(text);
    }
}

namespace Mafi.Unity.UiToolkit.Library.Color
{
    public static class ColorRgbaExtensions
    {
        public static UnityEngine.Color ToUnityColor(this ColorRgba c)
            => new UnityEngine.Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
    }
}
