/*
 * Exception that carries a numeric status alongside its message.
 */
using System;

namespace ELM.Model.Input.Http {
    public sealed class APIException : Exception {
        public APIException(int status, string message) : base(message) {
            Status = status;
        }

        public int Status { get; }
    }
}
