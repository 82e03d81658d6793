namespace Obtarix.Dext5.Common.Entity
{
    /// <summary>
    /// Text and font of a text watermark (Dext5Image.SetTextWaterMark)
    /// </summary>
    public class TextWaterMark
    {
        private string _str_waterMarkText = string.Empty;
        /// <summary>
        /// Text to draw. An empty text draws nothing.
        /// </summary>
        public string WaterMarkText
        {
            get { return _str_waterMarkText; }
            set { _str_waterMarkText = value; }
        }

        private float _fontSize;
        /// <summary>
        /// Font size in points. 0 or less is taken as 12.
        /// </summary>
        public float FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }

        private string _str_fontName = string.Empty;
        /// <summary>
        /// Font family name, for example "Arial".
        /// </summary>
        public string FontName
        {
            get { return _str_fontName; }
            set { _str_fontName = value; }
        }

        private string _str_fontColor = string.Empty;
        /// <summary>
        /// Colour as 6 hex digits, with or without a leading '#' ("#FF0000"). Anything else is black.
        /// </summary>
        public string FontColor
        {
            get { return _str_fontColor; }
            set { _str_fontColor = value; }
        }
    }
}
