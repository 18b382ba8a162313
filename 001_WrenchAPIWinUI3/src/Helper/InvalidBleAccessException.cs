/*
 * Exception that carries only a message string, passed unchanged to Exception.
 */
using System;
using System.Reflection.Metadata;

namespace Wrench.API.WinUI3.Helper
{
    [Serializable]
    public class InvalidBleAccessException : Exception
    {
        public InvalidBleAccessException(string error) : base(error)
        {
        }
    }
}
