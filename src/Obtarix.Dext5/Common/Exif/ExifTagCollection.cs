using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Obtarix.Dext5.Common.Exif
{
    /// <summary>
    /// One EXIF tag of an image, its value written as text.
    /// </summary>
    public class ExifTag
    {
        private string _str_value = string.Empty;
        public string Value
        {
            get { return _str_value; }
        }

        public ExifTag(string value)
        {
            _str_value = value;
        }
    }

    /// <summary>
    /// The EXIF and GPS tags of an image file, read from System.Drawing's property items and
    /// looked up by tag id. An id the file does not carry gives a tag with an empty Value.
    /// </summary>
    public class ExifTagCollection
    {
        private Dictionary<int, ExifTag> _tags = new Dictionary<int, ExifTag>();

        /// <summary>
        /// GDI+ on Windows gives the values in the machine's (little-endian) byte order, libgdiplus
        /// under Mono in the file's own. A Motorola-order ("MM") file under Mono is turned around.
        /// </summary>
        private bool _b_swap;

        public ExifTagCollection(string fileName)
        {
            _b_swap = Type.GetType("Mono.Runtime") != null && IsMotorolaOrder(fileName);

            using (Image img = Image.FromFile(fileName))
            {
                foreach (PropertyItem item in img.PropertyItems)
                    _tags[item.Id] = new ExifTag(FormatValue(item));
            }
        }

        public ExifTag this[int tagId]
        {
            get
            {
                ExifTag tag;
                if (_tags.TryGetValue(tagId, out tag))
                    return tag;
                return new ExifTag(string.Empty);
            }
        }

        /// <summary>
        /// [Private] Writes a property value as text by its EXIF type: ASCII as the string; BYTE, SHORT,
        /// LONG, SLONG as numbers; RATIONAL, SRATIONAL as "numerator/denominator"; several values
        /// joined with ", ". UNDEFINED is the text when every byte is printable ASCII, else its bytes
        /// as numbers.
        /// </summary>
        private string FormatValue(PropertyItem item)
        {
            byte[] v = item.Value ?? new byte[0];
            List<string> parts = new List<string>();

            switch (item.Type)
            {
                case 2: // ASCII, NUL-terminated
                    return Encoding.ASCII.GetString(v).TrimEnd('\0');

                case 7: // UNDEFINED
                    if (Array.TrueForAll(v, b => b >= 0x20 && b < 0x7F))
                        return Encoding.ASCII.GetString(v);
                    goto case 1;

                case 1: // BYTE
                    foreach (byte b in v)
                        parts.Add(b.ToString());
                    break;

                case 3: // SHORT
                    for (int i = 0; i + 2 <= v.Length; i += 2)
                        parts.Add(BitConverter.ToUInt16(Take(v, i, 2), 0).ToString());
                    break;

                case 4: // LONG
                    for (int i = 0; i + 4 <= v.Length; i += 4)
                        parts.Add(BitConverter.ToUInt32(Take(v, i, 4), 0).ToString());
                    break;

                case 9: // SLONG
                    for (int i = 0; i + 4 <= v.Length; i += 4)
                        parts.Add(BitConverter.ToInt32(Take(v, i, 4), 0).ToString());
                    break;

                case 5: // RATIONAL
                    for (int i = 0; i + 8 <= v.Length; i += 8)
                        parts.Add(BitConverter.ToUInt32(Take(v, i, 4), 0) + "/" + BitConverter.ToUInt32(Take(v, i + 4, 4), 0));
                    break;

                case 10: // SRATIONAL
                    for (int i = 0; i + 8 <= v.Length; i += 8)
                        parts.Add(BitConverter.ToInt32(Take(v, i, 4), 0) + "/" + BitConverter.ToInt32(Take(v, i + 4, 4), 0));
                    break;
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// [Private] One number's bytes, turned around when the file order is not the machine's.
        /// </summary>
        private byte[] Take(byte[] v, int index, int size)
        {
            byte[] b = new byte[size];
            Array.Copy(v, index, b, 0, size);
            if (_b_swap)
                Array.Reverse(b);
            return b;
        }

        /// <summary>
        /// [Private] Whether the file's EXIF block (APP1 "Exif\0\0" and the TIFF header after it)
        /// is in Motorola byte order. The block sits near the start of a JPEG.
        /// </summary>
        private static bool IsMotorolaOrder(string fileName)
        {
            byte[] head = new byte[65536];
            int n;
            using (FileStream fs = File.OpenRead(fileName))
                n = fs.Read(head, 0, head.Length);

            string s = Encoding.ASCII.GetString(head, 0, n);
            int i = s.IndexOf("Exif\0\0", StringComparison.Ordinal);
            return i >= 0 && i + 8 <= n && s[i + 6] == 'M' && s[i + 7] == 'M';
        }
    }
}
