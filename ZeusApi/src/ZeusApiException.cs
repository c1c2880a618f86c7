using System;

namespace ZeusApi
{
    /// <summary>
    /// Exception thrown when a call to the service fails; the more specific exceptions below derive
    /// from it.
    /// </summary>
    public class ZeusApiNetworkException : Exception
    {
        public ZeusApiNetworkException()
        {
        }

        public ZeusApiNetworkException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when the caller is not signed in, or the service refuses its credentials.
    /// </summary>
    public class ZeusApiUnauthorizedException : Exception
    {
        public ZeusApiUnauthorizedException()
        {
        }

        public ZeusApiUnauthorizedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a title we are trying to add exceeds the maximum length(currently 255).
    /// </summary>
    public class ZeusApiTitleException : ZeusApiNetworkException
    {
        /// <summary>
        /// The message goes unchanged to ZeusApiNetworkException, so a catch of that base type also
        /// takes this one; any catch of this type must come before it.
        /// </summary>
        public ZeusApiTitleException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a shortname already exists.
    /// </summary>
    public class ZeusApiShortNameException : ZeusApiNetworkException
    {
        public ZeusApiShortNameException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a site, or entity can not be found.
    /// </summary>
    public class ZeusApiNotFoundException : ZeusApiNetworkException
    {
        /// <summary>
        /// All these exceptions share one base type, so tell them apart by type, not by message
        /// text.
        /// </summary>
        public ZeusApiNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when the parameters passed to an API call are invalid.
    /// </summary>
    public class ZeusApiParameterException : ZeusApiNetworkException
    {
        public ZeusApiParameterException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when the username and password does not match against a disabled account.
    /// </summary>
    public class ZeusApiAccountDisabledException : ZeusApiNetworkException
    {
        public ZeusApiAccountDisabledException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when requests are coming in too fast, and the caller should be asked to wait before making another request.
    /// </summary>
    public class ZeusApiRateLimitException : ZeusApiNetworkException
    {
        /// <summary>
        /// A catch of ZeusApiNetworkException placed first would also take this one and hide that
        /// the caller should wait.
        /// </summary>
        public ZeusApiRateLimitException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when an invalid email is supplied
    /// </summary>
    public class ZeusApiEmailException : ZeusApiNetworkException
    {
        public ZeusApiEmailException(string message)
            : base(message)
        {
        }
    }
}
