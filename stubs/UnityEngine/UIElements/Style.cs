// Stand-in for Unity UI Toolkit's style values and the inline style of an element.
// Written for this mod's stand-in host; it is not Unity's code.
using System;

namespace UnityEngine.UIElements
{
    public enum LengthUnit { Pixel, Percent }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    /// <summary>
    /// These enums hold only some of Unity's members but keep Unity's numbers, so Row is 2 and
    /// Stretch is 4. Overflow and TextOverflow lack Unity's 0 members, Visible and Clip, so their
    /// default value has no name here.
    /// </summary>
    public enum FlexDirection { Column, Row = 2 }
    public enum Align { Auto, FlexStart, Center, Stretch = 4 }
    public enum Justify { FlexStart, Center, FlexEnd }
    public enum Overflow { Hidden = 1 }
    public enum TextOverflow { Ellipsis = 1 }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
    }

    public struct Background
    {
        public Texture2D texture { get; set; }
    }

    /// <summary>
    /// Unity's Cursor has a texture and a hotspot; this one is empty, so a StyleCursor carries
    /// nothing.
    /// </summary>
    public struct Cursor { }

    // Each style value holds what was assigned; an inline property never assigned is unset (IsSet false).
    public struct StyleLength
    {
        internal readonly bool IsSet;
        public Length value { get; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; IsSet = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public struct StyleFloat
    {
        internal readonly bool IsSet;
        public float value { get; }
        public StyleFloat(float v) { value = v; IsSet = true; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        private readonly bool m_set;
        public T value { get; }
        public StyleEnum(T v) { value = v; m_set = true; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        /// <summary>Stand-in helper: the value when set, else the given default.</summary>
        internal T Or(T fallback) => m_set ? value : fallback;
    }

    public struct StyleColor
    {
        public Color value { get; }
        public StyleColor(Color v) { value = v; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleBackground
    {
        public Background value { get; }
        public StyleBackground(Texture2D v) { value = new Background { texture = v }; }
    }

    public struct StyleCursor
    {
        public Cursor value { get; }
        public StyleCursor(Cursor v) { value = v; }
    }

    /// <summary>An element's inline style: what the code set. (Unity types VisualElement.style as the
    /// interface IStyle; the mod never names that type, so the stand-in has only this class.)</summary>
    public sealed class InlineStyle
    {
        public StyleLength width { get; set; } public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; } public StyleLength minHeight { get; set; } public StyleLength maxHeight { get; set; }
        public StyleLength left { get; set; } public StyleLength top { get; set; }
        public StyleLength marginLeft { get; set; } public StyleLength marginRight { get; set; } public StyleLength marginTop { get; set; } public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; } public StyleLength paddingRight { get; set; } public StyleLength paddingTop { get; set; } public StyleLength paddingBottom { get; set; }
        public StyleFloat borderLeftWidth { get; set; } public StyleFloat borderRightWidth { get; set; } public StyleFloat borderTopWidth { get; set; } public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; } public StyleColor borderRightColor { get; set; } public StyleColor borderTopColor { get; set; } public StyleColor borderBottomColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; } public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; } public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat flexGrow { get; set; } public StyleFloat flexShrink { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Align> alignItems { get; set; } public StyleEnum<Align> alignSelf { get; set; } public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Position> position { get; set; } public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleColor color { get; set; } public StyleColor backgroundColor { get; set; } public StyleBackground backgroundImage { get; set; }
        public StyleLength fontSize { get; set; } public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; } public StyleCursor cursor { get; set; }
    }

    /// <summary>What the layout pass computed for an element.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Unity's IResolvedStyle has many more members; here only width and display can be read.
        /// </summary>
        float width { get; }
        DisplayStyle display { get; }
    }
}
