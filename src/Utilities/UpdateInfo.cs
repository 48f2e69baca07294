/*
 * Carries one feed entry: download link and size, release-notes link, text and version.
 */
using System;

namespace TopologyCheckerUI.Utilities
{
    public class UpdateInfo
    {
        public string Url { get; set; }

        public string ReleaseNotesUrl { get; set; }

        public string Content { get; set; }

        public long Size { get; set; }

        public Version Version { get; set; }
    }
}
