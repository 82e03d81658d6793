using System.Text;

namespace Obtarix.Dext5.Process
{
    /// <summary>
    /// Plain holder for response header values. ContentEncoding is an Encoding object while the
    /// other members are raw header strings.
    /// </summary>
    internal class HttpResponseHeader
    {
        //
        // 요약:
        //     Accept-Ranges 응답 HTTP 헤더 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     Accept-Ranges HTTP 헤더 값.
        public string AcceptRanges { get; set; }
        //
        // 요약:
        //     이 HTTP 응답 메시지에 대한 연결 형식에 대한 정보를 가져옵니다.
        //
        // 반환 값:
        //     이 HTTP 응답 메시지에 대한 연결 형식에 대한 정보입니다.
        public string Connection { get; set; }
        //
        // 요약:
        //     엔터티 본문에 대한 표시 정보를 제공하는 응답 Content-Disposition 헤더 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     HTTP 응답 콘텐츠 본문과 연결된 Content-Disposition 헤더 값.
        public string ContentDisposition { get; set; }
        //
        // 요약:
        //     콘텐츠 바이트가 인코딩된 방법을 나타내는 응답 콘텐츠 인코딩 HTTP 헤더 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     인코딩 헤더 값.
        public Encoding ContentEncoding { get; set; }
        //
        // 요약:
        //     응답 콘텐츠(본문)의 길이(바이트)를 나타내는 HTTP Content-Length 응답 헤더 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     바이트의 콘텐츠 길이.
        public string ContentLength { get; set; }
        //
        // 요약:
        //     응답 콘텐츠(본문)의 길이(바이트)를 나타내는 HTTP Content-Range HTTP 응답 헤더의 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     응답 콘텐츠의 길이.
        public string ContentRange { get; set; }
        //
        // 요약:
        //     HTTP Content-Type 헤더의 콘텐츠 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     응답 콘텐츠(본문)의 항목 형식.
        public string ContentType { get; set; }
        //
        // 요약:
        //     Etag HTTP 헤더의 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     Etag HTTP 헤더의 값.
        public string Etag { get; set; }
        //
        // 요약:
        //     Last-Modified HTTP 헤더 값을 가져오거나 설정합니다.
        //
        // 반환 값:
        //     마지막으로 수정된 날짜와 시간을 반영하는 HTTP 응답 Last-Modified 헤더 값.
        public string LastModified { get; set; }
    }
}
