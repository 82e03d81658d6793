namespace Obtarix.Dext5.Common.Entity
{
    /// <summary>
    /// Image formats Dext5Image accepts. Each name is a lower-case file extension without the dot:
    /// CheckImageFormat matches a file's extension against these names, and ConvertImageFormat
    /// uses the name as the new extension.
    /// </summary>
    public enum Dext5ImageFormat
    {
        jpg,
        jpeg,
        png,
        bmp,
        gif,
        tif,
        tiff
    }
}
