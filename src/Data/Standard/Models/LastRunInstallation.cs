/*
 * A remembered installation whose logo address is built from its URL.
 */
using System;

namespace Data.Standard.Models
{
    public class LastRunInstallation
    {
        public string Name { get; set; }

        public DateTime? LastUsed { get; set; }

        public Uri URL { get; set; }

        public string? GetLogoUrl()
        {
            if (URL != null)
            {
                return new Uri(URL, "/api/Customizations/Images/full-logo.png").ToString();
            }

            return null;
        }
    }
}
