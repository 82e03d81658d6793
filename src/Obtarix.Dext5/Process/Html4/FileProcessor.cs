using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obtarix.Dext5.Process.Html4
{
    /// <summary>
    /// Reads a multipart/form-data body buffer by buffer as it arrives (UploadModule). The file part, the
    /// part whose headers hold the marker, is written to the temp file under the base location; the form
    /// fields of the upload are read as they pass; every buffer is also added to the receive buffer, the
    /// body the page is handed afterwards.
    /// A boundary or marker that a buffer ends in the middle of is kept and joined to the next buffer.
    /// </summary>
    public class FileProcessor : IDisposable
    {
        #region members
        private const int STATE_PREAMBLE = 0;     // before the first boundary
        private const int STATE_BOUNDARY = 1;     // just after a boundary: "\r\n" or the closing "--"
        private const int STATE_HEADER = 2;       // a part's header lines
        private const int STATE_CONTENT = 3;      // a part's content
        private const int STATE_END = 4;          // after the closing boundary

        private static readonly byte[] _arr_LineEnd = Encoding.ASCII.GetBytes("\r\n");
        private static readonly byte[] _arr_HeaderEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

        private string _str_BaseFileLocation = string.Empty;
        private string _str_TempFileName = string.Empty;
        private string _str_FieldSeperator = null;

        private int _i_State = STATE_PREAMBLE;
        private string _str_PartName = string.Empty;
        private FileStream _fileStream = null;
        private MemoryStream _fieldStream = null;

        private byte[] _arr_FirstLine = new byte[0];      // GetFieldSeperators: start of the body until its first line ends
        private byte[] _arr_Pending = new byte[0];        // ProcessBuffer: bytes not yet taken, joined to the next buffer
        private byte[] _arr_ScanPending = new byte[0];    // GetProcessBufferStartLocation: the same for the marker scan
        private long _l_ScanBytes = 0;                    // GetProcessBufferStartLocation: body bytes seen so far

        private List<string> _list_FinishedFiles = new List<string>();
        #endregion

        public FileProcessor(string baseFileLocation, string tempFileName)
        {
            _str_BaseFileLocation = baseFileLocation;
            _str_TempFileName = tempFileName;
        }

        #region properties
        /// <summary>The first line of the body, "--" and the boundary; null until it has been read.</summary>
        public string FieldSeperator
        {
            get { return _str_FieldSeperator; }
        }

        /// <summary>The temp file names (under the base location) of the file parts written whole.</summary>
        public List<string> FinishedFiles
        {
            get { return _list_FinishedFiles; }
        }

        /// <summary>The file name the file part's Content-Disposition gives.</summary>
        public string FileName { get; private set; }

        // The form fields of the same names ("folderNameRule", "fileNameRule", "fileNameRuleEx",
        // "d5_prefix", "d5_subfix"), read from the body as they pass.
        public string FolderNameRule { get; private set; }
        public string FileNameRule { get; private set; }
        public string FileNameRuleEx { get; private set; }
        public string D5_prefix { get; private set; }
        public string D5_subfix { get; private set; }
        #endregion

        #region Public Method
        /// <summary>
        /// Reads the field separator from the first line of the body. A first line that the buffer ends
        /// in the middle of is completed by the next call.
        /// </summary>
        public void GetFieldSeperators(ref byte[] buffer)
        {
            if (!string.IsNullOrEmpty(_str_FieldSeperator))
            {
                return;
            }

            byte[] data = Join(_arr_FirstLine, buffer);
            int iLineEnd = IndexOf(data, _arr_LineEnd, 0);
            if (iLineEnd > -1)
            {
                _str_FieldSeperator = Encoding.ASCII.GetString(data, 0, iLineEnd);
                _arr_FirstLine = new byte[0];
            }
            else
            {
                _arr_FirstLine = data;
            }
        }

        /// <summary>
        /// The body offset where the content of the part whose headers hold the marker starts (after the
        /// blank line that ends those headers); 0 while it has not been found. Each call takes the next
        /// buffer of the body. pKeepTail: the end of the buffer that may be the start of a split marker or
        /// header end is kept and searched again with the next buffer.
        /// </summary>
        public int GetProcessBufferStartLocation(ref byte[] buffer, bool pKeepTail, string marker)
        {
            byte[] data = Join(_arr_ScanPending, buffer);
            long lDataOffset = _l_ScanBytes - _arr_ScanPending.Length;
            _l_ScanBytes += buffer.Length;

            byte[] arrMarker = Encoding.ASCII.GetBytes(marker);
            int iKeepFrom = data.Length;

            int iMarker = IndexOf(data, arrMarker, 0);
            if (iMarker > -1)
            {
                int iHeaderEnd = IndexOf(data, _arr_HeaderEnd, iMarker);
                if (iHeaderEnd > -1)
                {
                    _arr_ScanPending = new byte[0];
                    return (int)(lDataOffset + iHeaderEnd + _arr_HeaderEnd.Length);
                }
                iKeepFrom = iMarker;
            }
            else
            {
                iKeepFrom = Math.Max(0, data.Length - (arrMarker.Length - 1));
            }

            _arr_ScanPending = pKeepTail ? Slice(data, iKeepFrom, data.Length - iKeepFrom) : new byte[0];

            return 0;
        }

        /// <summary>
        /// Takes the next buffer of the body: adds it to receiveBuffer, writes the file part's content to
        /// the temp file and reads the form fields. The file is closed and named in FinishedFiles when the
        /// boundary after it has come. pKeepTail: the end of the buffer that may be the start of a split
        /// boundary is held back and joined to the next buffer; false takes the buffer whole.
        /// </summary>
        public void ProcessBuffer(ref byte[] buffer, bool pKeepTail, string marker, ref MemoryStream receiveBuffer)
        {
            receiveBuffer.Write(buffer, 0, buffer.Length);

            byte[] data = Join(_arr_Pending, buffer);
            int iPos = 0;
            bool bNext = true;

            while (bNext)
            {
                switch (_i_State)
                {
                    case STATE_PREAMBLE:
                        {
                            if (string.IsNullOrEmpty(_str_FieldSeperator))
                            {
                                bNext = false;
                                break;
                            }

                            byte[] arrSeperator = Encoding.ASCII.GetBytes(_str_FieldSeperator);
                            int iFound = IndexOf(data, arrSeperator, iPos);
                            if (iFound < 0)
                            {
                                iPos = Math.Max(iPos, data.Length - (arrSeperator.Length - 1));
                                bNext = false;
                            }
                            else
                            {
                                iPos = iFound + arrSeperator.Length;
                                _i_State = STATE_BOUNDARY;
                            }
                            break;
                        }
                    case STATE_BOUNDARY:
                        {
                            if (data.Length - iPos < 2)
                            {
                                bNext = false;
                            }
                            else if (data[iPos] == '-' && data[iPos + 1] == '-')
                            {
                                iPos += 2;
                                _i_State = STATE_END;
                            }
                            else
                            {
                                iPos += 2;
                                _i_State = STATE_HEADER;
                            }
                            break;
                        }
                    case STATE_HEADER:
                        {
                            int iHeaderEnd = IndexOf(data, _arr_HeaderEnd, iPos);
                            if (iHeaderEnd < 0)
                            {
                                bNext = false;
                            }
                            else
                            {
                                StartPart(Encoding.UTF8.GetString(data, iPos, iHeaderEnd - iPos), marker);
                                iPos = iHeaderEnd + _arr_HeaderEnd.Length;
                                _i_State = STATE_CONTENT;
                            }
                            break;
                        }
                    case STATE_CONTENT:
                        {
                            byte[] arrDelimiter = Encoding.ASCII.GetBytes("\r\n" + _str_FieldSeperator);
                            int iFound = IndexOf(data, arrDelimiter, iPos);
                            if (iFound < 0)
                            {
                                int iEnd = pKeepTail ? Math.Max(iPos, data.Length - (arrDelimiter.Length - 1)) : data.Length;
                                WritePart(data, iPos, iEnd - iPos);
                                iPos = iEnd;
                                bNext = false;
                            }
                            else
                            {
                                WritePart(data, iPos, iFound - iPos);
                                EndPart();
                                iPos = iFound + arrDelimiter.Length;
                                _i_State = STATE_BOUNDARY;
                            }
                            break;
                        }
                    default:
                        {
                            iPos = data.Length;
                            bNext = false;
                            break;
                        }
                }
            }

            _arr_Pending = Slice(data, iPos, data.Length - iPos);
        }

        public void CloseStreams()
        {
            if (_fileStream != null)
            {
                _fileStream.Close();
                _fileStream = null;
            }
            if (_fieldStream != null)
            {
                _fieldStream.Close();
                _fieldStream = null;
            }
        }

        public void Dispose()
        {
            CloseStreams();
            _arr_FirstLine = new byte[0];
            _arr_Pending = new byte[0];
            _arr_ScanPending = new byte[0];
        }
        #endregion

        #region Private Method
        private void StartPart(string headers, string marker)
        {
            _str_PartName = GetHeaderValue(headers, "name");

            if (headers.IndexOf(marker) > -1 && _list_FinishedFiles.Count == 0)
            {
                FileName = GetHeaderValue(headers, "filename");

                Directory.CreateDirectory(_str_BaseFileLocation);
                _fileStream = new FileStream(Path.Combine(_str_BaseFileLocation, _str_TempFileName), FileMode.Create, FileAccess.Write);
            }
            else
            {
                _fieldStream = new MemoryStream();
            }
        }

        private void WritePart(byte[] data, int offset, int count)
        {
            if (count <= 0)
            {
                return;
            }

            if (_fileStream != null)
            {
                _fileStream.Write(data, offset, count);
            }
            else if (_fieldStream != null)
            {
                _fieldStream.Write(data, offset, count);
            }
        }

        private void EndPart()
        {
            if (_fileStream != null)
            {
                _fileStream.Close();
                _fileStream = null;
                _list_FinishedFiles.Add(_str_TempFileName);
            }
            else if (_fieldStream != null)
            {
                string strValue = Encoding.UTF8.GetString(_fieldStream.ToArray());
                _fieldStream.Close();
                _fieldStream = null;

                if (string.Equals(_str_PartName, "folderNameRule", StringComparison.OrdinalIgnoreCase))
                {
                    FolderNameRule = strValue;
                }
                else if (string.Equals(_str_PartName, "fileNameRule", StringComparison.OrdinalIgnoreCase))
                {
                    FileNameRule = strValue;
                }
                else if (string.Equals(_str_PartName, "fileNameRuleEx", StringComparison.OrdinalIgnoreCase))
                {
                    FileNameRuleEx = strValue;
                }
                else if (string.Equals(_str_PartName, "d5_prefix", StringComparison.OrdinalIgnoreCase))
                {
                    D5_prefix = strValue;
                }
                else if (string.Equals(_str_PartName, "d5_subfix", StringComparison.OrdinalIgnoreCase))
                {
                    D5_subfix = strValue;
                }
            }
        }

        // The quoted value of key="..." in the part's Content-Disposition ("name" does not match "filename").
        private static string GetHeaderValue(string headers, string key)
        {
            string strFind = key + "=\"";
            int iFound = headers.IndexOf(strFind, StringComparison.OrdinalIgnoreCase);
            while (iFound > 0 && headers[iFound - 1] != ' ' && headers[iFound - 1] != ';')
            {
                iFound = headers.IndexOf(strFind, iFound + 1, StringComparison.OrdinalIgnoreCase);
            }
            if (iFound < 0)
            {
                return null;
            }

            int iStart = iFound + strFind.Length;
            int iEnd = headers.IndexOf('"', iStart);
            if (iEnd < 0)
            {
                return null;
            }
            return headers.Substring(iStart, iEnd - iStart);
        }

        private static byte[] Join(byte[] first, byte[] second)
        {
            if (first.Length == 0)
            {
                return second;
            }

            byte[] data = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, data, 0, first.Length);
            Buffer.BlockCopy(second, 0, data, first.Length, second.Length);
            return data;
        }

        private static byte[] Slice(byte[] data, int offset, int count)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(data, offset, part, 0, count);
            return part;
        }

        private static int IndexOf(byte[] data, byte[] find, int start)
        {
            int iLast = data.Length - find.Length;
            for (int i = start; i <= iLast; i++)
            {
                int j = 0;
                while (j < find.Length && data[i + j] == find[j])
                {
                    j++;
                }
                if (j == find.Length)
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion
    }
}
