/*
 * Resizes, re-encodes, rotates and watermarks image files on disk with System.Drawing (GDI+), and
 * reads EXIF fields from JPEG files. Each public file method first checks the extension against
 * the member names of Dext5ImageFormat. It then computes a target size through GetImageNewSize or
 * GetImageNewSizeByPercent and writes pixels through ImageResize, or through ImageReSave for
 * in-place edits. Replacing a file in place follows one pattern: write a sibling "name_<guid>.ext"
 * file, delete the source, then move the new file onto the source path. The only instance state is
 * JpegQuality, read whenever a JPEG is saved through the explicit encoder, so set it before
 * calling a method.
 */
using Obtarix.Dext5.Common.Entity;
using Obtarix.Dext5.Common.Exif;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Obtarix.Dext5.Common
{
    /// <summary>
    /// Dext5 Server Component - Image Utility Class
    /// </summary>
    public class Dext5Image : IDisposable
    {
        /// <summary>
        /// Passed as the GDI+ Encoder.Quality parameter whenever a JPEG is saved with an explicit
        /// encoder, on the 0 to 100 scale; the default 100 asks for the least compression. PNG and
        /// GIF sources converted to JPEG in ImageResize are saved through the default encoder and
        /// do not use it.
        /// </summary>
        private long _jpegQuality = 100L;
        /// <summary>
        /// Read at save time, so a change affects only later calls made on this instance.
        /// </summary>
        public long JpegQuality
        {
            get { return this._jpegQuality; }
            set { this._jpegQuality = value; }
        }

        public Dext5Image() { }

        /// <summary>
        /// Only suppresses finalization; the class keeps no field besides the JPEG quality, so
        /// there is nothing else here to release.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// To Save the Thumbnail File.
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pSuffix">Thumbnail File Name Suffix (can be empty)</param>
        /// <param name="pNewWidth">the new Image width size (if size is 0, use align width size by Image Ratio)</param>
        /// <param name="pNewHeight">the new Image height size (if size is 0, use align height size by Image Ratio)</param>
        /// <param name="pDeleteSourceFile">the original Image File Delete option</param>
        /// <returns></returns>
        public string MakeThumbnail(string pSourceFileFullPath, string pSuffix, int pNewWidth, int pNewHeight, bool pDeleteSourceFile)
        {
            // Stays empty when the extension is not a supported format or when ImageResize reports
            // a zero size, so an empty string means no thumbnail was written.
            string retVal = string.Empty;

            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    //Make Thumbnail FileName
                    string _thumbnailPath = string.Empty;
                    // With deletion and no suffix, the thumbnail is first written beside the
                    // source under a GUID name, e.g. "/img/photo.jpg" becomes
                    // "/img/photo_<guid>.jpg". It is renamed onto the source path only after the
                    // source is gone, so the source stays readable while it is being resized.
                    if (pDeleteSourceFile && string.IsNullOrEmpty(pSuffix))
                    {
                        int lastIdx = pSourceFileFullPath.LastIndexOf('.');
                        _thumbnailPath = pSourceFileFullPath.Substring(0, lastIdx);
                        _thumbnailPath = _thumbnailPath + "_" + Guid.NewGuid().ToString();
                        _thumbnailPath += pSourceFileFullPath.Substring(lastIdx);
                    }
                    else
                    {
                        // Otherwise the suffix goes before the extension: "/img/photo.jpg" with
                        // "_thumb" gives "/img/photo_thumb.jpg".
                        int lastIdx = pSourceFileFullPath.LastIndexOf('.');
                        _thumbnailPath = pSourceFileFullPath.Substring(0, lastIdx);
                        _thumbnailPath += pSuffix;
                        _thumbnailPath += pSourceFileFullPath.Substring(lastIdx);
                    }

                    // isSizeOver is false here, so a thumbnail never gets larger than the source
                    // on either axis; see GetImageNewSize for the per-axis capping.
                    Size newSize = GetImageNewSize(pSourceFileFullPath, pNewWidth, pNewHeight, false);
                    // The thumbnail keeps the source's format: the source extension, without its
                    // dot and in lower case, selects the encoder in ImageResize.
                    string imageExt = Path.GetExtension(pSourceFileFullPath).Replace(".", "").ToLower();

                    // ImageResize opens and closes the source inside its own using block, so by
                    // the time it returns true the file is no longer held and can be deleted.
                    if (ImageResize(pSourceFileFullPath, _thumbnailPath, newSize, imageExt))
                    {
                        if (pDeleteSourceFile)
                            File.Delete(pSourceFileFullPath);

                        // The rename is needed only in the GUID-name case; with a suffix the
                        // thumbnail already sits at its final path.
                        if (pDeleteSourceFile && string.IsNullOrEmpty(pSuffix))
                            File.Move(_thumbnailPath, pSourceFileFullPath);

                        // Returns where the thumbnail ends up: the source path after the rename,
                        // otherwise the generated suffix path.
                        retVal = (pDeleteSourceFile && string.IsNullOrEmpty(pSuffix)) ? pSourceFileFullPath : _thumbnailPath;
                    }
                }
                catch (Exception ex)
                {
                    // Rethrowing by message keeps the text but drops the inner exception's type
                    // and stack trace, so callers can only catch Exception.
                    throw new Exception(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// To Save the Thumbnail File. (Extended Method)
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pTargetFileFullPath">target Image(Thumbnail) File Full Path</param>
        /// <param name="pNewWidth">the new Image width size (if size is 0, use align width size by Image Ratio)</param>
        /// <param name="pNewHeight">the new Image height size (if size is 0, use align height size by Image Ratio)</param>
        /// <param name="pDeleteSourceFile">the original Image File Delete option</param>
        /// <returns></returns>
        public string MakeThumbnailEX(string pSourceFileFullPath, string pTargetFileFullPath, int pNewWidth, int pNewHeight, bool pDeleteSourceFile)
        {
            // Empty on an unsupported source extension or a zero computed size.
            string retVal = string.Empty;

            // Only the source extension is validated; the target extension may be anything.
            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                // The target extension, not the source one, picks the encoder. "png", "bmp",
                // "gif", "tif" and "tiff" keep their format, and every other value is written as JPEG.
                string targetExt = Path.GetExtension(pTargetFileFullPath).Replace(".", "").ToLower();
                try
                {
                    // isSizeOver is true, so unlike MakeThumbnail this can enlarge: for an 800x600
                    // source, width 0 and height 900 give 1200x900.
                    Size newSize = GetImageNewSize(pSourceFileFullPath, pNewWidth, pNewHeight, true);

                    // ImageResize creates the target directory if it is missing; the target path
                    // needs a '/' or '\' before the file name, because ImageResize cuts the
                    // directory at the last separator.
                    if (ImageResize(pSourceFileFullPath, pTargetFileFullPath, newSize, targetExt))
                    {
                        // Deletion follows a successful write only, so a failed or skipped resize
                        // leaves the source in place.
                        if (pDeleteSourceFile)
                            File.Delete(pSourceFileFullPath);

                        retVal = pTargetFileFullPath;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// To convert Image Format: PNG, BMP, GIF, TIFF, and JPEG for jpg and jpeg
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pSuffix">the target File Name Suffix (can be empty)</param>
        /// <param name="pNewFormat">the new format; its name is the new file extension (Dext5ImageFormat.jpg, jpeg, png, bmp, gif, tif, tiff)</param>
        /// <param name="pSkipSameFormat">whether skip original Image File by your select same Image Cover Format</param>
        /// <param name="pDeleteSourceFile">the original Image File Delete option</param>
        /// <returns></returns>
        public string ConvertImageFormat(string pSourceFileFullPath, string pSuffix, Dext5ImageFormat pNewFormat, bool pSkipSameFormat, bool pDeleteSourceFile)
        {
            // Empty when the source extension is unsupported or ImageResize writes nothing.
            string retVal = string.Empty;

            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    // The enum member name doubles as the new file extension and as the format key
                    // for ImageResize, so Dext5ImageFormat.tiff yields ".tiff" and a TIFF
                    // encoding.
                    string _NewFormat = pNewFormat.ToString();

                    string _SourceFormat = Path.GetExtension(pSourceFileFullPath).Replace(".", "").ToLower();

                    string _ConvertPath = string.Empty;

                    // Compares exact extension names, so "jpg" and "jpeg" count as different: a
                    // "photo.jpeg" source with Dext5ImageFormat.jpg is not skipped and gets
                    // re-encoded. On a skip the source path is returned and nothing is written or
                    // deleted, even with pDeleteSourceFile set.
                    if (pSkipSameFormat)
                    {
                        if (_SourceFormat.ToLower().Equals(_NewFormat))
                            return pSourceFileFullPath;
                    }

                    // As in MakeThumbnail, deletion without a suffix writes to a GUID-named
                    // sibling first; here the new extension replaces the old one, e.g.
                    // "/img/a.bmp" to png gives "/img/a_<guid>.png".
                    if (pDeleteSourceFile && string.IsNullOrEmpty(pSuffix))
                    {
                        int lastIdx = pSourceFileFullPath.LastIndexOf('.');
                        _ConvertPath = pSourceFileFullPath.Substring(0, lastIdx);
                        _ConvertPath = _ConvertPath + "_" + Guid.NewGuid().ToString();
                        _ConvertPath = _ConvertPath + "." + _NewFormat;
                    }
                    else
                    {
                        // With a suffix, "/img/a.bmp", "_conv" and png give "/img/a_conv.png"; an
                        // empty suffix without deletion gives "/img/a.png" beside the source.
                        int lastIdx = pSourceFileFullPath.LastIndexOf('.');
                        _ConvertPath = pSourceFileFullPath.Substring(0, lastIdx);
                        _ConvertPath += pSuffix;
                        _ConvertPath = _ConvertPath + "." + _NewFormat;
                    }

                    // Passing 0 and 0 makes GetImageNewSize return the source's own dimensions, so
                    // only the encoding changes, not the pixel size.
                    Size newSize = GetImageNewSize(pSourceFileFullPath, 0, 0, false);

                    // ImageResize writes the format the enum value names; jpg and jpeg go through
                    // its JPEG path.
                    if (ImageResize(pSourceFileFullPath, _ConvertPath, newSize, _NewFormat))
                    {
                        // Runs only after a successful write, so the source is never removed when
                        // ImageResize fails.
                        if (pDeleteSourceFile)
                            File.Delete(pSourceFileFullPath);

                        // The GUID-named file is moved onto the source's full path.
                        if (pDeleteSourceFile && string.IsNullOrEmpty(pSuffix))
                            File.Move(_ConvertPath, pSourceFileFullPath);

                        retVal = (pDeleteSourceFile && string.IsNullOrEmpty(pSuffix)) ? pSourceFileFullPath : _ConvertPath;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// To Change Image Size
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pNewWidth">the new Image width size (if size is 0, use align width size by Image Ratio)</param>
        /// <param name="pNewHeight">the new Image height size (if size is 0, use align height size by Image Ratio)</param>
        public void ConvertImageSize(string pSourceFileFullPath, int pNewWidth, int pNewHeight)
        {
            // Always replaces the source in place and returns nothing; an unsupported extension or
            // a zero computed size leaves the file untouched without any signal to the caller.
            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    string _ConvertPath = string.Empty;

                    // The temporary sibling "name_<guid>.ext" keeps the source extension, so
                    // ImageResize writes the same format that the final rename puts back under the
                    // source name.
                    int lastIdx = pSourceFileFullPath.LastIndexOf('.');
                    _ConvertPath = pSourceFileFullPath.Substring(0, lastIdx);
                    _ConvertPath = _ConvertPath + "_" + Guid.NewGuid().ToString();
                    _ConvertPath += pSourceFileFullPath.Substring(lastIdx);
                    string ImageExt = Path.GetExtension(pSourceFileFullPath).Replace(".", "").ToLower();
                    // isSizeOver is true: either dimension may exceed the source's, and a 0 in one
                    // of them is filled from the aspect ratio.
                    Size newSize = GetImageNewSize(pSourceFileFullPath, pNewWidth, pNewHeight, true);

                    // The source is deleted only once the resized copy exists; the copy is then
                    // moved onto the source name.
                    if (ImageResize(pSourceFileFullPath, _ConvertPath, newSize, ImageExt))
                    {
                        File.Delete(pSourceFileFullPath);
                        File.Move(_ConvertPath, pSourceFileFullPath);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// To Change Image Size by Percentages
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pPercent">Percentage: ex) 150 is change 1.5 times the original size</param>
        public void ConvertImageSizeByPercent(string pSourceFileFullPath, float pPercent)
        {
            // Same in-place replacement as ConvertImageSize, with the size taken from a
            // percentage.
            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    string _ConvertPath = string.Empty;

                    int lastIdx = pSourceFileFullPath.LastIndexOf('.');
                    _ConvertPath = pSourceFileFullPath.Substring(0, lastIdx);
                    _ConvertPath = _ConvertPath + "_" + Guid.NewGuid().ToString();
                    _ConvertPath += pSourceFileFullPath.Substring(lastIdx);
                    string ImageExt = Path.GetExtension(pSourceFileFullPath).Replace(".", "").ToLower();
                    // Percentages below 0.1 are raised to 0.1 there. If an axis truncates to 0,
                    // e.g. 0.1 percent of an 800-pixel width is 0.8 and becomes 0, ImageResize
                    // returns false and the file stays as it was.
                    Size newSize = GetImageNewSizeByPercent(pSourceFileFullPath, pPercent);

                    if (ImageResize(pSourceFileFullPath, _ConvertPath, newSize, ImageExt))
                    {
                        File.Delete(pSourceFileFullPath);
                        File.Move(_ConvertPath, pSourceFileFullPath);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// To Rotate Image File
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pDegree">Rotate degree type</param>
        public void Rotate(string pSourceFileFullPath, int pDegree)
        {
            // Any pDegree other than 0, 90, 180, 270 or 360 leaves the pixels unrotated, but the
            // file is still decoded and written again through ImageReSave, which re-encodes JPEGs
            // at JpegQuality.
            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    // A Bitmap loaded from a path keeps the file open until it is disposed;
                    // ImageReSave disposes it before deleting the source, which is why it is
                    // handed over by ref instead of being disposed here.
                    Bitmap bmp = new Bitmap(pSourceFileFullPath);

                    #region  RotateFlipType
                    RotateFlipType _reType = RotateFlipType.RotateNoneFlipNone;
                    if (bmp != null)
                    {
                        // GDI+ rotates clockwise in 90-degree steps; values such as -90 or 450
                        // match no case and give no rotation.
                        switch (pDegree)
                        {
                            case 0:
                            case 360:
                                _reType = RotateFlipType.RotateNoneFlipNone;
                                break;

                            case 90:
                                _reType = RotateFlipType.Rotate90FlipNone;
                                break;

                            case 180:
                                _reType = RotateFlipType.Rotate180FlipNone;
                                break;

                            case 270:
                                _reType = RotateFlipType.Rotate270FlipNone;
                                break;
                        }
                        #endregion

                        // For 90 and 270 RotateFlip swaps width and height, and the saved file
                        // takes the new dimensions.
                        bmp.RotateFlip(_reType);

                        // After this call bmp is disposed and the source path holds the rotated
                        // image in the format the file had on disk.
                        ImageReSave(pSourceFileFullPath, ref bmp);
                    }
                    else
                        throw new Exception(string.Format("[{0}] File Not Found", pSourceFileFullPath));
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// To Setting Image WaterMarking
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pWaterMarkFileFullPath">WaterMark Image File Full Path</param>
        /// <param name="pVAlignFrom">WaterMarking Location Vertical Base Align ('top', 'middle', 'bottom')</param>
        /// <param name="pVMargin">WaterMarking Location Vertical Margin</param>
        /// <param name="pHAlignFrom">WaterMarking Location Horizontal Base Align ('left', 'center', 'right')</param>
        /// <param name="pHMargin">WaterMarking Location Horizontal Margin</param>
        /// <param name="pTransparency">WaterMarking Image Transparency (from 0 to 100)</param>
        public void SetImageWaterMark(string pSourceFileFullPath, string pWaterMarkFileFullPath, string pVAlignFrom, int pVMargin, string pHAlignFrom, int pHMargin, float pTransparency)
        {
            // Skipped silently for unsupported source extensions; the watermark file's extension
            // is not checked, and any format Image.FromFile can read is accepted.
            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                Bitmap origin = null;
                System.Drawing.Image watermark = null;
                System.Drawing.Graphics gp = null;
                try
                {
                    // Read from the file before the bitmap is opened, and used only for the
                    // alignment arithmetic below.
                    Size imgSize = GetImageSize(pSourceFileFullPath);

                    // All drawing happens on this in-memory bitmap; the file is replaced only by
                    // ImageReSave at the end.
                    origin = new Bitmap(pSourceFileFullPath);
                    watermark = System.Drawing.Image.FromFile(pWaterMarkFileFullPath);
                    gp = System.Drawing.Graphics.FromImage(origin);

                    gp.CompositingQuality = CompositingQuality.HighQuality;
                    gp.SmoothingMode = SmoothingMode.HighQuality;

                    if (watermark != null)
                    {
                        gp.DrawImage(origin, 0, 0);

                        #region Transparency check
                        // Only the upper end is clamped.
                        if (pTransparency > 100)
                            pTransparency = 100;
                        // Turns transparency into opacity: 30 percent transparency becomes 70.
                        pTransparency = 100 - pTransparency;
                        #endregion

                        #region set param
                        ImageAttributes ia = new ImageAttributes();
                        ColorMatrix cm = new ColorMatrix();
                        cm.Matrix00 = 1;
                        cm.Matrix11 = 1;
                        cm.Matrix22 = 1;
                        // Matrix33 scales the alpha channel while the colour channels keep a
                        // factor of 1: an opacity of 70 gives 0.7, so 0 transparency draws the
                        // logo fully opaque and 100 makes it invisible.
                        cm.Matrix33 = pTransparency / 100f;
                        cm.Matrix44 = 1;
                        ia.SetColorMatrix(cm);

                        int logoWidth = watermark.Width;
                        int logoHeight = watermark.Height;

                        // Alignment names are matched case-insensitively by upper-casing; "TOP",
                        // "LEFT" and any unrecognised value leave the margin as a plain offset
                        // from the top or left edge.
                        pVAlignFrom = pVAlignFrom.ToUpper();
                        pHAlignFrom = pHAlignFrom.ToUpper();
                        // BOTTOM measures the margin up from the lower edge: a 600-pixel-high
                        // image, margin 10 and a 50-pixel logo give y = 540. MIDDLE ignores the
                        // margin and centres: 300 - 25 = 275.
                        if (pVAlignFrom == "BOTTOM")
                            pVMargin = imgSize.Height - pVMargin - logoHeight;
                        else if (pVAlignFrom == "MIDDLE")
                            pVMargin = imgSize.Height / 2 - (logoHeight / 2);

                        // RIGHT and CENTER do the same on the width: an 800-pixel-wide image,
                        // margin 20 and a 100-pixel logo give x = 680 for RIGHT and 350 for
                        // CENTER.
                        if (pHAlignFrom == "RIGHT")
                            pHMargin = imgSize.Width - pHMargin - logoWidth;
                        else if (pHAlignFrom == "CENTER")
                            pHMargin = imgSize.Width / 2 - (logoWidth / 2);

                        // The logo keeps its own pixel size; nothing is scaled, and any part
                        // placed outside the image is clipped.
                        Rectangle rtWater = new Rectangle(pHMargin, pVMargin, logoWidth, logoHeight);
                        #endregion

                        // The ImageAttributes argument applies the alpha matrix during this draw
                        // only; the watermark file itself is not changed.
                        gp.DrawImage(watermark, rtWater,
                                    0, 0, watermark.Width, watermark.Height, GraphicsUnit.Pixel, ia);
                        ia.Dispose();
                    }

                    gp.Dispose();
                    watermark.Dispose();

                    // ImageReSave saves origin over the source and disposes it, which releases the
                    // source file so it can be replaced.
                    ImageReSave(pSourceFileFullPath, ref origin);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                finally
                {
                    // Also on an error, so the source file is not left locked.
                    if (gp != null) gp.Dispose();
                    if (watermark != null) watermark.Dispose();
                    if (origin != null) origin.Dispose();
                }
            }
        }

        /// <summary>
        /// To Setting Image Text String WaterMarking
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pTextWaterMark">WaterMark image string entity</param>
        /// <param name="pVAlignFrom">WaterMarking Location Vertical Base Align ('top', 'middle', 'bottom')</param>
        /// <param name="pVMargin">WaterMarking Location Vertical Margin</param>
        /// <param name="pHAlignFrom">WaterMarking Location Horizontal Base Align ('left', 'center', 'right')</param>
        /// <param name="pHMargin">WaterMarking Location Horizontal Margin</param>
        /// <param name="pTransparency">WaterMarking Image Transparency (from 0 to 100)</param>
        /// <param name="pDegree">Rotate Degree Angle (0: Horizon, 45: roate 45' )</param>
        public void SetTextWaterMark(string pSourceFileFullPath, TextWaterMark pTextWaterMark, string pVAlignFrom, int pVMargin, string pHAlignFrom, int pHMargin, int pTransparency, int pDegree)
        {
            // Skipped silently for unsupported extensions; the text is drawn in memory and the
            // file is rewritten in its on-disk format.
            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    System.Drawing.Size imgSize = GetImageSize(pSourceFileFullPath);

                    // Holds the source file open until ImageReSave disposes it.
                    Bitmap bmp = new Bitmap(pSourceFileFullPath);
                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);

                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    // With empty text nothing is drawn, but the file is still re-saved and so
                    // re-encoded.
                    if (pTextWaterMark.WaterMarkText.Length > 0)
                    {
                        System.Drawing.Font fnt = null;
                        System.Drawing.SizeF newSizeOfString = new System.Drawing.SizeF();

                        #region Font Setting process
                        // A size of 0 or less is replaced by 12 on pTextWaterMark itself before
                        // the font is built.
                        if (pTextWaterMark.FontSize <= 0)
                            pTextWaterMark.FontSize = 12;

                        // The font is always bold, and the size is in points, the default unit of
                        // this Font constructor.
                        fnt = new System.Drawing.Font(pTextWaterMark.FontName, pTextWaterMark.FontSize, System.Drawing.FontStyle.Bold);

                        // The measured box positions only unrotated text; the rotated branch
                        // centres on the image instead.
                        newSizeOfString = g.MeasureString(pTextWaterMark.WaterMarkText, fnt);

                        if (pTransparency > 100)
                            pTransparency = 100;
                        // Maps the transparency percent to an alpha byte with integer arithmetic:
                        // 30 gives 255 - 7650/100 = 255 - 76 = 179, 0 gives 255 (opaque) and 100
                        // gives 0.
                        pTransparency = 255 - ((255 * pTransparency) / 100);

                        int red = 0, green = 0, blue = 0;
                        red = green = blue = 0;
                        // Drops the first character when the string has seven characters or starts
                        // with '#': "#FF8000" becomes "FF8000". Anything that is not six
                        // characters after this step leaves the text black.
                        if (pTextWaterMark.FontColor.Length == 7 || pTextWaterMark.FontColor.IndexOf("#") == 0)
                            pTextWaterMark.FontColor = pTextWaterMark.FontColor.Substring(1);
                        if (pTextWaterMark.FontColor.Length == 6)
                        {
                            // Each pair is parsed as hex, and an unparsable pair reads as 0:
                            // "FF8000" gives red 255, green 128, blue 0.
                            red = HexToInt(pTextWaterMark.FontColor.Substring(0, 2), 0);
                            green = HexToInt(pTextWaterMark.FontColor.Substring(2, 2), 0);
                            blue = HexToInt(pTextWaterMark.FontColor.Substring(4, 2), 0);
                        }

                        System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(Color.FromArgb(pTransparency, red, green, blue));
                        #endregion

                        // As in SetImageWaterMark, matching ignores case.
                        pVAlignFrom = pVAlignFrom.ToUpper();
                        // The same placement arithmetic as SetImageWaterMark, with the measured
                        // string size, truncated to whole pixels, in place of the logo size.
                        pHAlignFrom = pHAlignFrom.ToUpper();
                        if (pVAlignFrom == "BOTTOM")
                            pVMargin = imgSize.Height - pVMargin - (int)newSizeOfString.Height;
                        else if (pVAlignFrom == "MIDDLE")
                            pVMargin = imgSize.Height / 2 - ((int)newSizeOfString.Height / 2);

                        if (pHAlignFrom == "RIGHT")
                            pHMargin = imgSize.Width - pHMargin - (int)newSizeOfString.Width;
                        else if (pHAlignFrom == "CENTER")
                            pHMargin = imgSize.Width / 2 - ((int)newSizeOfString.Width / 2);

                        //LeftTop
                        System.Drawing.StringFormat strF = new System.Drawing.StringFormat();
                        // Near alignment anchors the text's top-left corner at the computed margin
                        // point.
                        strF.Alignment = StringAlignment.Near;

                        // With a rotation the computed margins are not used: the origin moves to
                        // the image centre and the string is drawn centred on it.
                        if (pDegree != 0)
                        {
                            strF.Alignment = StringAlignment.Center;
                            strF.LineAlignment = StringAlignment.Center;
                            double angle = pDegree;
                            int quarterTurns = pDegree / 90;
                            // Angles of 45 plus whole quarter turns (45, 135, 225, 315) are
                            // replaced by the image's diagonal angle so the text runs corner to
                            // corner. For 800x600, atan(600/800) is about 36.87 degrees: 45
                            // becomes 36.87, 135 (one quarter turn, odd) becomes 90 + 90 - 36.87 =
                            // 143.13, and 225 becomes 216.87. Other angles are used as given.
                            if (pDegree == 45 || pDegree == (45 + (quarterTurns * 90)))
                            {
                                if (quarterTurns % 2 == 0)
                                    angle = Math.Atan((double)imgSize.Height / (double)imgSize.Width) * (180 / Math.PI) + (quarterTurns * 90);
                                else
                                    angle = (quarterTurns * 90) + 90 - (Math.Atan((double)imgSize.Height / (double)imgSize.Width) * (180 / Math.PI));
                            }

                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            // Translating before rotating makes the rotation turn about the image
                            // centre, and Point(0, 0) below is that centre.
                            g.TranslateTransform(imgSize.Width / 2f, imgSize.Height / 2f);
                            g.RotateTransform((float)angle);

                            g.DrawString(pTextWaterMark.WaterMarkText, fnt, br, new System.Drawing.Point(0, 0), strF);
                            // Clears the translation and rotation so the graphics object is back
                            // in plain image coordinates.
                            g.ResetTransform();
                        }
                        else
                            g.DrawString(pTextWaterMark.WaterMarkText, fnt, br, new System.Drawing.PointF(pHMargin, pVMargin), strF);

                        strF.Dispose();
                        br.Dispose();
                        fnt.Dispose();
                    }

                    g.Dispose();

                    // Saves over the source in its on-disk format; bmp is disposed inside.
                    ImageReSave(pSourceFileFullPath, ref bmp);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// To Get the Image File Width, Height Size
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <returns>Size (Width, Height) : it can be casting to System.Drawing Package Size</returns>
        public Size GetImageSize(string pSourceFileFullPath)
        {
            // Stays (0, 0) for an unsupported extension, while a missing file with a supported
            // extension throws instead.
            Size retVal = new Size(0, 0);

            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    if (File.Exists(pSourceFileFullPath))
                    {
                        // Disposed right away so a size query does not keep the file open.
                        Bitmap bmp = new Bitmap(pSourceFileFullPath);
                        retVal = bmp.Size;  //Size(width, height)
                        bmp.Dispose();

                        return retVal;
                    }
                    else
                        throw new Exception(string.Format("[{0}] File Not Found", pSourceFileFullPath));
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// [Private] To Get the Image File's Exif Source
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <returns>Entity</returns>
        private ExifTagCollection GetExifCollectionData(string pSourceFileFullPath)
        {
            // Null for unsupported extensions and for every format other than jpg or jpeg.
            ExifTagCollection retVal = null;

            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    string imageExt = Path.GetExtension(pSourceFileFullPath).Replace(".", "").ToLower();

                    #region if jpg, jpeg
                    if (imageExt == "jpg" || imageExt == "jpeg")
                    {
                        retVal = new ExifTagCollection(pSourceFileFullPath);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// To Get the Image File's Exif Information
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <returns>Entity</returns>
        public ExifEntity GetExifEntityData(string pSourceFileFullPath)
        {
            // A new, unfilled ExifEntity comes back for any file that is not jpg or jpeg.
            ExifEntity retVal = new ExifEntity();

            if (CheckImageFormat(Path.GetExtension(pSourceFileFullPath)))
            {
                try
                {
                    string imageExt = Path.GetExtension(pSourceFileFullPath).Replace(".", "").ToLower();

                    #region if jpg, jpeg
                    if (imageExt == "jpg" || imageExt == "jpeg")
                    {
                        // Each key below is a numeric EXIF/TIFF tag ID read from the JPEG, and the
                        // property it is assigned to names the field.
                        ExifTagCollection tagCollection = new ExifTagCollection(pSourceFileFullPath);

                        retVal.ImageWidth = tagCollection[256].Value;
                        retVal.ImageHeight = tagCollection[257].Value;
                        retVal.GPSVersionID = tagCollection[0].Value;
                        retVal.GPSAltitudeRef = tagCollection[5].Value;
                        retVal.StripOffsets = tagCollection[273].Value;
                        retVal.RowsPerStrip = tagCollection[278].Value;
                        retVal.StripByteCounts = tagCollection[279].Value;
                        retVal.PixelXDimension = tagCollection[40962].Value;
                        retVal.PixelYDimension = tagCollection[40963].Value;
                        retVal.BitsPerSample = tagCollection[258].Value;
                        retVal.Compression = tagCollection[259].Value;
                        retVal.PhotometricInterpretation = tagCollection[262].Value;
                        retVal.Orientation = tagCollection[274].Value;
                        retVal.SamplesPerPixel = tagCollection[277].Value;
                        retVal.PlanarConfiguration = tagCollection[284].Value;
                        retVal.YCbCrSubSampling = tagCollection[530].Value;
                        retVal.YCbCrPositioning = tagCollection[531].Value;
                        retVal.ResolutionUnit = tagCollection[296].Value;
                        retVal.TransferFunction = tagCollection[301].Value;
                        retVal.ColorSpace = tagCollection[40961].Value;
                        retVal.ExposureProgram = tagCollection[34850].Value;
                        retVal.ISOSpeedRatings = tagCollection[34855].Value;
                        retVal.MeteringMode = tagCollection[37383].Value;
                        retVal.LightSource = tagCollection[37384].Value;
                        retVal.Flash = tagCollection[37385].Value;
                        retVal.SubjectArea = tagCollection[37396].Value;
                        retVal.FocalPlaneResolutionUnit = tagCollection[41488].Value;
                        retVal.SubjectLocation = tagCollection[41492].Value;
                        retVal.SensingMethod = tagCollection[41495].Value;
                        retVal.CustomRendered = tagCollection[41985].Value;
                        retVal.ExposureMode = tagCollection[41986].Value;
                        retVal.WhiteBalance = tagCollection[41987].Value;
                        retVal.FocalLengthIn35mmFilm = tagCollection[41989].Value;
                        retVal.SceneCaptureType = tagCollection[41990].Value;
                        retVal.Contrast = tagCollection[41992].Value;
                        retVal.Saturation = tagCollection[41993].Value;
                        retVal.Sharpness = tagCollection[41994].Value;
                        retVal.SubjectDistanceRange = tagCollection[41996].Value;
                        retVal.GPSDifferential = tagCollection[30].Value;
                        retVal.ShutterSpeedValue = tagCollection[37377].Value;
                        retVal.BrightnessValue = tagCollection[37379].Value;
                        retVal.ExposureBiasValue = tagCollection[37380].Value;
                        retVal.JPEGInterchangeFormat = tagCollection[513].Value;
                        retVal.JPEGInterchangeFormatLength = tagCollection[514].Value;
                        retVal.XResolution = tagCollection[282].Value;
                        retVal.YResolution = tagCollection[283].Value;
                        retVal.WhitePoint = tagCollection[318].Value;
                        retVal.PrimaryChromaticities = tagCollection[319].Value;
                        retVal.YCbCrCoefficients = tagCollection[529].Value;
                        retVal.ReferenceBlackWhite = tagCollection[532].Value;
                        retVal.CompressedBitsPerPixel = tagCollection[37122].Value;
                        retVal.ExposureTime = tagCollection[33434].Value;
                        retVal.FNumber = tagCollection[33437].Value;
                        retVal.ApertureValue = tagCollection[37378].Value;
                        retVal.MaxApertureValue = tagCollection[37381].Value;
                        retVal.SubjectDistance = tagCollection[37382].Value;
                        retVal.FocalLength = tagCollection[37386].Value;
                        retVal.FlashEnergy = tagCollection[41483].Value;
                        retVal.FocalPlaneXResolution = tagCollection[41486].Value;
                        retVal.FocalPlaneYResolution = tagCollection[41487].Value;
                        retVal.ExposureIndex = tagCollection[41493].Value;
                        retVal.DigitalZoomRatio = tagCollection[41988].Value;
                        retVal.GainControl = tagCollection[41991].Value;
                        retVal.GPSLatitude = tagCollection[2].Value;
                        retVal.GPSLongitude = tagCollection[4].Value;
                        retVal.GPSAltitude = tagCollection[6].Value;
                        retVal.GPSTimeStamp = tagCollection[7].Value;
                        retVal.GPSDOP = tagCollection[11].Value;
                        retVal.GPSSpeed = tagCollection[13].Value;
                        retVal.GPSTrack = tagCollection[15].Value;
                        retVal.GPSImgDirection = tagCollection[17].Value;
                        retVal.GPSDestLatitude = tagCollection[20].Value;
                        retVal.GPSDestLongitude = tagCollection[22].Value;
                        retVal.GPSDestBearing = tagCollection[24].Value;
                        retVal.GPSDestDistance = tagCollection[26].Value;
                        retVal.DateTime = tagCollection[306].Value;
                        retVal.ImageDescription = tagCollection[270].Value;
                        retVal.Make = tagCollection[271].Value;
                        retVal.Model = tagCollection[272].Value;
                        retVal.Software = tagCollection[305].Value;
                        retVal.Artist = tagCollection[315].Value;
                        retVal.Copyright = tagCollection[33432].Value;
                        retVal.RelatedSoundFile = tagCollection[40964].Value;
                        retVal.DateTimeOriginal = tagCollection[36867].Value;
                        retVal.DateTimeDigitized = tagCollection[36868].Value;
                        retVal.SubSecTime = tagCollection[37520].Value;
                        retVal.SubSecTimeOriginal = tagCollection[37521].Value;
                        retVal.SubSecTimeDigitized = tagCollection[37522].Value;
                        retVal.ImageUniqueID = tagCollection[42016].Value;
                        retVal.SpectralSensitivity = tagCollection[34852].Value;
                        retVal.GPSLatitudeRef = tagCollection[1].Value;
                        retVal.GPSLongitudeRef = tagCollection[3].Value;
                        retVal.GPSSatellites = tagCollection[8].Value;
                        retVal.GPSStatus = tagCollection[9].Value;
                        retVal.GPSMeasureMode = tagCollection[10].Value;
                        retVal.GPSSpeedRef = tagCollection[12].Value;
                        retVal.GPSTrackRef = tagCollection[14].Value;
                        retVal.GPSImgDirectionRef = tagCollection[16].Value;
                        retVal.GPSMapDatum = tagCollection[18].Value;
                        retVal.GPSDestLatitudeRef = tagCollection[19].Value;
                        retVal.GPSDestLongitudeRef = tagCollection[21].Value;
                        retVal.GPSDestBearingRef = tagCollection[23].Value;
                        retVal.GPSDestDistanceRef = tagCollection[25].Value;
                        retVal.GPSDateStamp = tagCollection[29].Value;
                        retVal.OECF = tagCollection[34856].Value;
                        retVal.SpatialFrequencyResponse = tagCollection[41484].Value;
                        retVal.FileSource = tagCollection[41728].Value;
                        retVal.SceneType = tagCollection[41729].Value;
                        retVal.CFAPattern = tagCollection[41730].Value;
                        retVal.DeviceSettingDescription = tagCollection[41995].Value;
                        retVal.ExifVersion = tagCollection[36864].Value;
                        retVal.FlashpixVersion = tagCollection[40960].Value;
                        retVal.ComponentsConfiguration = tagCollection[37121].Value;
                        retVal.MakerNote = tagCollection[37500].Value;
                        retVal.UserComment = tagCollection[37510].Value;
                        retVal.GPSProcessingMethod = tagCollection[27].Value;
                        retVal.GPSAreaInformation = tagCollection[28].Value;
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// [Private] To Check the image file format
        /// </summary>
        /// <param name="fileExt">File Extension</param>
        /// <returns></returns>
        private bool CheckImageFormat(string fileExt)
        {
            bool retVal = false;

            try
            {
                // The enum's member names are the list of accepted extensions, so accepting a new
                // format means adding a member whose name is the lower-case extension.
                string[] _imageArray = Enum.GetNames(typeof(Dext5ImageFormat));
                // Array.IndexOf compares case-sensitively, which is why the extension is
                // lower-cased here: ".JPG" matches a member named jpg. An empty extension matches
                // nothing and gives false; a null path gives a null extension, and ToLower throws.
                fileExt = fileExt.ToLower().Replace(".", "");

                if (Array.IndexOf(_imageArray, fileExt) > -1)
                    retVal = true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// [Private] To convert HEX string to Integer
        /// </summary>
        /// <param name="input_value"></param>
        /// <param name="_defalutValue"></param>
        /// <returns></returns>
        private int HexToInt(string input_value, int _defalutValue)
        {
            // Returns _defalutValue for null, empty or unparsable input; otherwise base-16 parsing
            // turns "FF" into 255 and "80" into 128.
            int _return = _defalutValue;

            if (input_value != null && input_value.Length > 0)
            {
                try
                {
                    _return = Convert.ToInt32(input_value, 16);
                }
                catch (Exception)
                {
                }
            }
            return _return;
        }

        /// <summary>
        /// [Private] To Re-Save Image File (from Bitmap)
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="bmp">the Bitmap control data</param>
        private void ImageReSave(string pSourceFileFullPath, ref Bitmap bmp)
        {
            try
            {
                // The format comes from the file's contents through RawFormat, not from its
                // extension, so a PNG named ".jpg" is saved back as PNG. The probe image is
                // disposed at once so it does not keep a second handle on the file.
                System.Drawing.Image tmp = System.Drawing.Image.FromFile(pSourceFileFullPath);
                ImageFormat fmt = tmp.RawFormat;
                tmp.Dispose();

                // Writes to a GUID-named sibling first because the source cannot be overwritten
                // while the caller's bitmap, loaded from it, still holds it open.
                int lastIdx = pSourceFileFullPath.LastIndexOf('.');
                string _tempFile = pSourceFileFullPath.Substring(0, lastIdx);
                _tempFile = _tempFile + "_" + Guid.NewGuid().ToString();
                _tempFile += pSourceFileFullPath.Substring(lastIdx);

                // JPEG files are re-encoded at JpegQuality; other formats go through the default
                // encoder for fmt.
                if (fmt.Equals(ImageFormat.Jpeg))
                {
                    ImageCodecInfo encoder = GetEncoderInfo("image/jpeg");
                    EncoderParameters parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);

                    bmp.Save(_tempFile, encoder, parameters);
                }
                else
                    bmp.Save(_tempFile, fmt);

                // Disposing here releases the lock on the source, which the delete below needs;
                // the caller's variable then refers to a disposed bitmap.
                bmp.Dispose();

                File.Delete(pSourceFileFullPath);
                File.Move(_tempFile, pSourceFileFullPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// [Private] To Get New Size of Image
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pNewWidth">the new Image width size (if size is 0, use align width size by Image Ratio)</param>
        /// <param name="pNewHeight">the new Image height size (if size is 0, use align height size by Image Ratio)</param>
        /// <param name="isSizeOver">on/off the size over</param>
        /// <returns></returns>
        private Size GetImageNewSize(string pSourceFileFullPath, int pNewWidth, int pNewHeight, bool isSizeOver)
        {
            Size retVal = new Size(0, 0);

            try
            {
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(pSourceFileFullPath))
                {
                    if (img != null)
                    {
                        int tempWidth = img.Size.Width;
                        int tempHeight = img.Size.Height;

                        // Both 0 means keep the source size; ConvertImageFormat relies on this.
                        if (pNewWidth + pNewHeight == 0)  //defaults.
                        {
                            retVal.Width = tempWidth;
                            retVal.Height = tempHeight;
                            return retVal;
                        }

                        // With isSizeOver a missing dimension follows the aspect ratio and a given
                        // one is used as is, even above the source size: for 800x600, (0, 300)
                        // gives 400x300 and (1600, 0) gives 1600x1200. Two non-zero values are
                        // used unchanged, which can change the aspect ratio.
                        if (isSizeOver)
                        {
                            // The casts truncate: 800x600 with height 299 gives 800 * 0.49833 =
                            // 398.67, stored as 398.
                            if (pNewWidth == 0)
                                pNewWidth = (int)(tempWidth * (float)(pNewHeight / (1.0 * tempHeight)));

                            if (pNewHeight == 0)
                                pNewHeight = (int)(tempHeight * (float)(pNewWidth / (1.0 * tempWidth)));
                        }
                        else
                        {
                            // Without isSizeOver each axis is capped at the source size on its
                            // own. For 800x600: (400, 0) gives 400x300 from the ratio, and (1000,
                            // 300) gives 800x300, so the ratio is not kept when only one axis is
                            // capped.
                            if (pNewWidth == 0 || pNewWidth > tempWidth)
                            {
                                // A zero width is derived from the height only when that height is
                                // a real reduction; (0, 900) on 800x600 gives 800x600, not an
                                // enlargement.
                                if (pNewWidth == 0 && pNewHeight > 0 && pNewHeight < tempHeight)
                                    pNewWidth = (int)(tempWidth * (float)(pNewHeight / (1.0 * tempHeight)));
                                else
                                    pNewWidth = tempWidth;
                            }

                            // Runs after the width is settled, so a capped width feeds this check:
                            // (1000, 0) on 800x600 caps the width to 800, which is not smaller
                            // than the source, so the height stays 600.
                            if (pNewHeight == 0 || pNewHeight > tempHeight)
                            {
                                if (pNewHeight == 0 && pNewWidth > 0 && pNewWidth < tempWidth)
                                    pNewHeight = (int)(tempHeight * (float)(pNewWidth / (1.0 * tempWidth)));
                                else
                                    pNewHeight = tempHeight;
                            }
                        }

                        retVal.Width = pNewWidth;
                        retVal.Height = pNewHeight;
                    }
                    else
                        throw new Exception(string.Format("[{0}] is not image file", pSourceFileFullPath));
                }
            }
            catch (FileNotFoundException)
            {
                throw new Exception(string.Format("[{0}] File Not Found", pSourceFileFullPath));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// [Private] To Get New Size of Image using Percentage
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pPercent">Percentage</param>
        /// <returns></returns>
        private Size GetImageNewSizeByPercent(string pSourceFileFullPath, float pPercent)
        {
            Size retVal = new Size(0, 0);

            // Clamps tiny and negative percentages to 0.1 before scaling.
            if (pPercent < 0.1)
                pPercent = 0.1F;
            try
            {
                if (File.Exists(pSourceFileFullPath))
                {
                    Bitmap bmp = new Bitmap(pSourceFileFullPath);

                    // Scales and truncates each axis: 150 on 800x600 gives 1200x900, and 33 gives
                    // 264x198.
                    retVal.Width = (int)(bmp.Size.Width * pPercent / 100);
                    retVal.Height = (int)(bmp.Size.Height * pPercent / 100);

                    bmp.Dispose();
                }
                else
                    throw new Exception(string.Format("[{0}] File Not Found", pSourceFileFullPath));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// [Private] To Resizing Image
        /// </summary>
        /// <param name="pSourceFileFullPath">source Image File Full Path</param>
        /// <param name="pTargetFileFullPath">target Image File Full Path</param>
        /// <param name="pNewSize">New Size</param>
        /// <returns></returns>
        private bool ImageResize(string pSourceFileFullPath, string pTargetFileFullPath, Size pNewSize, string pConvertFormat)
        {
            // Normalize the target path separators to '/'
            if (pTargetFileFullPath != null && pTargetFileFullPath != "")
            {
                // Backslashes become '/' so the directory can be cut at the last '/' whichever
                // separator the caller used.
                pTargetFileFullPath = pTargetFileFullPath.Replace("\\", "/");
            }
            bool retVal = false;

            // A zero dimension returns false instead of throwing; callers take this as nothing
            // written and leave the source in place.
            if (pNewSize.Width == 0 || pNewSize.Height == 0)
                return false;

            try
            {
                // The target needs at least one separator; with none, LastIndexOf gives -1,
                // Substring throws, and the caller gets a plain Exception.
                int lastIdx = pTargetFileFullPath.LastIndexOf("/");
                string _savePath = pTargetFileFullPath.Substring(0, lastIdx);

                // Missing directories along the target path are created, so callers can point at a
                // new folder.
                if (Directory.Exists(_savePath) == false)
                    Directory.CreateDirectory(_savePath);

                // Opening the source in a using block releases it before this method returns,
                // letting callers delete or replace it afterwards.
                using (System.Drawing.Image Image1 = System.Drawing.Image.FromFile(pSourceFileFullPath))
                {
                    if (Image1 != null)
                    {
                        Bitmap bmp = null;

                        // A "png" target keeps PNG, and it keeps its alpha channel. "bmp", "gif",
                        // "tif" and "tiff" are written in their own format too.
                        string _fmt = pConvertFormat.ToLower();
                        // The format name is compared in lower case; "tif" and "tiff" both reach
                        // the last arm of the nested conditional and are saved as TIFF. new
                        // Bitmap(image, w, h) scales the whole source into the new size.
                        if (_fmt.Equals("png") || _fmt.Equals("bmp") || _fmt.Equals("gif") || _fmt.Equals("tif") || _fmt.Equals("tiff"))
                        {
                            bmp = new Bitmap(Image1, pNewSize.Width, pNewSize.Height);
                            bmp.Save(pTargetFileFullPath, _fmt.Equals("png") ? ImageFormat.Png : _fmt.Equals("bmp") ? ImageFormat.Bmp : _fmt.Equals("gif") ? ImageFormat.Gif : ImageFormat.Tiff);
                        }
                        else
                        {
                            // For JPEG output the source extension decides how the pixels are
                            // prepared; every caller has already checked that extension, so the
                            // empty-extension branch below is a fallback.
                            string ext = Path.GetExtension(pSourceFileFullPath);
                            if (!String.IsNullOrEmpty(ext))
                            {
                                // PNG and GIF sources going to a JPEG target are drawn over
                                // white first, because JPEG has no alpha. Transparent areas come
                                // out white.
                                if (ext.ToLower().Equals(".png") || ext.ToLower().Equals(".gif"))
                                {
                                    // A 32-bit ARGB canvas of the target size; the whole source
                                    // rectangle is stretched over it.
                                    bmp = new Bitmap(pNewSize.Width, pNewSize.Height, PixelFormat.Format32bppArgb);
                                    using (Graphics gp = Graphics.FromImage(bmp))
                                    {
                                        gp.Clear(Color.White);
                                        gp.DrawImage(Image1, new Rectangle(new Point(), pNewSize), new Rectangle(new Point(), Image1.Size), GraphicsUnit.Pixel);
                                    }
                                    // Saved through the default JPEG encoder, so JpegQuality does
                                    // not apply on this path.
                                    bmp.Save(pTargetFileFullPath, ImageFormat.Jpeg);
                                }
                                else
                                {
                                    // All other sources going to a JPEG target are saved at
                                    // JpegQuality.
                                    bmp = new Bitmap(Image1, pNewSize.Width, pNewSize.Height);
                                    ImageCodecInfo encoder = GetEncoderInfo("image/jpeg");
                                    EncoderParameters parameters = new EncoderParameters(1);
                                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);

                                    bmp.Save(pTargetFileFullPath, encoder, parameters);
                                }
                            }
                            else
                            {
                                // Same JPEG encoding as the branch above, for a source without an
                                // extension.
                                bmp = new Bitmap(Image1, pNewSize.Width, pNewSize.Height);
                                ImageCodecInfo encoder = GetEncoderInfo("image/jpeg");
                                EncoderParameters parameters = new EncoderParameters(1);
                                parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);

                                bmp.Save(pTargetFileFullPath, encoder, parameters);
                            }
                        }
                        
                        // Every branch has assigned bmp by this point, so it is disposed once the
                        // target file is written.
                        bmp.Dispose();
                        retVal = true;
                    }
                    else
                        throw new Exception(string.Format("[{0}] is not image file", pSourceFileFullPath));
                }
            }
            catch (FileNotFoundException)
            {
                throw new Exception(string.Format("[{0}] File not found.", pSourceFileFullPath));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// [Private] To Get the Image Encoding Information
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // Linear search over the installed GDI+ encoders by MIME type; returns null when none
            // matches.
            foreach (ImageCodecInfo encoder in ImageCodecInfo.GetImageEncoders())
            {
                if (encoder.MimeType == mimeType)
                {
                    return encoder;
                }
            }
            return null;
        }
    }
}
