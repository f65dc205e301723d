/*
 * Defines the error kinds of licence operations as empty subclasses of ActivationError, so one
 * catch takes them all and only the type carries meaning.
 */
using System;

namespace License {
    // OperationResponseFactory makes these from the type name of an "ERR:<type>" response.
    public class ActivationError : Exception {
    }

    public class DBIsNotRuningError : ActivationError {
    }

    public class ConectionError : ActivationError {
    }

    public class ConectionTimeOutError : ActivationError {
    }

    public class ConnectionHaveBeenBroken : ActivationError {
    }

    public class CodeUnknownError : ActivationError {
    }

    public class NullResponseError : ActivationError {
    }

    /// <summary>
    /// The offline tests expect this from both the License and the Activate responses'
    /// ValidateTheCode once a time-boxed code is past its period.
    /// </summary>
    public class LicenseExpiredError : ActivationError {
    }

    public class DBOperationError : ActivationError {
    }

    public class CodeHaveBeedActivatedBefore : ActivationError {
    }

    public class CodeHasBeedUpdated : ActivationError {
    }

    public class CodeHasBeedLocked : ActivationError {
    }

    public class UnhandeledRequest : ActivationError {
    }
}
