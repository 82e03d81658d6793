/*
 * Holds an error code and message pair. The parameterless constructor supplies a default code of
 * "-1" and a fixed message, the one-argument constructor uses code "999", and every constructor
 * sets the client-confirm flag to false.
 */
using System;

namespace Obtarix.Dext5.Common
{
    [Serializable]
    public class Dext5CustomError
    {
        private bool _clientConfirm;

        // 호출시 기본값
        public Dext5CustomError()
        {
            _code = "-1";
            _message = "사용자 에러입니다.";
            _clientConfirm = false;
        }

        public Dext5CustomError(string message)
        {
            _code = "999";
            _message = message;
            _clientConfirm = false;
        }

        public Dext5CustomError(string code, string message)
        {
            _code = code;
            _message = message;
            _clientConfirm = false;
        }

        /// <summary>
        /// The field initializer runs before any constructor body, and each constructor overwrites
        /// this value.
        /// </summary>
        private string _code = string.Empty;
        public string ErrorCode
        {
            get
            {
                return _code;
            }
        }

        private string _message = string.Empty;
        public string ErrorMessage
        {
            get
            {
                // Pipe characters are removed on every read, so a stored "a|b" comes back as "ab",
                // while the stored value itself is left unchanged.
                return _message.Replace("|", "");
            }
        }

        public bool ClientConfirmMessage { get { return _clientConfirm; } }
    }
}
