// Stand-in for the maker's FundamentalLib.Utilities exception formatter (not available).
using System;

namespace FundamentalLib.Utilities
{
    public static class ExceptionFormat
    {
        /// <summary>The exception's type, message and stack, inner exceptions included.</summary>
        public static string FormatEx(this Exception ex) => ex?.ToString() ?? "";
    }
}
