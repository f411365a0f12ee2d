using System;

namespace PatchManager.Core
{
    /// <summary>
    /// An update failure with its result code and the update state reached when it happened.
    /// </summary>
    public class LogicException : Exception
    {
        private readonly string _errorMessage;

        public LogicException(ResultCode resultCode)
            : this(resultCode, null, null)
        {
        }

        public LogicException(ResultCode resultCode, string errorMessage)
            : this(resultCode, errorMessage, null)
        {
        }

        public LogicException(ResultCode resultCode, Exception innerException)
            : this(resultCode, null, innerException)
        {
        }

        public LogicException(ResultCode resultCode, Exception innerException, UpdateState updateState)
            : this(resultCode, null, innerException)
        {
            UpdateState = updateState;
        }

        public LogicException(ResultCode resultCode, string errorMessage, Exception innerException)
            : base(errorMessage, innerException)
        {
            ResultCode = resultCode;
            _errorMessage = errorMessage;
        }

        /// <summary>
        /// An error with its own text and the code UnknownError.
        /// </summary>
        public LogicException(string errorMessage)
            : this(ResultCode.UnknownError, errorMessage, null)
        {
        }

        public ResultCode ResultCode { get; private set; }

        /// <summary>
        /// The last update step that completed; UpdaterBase sets it as the exception passes.
        /// </summary>
        public UpdateState UpdateState { get; set; }

        /// <summary>
        /// The given text, else the message of the result code.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage ?? Messages.GetMessageByResultCode(ResultCode); }
        }

        public override string Message
        {
            get { return ErrorMessage; }
        }
    }
}
