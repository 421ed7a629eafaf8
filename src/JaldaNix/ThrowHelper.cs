/*
 * Argument checks for ICryptoTransform block calls: ValidateTransformBlock rejects a null buffer
 * or an offset and count that do not fit it. It throws ArgumentNullException or
 * ArgumentOutOfRangeException, using the enum member's name as the parameter name.
 */
using System;

namespace JaldaNix
{
    /// <summary>
    /// Argument checks of the ICryptoTransform implementations.
    /// </summary>
    internal static class ThrowHelper
    {
        /// <summary>
        /// Member names become the exception's parameter name through ToString, so they must match
        /// the real parameter names.
        /// </summary>
        internal enum ExceptionArgument
        {
            inputBuffer,
            inputOffset,
            inputCount,
            outputBuffer
        }

        internal static void ValidateTransformBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            if (inputBuffer == null)
                ThrowArgumentNull(ExceptionArgument.inputBuffer);
            // An offset equal to the length is allowed: length 16, offset 16 and count 0 pass.
            if (inputOffset < 0 || inputOffset > inputBuffer.Length)
                ThrowArgumentOutOfRange(ExceptionArgument.inputOffset);
            // Comparing against Length - inputOffset instead of summing offset and count avoids
            // int overflow.
            if (inputCount < 0 || inputCount > inputBuffer.Length - inputOffset)
                ThrowArgumentOutOfRange(ExceptionArgument.inputCount);
        }

        internal static void ThrowArgumentNull(ExceptionArgument argument)
        {
            throw new ArgumentNullException(argument.ToString());
        }

        internal static void ThrowArgumentOutOfRange(ExceptionArgument argument)
        {
            throw new ArgumentOutOfRangeException(argument.ToString());
        }
    }
}
