using System;

namespace Torrelio.Net.Hicp
{
    /// <summary>
    /// Thrown when a call into the native HICP library fails.
    /// </summary>
    public class HicpException : Exception
    {
        /// <summary>
        /// Creates the exception for a failed native call.
        /// </summary>
        /// <param name="result">The result the native call returned.</param>
        public HicpException(HicpResult result)
            : base($"The HICP library call failed with {result}.")
        {
            Result = result;
        }

        /// <summary>
        /// Gets the result the native call returned.
        /// </summary>
        public HicpResult Result { get; }
    }
}
