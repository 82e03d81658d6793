/*
 * Checks whether a file's bytes agree with its extension by comparing them with fixed signature
 * patterns. checkFileExtension, the one public method, takes the extension from its argument or
 * the path, folds alternate spellings onto enum names and passes the path to a checker for that
 * format family. That checker reads only the bytes it needs through FileToByteArray and compares
 * them using ArrSliceFromTo and is_match. Several office checkers also search the whole file in
 * overlapping chunks. Text extensions are judged by ruling out the binary signatures through calls
 * back into checkFileExtension. Results are 1 for a fit, 0 for a mismatch and -1 for no verdict.
 */
using System;


namespace Obtarix.Dext5.Security
{
    /// <summary>
    /// Keeps no state besides the chunk size, which the shown methods only read, so each
    /// checkFileExtension call is independent of earlier ones. Every checker returns 1 when the
    /// bytes fit and 0 when they do not. is_textFormat and is_otherFormat start from -1 and keep it
    /// when they reach no verdict, and every other checker reports an unreadable or too-short file
    /// as 0.
    /// </summary>
    public class FileExtensionDetector
    {
        /// <summary>
        /// Member names double as extension strings: every comparison uses a member's ToString(),
        /// so names must be the lowercase extension, and extensions that begin with a digit carry a
        /// leading z (z7z, z3gp). Order matters as well. is_textFormat walks members by ordinal
        /// from 10, which is doc, so the ten text members must stay in front. Inserting any member
        /// before doc moves another member to ordinal 10; if that is xml or another text name, the
        /// loop's call for it routes back into is_textFormat and recurses without end.
        /// </summary>
        enum FileExts
        {
            //텍스트 파일
            asp,
            aspx,
            jsp,
            txt, htm, html, java, cs, php, xml,

            //OFFICE 문서
            doc, docx, xls, xlsx, ppt, pptx, hwp, hwpx,

            //그래픽또는 이미지 파일
            bmp, jpg, jpeg, png, tif, tiff, gif, dwg, wmf, emf, psd,

            //압축 파일
            jar, rar, tar, tgz, gz, z7z, bz2, zip, egg,

            //미디어 파일.
            mp4, swf, flv, avi, wmv, wma, asf, mp3, mov, mid, mpg, mpeg, ra, ram, iso, z3gg, z3gp, z3g2, m4v, rmi, cda, wav, qcp, ogg, oga, ogv, ogx, midi, isz, flac, aiff, mkv, mka, mds, mpc, vob, acc, ape, mmf, dmg, img,

            //기타문서
            pdf, mdb, rtf, msg, pst, cab, chm, chmi, eml, hlp, lnk, ttf, mdf, ico, cur, xmp, com, exe, dll, ocx, lib, msi, obj, ps, eps
        };

        /// <summary>
        /// Each whole-file scan reads the file in chunks of this many bytes through FileToByteArray
        /// with bMustRead false, so the last chunk can be shorter, and every chunk reopens the
        /// file.
        /// </summary>
        private int _BUFFSIZE = 3145728;  //3 * 1024 * 1024; //3MB 씩 읽음.

        /// <summary>
        /// Returns a new array with length bytes copied from offset. Array.Copy throws when offset
        /// plus length runs past arrSource, so each caller first reads enough bytes, such as the
        /// 1024-byte head read before an 8-byte slice at 512.
        /// </summary>
        private byte[] ArrSliceFromTo(byte[] arrSource, int offset, int length)
        {
            byte[] arrResult = new byte[length];
            Array.Copy(arrSource, offset, arrResult, 0, length);
            return arrResult;
        }
        /// <summary>
        /// Returns 1 when arrFirst begins with all bytes of arrSecond, else 0. The loop runs over
        /// arrSecond's length, so a shorter arrFirst would throw. Callers pass a slice at least as
        /// long as the pattern, and extra bytes are ignored, as when 8 bytes from offset 512 meet a
        /// 4-byte pattern.
        /// </summary>
        private int is_match(byte[] arrFirst, byte[] arrSecond)
        {
            int result = 1;
            // An empty arrFirst gives 0 before the loop, so an empty slice never counts as a fit.
            if (arrFirst.Length == 0) return 0;
            int len = arrSecond.Length;
            for (int i = 0; i < len; i++)
            {
                // The first differing byte settles the result, and later bytes are not read.
                if (arrFirst[i] != arrSecond[i])
                {
                    result = 0;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns 1 when the first 8 bytes equal the fixed compound-document signature.
        /// arrFileCont needs at least 8 bytes; every caller has a head of 1024 or 15 bytes by then.
        /// </summary>
        private int is_compoundDocument(byte[] arrFileCont)
        {
            byte[] arrByteFile = { 208, 207, 17, 224, 161, 177, 26, 225 };
            byte[] arrFileSignature = ArrSliceFromTo(arrFileCont, 0, arrByteFile.Length);
            return is_match(arrFileSignature, arrByteFile);
        }
        /// <summary>
        /// Returns 1 when the first 5 bytes equal the fixed zip signature; used on 1024-byte heads
        /// by the office XML checkers and is_textFormat.
        /// </summary>
        private int is_zipDocument(byte[] arrFileCont)
        {
            byte[] arrByteFile = { 80, 75, 3, 4, 20 };
            byte[] arrFileSignature = ArrSliceFromTo(arrFileCont, 0, arrByteFile.Length);
            return is_match(arrFileSignature, arrByteFile);
        }
        /// <summary>
        /// Returns the text after the last dot, optionally lowercased, so "a.tar.gz" gives "gz". A
        /// name with no dot, or one ending in a dot, gives an empty string. The search covers the
        /// whole path, so a dot in a folder name with none in the file name, as in "dir.v2/readme",
        /// gives "v2/readme". A null path throws, because Length is read first.
        /// </summary>
        private string GetFileExtension(string strSourceFile, bool bLower)
        {
            string strResult = "";
            if (strSourceFile.Length > 0)
            {
                int nPos = strSourceFile.LastIndexOf(".");
                if (nPos > -1) strResult = strSourceFile.Substring(nPos + 1);
            }
            // Lowering comes after the cut, so "PHOTO.JPG" gives "jpg", the spelling the enum
            // comparisons need.
            if (bLower) strResult = strResult.ToLower();
            return strResult;
        }
        /// <summary>
        /// Returns 1 when the content fits the extension, and -1 when no verdict is reached. It
        /// returns 0 when the content does not fit or, for most families, when the file cannot be
        /// read. Unknown or empty extensions end in is_otherFormat and come back -1.
        /// </summary>
        public int checkFileExtension(string sFilePath, string sFileExtName)
        {
            // Every branch below assigns nResult, so -1 reaches the caller only from is_textFormat
            // or is_otherFormat.
            int nResult = -1;
            string sFileExt;
            // An explicit sFileExtName is used as given, without lowercasing or dot removal, so it
            // must look like "pdf". "PDF" or ".pdf" matches no branch and ends as -1 from
            // is_otherFormat. Only an extension taken from the path is lowercased.
            if (string.IsNullOrEmpty(sFileExtName)) sFileExt = GetFileExtension(sFilePath, true); else sFileExt = sFileExtName;
            // Folds alternate spellings onto enum names. "tiff", "chmi", "html" and "midi" keep
            // their first three letters, and "jpeg" and "mpeg" lose every "e". "7z", "3gg", "3gp"
            // and "3g2" gain a leading "z", since a C# identifier cannot begin with a digit. Only
            // these exact lowercase strings are folded, and the rest pass through unchanged.
            if (sFileExt == FileExts.tiff.ToString() || sFileExt == FileExts.chmi.ToString() || sFileExt == FileExts.html.ToString() || sFileExt == FileExts.midi.ToString()) sFileExt = sFileExt.Substring(0, 3);
            else if (sFileExt == FileExts.jpeg.ToString() || sFileExt == FileExts.mpeg.ToString()) sFileExt = sFileExt.Replace("e", "");
            else if (sFileExt == "7z") sFileExt = "z" + sFileExt;
            else if (sFileExt == "3gg" || sFileExt == "3gp" || sFileExt == "3g2") sFileExt = "z" + sFileExt;

            // Chooses one checker per format family by comparing enum names. Office formats have
            // their own methods; image, text, archive and media names are grouped, and the chosen
            // checker picks its pattern by sFileExt again. tar goes to is_zipFormatTar, which also
            // reads at offsets 100 and 257, and any name not listed falls to is_otherFormat.
            if (FileExts.doc.ToString() == sFileExt) nResult = is_doc(sFilePath, sFileExt);
            else if (FileExts.docx.ToString() == sFileExt) nResult = is_docx(sFilePath, sFileExt);
            else if (FileExts.xls.ToString() == sFileExt) nResult = is_xls(sFilePath, sFileExt);
            else if (FileExts.xlsx.ToString() == sFileExt) nResult = is_xlsx(sFilePath, sFileExt);
            else if (FileExts.ppt.ToString() == sFileExt) nResult = is_ppt(sFilePath, sFileExt);
            else if (FileExts.pptx.ToString() == sFileExt) nResult = is_pptx(sFilePath, sFileExt);
            else if (FileExts.hwp.ToString() == sFileExt) nResult = is_hwp(sFilePath, sFileExt);
            else if (FileExts.hwpx.ToString() == sFileExt) nResult = is_hwpx(sFilePath, sFileExt);
            else if (FileExts.bmp.ToString() == sFileExt || FileExts.jpg.ToString() == sFileExt || FileExts.png.ToString() == sFileExt || FileExts.tif.ToString() == sFileExt || FileExts.gif.ToString() == sFileExt || FileExts.dwg.ToString() == sFileExt || FileExts.wmf.ToString() == sFileExt || FileExts.emf.ToString() == sFileExt || FileExts.psd.ToString() == sFileExt) nResult = is_imageFormat(sFilePath, sFileExt);
            else if (FileExts.asp.ToString() == sFileExt || FileExts.aspx.ToString() == sFileExt || FileExts.jsp.ToString() == sFileExt || FileExts.txt.ToString() == sFileExt || FileExts.htm.ToString() == sFileExt || FileExts.java.ToString() == sFileExt || FileExts.cs.ToString() == sFileExt || FileExts.php.ToString() == sFileExt || FileExts.xml.ToString() == sFileExt) nResult = is_textFormat(sFilePath, sFileExt);
            else if (FileExts.jar.ToString() == sFileExt || FileExts.rar.ToString() == sFileExt || FileExts.tgz.ToString() == sFileExt || FileExts.gz.ToString() == sFileExt || FileExts.z7z.ToString() == sFileExt || FileExts.bz2.ToString() == sFileExt || FileExts.zip.ToString() == sFileExt || FileExts.egg.ToString() == sFileExt) nResult = is_zipFormat(sFilePath, sFileExt);
            else if (FileExts.tar.ToString() == sFileExt) nResult = is_zipFormatTar(sFilePath);
            else if (FileExts.mp4.ToString() == sFileExt || FileExts.swf.ToString() == sFileExt || FileExts.flv.ToString() == sFileExt || FileExts.avi.ToString() == sFileExt || FileExts.wmv.ToString() == sFileExt || FileExts.wma.ToString() == sFileExt || FileExts.asf.ToString() == sFileExt || FileExts.mp3.ToString() == sFileExt || FileExts.mov.ToString() == sFileExt || FileExts.mid.ToString() == sFileExt || FileExts.mpg.ToString() == sFileExt || FileExts.ra.ToString() == sFileExt || FileExts.ram.ToString() == sFileExt || FileExts.iso.ToString() == sFileExt || FileExts.z3gg.ToString() == sFileExt || FileExts.z3gp.ToString() == sFileExt || FileExts.z3g2.ToString() == sFileExt || FileExts.m4v.ToString() == sFileExt || FileExts.rmi.ToString() == sFileExt || FileExts.cda.ToString() == sFileExt || FileExts.wav.ToString() == sFileExt || FileExts.qcp.ToString() == sFileExt || FileExts.ogg.ToString() == sFileExt || FileExts.oga.ToString() == sFileExt || FileExts.ogv.ToString() == sFileExt || FileExts.ogx.ToString() == sFileExt || FileExts.isz.ToString() == sFileExt || FileExts.flac.ToString() == sFileExt || FileExts.aiff.ToString() == sFileExt || FileExts.mkv.ToString() == sFileExt || FileExts.mka.ToString() == sFileExt || FileExts.mds.ToString() == sFileExt || FileExts.mpc.ToString() == sFileExt || FileExts.vob.ToString() == sFileExt || FileExts.acc.ToString() == sFileExt || FileExts.ape.ToString() == sFileExt || FileExts.mmf.ToString() == sFileExt || FileExts.dmg.ToString() == sFileExt || FileExts.img.ToString() == sFileExt) nResult = is_movieAndMediaFormat(sFilePath, sFileExt);
            else nResult = is_otherFormat(sFilePath, sFileExt);
            return nResult;
        }
        /// <summary>
        /// Opens the file for reading, seeks to offset and reads up to length bytes, reopening and
        /// closing the file on every call. Near the end fewer bytes come back and past the end
        /// none. With bMustRead true a short read becomes null; with false the short or empty array
        /// is returned, which is how the chunked scans find the tail. Any exception, such as a
        /// missing or locked file, is swallowed and also gives null, so callers cannot tell an
        /// unreadable file from a short one.
        /// </summary>
        private byte[] FileToByteArray(string path, long offset, int length, bool bMustRead)
        {
            byte[] arrByte = null;
            try
            {
                // The using block disposes the reader, which closes the underlying stream, before
                // the method returns, also when a read throws.
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                {
                    // Seeking past the end does not throw on a file stream; ReadBytes then returns
                    // an empty array.
                    br.BaseStream.Seek(offset, System.IO.SeekOrigin.Begin);
                    arrByte = br.ReadBytes(length);
                    if (length != arrByte.Length && bMustRead) // 요청길이와 읽은 바이트길이가 다른 경우
                        arrByte = null;
                };
            }
            catch (Exception)
            {
            }
            return arrByte;
        }
        /// <summary>
        /// Requires a full 1024-byte head and compares the 8 bytes at offset 512 with seven
        /// patterns of 4 to 8 bytes, returning 1 at the first fit. Files under 1024 bytes or
        /// unreadable ones return 0.
        /// </summary>
        private int is_doc(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrDoc_version_5 = new byte[] { 236, 165, 193, 0 };
            byte[] arrDoc_version_4 = new byte[] { 219, 165, 45, 0 };
            byte[] arrDoc_version_3 = new byte[] { 127, 254, 52, 10 };
            byte[] arrDoc_version_2 = new byte[] { 18, 52, 86, 120, 144, 255 };
            byte[] arrDoc_version_1 = new byte[] { 49, 190, 0, 0, 0, 171, 0, 0 };
            byte[] arrDoc_version_0 = new byte[] { 13, 68, 79, 67 };
            byte[] arrDoc_version_7 = new byte[] { 207, 17, 224, 161, 177, 26, 225, 0 };
            // With bMustRead true anything under 1024 bytes comes back null, so every slice at
            // offset 512 below stays in range.
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    // Only this first pattern waits on the compound signature. The slice is always
                    // 8 bytes while is_match compares only as many bytes as the pattern holds, so
                    // for a 4-byte pattern bytes 516 to 519 do not matter.
                    if (is_compoundDocument(arrFileCont) == 1) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDoc_version_5);
                    // A fit returns at once. Otherwise nResult is 0 and the remaining six patterns
                    // are tried in the listed order, each only while nothing has matched.
                    if (nResult == 1) return nResult;
                    if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDoc_version_4);
                    if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDoc_version_3);
                    if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDoc_version_2);
                    if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDoc_version_1);
                    if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDoc_version_0);
                    if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDoc_version_7);
                }
            };
            return nResult;
        }
        /// <summary>
        /// Accepts a file that starts with the zip signature and contains the 5-byte pattern
        /// anywhere, found by searching the whole file in overlapping chunks. A file without the
        /// zip signature passes instead when it starts with the compound signature. Files under
        /// 1024 bytes or unreadable ones return 0.
        /// </summary>
        private int is_docx(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrPPTDOCXcontent = new byte[] { 119, 111, 114, 100, 47 };
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    if (is_zipDocument(arrFileCont) == 1) 
                    {
                        // Chunked search: each pass reads up to _BUFFSIZE bytes from _offset, then
                        // moves _offset on by the bytes read minus the pattern length.
                        // Neighbouring chunks therefore overlap by that many bytes, so a pattern
                        // across a boundary is still found. For a 4,000,000-byte file and this
                        // 5-byte pattern the reads start at 0, 3,145,723 and 3,999,995, the last
                        // returning exactly 5 bytes.
                        long _offset = 0;
                        int _length = _BUFFSIZE;
                        int max_size = arrPPTDOCXcontent.Length;
                        for (; ; ) 
                        {
                            arrFileCont = null;
                            _length = _BUFFSIZE;
                            arrFileCont = FileToByteArray(sFilePath, _offset, _length, false);
                            // Because bMustRead is false, null comes only from an exception; the
                            // loop then stops with whatever nResult holds.
                            if (arrFileCont == null) break;
                            else
                            {
                                // _length now holds the bytes actually read, which the inner
                                // bound, the stop test and the offset step below all use.
                                _length = arrFileCont.Length;
                                max_size = _length - arrPPTDOCXcontent.Length;
                                // The last i is the last start where the whole sequence fits, so
                                // ArrSliceFromTo and the i + 1 index stay inside the array.
                                for (int i = 0; i <= max_size; i++)
                                {
                                    // The two-byte test filters start positions before the full
                                    // slice and compare. A candidate that fails sets nResult back
                                    // to 0, so only the break on a fit keeps 1.
                                    if (arrFileCont[i] == arrPPTDOCXcontent[0] && arrFileCont[i + 1] == arrPPTDOCXcontent[1])
                                    {
                                        nResult = is_match(ArrSliceFromTo(arrFileCont, i, arrPPTDOCXcontent.Length), arrPPTDOCXcontent);
                                        if (nResult == 1) break;
                                    }
                                }
                            }
                            // Stops on a fit, or when the chunk held exactly the pattern length.
                            // With the overlap, such a chunk is the file's tail, already searched
                            // as the end of the previous chunk. Because the first chunk is at
                            // least 1024 bytes, a file that does not change during the scan always
                            // ends with such a read.
                            if (nResult == 1 || _length == arrPPTDOCXcontent.Length) break;
                            _offset += _length - arrPPTDOCXcontent.Length;
                        }
                    }
                    else nResult = is_compoundDocument(arrFileCont);
                }
            };
            return nResult;
        }
        /// <summary>
        /// Requires the compound signature in a 1024-byte head. The 8 bytes at offset 512 are tried
        /// against eight patterns. If none fits, 16 bytes read at offset 1152 (1536 - 384) are
        /// compared with a 16-byte pattern. A file without the compound signature returns 0, as do
        /// short or unreadable ones.
        /// </summary>
        private int is_xls(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrDocXls1 = new byte[] { 9, 8, 16, 0, 0, 6, 5, 0 };
            byte[] arrDocXls2 = new byte[] { 253, 255, 255, 255, 16 };
            byte[] arrDocXls3 = new byte[] { 253, 255, 255, 255, 31 };
            byte[] arrDocXls4 = new byte[] { 253, 255, 255, 255, 34 };
            byte[] arrDocXls5 = new byte[] { 253, 255, 255, 255, 35 };
            byte[] arrDocXls6 = new byte[] { 253, 255, 255, 255, 40 };
            byte[] arrDocXls7 = new byte[] { 253, 255, 255, 255, 41 };
            byte[] arrDocXls8 = new byte[] { 253, 255, 255, 255, 32, 0, 0, 0 };
            // The head is read with bMustRead true, so a file under 1024 bytes returns 0 before
            // any check.
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    // Without the compound signature no pattern is tried and the result stays 0.
                    if (is_compoundDocument(arrFileCont) == 1)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls3);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls4);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls5);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls6);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls7);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocXls8);
                        if (nResult == 0)
                        {
                            byte[] arrXLSContent = new byte[] { 87, 0, 111, 0, 114, 0, 107, 0, 98, 0, 111, 0, 111, 0, 107, 0, };
                            nResult = 0;
                            // bMustRead true makes a file that ends before byte 1168 (1152 + 16)
                            // return null, leaving nResult at 0.
                            arrFileCont = FileToByteArray(sFilePath, 1536 - 384, arrXLSContent.Length, true);
                            if (arrFileCont != null)
                            {
                                // is_match compares all 16 bytes, which the full read guarantees
                                // are present.
                                if (arrFileCont.Length >= arrXLSContent.Length) nResult = is_match(arrFileCont, arrXLSContent);
                            }
                        }
                    }
                }
            };
            return nResult;
        }
        /// <summary>
        /// Same flow as is_docx with a 3-byte pattern: a zip-signed file must contain the pattern
        /// somewhere, and a file without the zip signature passes on the compound signature alone.
        /// </summary>
        private int is_xlsx(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrXLSXcontent = new byte[] { 120, 108, 47 };
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    if (is_zipDocument(arrFileCont) == 1)
                    {
                        long _offset = 0;
                        int _length = _BUFFSIZE;
                        int max_size = arrXLSXcontent.Length;
                        for (; ; )
                        {
                            arrFileCont = null;
                            _length = _BUFFSIZE;
                            arrFileCont = FileToByteArray(sFilePath, _offset, _length, false);
                            if (arrFileCont == null) break;
                            else
                            {
                                _length = arrFileCont.Length;
                                max_size = _length - arrXLSXcontent.Length;
                                // Here chunks overlap by 3 bytes; i stops 3 short of the chunk
                                // end, so the i + 1 index in the two-byte test stays in range.
                                for (int i = 0; i <= max_size; i++)
                                {
                                    if (arrFileCont[i] == arrXLSXcontent[0] && arrFileCont[i + 1] == arrXLSXcontent[1])
                                    {
                                        nResult = is_match(ArrSliceFromTo(arrFileCont, i, arrXLSXcontent.Length), arrXLSXcontent);
                                        if (nResult == 1) break;
                                    }
                                }
                            }
                            // With a 3-byte pattern the loop ends once a read returns exactly 3
                            // bytes; for a 1024-byte file that is the second read, at offset 1021.
                            if (nResult == 1 || _length == arrXLSXcontent.Length) break;
                            _offset += _length - arrXLSXcontent.Length;
                        }
                    }
                    else nResult = is_compoundDocument(arrFileCont);
                }
            };
            return nResult;
        }
        /// <summary>
        /// Requires the compound signature in a 1024-byte head. The 8 bytes at offset 512 are tried
        /// against seven patterns, and if none fits the whole file is searched in chunks for a
        /// 9-byte pattern. A file without the compound signature returns 0 here, while is_pptx
        /// accepts one.
        /// </summary>
        private int is_ppt(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrDocPPT1 = new byte[] { 0, 110, 30, 240 };
            byte[] arrDocPPT2 = new byte[] { 15, 0, 232, 3 };
            byte[] arrDocPPT3 = new byte[] { 160, 70, 29, 240 };
            byte[] arrDocPPT4 = new byte[] { 253, 255, 255, 255, 14, 0, 0, 0 };
            byte[] arrDocPPT5 = new byte[] { 253, 255, 255, 255, 28, 0, 0, 0 };
            byte[] arrDocPPT6 = new byte[] { 253, 255, 255, 255, 38, 0, 0, 0 };
            byte[] arrDocPPT7 = new byte[] { 253, 255, 255, 255, 67, 0, 0, 0 };
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    if (is_compoundDocument(arrFileCont) == 1)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocPPT1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocPPT2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocPPT3);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocPPT4);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocPPT5);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocPPT6);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 512, 8), arrDocPPT7);
                        if (nResult == 0)
                        {
                            // The fallback search starts at offset 0, so the head already read is
                            // searched again as part of the first chunk.
                            byte[] arrPPTContent = new byte[] { 80, 111, 119, 101, 114, 80, 111, 105, 110 };
                            long _offset = 0;
                            int _length = _BUFFSIZE;
                            int max_size = arrPPTContent.Length;
                            for (; ; )
                            {
                                arrFileCont = null;
                                _length = _BUFFSIZE;
                                arrFileCont = FileToByteArray(sFilePath, _offset, _length, false);
                                if (arrFileCont == null) break;
                                else
                                {
                                    _length = arrFileCont.Length;
                                    max_size = _length - arrPPTContent.Length;
                                    for (int i = 0; i <= max_size; i++)
                                    {
                                        if (arrFileCont[i] == arrPPTContent[0] && arrFileCont[i + 1] == arrPPTContent[1])
                                        {
                                            nResult = is_match(ArrSliceFromTo(arrFileCont, i, arrPPTContent.Length), arrPPTContent);
                                            if (nResult == 1) break;
                                        }
                                    }
                                }
                                // Chunks overlap by 9 bytes. For a 3,500,000-byte file the reads
                                // start at 0, 3,145,719 and 3,499,991, and the third returns the
                                // final 9 bytes, which ends the loop.
                                if (nResult == 1 || _length == arrPPTContent.Length) break;
                                _offset += _length - arrPPTContent.Length;
                            }
                        }
                    }
                }
            };
            return nResult;
        }
        /// <summary>
        /// Same flow as is_docx with a 4-byte pattern: zip signature plus the pattern anywhere, or
        /// else the compound signature alone.
        /// </summary>
        private int is_pptx(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrPPTXcontent = new byte[] { 112, 112, 116, 47 };
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    if (is_zipDocument(arrFileCont) == 1)
                    {
                        long _offset = 0;
                        int _length = _BUFFSIZE;
                        int max_size = arrPPTXcontent.Length;
                        for (; ; )
                        {
                            arrFileCont = null;
                            _length = _BUFFSIZE;
                            arrFileCont = FileToByteArray(sFilePath, _offset, _length, false);
                            if (arrFileCont == null) break;
                            else
                            {
                                _length = arrFileCont.Length;
                                max_size = _length - arrPPTXcontent.Length;
                                for (int i = 0; i <= max_size; i++)
                                {
                                    if (arrFileCont[i] == arrPPTXcontent[0] && arrFileCont[i + 1] == arrPPTXcontent[1])
                                    {
                                        nResult = is_match(ArrSliceFromTo(arrFileCont, i, arrPPTXcontent.Length), arrPPTXcontent);
                                        if (nResult == 1) break;
                                    }
                                }
                            }
                            if (nResult == 1 || _length == arrPPTXcontent.Length) break;
                            _offset += _length - arrPPTXcontent.Length;
                        }
                    }
                    else nResult = is_compoundDocument(arrFileCont);
                }
            };
            return nResult;
        }
        /// <summary>
        /// Requires the compound signature in a 1024-byte head, then compares the first 17 bytes
        /// with a 17-byte header. When they differ, the whole file is searched in chunks for the
        /// same 17 bytes. A file without the compound signature, or a short or unreadable one,
        /// returns 0.
        /// </summary>
        private int is_hwp(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrHWPheader = new byte[] { 72, 87, 80, 32, 68, 111, 99, 117, 109, 101, 110, 116, 32, 70, 105, 108, 101 };
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    if (is_compoundDocument(arrFileCont) == 1)
                    {
                        // The header is compared at offset 0 first; a fit returns without any
                        // chunked read.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrHWPheader.Length), arrHWPheader);
                        if (nResult == 1) return nResult;
                        // The search starts at offset 0, so the head is searched once more inside
                        // the first chunk. Chunks overlap by 17 bytes, so a header crossing a 3 MB
                        // boundary is found in the later chunk.
                        long _offset = 0;
                        int _length = _BUFFSIZE;
                        int max_size = arrHWPheader.Length;
                        for (; ; )
                        {
                            arrFileCont = null;
                            _length = _BUFFSIZE;
                            arrFileCont = FileToByteArray(sFilePath, _offset, _length, false);
                            if (arrFileCont == null) break;
                            else
                            {
                                _length = arrFileCont.Length;
                                max_size = _length - arrHWPheader.Length;
                                for (int i = 0; i <= max_size; i++)
                                {
                                    if (arrFileCont[i] == arrHWPheader[0] && arrFileCont[i + 1] == arrHWPheader[1])
                                    {
                                        nResult = is_match(ArrSliceFromTo(arrFileCont, i, arrHWPheader.Length), arrHWPheader);
                                        if (nResult == 1) break;
                                    }
                                }
                            }
                            if (nResult == 1 || _length == arrHWPheader.Length) break;
                            _offset += _length - arrHWPheader.Length;
                        }
                    }
                }
            };
            return nResult;
        }
        /// <summary>
        /// Same flow as is_docx with a 4-byte pattern searched after the zip signature; without the
        /// zip signature the compound signature alone decides.
        /// </summary>
        private int is_hwpx(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrHWPXcontent = new byte[] { 47, 104, 119, 112 };
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 1024, true);

            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 1024)
                {
                    if (is_zipDocument(arrFileCont) == 1)
                    {
                        long _offset = 0;
                        int _length = _BUFFSIZE;
                        int max_size = arrHWPXcontent.Length;
                        for (; ; )
                        {
                            arrFileCont = null;
                            _length = _BUFFSIZE;
                            arrFileCont = FileToByteArray(sFilePath, _offset, _length, false);
                            if (arrFileCont == null) break;
                            else
                            {
                                _length = arrFileCont.Length;
                                max_size = _length - arrHWPXcontent.Length;
                                for (int i = 0; i <= max_size; i++)
                                {
                                    if (arrFileCont[i] == arrHWPXcontent[0] && arrFileCont[i + 1] == arrHWPXcontent[1])
                                    {
                                        nResult = is_match(ArrSliceFromTo(arrFileCont, i, arrHWPXcontent.Length), arrHWPXcontent);
                                        if (nResult == 1) break;
                                    }
                                }
                            }
                            if (nResult == 1 || _length == arrHWPXcontent.Length) break;
                            _offset += _length - arrHWPXcontent.Length;
                        }
                    }
                    else nResult = is_compoundDocument(arrFileCont);
                }
            };
            return nResult;
        }
        /// <summary>
        /// Reads a 10-byte head and compares its start with the pattern chosen by sFileExt.
        /// sFileExt arrives already folded, so .jpeg and .tiff files are tested as jpg and tif.
        /// Files under 10 bytes or unreadable ones return 0, as bMustRead true turns a short read
        /// into null before any slice is taken.
        /// </summary>
        private int is_imageFormat(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrIMG1 = new byte[] { 66, 77 }; //bmp
            byte[] arrIMG2 = new byte[] { 255, 216 }; //jpg,jpeg
            byte[] arrIMG3 = new byte[] { 137, 80, 78, 71 }; //png
            byte[] arrIMG4 = new byte[] { 73, 32, 73 }; //tif,tiff
            byte[] arrIMG5 = new byte[] { 73, 73, 42 }; //tif,tiff
            byte[] arrIMG6 = new byte[] { 77, 77 }; //tif,tiff
            byte[] arrIMG7 = new byte[] { 71, 73, 70, 56 }; //gif          
            byte[] arrIMG8 = new byte[] { 65, 67, 49, 48 }; //dwg      
            byte[] arrIMG9 = new byte[] { 215, 205, 198, 154 }; //wmf      
            byte[] arrIMG10 = new byte[] { 1, 0, 0, 0 }; //emf       
            byte[] arrIMG11 = new byte[] { 56, 66, 80, 83 }; //psd
            //타입별 식별자 확장자로 파일 판별: check file format on file extension
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 10, true);
            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 10)
                {
                    if (FileExts.bmp.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG1.Length), arrIMG1);
                    }
                    else if (FileExts.jpg.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG2.Length), arrIMG2);
                    }
                    else if (FileExts.png.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG3.Length), arrIMG3);
                    }
                    else if (FileExts.tif.ToString() == sFileExt)
                    {
                        // tif accepts any of three starts of 3, 3 and 2 bytes, tried in the listed
                        // order until one fits.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG4.Length), arrIMG4);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG5.Length), arrIMG5);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG6.Length), arrIMG6);
                    }
                    else if (FileExts.gif.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG7.Length), arrIMG7);
                    }
                    else if (FileExts.dwg.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG8.Length), arrIMG8);
                    }
                    else if (FileExts.wmf.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG9.Length), arrIMG9);
                    }
                    else if (FileExts.emf.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG10.Length), arrIMG10);
                    }
                    else if (FileExts.psd.ToString() == sFileExt)
                    {
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG11.Length), arrIMG11);
                    }
                }
            };
            return nResult;
        }
        /// <summary>
        /// Reads a 20-byte head, enough for every pattern here up to 16 bytes; files under 20 bytes
        /// or unreadable ones return 0. Every name the dispatcher sends here has a branch. Most
        /// compare at offset 0, the mp4 group and mov compare at offset 4, and iso may read three
        /// more places further in.
        /// </summary>
        private int is_movieAndMediaFormat(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 20, true);
            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 20) //파일 최소 20 byte 체크
                {
                    if (FileExts.mp4.ToString() == sFileExt || FileExts.z3gg.ToString() == sFileExt || FileExts.z3gp.ToString() == sFileExt || FileExts.z3g2.ToString() == sFileExt || FileExts.m4v.ToString() == sFileExt)
                    {
                        byte[] arrMOV = new byte[] { 102, 116, 121, 112 };
                        // The 4 bytes after the first 4 are compared, so bytes 0 to 3 may hold
                        // anything; mov tries the same pattern last.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV.Length), arrMOV);
                    }
                    else if (FileExts.swf.ToString() == sFileExt)
                    {
                        byte[] arrSWF1 = new byte[] { 67, 87, 83 };
                        byte[] arrSWF2 = new byte[] { 70, 87, 83 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrSWF1.Length), arrSWF1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrSWF2.Length), arrSWF2);
                    }
                    else if (FileExts.flv.ToString() == sFileExt)
                    {
                        byte[] arrFLV = new byte[] { 70, 76, 86 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrFLV.Length), arrFLV);
                    }
                    else if (FileExts.avi.ToString() == sFileExt || FileExts.rmi.ToString() == sFileExt || FileExts.cda.ToString() == sFileExt || FileExts.wav.ToString() == sFileExt || FileExts.qcp.ToString() == sFileExt)
                    {
                        byte[] arrAVI1 = new byte[] { 82, 73, 70, 70 };
                        byte[] arrAVI2 = new byte[] { 65, 86, 73, 32 };
                        // avi, rmi, cda, wav and qcp share this check, so a file of any of them
                        // passes for all five when its first 4 bytes fit either pattern.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrAVI1.Length), arrAVI1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrAVI2.Length), arrAVI2);
                    }
                    else if (FileExts.wmv.ToString() == sFileExt || FileExts.wma.ToString() == sFileExt || FileExts.asf.ToString() == sFileExt)
                    {
                        byte[] arrWMV = new byte[] { 48, 38, 178, 117, 142, 102, 207, 17 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrWMV.Length), arrWMV);
                    }
                    else if (FileExts.mp3.ToString() == sFileExt)
                    {
                        byte[] arrMP3_1 = new byte[] { 73, 68, 51 };
                        byte[] arrMP3_2 = new byte[] { 255, 250 };
                        byte[] arrMP3_3 = new byte[] { 255, 251 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMP3_1.Length), arrMP3_1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMP3_2.Length), arrMP3_2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMP3_3.Length), arrMP3_3);
                    }
                    else if (FileExts.mov.ToString() == sFileExt)
                    {
                        byte[] arrMOV_1 = new byte[] { 109, 111, 111, 118 };
                        byte[] arrMOV_2 = new byte[] { 102, 114, 101, 101 };
                        byte[] arrMOV_3 = new byte[] { 109, 100, 97, 116 };
                        byte[] arrMOV_4 = new byte[] { 119, 105, 100, 101 };
                        byte[] arrMOV_5 = new byte[] { 112, 110, 111, 116 };
                        byte[] arrMOV_6 = new byte[] { 115, 107, 105, 112 };
                        byte[] arrMOV_7 = new byte[] { 102, 116, 121, 112 };
                        // mov tries seven 4-byte patterns, all at offset 4, stopping at the first
                        // fit.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV_1.Length), arrMOV_1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV_2.Length), arrMOV_2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV_3.Length), arrMOV_3);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV_4.Length), arrMOV_4);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV_5.Length), arrMOV_5);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV_6.Length), arrMOV_6);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 4, arrMOV_7.Length), arrMOV_7);
                    }
                    else if (FileExts.mid.ToString() == sFileExt)
                    {
                        byte[] arrMID = new byte[] { 77, 84, 104, 100 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMID.Length), arrMID);
                    }
                    else if (FileExts.mpg.ToString() == sFileExt)
                    {
                        byte[] arrMPG1 = new byte[] { 0, 0, 1, 186 };
                        byte[] arrMPG2 = new byte[] { 0, 0, 1, 179 };
                        // mpg accepts two 4-byte starts; the first equals the pattern the vob
                        // branch uses, so such a file passes as either.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMPG1.Length), arrMPG1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMPG2.Length), arrMPG2);
                    }
                    else if (FileExts.ra.ToString() == sFileExt)
                    {
                        // ra accepts starts of 5 or 8 bytes; these locals reuse the mpg names but
                        // live only in this branch.
                        byte[] arrMPG1 = new byte[] { 46, 114, 97, 253, 0 };
                        byte[] arrMPG2 = new byte[] { 46, 82, 77, 70, 0, 0, 0, 18 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMPG1.Length), arrMPG1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMPG2.Length), arrMPG2);
                    }
                    else if (FileExts.ram.ToString() == sFileExt)
                    {
                        byte[] arrRAM = new byte[] { 114, 116, 115, 112, 58, 47, 47 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrRAM.Length), arrRAM);
                    }
                    else if (FileExts.iso.ToString() == sFileExt)
                    {
                        byte[] arrISO1 = new byte[] { 67, 68, 48, 48, 49 };
                        byte[] arrISO2 = new byte[] { 0, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 2, 0 };
                        // The 15-byte arrISO2 fits inside the 20-byte head, so neither start check
                        // needs another read.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrISO1.Length), arrISO1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrISO2.Length), arrISO2);
                        if (nResult == 0)
                        {
                            // When the start does not fit, 15 bytes are read at three offsets 2048
                            // apart (32769, 34817, 36865), and only their first 5 are compared
                            // with arrISO1. Each read needs offset plus 15 bytes in the file, so a
                            // file under 32,784 bytes cannot pass this way.
                            arrFileCont = FileToByteArray(sFilePath, 32769, 15, true);
                            if (arrFileCont != null)
                            {
                                if (arrFileCont.Length >= 15) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrISO1.Length), arrISO1);
                            }
                            if (nResult == 0)
                            {
                                arrFileCont = FileToByteArray(sFilePath, 34817, 15, true);
                                if (arrFileCont != null)
                                {
                                    if (arrFileCont.Length >= 15) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrISO1.Length), arrISO1);
                                }
                            }
                            if (nResult == 0)
                            {
                                arrFileCont = FileToByteArray(sFilePath, 36865, 15, true);
                                if (arrFileCont != null)
                                {
                                    if (arrFileCont.Length >= 15) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrISO1.Length), arrISO1);
                                }
                            }
                        }
                    }
                    else if (FileExts.isz.ToString() == sFileExt)
                    {
                        byte[] arrISZ = new byte[] { 73, 115, 90, 33 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrISZ.Length), arrISZ);
                    }
                    else if (FileExts.ogg.ToString() == sFileExt || FileExts.oga.ToString() == sFileExt || FileExts.ogv.ToString() == sFileExt || FileExts.ogx.ToString() == sFileExt)
                    {
                        byte[] arrOGG = new byte[] { 79, 103, 103, 83 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrOGG.Length), arrOGG);
                    }
                    else if (FileExts.flac.ToString() == sFileExt)
                    {
                        byte[] arrFLAC = new byte[] { 102, 76, 97, 67 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrFLAC.Length), arrFLAC);
                    }
                    else if (FileExts.aiff.ToString() == sFileExt)
                    {
                        byte[] arrAIFF = new byte[] { 70, 79, 82, 77, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrAIFF.Length), arrAIFF);
                    }
                    else if (FileExts.mkv.ToString() == sFileExt || FileExts.mka.ToString() == sFileExt)
                    {
                        byte[] arrMKV = new byte[] { 26, 69, 223, 163 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMKV.Length), arrMKV);
                    }
                    else if (FileExts.mds.ToString() == sFileExt)
                    {
                        byte[] arrMDS = new byte[] { 77, 69, 68, 73, 65, 32, 68, 69, 83, 67, 82, 73, 80, 84, 79, 82 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMDS.Length), arrMDS);
                    }
                    else if (FileExts.mpc.ToString() == sFileExt)
                    {
                        byte[] arrMPC = new byte[] { 77, 80, 43 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMPC.Length), arrMPC);
                    }
                    else if (FileExts.vob.ToString() == sFileExt)
                    {
                        byte[] arrVOB = new byte[] { 0, 0, 1, 186 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrVOB.Length), arrVOB);
                    }
                    else if (FileExts.acc.ToString() == sFileExt)
                    {
                        byte[] arrACC = new byte[] { 65, 65, 67, 0, 1, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrACC.Length), arrACC);
                    }
                    else if (FileExts.ape.ToString() == sFileExt)
                    {
                        byte[] arrAPE = new byte[] { 77, 65, 67, 32 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrAPE.Length), arrAPE);
                    }
                    else if (FileExts.mmf.ToString() == sFileExt)
                    {
                        byte[] arrMMF = new byte[] { 77, 77, 77, 68 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMMF.Length), arrMMF);
                    }
                    else if (FileExts.dmg.ToString() == sFileExt)
                    {
                        // dmg is decided by a single leading byte, so any file whose first byte
                        // matches passes whatever follows.
                        byte[] arrDMG = new byte[] { 120 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrDMG.Length), arrDMG);
                    }
                    else if (FileExts.img.ToString() == sFileExt)
                    {
                        byte[] arrIMG1 = new byte[] { 81, 70, 73, 251 }; //qcow
                        byte[] arrIMG2 = new byte[] { 80, 73, 67, 84, 0, 8 }; // avid media xform
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG1.Length), arrIMG1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrIMG2.Length), arrIMG2);
                    }
                }
            }
            return nResult;
        }
        /// <summary>
        /// A text extension has no signature, so the file is judged by ruling out binary formats. A
        /// 1024-byte head starting with the compound or zip signature gives 0 at once. Otherwise
        /// any checked non-text extension whose check returns 1 gives 0. When nothing fits the
        /// result stays -1, so this checker never returns 1, and -1 here means no binary signature
        /// was found.
        /// </summary>
        private int is_textFormat(string sFilePath, string sFileExt)
        {
            int nResult = -1;
            byte[] arrCompDoc = FileToByteArray(sFilePath, 0, 1024, true);
            if (arrCompDoc != null)
            {
                if (arrCompDoc.Length >= 1024)
                {
                    // Files under 1024 bytes skip these two tests. In the loop the msg and msi
                    // checks still test the compound signature on a 15-byte head, and zip and jar
                    // test their own starts.
                    if (is_compoundDocument(arrCompDoc) == 1) return 0;
                    if (is_zipDocument(arrCompDoc) == 1) return 0;
                }
            };
            // Ordinal 10 is doc, the first member after the text ones, so the loop covers every
            // later member in declaration order and never calls back into this method. The first
            // fit ends the loop. A file that fits nothing costs one checkFileExtension call, and
            // at least one file open, per member checked.
            for (int step = 10; step < Enum.GetNames(typeof(FileExts)).Length; step++)
            {
                // The cast turns the ordinal back into a member, whose ToString() is the extension
                // name passed below.
                FileExts fExt = (FileExts)step;
                // dmg and com are decided by one leading byte ("x", or a UTF-8 lead byte of Korean
                // text) and eml by header words, which plain text also starts with.
                if (fExt == FileExts.dmg || fExt == FileExts.com || fExt == FileExts.eml) continue;
                // Names pass through the folding in checkFileExtension, so tiff, chmi and midi are
                // checked as tif, chm and mid a second time, and jpeg and mpeg as jpg and mpg.
                if (checkFileExtension(sFilePath, fExt.ToString()) == 1)
                {
                    nResult = 0;
                    break;
                }
            }
            return nResult;
        }
        /// <summary>
        /// Reads a 15-byte head and compares its start with the patterns for sFileExt; files under
        /// 15 bytes or unreadable ones return 0. The zip branch accepts a 2-byte start. Any file
        /// that passes is_zipDocument, whose 5-byte signature begins with the same two bytes,
        /// therefore also passes as zip.
        /// </summary>
        private int is_zipFormat(string sFilePath, string sFileExt)
        {
            int nResult = 0;
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 15, true);
            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 15)
                {
                    if (FileExts.zip.ToString() == sFileExt)
                    {
                        byte[] arrZIP1 = new byte[] { 80, 75 };
                        byte[] arrZIP2 = new byte[] { 87, 105, 110, 90, 105, 112 }; // Winzip
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrZIP1.Length), arrZIP1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrZIP2.Length), arrZIP2);
                    }
                    else if (FileExts.jar.ToString() == sFileExt)
                    {
                        byte[] arrJAR1 = new byte[] { 80, 75, 3, 4 };
                        byte[] arrJAR2 = new byte[] { 95, 39, 168, 137 };
                        byte[] arrJAR3 = new byte[] { 74, 65, 82, 67, 83, 0 };
                        byte[] arrJAR4 = new byte[] { 80, 75, 3, 4, 20, 0, 8, 0 };
                        // jar tries four patterns in the listed order, stopping at the first fit.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrJAR1.Length), arrJAR1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrJAR2.Length), arrJAR2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrJAR3.Length), arrJAR3);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrJAR4.Length), arrJAR4);
                    }
                    else if (FileExts.rar.ToString() == sFileExt)
                    {
                        byte[] arrRAR = new byte[] { 82, 97, 114, 33, 26, 7, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrRAR.Length), arrRAR);
                    }
                    else if (FileExts.gz.ToString() == sFileExt || FileExts.tgz.ToString() == sFileExt)
                    {
                        // gz and tgz share one 3-byte start; is_zipFormatTar checks the first two
                        // of these bytes for a compressed tar.
                        byte[] arrGZ = new byte[] { 31, 139, 8 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrGZ.Length), arrGZ);
                    }
                    else if (FileExts.z7z.ToString() == sFileExt)
                    {
                        byte[] arrZ7Z = new byte[] { 55, 122, 188, 175, 39, 28 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrZ7Z.Length), arrZ7Z);
                    }
                    else if (FileExts.bz2.ToString() == sFileExt)
                    {
                        byte[] arrBZ2 = new byte[] { 66, 90, 104 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrBZ2.Length), arrBZ2);
                    }
                    else if (FileExts.egg.ToString() == sFileExt)
                    {
                        byte[] arrEGG = new byte[] { 69, 71, 71, 65 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrEGG.Length), arrEGG);
                    }
                }
            };
            return nResult;
        }
        /// <summary>
        /// Tries three tests until one passes. First it checks the first 2 bytes of a 15-byte head,
        /// the same two bytes that begin the gz pattern. Next it checks 5 bytes at offset 257
        /// against a 5-byte pattern. Last it checks the first 5 of 8 bytes at offset 100 against
        /// eight patterns. Each test reads its own bytes with bMustRead true, so a file too short
        /// for one test skips it: a 200-byte file fails the read at 257 but is still tested at 100.
        /// </summary>
        private int is_zipFormatTar(string sFilePath)
        {
            int nResult = 0;
            byte[] arrTARiden1 = FileToByteArray(sFilePath, 0, 15, true); // tar compress read position
            if (arrTARiden1 != null)
            {
                if (arrTARiden1.Length >= 15)
                {
                    byte[] arrGZ = new byte[] { 31, 139 };
                    nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrGZ.Length), arrGZ);
                }
            }
            // The uncompressed tests run only when the 2-byte start did not fit, including when
            // the file is under 15 bytes.
            if (nResult == 0)
            {
                // Needs bytes 257 to 261; a shorter file gets null and falls through with nResult
                // still 0.
                arrTARiden1 = FileToByteArray(sFilePath, 257, 5, true); // tar read position
                if (arrTARiden1 != null)
                {
                    if (arrTARiden1.Length >= 5)
                    {
                        byte[] arrTAR = new byte[] { 117, 115, 116, 97, 114 };
                        nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR.Length), arrTAR);
                    }
                }
                if (nResult == 0)
                {
                    // Only 5 of the 8 bytes read are compared, but the read still needs the file
                    // to reach byte 107.
                    arrTARiden1 = FileToByteArray(sFilePath, 100, 8, true);
                    if (arrTARiden1 != null)
                    {
                        if (arrTARiden1.Length >= 8)
                        {
                            byte[] arrTAR100 = new byte[] { 48, 48, 48, 48, 48 };
                            // The eight patterns share four leading bytes of 48 and end in 48
                            // through 55, tried upward until one fits.
                            nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR100.Length), arrTAR100);
                            if (nResult == 0)
                            {
                                byte[] arrTAR101 = new byte[] { 48, 48, 48, 48, 49 };
                                nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR101.Length), arrTAR101);
                                if (nResult == 0)
                                {
                                    byte[] arrTAR102 = new byte[] { 48, 48, 48, 48, 50 };
                                    nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR102.Length), arrTAR102);
                                    if (nResult == 0)
                                    {
                                        byte[] arrTAR103 = new byte[] { 48, 48, 48, 48, 51 };
                                        nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR103.Length), arrTAR103);
                                        if (nResult == 0)
                                        {
                                            byte[] arrTAR104 = new byte[] { 48, 48, 48, 48, 52 };
                                            nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR104.Length), arrTAR104);
                                            if (nResult == 0)
                                            {
                                                byte[] arrTAR105 = new byte[] { 48, 48, 48, 48, 53 };
                                                nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR105.Length), arrTAR105);
                                                if (nResult == 0)
                                                {
                                                    byte[] arrTAR106 = new byte[] { 48, 48, 48, 48, 54 };
                                                    nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR106.Length), arrTAR106);
                                                    if (nResult == 0)
                                                    {
                                                        byte[] arrTAR107 = new byte[] { 48, 48, 48, 48, 55 };
                                                        nResult = is_match(ArrSliceFromTo(arrTARiden1, 0, arrTAR107.Length), arrTAR107);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return nResult;
        }
        /// <summary>
        /// Reads a 15-byte head and compares its start with the pattern for sFileExt. nResult
        /// starts at -1 and keeps that value for a file under 15 bytes, an unreadable file or an
        /// extension with no branch below. -1 from here therefore means no verdict rather than a
        /// mismatch.
        /// </summary>
        private int is_otherFormat(string sFilePath, string sFileExt)
        {
            int nResult = -1;
            byte[] arrFileCont = FileToByteArray(sFilePath, 0, 15, true);
            if (arrFileCont != null)
            {
                if (arrFileCont.Length >= 15)
                {
                    if (FileExts.pdf.ToString() == sFileExt)
                    {
                        byte[] arrPDF = new byte[] { 37, 80, 68, 70 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrPDF.Length), arrPDF);
                    }
                    else if (FileExts.mdb.ToString() == sFileExt)
                    {
                        byte[] arrMDB = new byte[] { 83, 116, 97, 110, 100, 97, 114, 100, 32, 74, 101, 116 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMDB.Length), arrMDB);
                    }
                    else if (FileExts.rtf.ToString() == sFileExt)
                    {
                        byte[] arrRTF = new byte[] { 123, 92, 114, 116, 102, 49 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrRTF.Length), arrRTF);
                    }
                    else if (FileExts.msg.ToString() == sFileExt)
                    {
                        // msg passes on the compound signature alone, which fits in the 15-byte
                        // head; msi below uses the same test, so the two cannot be told apart
                        // here.
                        nResult = is_compoundDocument(arrFileCont);
                    }
                    else if (FileExts.pst.ToString() == sFileExt)
                    {
                        byte[] arrPST = new byte[] { 33, 66, 68, 78 };
                        nResult = -1;
                    }
                    else if (FileExts.cab.ToString() == sFileExt)
                    {
                        byte[] arrCAB1 = new byte[] { 73, 83, 99, 40 };
                        byte[] arrCAB2 = new byte[] { 77, 83, 67, 70 };
                        // cab accepts either of two 4-byte starts, tried in order.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCAB1.Length), arrCAB1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCAB2.Length), arrCAB2);
                    }
                    else if (FileExts.chm.ToString() == sFileExt)
                    {
                        byte[] arrCHM = new byte[] { 73, 84, 83, 70 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCHM.Length), arrCHM);
                    }
                    else if (FileExts.eml.ToString() == sFileExt)
                    {
                        byte[] arrEML1 = new byte[] { 88, 45 };
                        byte[] arrEML2 = new byte[] { 82, 101, 116, 117, 114, 110, 45, 80 };
                        byte[] arrEML3 = new byte[] { 70, 114, 111, 109 };
                        // eml accepts starts of 2, 8 or 4 bytes, tried in that order; the 2-byte
                        // one lets any file with those two leading bytes pass.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrEML1.Length), arrEML1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrEML2.Length), arrEML2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrEML3.Length), arrEML3);
                    }
                    else if (FileExts.hlp.ToString() == sFileExt)
                    {
                        byte[] arrHLP1 = new byte[] { 0, 0, 255, 255, 255, 255 };
                        byte[] arrHLP2 = new byte[] { 63, 95, 3, 0 };
                        byte[] arrHLP3 = new byte[] { 76, 78, 2, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrHLP1.Length), arrHLP1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrHLP2.Length), arrHLP2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrHLP3.Length), arrHLP3);
                    }
                    else if (FileExts.lnk.ToString() == sFileExt)
                    {
                        byte[] arrLNK = new byte[] { 76, 0, 0, 0, 1, 20, 2, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrLNK.Length), arrLNK);
                    }
                    else if (FileExts.ttf.ToString() == sFileExt)
                    {
                        //단순 4byte 체크는 otf font 파일을 잘못 판정 할 수 있음.
                        byte[] arrTTF = new byte[] { 0, 1, 0, 0, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrTTF.Length), arrTTF);
                    }
                    else if (FileExts.mdf.ToString() == sFileExt)
                    {
                        byte[] arrMDF = new byte[] { 1, 15, 0, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrMDF.Length), arrMDF);
                    }
                    else if (FileExts.ico.ToString() == sFileExt)
                    {
                        byte[] arrICO = new byte[] { 0, 0, 1, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrICO.Length), arrICO);
                    }
                    else if (FileExts.cur.ToString() == sFileExt)
                    {
                        byte[] arrCUR = new byte[] { 0, 0, 2, 0 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCUR.Length), arrCUR);
                    }
                    else if (FileExts.xmp.ToString() == sFileExt)
                    {
                        byte[] arrXMP = new byte[] { 47, 42, 32, 88, 80, 77, 32, 42, 47 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrXMP.Length), arrXMP);
                    }
                    else if (FileExts.com.ToString() == sFileExt)
                    {
                        // com passes on one of three single leading bytes or on the 2-byte start
                        // that exe, dll and ocx use, so a file that passes as exe also passes as
                        // com.
                        byte[] arrCOM1 = new byte[] { 232 };
                        byte[] arrCOM2 = new byte[] { 233 };
                        byte[] arrCOM3 = new byte[] { 235 };
                        byte[] arrCOM4 = new byte[] { 77, 90 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCOM1.Length), arrCOM1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCOM2.Length), arrCOM2);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCOM3.Length), arrCOM3);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrCOM4.Length), arrCOM4);
                    }
                    else if (FileExts.exe.ToString() == sFileExt || FileExts.dll.ToString() == sFileExt || FileExts.ocx.ToString() == sFileExt)
                    {
                        byte[] arrEXE = new byte[] { 77, 90 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrEXE.Length), arrEXE);
                    }
                    else if (FileExts.lib.ToString() == sFileExt)
                    {
                        byte[] arrLIB = new byte[] { 33, 60, 97, 114, 99, 104, 62, 10 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrLIB.Length), arrLIB);
                    }
                    else if (FileExts.msi.ToString() == sFileExt)
                    {
                        // msi uses the same compound-signature test as msg.
                        nResult = is_compoundDocument(arrFileCont);
                    }
                    else if (FileExts.obj.ToString() == sFileExt)
                    {
                        byte[] arrOBJ = new byte[] { 76, 1 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrOBJ.Length), arrOBJ);
                    }
                    else if (FileExts.ps.ToString() == sFileExt)
                    {
                        // ps needs only a 2-byte start, and arrEPS2 below begins with those same
                        // two bytes, so a file starting with arrEPS2 passes as ps as well as eps.
                        byte[] arrPS = new byte[] { 37, 33 };
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrPS.Length), arrPS);
                    }
                    else if (FileExts.eps.ToString() == sFileExt)
                    {
                        byte[] arrEPS1 = new byte[] { 197, 208, 211, 198 };
                        byte[] arrEPS2 = new byte[] { 37, 33, 80, 83, 45, 65, 100, 111 };
                        // eps accepts a 4-byte start or an 8-byte one, tried in that order.
                        nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrEPS1.Length), arrEPS1);
                        if (nResult == 0) nResult = is_match(ArrSliceFromTo(arrFileCont, 0, arrEPS2.Length), arrEPS2);
                    }
                }
            };
            return nResult;
        }
    }
}
