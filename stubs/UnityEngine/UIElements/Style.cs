// Stand-in for Unity UI Toolkit's style values and the inline style of an element.
// Written for this mod's stand-in host; it is not Unity's code.
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Background
    {
        public Texture2D texture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct Cursor
    {
        public Texture2D texture { get; set; }
        public Vector2 hotspot { get; set; }
    }

    // Each style value is either a value or a keyword; an inline property never assigned reads as keyword Null.
    public struct StyleLength
    {
        private bool m_set; private StyleKeyword m_keyword;
        public Length value { get; set; }
        public StyleKeyword keyword { get => m_set ? m_keyword : StyleKeyword.Null; set { m_keyword = value; m_set = true; } }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; m_keyword = StyleKeyword.Undefined; m_set = true; }
        public StyleLength(StyleKeyword k) { value = default; m_keyword = k; m_set = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat
    {
        private bool m_set; private StyleKeyword m_keyword;
        public float value { get; set; }
        public StyleKeyword keyword { get => m_set ? m_keyword : StyleKeyword.Null; set { m_keyword = value; m_set = true; } }
        public StyleFloat(float v) { value = v; m_keyword = StyleKeyword.Undefined; m_set = true; }
        public StyleFloat(StyleKeyword k) { value = 0f; m_keyword = k; m_set = true; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleColor
    {
        private bool m_set; private StyleKeyword m_keyword;
        public Color value { get; set; }
        public StyleKeyword keyword { get => m_set ? m_keyword : StyleKeyword.Null; set { m_keyword = value; m_set = true; } }
        public StyleColor(Color v) { value = v; m_keyword = StyleKeyword.Undefined; m_set = true; }
        public StyleColor(StyleKeyword k) { value = default; m_keyword = k; m_set = true; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        private bool m_set; private StyleKeyword m_keyword;
        public T value { get; set; }
        public StyleKeyword keyword { get => m_set ? m_keyword : StyleKeyword.Null; set { m_keyword = value; m_set = true; } }
        public StyleEnum(T v) { value = v; m_keyword = StyleKeyword.Undefined; m_set = true; }
        public StyleEnum(StyleKeyword k) { value = default; m_keyword = k; m_set = true; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        /// <summary>Stand-in helper: the value when set, else the given default.</summary>
        internal T Or(T fallback) => keyword == StyleKeyword.Undefined ? value : fallback;
    }

    public struct StyleBackground
    {
        private bool m_set; private StyleKeyword m_keyword;
        public Background value { get; set; }
        public StyleKeyword keyword { get => m_set ? m_keyword : StyleKeyword.Null; set { m_keyword = value; m_set = true; } }
        public StyleBackground(Background v) { value = v; m_keyword = StyleKeyword.Undefined; m_set = true; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; m_keyword = k; m_set = true; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleCursor
    {
        private bool m_set; private StyleKeyword m_keyword;
        public Cursor value { get; set; }
        public StyleKeyword keyword { get => m_set ? m_keyword : StyleKeyword.Null; set { m_keyword = value; m_set = true; } }
        public StyleCursor(Cursor v) { value = v; m_keyword = StyleKeyword.Undefined; m_set = true; }
        public StyleCursor(StyleKeyword k) { value = default; m_keyword = k; m_set = true; }
        public static implicit operator StyleCursor(Cursor v) => new StyleCursor(v);
        public static implicit operator StyleCursor(StyleKeyword k) => new StyleCursor(k);
    }

    /// <summary>An element's inline style: what the code set.</summary>
    public interface IStyle
    {
        StyleLength width { get; set; } StyleLength height { get; set; }
        StyleLength minWidth { get; set; } StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; } StyleLength maxHeight { get; set; }
        StyleLength left { get; set; } StyleLength top { get; set; }
        StyleLength marginLeft { get; set; } StyleLength marginRight { get; set; } StyleLength marginTop { get; set; } StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; } StyleLength paddingRight { get; set; } StyleLength paddingTop { get; set; } StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; } StyleFloat borderRightWidth { get; set; } StyleFloat borderTopWidth { get; set; } StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; } StyleColor borderRightColor { get; set; } StyleColor borderTopColor { get; set; } StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; } StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; } StyleLength borderBottomRightRadius { get; set; }
        StyleFloat flexGrow { get; set; } StyleFloat flexShrink { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; } StyleEnum<Align> alignSelf { get; set; } StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Position> position { get; set; } StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleColor color { get; set; } StyleColor backgroundColor { get; set; } StyleBackground backgroundImage { get; set; }
        StyleLength fontSize { get; set; } StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; } StyleCursor cursor { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleLength width { get; set; } public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; } public StyleLength minHeight { get; set; }
        public StyleLength maxWidth { get; set; } public StyleLength maxHeight { get; set; }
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
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        DisplayStyle display { get; }
    }
}
