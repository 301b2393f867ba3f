// Stand-in for UI Toolkit's style values (UnityEngine.UIElements: IStyle, StyleLength, StyleFloat, StyleColor,
// StyleEnum<T>, StyleFontDefinition, StyleRotate, Length, StyleKeyword and the style enums), as the report window and
// its style sheet set them. The values are only stored: nothing is laid out or drawn.
namespace UnityEngine.UIElements
{
    // Undefined (the default) means "no keyword: the value counts".
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum Position { Relative, Absolute }
    /// <summary>
    /// Unity's FlexDirection also has ColumnReverse and RowReverse, placed between these values, so
    /// Row is 1 here but 2 in Unity. Code that relies on the numbers differs between the two.
    /// </summary>
    public enum FlexDirection { Column, Row }
    /// <summary>
    /// Unity's Align also has FlexEnd and Stretch, which this stub lacks.
    /// </summary>
    public enum Align { Auto, FlexStart, Center }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
    public enum DisplayStyle { Flex, None }
    public enum PickingMode { Position, Ignore }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        /// <summary>
        /// Unity also converts a StyleKeyword implicitly into StyleLength, StyleFloat, StyleColor
        /// and StyleEnum. This stub has no such operators, so an assignment like width =
        /// StyleKeyword.Auto compiles against Unity but not here.
        /// </summary>
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v, LengthUnit.Pixel));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> where T : struct, System.Enum
    {
        public T value;
        public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct FontDefinition
    {
        public Font font { get; private set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value;
        public StyleKeyword keyword;
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
    }

    public struct Rotate
    {
        public float degrees;
        public Rotate(float degrees) { this.degrees = degrees; }
    }

    public struct StyleRotate
    {
        public Rotate value;
        public StyleKeyword keyword;
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
    }

    // The inline style of an element. The report's style sheet finds these properties by reflection,
    // so each one keeps the name and value type of its USS property.
    public interface IStyle
    {
        /// <summary>
        /// Unity's IStyle has more properties than this interface, for example justifyContent and
        /// flexWrap. Setting one of them compiles against Unity but not against this stub.
        /// </summary>
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleRotate rotate { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleLength flexBasis { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleRotate rotate { get; set; }
    }
}
