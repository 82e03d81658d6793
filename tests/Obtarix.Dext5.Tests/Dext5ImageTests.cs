/*
 * Tests Dext5Image against real image files written to a temporary folder that belongs to one
 * test-class instance. Each test builds a small white JPEG with a fixed EXIF segment spliced in,
 * runs one or more Dext5Image operations on it, and reloads the output with System.Drawing. It
 * then checks the size, the raw format, pixel colours or the EXIF values. The constructor creates
 * the folder and Dispose deletes it recursively, and xUnit builds a new instance for every test,
 * so no test sees another's files. Expected sizes follow from the 40x30 source and its 4:3 ratio.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Common.Entity;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    public class Dext5ImageTests : IDisposable
    {
        // APP1 "Exif" segment, Motorola byte order: Make "Cam", Orientation 6, XResolution 72/1,
        // ExifVersion "0230", ExposureBiasValue -1/3, GPSLatitudeRef "N", GPSLatitude 37/1 30/1 15/1.
        private const string ExifApp1 = "ffe100b64578696600004d4d002a000000080005010f00020000000443616d00011200030000000100060000011a0005000000010000004a87690004000000010000005288250004000000010000007800000000000000480000000100029000000700000004303233309204000a000000010000007000000000ffffffff00000003000200010002000000024e0000000002000500000003000000960000000000000025000000010000001e000000010000000f00000001";

        /// <summary>
        /// A fresh GUID per instance gives each test its own folder, which keeps the exact file
        /// counts asserted in the format and size tests free of other tests' output.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dext5img_" + Guid.NewGuid().ToString("N"));
        private readonly Dext5Image _img = new Dext5Image();

        public Dext5ImageTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes anything the operations wrote, including the sub
            // folder MakeThumbnailEX creates.
            Directory.Delete(_dir, true);
        }

        // A white 40x30 JPEG carrying the EXIF segment above, right after SOI.
        private string Jpeg(string name)
        {
            // The bitmap is encoded to JPEG in memory first, so the EXIF bytes can be inserted
            // before anything is written to disk.
            MemoryStream ms = new MemoryStream();
            using (Bitmap b = new Bitmap(40, 30))
            {
                using (Graphics g = Graphics.FromImage(b))
                    g.Clear(Color.White);
                b.Save(ms, ImageFormat.Jpeg);
            }
            byte[] jpg = ms.ToArray();
            // Turns the hex text into bytes two characters at a time, so the constant must have an
            // even length.
            byte[] app1 = Enumerable.Range(0, ExifApp1.Length / 2).Select(i => Convert.ToByte(ExifApp1.Substring(i * 2, 2), 16)).ToArray();
            string path = Path.Combine(_dir, name);
            // Writes the first two bytes of the encoder's output, then the inserted segment, then
            // the rest of the encoded file unchanged.
            File.WriteAllBytes(path, jpg.Take(2).Concat(app1).Concat(jpg.Skip(2)).ToArray());
            return path;
        }

        private static Size SizeOf(string path)
        {
            // The image is disposed before returning because Image.FromFile keeps the file locked
            // until then, and later operations overwrite the same path.
            using (Image i = Image.FromFile(path))
                return i.Size;
        }

        [Fact]
        public void MakeThumbnail_SuffixInPlaceAndEx()
        {
            string src = Jpeg("a.jpg");
            // Width 20 with height 0 lets the height follow the ratio: 30 * 20 / 40 = 15. The
            // suffix goes before the extension.
            string thumb = _img.MakeThumbnail(src, "_t", 20, 0, false);
            Assert.Equal(Path.Combine(_dir, "a_t.jpg"), thumb);
            Assert.Equal(new Size(20, 15), SizeOf(thumb));

            // Delete with no suffix: the thumbnail takes the source's place and its path is returned.
            Assert.Equal(src, _img.MakeThumbnail(src, "", 0, 15, true));
            // The source was still 40x30, and height 15 with width 0 gives 40 * 15 / 30 = 20 wide.
            // The result is the same 20x15, now sitting at the source path.
            Assert.Equal(new Size(20, 15), SizeOf(src));

            // EX: target extension png keeps PNG, a missing folder is made, upscaling is allowed.
            string target = Path.Combine(_dir, "sub", "b.png");
            // Width 80 from the now 20x15 source gives 80 * 15 / 20 = 60 high. The delete flag
            // removes the source, which the next assert checks.
            Assert.Equal(target, _img.MakeThumbnailEX(src, target, 80, 0, true));
            Assert.False(File.Exists(src));
            using (Image i = Image.FromFile(target))
            {
                Assert.Equal(new Size(80, 60), i.Size);
                Assert.Equal(ImageFormat.Png, i.RawFormat);
            }
        }

        [Fact]
        public void ConvertImageFormat_ToPngSameAndRefused()
        {
            string src = Jpeg("a.jpg");
            // The png extension replaces .jpg and the suffix is inserted before it, and the
            // decoded RawFormat confirms the content really is PNG.
            string png = _img.ConvertImageFormat(src, "_c", Dext5ImageFormat.png, true, false);
            Assert.Equal(Path.Combine(_dir, "a_c.png"), png);
            using (Image i = Image.FromFile(png))
                Assert.Equal(ImageFormat.Png, i.RawFormat);

            // Asking for the format the file already has returns the source path itself.
            Assert.Equal(src, _img.ConvertImageFormat(src, "_c", Dext5ImageFormat.jpg, true, false));

            // An extension that is no Dext5ImageFormat name is refused: nothing written, empty result.
            string txt = Path.Combine(_dir, "a.txt");
            File.Copy(src, txt);
            Assert.Equal(string.Empty, _img.ConvertImageFormat(txt, "_t", Dext5ImageFormat.png, false, false));
            // The three files are a.jpg, a_c.png and the copied a.txt; the refused call added
            // none.
            Assert.Equal(3, Directory.GetFiles(_dir).Length);
        }

        [Fact]
        public void ConvertImageFormat_ToBmpAndTiffAndInPlace()
        {
            string src = Jpeg("a.jpg");
            // The returned path is opened directly and its decoded RawFormat checked, so the file
            // name's extension is not what is tested.
            using (Image i = Image.FromFile(_img.ConvertImageFormat(src, "_c", Dext5ImageFormat.bmp, false, false)))
                Assert.Equal(ImageFormat.Bmp, i.RawFormat);
            using (Image i = Image.FromFile(_img.ConvertImageFormat(src, "_c", Dext5ImageFormat.tiff, false, false)))
                Assert.Equal(ImageFormat.Tiff, i.RawFormat);

            // Delete with no suffix: the converted image takes the source's place and its path is returned.
            Assert.Equal(src, _img.ConvertImageFormat(src, "", Dext5ImageFormat.png, false, true));
            Assert.True(File.Exists(src));
        }

        [Fact]
        public void ConvertImageSize_ByPixelsAndPercent()
        {
            string src = Jpeg("a.jpg");
            // Width 0 and height 60 keep the ratio, 40 * 60 / 30 = 80, and the file is overwritten
            // in place.
            _img.ConvertImageSize(src, 0, 60);
            Assert.Equal(new Size(80, 60), SizeOf(src));
            // 25 percent of 80x60 is 20x15.
            _img.ConvertImageSizeByPercent(src, 25);
            Assert.Equal(new Size(20, 15), SizeOf(src));
            // Only a.jpg remains, so neither resize left a temporary or suffixed file behind.
            Assert.Single(Directory.GetFiles(_dir));

            // BMP and GIF stay in their own format.
            string bmp = Path.Combine(_dir, "b.bmp");
            string gif = Path.Combine(_dir, "c.gif");
            using (Image i = Image.FromFile(src))
            {
                // Both copies are saved from the 20x15 image. The BMP resized to width 40 and the
                // GIF doubled at 200 percent both come out 40x30.
                i.Save(bmp, ImageFormat.Bmp);
                i.Save(gif, ImageFormat.Gif);
            }
            _img.ConvertImageSize(bmp, 40, 0);
            _img.ConvertImageSizeByPercent(gif, 200);
            using (Image i = Image.FromFile(bmp))
                Assert.Equal(ImageFormat.Bmp, i.RawFormat);
            using (Image i = Image.FromFile(gif))
            {
                Assert.Equal(ImageFormat.Gif, i.RawFormat);
                Assert.Equal(new Size(40, 30), i.Size);
            }
        }

        [Fact]
        public void Rotate_90SwapsSides()
        {
            string src = Jpeg("a.jpg");
            _img.Rotate(src, 90);
            // Rotating by 90 degrees swaps the sides, so 40x30 becomes 30x40.
            Assert.Equal(new Size(30, 40), SizeOf(src));
        }

        [Fact]
        public void WaterMarks_ImageAndText()
        {
            string src = Jpeg("a.jpg");
            string mark = Path.Combine(_dir, "m.png");
            using (Bitmap m = new Bitmap(10, 10))
            {
                using (Graphics g = Graphics.FromImage(m))
                    g.Clear(Color.Red);
                m.Save(mark, ImageFormat.Png);
            }

            // Bottom-right, no margin, opaque: the lower right corner turns red, the upper left stays white.
            _img.SetImageWaterMark(src, mark, "bottom", 0, "right", 0, 0);
            // The 10x10 mark at the bottom right with no margin covers x 30 to 39 and y 20 to 29,
            // so (35,25) lies inside it and (5,5) well outside. The loose thresholds allow for
            // JPEG recompression shifting colours.
            using (Bitmap b = new Bitmap(src))
            {
                Assert.True(b.GetPixel(35, 25).R > 200 && b.GetPixel(35, 25).G < 60);
                Assert.True(b.GetPixel(5, 5).G > 200);
            }

            string src2 = Jpeg("b.jpg");
            TextWaterMark text = new TextWaterMark { WaterMarkText = "XX", FontName = "Arial", FontSize = 14, FontColor = "#0000FF" };
            _img.SetTextWaterMark(src2, text, "top", 0, "left", 0, 0, 0);
            // Any strongly blue pixel in the 40x30 image shows the text was drawn; its position is
            // not checked here.
            using (Bitmap b = new Bitmap(src2))
                Assert.Contains(Enumerable.Range(0, 40 * 30).Select(i => b.GetPixel(i % 40, i / 40)), c => c.B > 150 && c.R < 100);

            // Lowercase align values, as documented: the text sits in the lower right corner.
            string src3 = Jpeg("c.jpg");
            _img.SetTextWaterMark(src3, new TextWaterMark { WaterMarkText = "X", FontName = "Arial", FontSize = 8, FontColor = "#0000FF" }, "bottom", 0, "right", 0, 0, 0);
            using (Bitmap b = new Bitmap(src3))
            {
                // Blue means B above 150 and R below 100, so neither the white background nor JPEG
                // noise around it counts.
                Func<int, int, bool> blueAt = (x, y) => b.GetPixel(x, y).B > 150 && b.GetPixel(x, y).R < 100;
                // The top-left 15x12 block must stay free of blue, while the block from (25,18) to
                // (39,29) must contain some. That places the text at the bottom right.
                Assert.DoesNotContain(Enumerable.Range(0, 15 * 12), i => blueAt(i % 15, i / 15));
                Assert.Contains(Enumerable.Range(0, 15 * 12), i => blueAt(25 + i % 15, 18 + i / 15));
            }
        }

        [Fact]
        public void GetImageSize_AndExif()
        {
            string src = Jpeg("a.jpg");
            // GetImageSize reports the unchanged 40x30 of the source.
            Assert.Equal(new Size(40, 30), _img.GetImageSize(src));

            ExifEntity exif = _img.GetExifEntityData(src);
            // Each expected value is one listed in the comment on the constant. Rationals come
            // back as numerator/denominator text, and the three GPS latitude parts are joined with
            // a comma and a space.
            Assert.Equal("Cam", exif.Make);
            Assert.Equal("6", exif.Orientation);
            Assert.Equal("72/1", exif.XResolution);
            Assert.Equal("0230", exif.ExifVersion);
            Assert.Equal("-1/3", exif.ExposureBiasValue);
            Assert.Equal("N", exif.GPSLatitudeRef);
            Assert.Equal("37/1, 30/1, 15/1", exif.GPSLatitude);
            // A tag the segment does not carry comes back as an empty string, not null.
            Assert.Equal(string.Empty, exif.Artist);
        }
    }
}
