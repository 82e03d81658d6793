using System;
using System.IO;
using System.Collections;
using System.Web;

namespace Obtarix.Dext5.Process.Entity
{
    /// <summary>
    /// Marked Serializable, but it holds an HttpContext, which is not serializable, so binary
    /// serialization of a populated instance would fail.
    /// </summary>
    [Serializable]
    public class UploadEventEntity
    {
        /// <summary>
        /// The same entity type is handed to both upload and download hooks; each hook reads only
        /// the fields that apply to its event.
        /// </summary>
        private HttpContext _context = null;

        //다운로드 주요변수.
        private String[] _downloadFilePath = null;               //다운로드 파일 경로 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        /// <summary>
        /// The download arrays are meant to be used by index alongside DownloadFilePath, so hooks
        /// should keep them the same length.
        /// </summary>
        private String[] _downloadFileName = null;               //다운로드 원본파일이름 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        private String[] _downloadCustomValue = null;            //다운로드 사용자 정보 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        private Stream[] _downloadFileStream = null;             //다운로드 파일스트림 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        private Boolean _useDownloadServerFileName = false;      //다운로드시 파일이름을 서버상에 저장된 파일이름으로 사용할지 여부 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능)
        private String _newFileLocation = String.Empty;          //서버경로
        /// <summary>
        /// String fields start empty rather than null, so hooks can compare them without null
        /// checks.
        /// </summary>
        private String _responseFileServerPath = String.Empty;  //응답용 서버경로, 가상디렉토리, 실제디렉토리(보안업로드 - 업로드 완료 이벤트는 NEW_FILE_LOCATION 값이 VIRTUALPATH 일때 실제디렉토리 정보가 서버경로에 포함(URLDecode 미처리))
        private String _responseFileName = String.Empty;         //응답용 서버상에 저장된 파일이름 (아래 업로드 주요 변수 참조)
        private String _responseCustomValue = String.Empty;      //클라이언트인터페이스 로 부터 전달 받은 정보
        private String _responseGroupId = String.Empty;          //클라이언트인터페이스 로 부터 전달 받은 그룹정보
        private String _fileIndex = String.Empty;                //클라이언트인터페이스 로 부터 전달 받은 인덱스
        private String _zipFilePassword = String.Empty;          //첨부파일 압축시 사용된 비밀번호
        /// <summary>
        /// Null until a hook assigns a table; readers must check for null before adding headers.
        /// </summary>
        private Hashtable _hmAddHttpHeader;                      //응답 해더 추가정보
        /// <summary>
        /// Carries a value from an earlier hook to a later one within the same request, for example
        /// from before-initialize to the complete hooks.
        /// </summary>
        private String _shareValue = String.Empty;               //업로드, 다운로드 시 처리되는 Dext5EventMerge 이벤트에서 공유될 수 있는 값

        //로그 진단 정보.
        private string _logMode  = "";
        /// <summary>
        /// The log fields are plain carriers; nothing in this type formats or writes them.
        /// </summary>
        private string _datetime = "";
        private string _pathInfo = "";
        private string _logText  = "";
        /// <summary>
        /// Defaults to true, so logging happens unless a hook clears it.
        /// </summary>
        private bool _logWriteFlag = true;

        //기본생성자
        public UploadEventEntity()
        {
        }

        //웹 HttpContext
        public HttpContext Context {
            get { return _context; }
            set { _context = value; }
        }

        //분할된 파일 임시 경로 / (DEXT5_UPLOAD_BEFORE_INITIALIZE_EVENT, DEXT5_UPLOAD_COMPLETE_BEFORE_EVENT에서 업로드된 파일의 최종 PATH 정보를 변경할 때 사용)
        public String NewFileLocation {
            get { return _newFileLocation; }
            set { _newFileLocation = value; }
        }

        //서버파일 전체경로
        public String ResponseFileServerPath {
            get { return _responseFileServerPath; }
            set { _responseFileServerPath = value; }
        }

        //클라이언트 인터페이스 에 제공되는 파일이름. (DEXT5_UPLOAD_BEFORE_INITIALIZE_EVENT, DEXT5_UPLOAD_COMPLETE_BEFORE_EVENT에서 업로드 파일의 응답 이름을 변경할 때 사용)
        public String ResponseFileName {
            get { return _responseFileName; }
            set { _responseFileName = value; }
        }

        //클라이언트인터페이스 로 부터 전달 받은 정보
        public String ResponseCustomValue {
            get { return _responseCustomValue; }
            set { _responseCustomValue = value; }
        }

        //클라이언트인터페이스 로 부터 전달 받은 그룹정보
        public String ResponseGroupId {
            get { return _responseGroupId; }
            set { _responseGroupId = value; }
        }

        //클라이언트인터페이스 로 부터 전달 받은 인덱스
        public String FileIndex {
            get { return _fileIndex; }
            set { _fileIndex = value; }
        }

        //다운로드 파일 경로 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        public String[] DownloadFilePath {
            get { return _downloadFilePath; }
            set { _downloadFilePath = value; }
        }

        //다운로드시 파일이름 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        public String[] DownloadFileName {
            get { return _downloadFileName; }
            set { _downloadFileName = value; }
        }

        //다운로드시 사용자 정보 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        public String[] DownloadCustomValue {
            get { return _downloadCustomValue; }
            set { _downloadCustomValue = value; }
        }

        //다운로드시 파일스트림 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능 )
        public Stream[] DownloadFileStream {
            get { return _downloadFileStream; }
            set { _downloadFileStream = value; }
        }


        //다운로드시 파일이름을 서버상에 저장된 파일이름으로 사용할지 여부 ( DOWNLOAD_OPEN, DOWNLOAD_COMPLETE 시 적용 가능)
        public Boolean UseDownloadServerFileName {
            get { return _useDownloadServerFileName; }
            set { _useDownloadServerFileName = value; }
        }


        //첨부파일 압축시 사용된 비밀번호
        public String ZipFilePassword {
            get { return _zipFilePassword; }
            set { _zipFilePassword = value; }
        }

        //응답해더 정보
        public Hashtable HmAddHttpHeader {
            get { return _hmAddHttpHeader; }
            set { _hmAddHttpHeader = value; }
        }

        //업로드, 다운로드 시 처리되는 Dext5EventMerge 이벤트에서 공유될 수 있는 값
        public String ShareValue {
            get { return _shareValue; }
            set { _shareValue = value; }
        }

        //기록설정
        public string LogMode {
            get { return _logMode;  }
            set { _logMode = value; }
        }

        //문자열 시간
        public string Datetime {
            get { return _datetime;  }
            set { _datetime = value; }
        }

        //서버
        public string PathInfo {
            get { return _pathInfo;  }
            set { _pathInfo = value; }
        }

        //보낼 로그
        public string LogText {
            get { return _logText;  }
            set { _logText = value; }
        }

        /// <summary>
        /// Lets a hook turn off writing of the log entry for this event.
        /// </summary>
        public bool LogWriteFlag
        {
            get { return _logWriteFlag; }
            set { _logWriteFlag = value; }
        }
    }
}
