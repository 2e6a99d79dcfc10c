/*
 * Picks a frame profile name from a user mode and measured frame times, and gives the wait that
 * paces frames. SetMode sets the mode and starting profile. Observe is then fed per frame and
 * moves Profile one step along quality, detail, balanced, fast after runs of slow or quick frames.
 * Pause is static and independent of that state.
 */
using System;

namespace Ponte
{
    public sealed class PcFramePolicy
    {
        public string Profile { get; private set; }
        int slow, good;
        string mode = "auto";
        bool enhanced;

        public PcFramePolicy() { Profile = "detail"; }

        public static string Mode(string value)
        {
            return value == "quality" || value == "speed" ? value : "auto";
        }

        /// <summary>
        /// An unchanged mode and support level returns early and keeps the counters. Otherwise the
        /// counters reset and the starting profile is chosen.
        /// </summary>
        public void SetMode(string value, bool support)
        {
            value = Mode(value);
            if (mode == value && enhanced == support) return;
            mode = value;
            enhanced = support;
            slow = good = 0;
            Profile = mode == "speed" ? "balanced"
                : mode == "quality" && enhanced ? "quality" : "detail";
        }

        public void Observe(long milliseconds, int bytes)
        {
            // Quality mode pins the profile and never adapts.
            if (mode == "quality") { Profile = enhanced ? "quality" : "detail"; return; }
            // Three frames in a row at 180 ms or more step down one level, and fast is the floor.
            if (milliseconds >= 180)
            {
                good = 0;
                if (++slow < 3) return;
                Profile = Profile == "quality" ? "detail"
                    : Profile == "detail" ? "balanced" : "fast";
                slow = 0;
            }
            else
            {
                slow = 0;
                // Thirty frames in a row under 70 ms step up one level. In speed mode the ceiling
                // is balanced. Frames from 70 to 179 ms reset the run.
                if (milliseconds < 70)
                {
                    if (++good < 30) return;
                    Profile = Profile == "fast" ? "balanced"
                        : mode == "speed" ? "balanced"
                        : Profile == "balanced" ? "detail"
                        : enhanced ? "quality" : "detail";
                    good = 0;
                }
                else good = 0;
            }
        }

        /// <summary>
        /// Wait time toward a 33 ms frame. Elapsed 20 gives 13, 40 gives 0, and a negative elapsed
        /// counts as 0 and gives 33.
        /// </summary>
        public static int Pause(long elapsed)
        {
            return (int)Math.Max(0, 33 - Math.Max(0, elapsed));
        }
    }
}
