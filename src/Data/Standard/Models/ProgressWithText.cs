/*
 * Progress<T> that also carries a public text field, so a handler can read a caption alongside
 * each reported value.
 */
namespace Data.Standard.Models
{
    using System;

    public class ProgressWithText<T> : Progress<T>
    {
        public string ProgressText = string.Empty;

        public ProgressWithText(string initialProgressText) : base()
        {
            this.ProgressText = initialProgressText;
        }

        public ProgressWithText(Action<T> handler, string initialProgressText) : base(handler)
        {
            this.ProgressText = initialProgressText;
        }

        /// <summary>
        /// Progress&lt;T&gt; exposes Report only through the IProgress&lt;T&gt; interface, so this
        /// method makes it callable on the class by calling OnReport directly.
        /// </summary>
        public void Report(T value)
        {
            this.OnReport(value);
        }

        /// <summary>
        /// The text is replaced before the value is reported.
        /// </summary>
        public void Report(T value, string progressText)
        {
            this.ProgressText = progressText;
            this.OnReport(value);
        }
    }
}
