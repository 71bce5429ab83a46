/*
 * Compile-time constants naming the client build: its version text, branch, build number and
 * revision.
 */
using System.Collections.Immutable;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public static class CCGVersion
    {
        public const string Text = "0.17.3.16";
        public const string Branch = "v17.3";
        /// <summary>
        /// BuildNumber, 16, matches the last part of Text.
        /// </summary>
        public const int BuildNumber = 16;
        public const int Revision = 15595;
    }
}
