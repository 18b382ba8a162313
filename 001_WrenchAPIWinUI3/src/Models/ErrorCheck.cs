namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Bare minimum to notify that some error occurred while processing certain request from the device
    /// </summary>
    public class ErrorCheck
    {
        /// <summary>
        /// Error description as string
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// True whenever the Error occurs. When it is true, the operation
        /// might have been failed or only be partially completed
        /// </summary>
        public bool HasError { get; set; }
    }
}
